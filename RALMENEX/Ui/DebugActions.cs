using System;
using RALMENEX.Engine;
using RALMENEX.Game;

namespace RALMENEX.Ui {
    /// <summary>
    /// What the rows of the F2 overlay's Debug tab do, and the pick lists it shows. Everything
    /// acts on player 1 and the level being played.
    /// </summary>
    public static class DebugActions {
        /// <summary>Monster kinds 0..19, as Monsters.Spawn takes them.</summary>
        public static string[] MonsterNames { get { return Actors.Names; } }

        /// <summary>Item kinds in the order of the map thing types 100..135.</summary>
        public static string[] ItemNames { get { return itemNames; } }

        private static readonly string[] itemNames = {
            "Clip", "Shells", "Rocket", "Cell", "Box of ammo", "Box of shells", "Box of rockets", "Cell pack",
            "Stimpack", "Medikit", "Backpack", "Chainsaw", "Shotgun", "Super shotgun", "Chaingun", "Rocket launcher",
            "Plasma gun", "BFG", "Soulsphere", "Armor 100", "Armor 150", "Armor 200", "Megasphere 1", "Megasphere 2",
            "Megasphere 3", "Megasphere 4", "Invulnerability 1", "Invulnerability 2", "Invulnerability 3", "Invulnerability 4", "Air", "Red key",
            "Green key", "Blue key", "Suit", "Hanging body"
        };

        public static bool InGame { get { return Game.Game.State == Game.Game.GsGame; } }

        /// <summary>MAP01, MAP02 ... up to the first number that is not loaded.</summary>
        public static int MapCount() {
            int n = 0;
            while (n < 99 && Wad.FindRes("MAP" + (n + 1).ToString("00")) >= 0) n++;
            return n;
        }

        /// <summary>Starts map n, clamped to 1..MapCount(); the players keep what they carry.</summary>
        public static void Warp(int map) {
            Game.Game.Map = Math.Max(1, Math.Min(map, MapCount()));
            Game.Game.Start();
        }

        public static void ExitLevel() {
            Game.Game.Exit = 1;
        }

        // A spot for a box of half width r and height h just in front of player 1, or behind
        // him when a wall is in front; false when neither side has room.
        private static bool Spot(int r, int h, out int x) {
            PlayerData p = Game.Game.Pl1;
            for (int side = 0; side < 2; side++) {
                x = p.O.X + ((p.D == 1) == (side == 0) ? 1 : -1) * (p.O.R + r + 8);
                if (!Bmap.Solid(x, p.O.Y, r, h)) return true;
            }
            x = 0;
            return false;
        }

        /// <summary>The slot of the new monster, or -1 when there is no room or there are too many.</summary>
        public static int SpawnMonster(int index) {
            Actors.Size s = Actors.Sizes[index + 1];
            int x;
            if (!Spot(s.R, s.H, out x)) return -1;
            return Monsters.Spawn(index, x, Game.Game.Pl1.O.Y, x < Game.Game.Pl1.O.X ? 1 : 0);
        }

        public static bool SpawnItem(int index) {
            int x;
            return Spot(4, 8, out x) && Items.Spawn(100 + index, x, Game.Game.Pl1.O.Y);
        }

        /// <summary>How many monsters died.</summary>
        public static int KillAll() {
            return Monsters.KillAll();
        }

        public static void Refill() {
            PlayerData p = Game.Game.Pl1;
            p.Life = 100; p.Armor = 100;
            p.Ammo = Items.MaxAmmo; p.Shel = Items.MaxShel; p.Rock = Items.MaxRock; p.Cell = Items.MaxCell; p.Fuel = Items.MaxFuel;
            p.Wpns = 255; p.Keys = 7;
        }

        /// <summary>The level again, from its start.</summary>
        public static void Reload() {
            Game.Game.Start();
        }
    }
}
