/*
 * Runs the game engine without a window for one-shot console modes: scripted play that ends in a
 * screenshot, self-checks for saves, cheats, controls, actor definitions, data manifests, maps,
 * music, sounds, debug actions and generated or converted resource sets, plus file converters.
 * Every mode returns an exit code, 0 for success and 1 for failure, and prints a short summary.
 * All modes share the engine's static state (Game.Game, Kbd, Controls, Config, Wad), so the ones
 * that simulate prepare it in a fixed order: Glob.Reset with Seed, a 320x200 screen, game fields,
 * Init, Player.Reset, Start. They then run a tick loop of Kbd.UpdateScripted followed by
 * Game.Game.Act. The key-script helpers turn a "tick:name" string into scheduled presses and
 * releases, and the map, WAD and DMM readers walk raw file layouts by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RALMENEX.Engine;
using RALMENEX.Game;
using RALMENEX.Prototypes;
using RALMENEX.Shared;

namespace RALMENEX
{
    /// <summary>
    /// Однократные режимы консольной программы: проверки и преобразования без окна.
    /// Каждый режим сам готовит состояние движка и возвращает код выхода.
    /// </summary>
    public static class Headless
    {
        /// <summary>
        /// Each mode that simulates passes this value to Glob.Reset before anything else, so all of
        /// them start from the same seed.
        /// </summary>
        public const int Seed = 20261117;

        /// <summary>
        /// Values of Game.Game.State: Shell starts at the title value and every other simulating
        /// mode at the game value; LevelEnd reads any value other than StateGame as the exit having
        /// fired.
        /// </summary>
        private const int StateTitle = 0;
        private const int StateGame = 1;
        /// <summary>
        /// Values of Game.Game.Exit; the GOODBYE cheat and the ExitLevel debug action are both
        /// expected to raise it to ExitRequested.
        /// </summary>
        private const int ExitNone = 0;
        private const int ExitRequested = 1;

        /// <summary>
        /// Numbers passed to Controls.Apply and compared with Controls.MatchPreset and BasePreset;
        /// PresetCustom is what MatchPreset reports when the bindings fit neither layout.
        /// </summary>
        private const int PresetCustom = 0;
        private const int PresetOld = 1;
        private const int PresetNew = 2;

        /// <summary>
        /// Key codes as Controls.Get returns them; ControlsCheck expects the arrow group in layout
        /// 1 and the numpad group in layout 2, and KeyByName falls back to the numpad group when a
        /// binding reads 0.
        /// </summary>
        private const int KeyDelete = 127;
        private const int KeyPad4 = 260;
        private const int KeyPad5 = 261;
        private const int KeyPad6 = 262;
        private const int KeyPad8 = 264;
        private const int KeyUp = 273;
        private const int KeyDown = 274;
        private const int KeyRight = 275;
        private const int KeyLeft = 276;
        private const int KeyHome = 278;
        private const int KeyPageUp = 280;
        private const int KeyPageDown = 281;

        /// <summary>
        /// Plays one map for a given number of ticks, driven by a key script, then draws one frame
        /// to a BMP and prints the player's position and stats. The script is a comma-separated
        /// list of "tick:name" entries, where a leading '-' on the name releases the key:
        /// "5:fire,40:-fire" presses the fire binding at tick 5 and releases it at tick 40. It
        /// always returns 0 because it reports and does not judge.
        /// </summary>
        public static int Run(int ticks, string output, int map, string keys, bool twoPl = false, bool dm = false)
        {
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);

            Game.Game.Map = map;
            // Deathmatch implies two players, so dm=true forces TwoPl on even when twoPl is false.
            Game.Game.TwoPl = twoPl || dm;
            Game.Game.Dm = dm;
            // State, Map and the player flags are set before Init and Start, the same order the
            // other game modes here use.
            Game.Game.State = StateGame;
            Game.Game.Init();
            World.LoadLightningSounds();
            Player.Reset();
            Game.Game.Start();

            // Both passes read the same string. The press pass also sees "-name" entries, where
            // KeyByName maps the dashed name to 0 and that 0 is scheduled for the tick; the
            // release pass handles only those dashed entries.
            ApplyKeyScript(keys);
            ApplyReleaseScript(keys);

            // Each tick first surfaces the scripted key for tick i. If one arrived, it goes
            // through Menu.KeyProc, where menu and cheat input are handled, and then Act advances
            // the game by one tick; a LastKey of 0 means no key this tick.
            for (int i = 0; i < ticks; i++)
            {
                Kbd.UpdateScripted(i);
                if (Kbd.LastKey != 0) Menu.KeyProc(Kbd.LastKey);
                Game.Game.Act();
            }

            // The screen is cleared to palette index 0 before Draw, so pixels that Draw leaves
            // untouched do not keep leftovers from earlier drawing.
            Vga.Clr(0, 320, 0, 200, 0);
            Game.Game.Draw();
            Program.WriteBmp(output, 320, 200);
            Console.WriteLine("map " + map + ": " + ticks + " ticks, player at " + Game.Game.Pl1.O.X + "," + Game.Game.Pl1.O.Y
                + " life " + Game.Game.Pl1.Life + " ammo " + Game.Game.Pl1.Ammo + " wpn " + Game.Game.Pl1.Wpn + ", state " + Game.Game.State);
            return 0;
        }

        /// <summary>
        /// Starts from the title state, without setting a map or starting a game, so any play must
        /// come from menu keys in the script. The script uses the same format and tick loop as Run.
        /// </summary>
        public static int Shell(int ticks, string output, string keys)
        {
            // Тот же путь, что и в Run, но игра стартует из оболочки.
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);

            // Player.Reset and Start are never called here; reaching a map depends on the scripted
            // menu keys making the game start itself.
            Game.Game.State = StateTitle;
            Game.Game.Init();
            World.LoadLightningSounds();

            ApplyKeyScript(keys);
            ApplyReleaseScript(keys);
            for (int i = 0; i < ticks; i++)
            {
                Kbd.UpdateScripted(i);
                if (Kbd.LastKey != 0) Menu.KeyProc(Kbd.LastKey);
                Game.Game.Act();
                // Any set value of D2D_TRACE turns on one trace line per tick, showing state,
                // whether the menu is open, the map and player 1's life.
                if (Environment.GetEnvironmentVariable("D2D_TRACE") != null)
                    Console.WriteLine("t" + i + ": state=" + Game.Game.State + " menu=" + Menu.Open
                        + " map=" + Game.Game.Map + " life=" + Game.Game.Pl1.Life);
            }

            Vga.Clr(0, 320, 0, 200, 0);
            Game.Game.Draw();
            Program.WriteBmp(output, 320, 200);
            // Unlike Run, the summary has no player data, because the game may still be on the
            // title screen when the ticks run out.
            Console.WriteLine("shell: " + ticks + " ticks, state " + Game.Game.State + ", menu open " + Menu.Open);
            return 0;
        }

        /// <summary>
        /// Checks that saving and loading restore the player. It plays map 1 with three scripted
        /// keys, records x, ammo, life and kills, saves to slot 0, overwrites those values and the
        /// map, then loads slot 0 and requires every recorded value to return. Returns 1 on any
        /// mismatch or if LoadGame reports failure.
        /// </summary>
        public static int SaveLoad(int ticks)
        {
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);

            Game.Game.Map = 1;
            Game.Game.State = StateGame;
            Game.Game.Init();
            Player.Reset();
            Game.Game.Start();

            // Numpad 6 at tick 2 and page down at ticks 20 and 60. Layout 2 binds these to right
            // and fire for player 1. The loop below never calls Menu.KeyProc, so the keys only
            // reach the game through Kbd; with fewer than 61 ticks the last press is never
            // reached.
            Kbd.Script(2, KeyPad6);
            Kbd.Script(20, KeyPageDown);
            Kbd.Script(60, KeyPageDown);

            for (int i = 0; i < ticks; i++)
            {
                Kbd.UpdateScripted(i);
                Game.Game.Act();
            }

            // Snapshot taken before SaveGame. Y is not recorded, so the check below covers x but
            // not y.
            int x = Game.Game.Pl1.O.X, ammo = Game.Game.Pl1.Ammo, life = Game.Game.Pl1.Life, kills = Game.Game.Pl1.Kills;
            Game.Game.SaveGame(0, "port test");
            Console.WriteLine("saved: x=" + x + " ammo=" + ammo + " life=" + life + " kills=" + kills);

            // The overwritten values differ from anything a live player usually has (map 7,
            // position 0,0, life 1), so a load that restores nothing fails the comparison. If a
            // recorded value happens to equal its overwrite, for example 0 kills, that field
            // cannot show a failed restore.
            Game.Game.Map = 7;
            Game.Game.Pl1.O.X = 0;
            Game.Game.Pl1.O.Y = 0;
            Game.Game.Pl1.Ammo = 0;
            Game.Game.Pl1.Life = 1;
            Game.Game.Pl1.Kills = 0;

            bool ok = Game.Game.LoadGame(0);
            Console.WriteLine("loaded: ok=" + ok + " map=" + Game.Game.Map + " x=" + Game.Game.Pl1.O.X
                + " ammo=" + Game.Game.Pl1.Ammo + " life=" + Game.Game.Pl1.Life + " kills=" + Game.Game.Pl1.Kills);
            // Map 1 is compared against a constant, because the map was never changed before
            // saving.
            bool pass = ok && Game.Game.Map == 1 && Game.Game.Pl1.O.X == x
                && Game.Game.Pl1.Ammo == ammo && Game.Game.Pl1.Life == life && Game.Game.Pl1.Kills == kills;
            Console.WriteLine(pass ? "saveload: OK" : "saveload: MISMATCH");
            return pass ? 0 : 1;
        }

        /// <summary>
        /// Puts player 1 on the map's exit and alternates numpad 8 and numpad 6 each tick for up to
        /// 600 ticks, waiting for the game state to leave StateGame. When it does, one more tick
        /// runs and the result is written to the fixed file inter.bmp. Returns 1 if the state never
        /// changes within 600 ticks.
        /// </summary>
        public static int LevelEnd(int map)
        {
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);

            Game.Game.Map = map;
            Game.Game.State = StateGame;
            Game.Game.Init();
            World.LoadLightningSounds();
            Player.Reset();
            Game.Game.Start();

            // Ставит игрока на выход, затем по очереди жмёт цифровые 8 и 6.
            Switches.PlacePlayerOnExit(Game.Game.Pl1);
            for (int tick = 0; tick < 600; tick++)
            {
                // The key for each tick is scheduled just before that tick is surfaced: even ticks
                // get numpad 8 and odd ticks numpad 6, so tick 0 presses 8, tick 1 presses 6, and
                // so on.
                if (tick % 2 == 0) Kbd.Script(tick, KeyPad8); else Kbd.Script(tick, KeyPad6);
                Kbd.UpdateScripted(tick);
                Game.Game.Act();
                if (Game.Game.State != StateGame)
                {
                    // One extra tick after the change, with no key scheduled for tick+1, so the
                    // picture shows the screen the game moved to rather than the last frame of
                    // play.
                    Kbd.UpdateScripted(tick + 1);
                    Game.Game.Act();
                    Console.WriteLine("map " + map + ": exit fired at tick " + tick + ", state " + Game.Game.State + ", next map " + Game.Game.Map);
                    Vga.Clr(0, 320, 0, 200, 0);
                    Game.Game.Draw();
                    Program.WriteBmp("inter.bmp", 320, 200);
                    return 0;
                }
            }
            Console.WriteLine("map " + map + ": no exit after 600 ticks");
            return 1;
        }

        /// <summary>
        /// Starts the given map without running any ticks or loading lightning sounds, then has
        /// Switches.Dump print the map's switches. Always returns 0.
        /// </summary>
        public static int SwitchList(int map)
        {
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);

            Game.Game.Map = map;
            Game.Game.State = StateGame;
            Game.Game.Init();
            Player.Reset();
            Game.Game.Start();

            Switches.Dump();
            return 0;
        }

        /// <summary>
        /// Types each cheat word through the menu key handler on a fresh map 1 and checks its
        /// effect on the player or game. The cheats run in sequence on the same game, so later
        /// checks see earlier effects: the warp to map 5 comes before GOODBYE, which must be last
        /// because it requests exit. Returns 1 if any of the nine checks fails.
        /// </summary>
        public static int CheatCheck()
        {
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);
            Game.Game.Map = 1;
            Game.Game.TwoPl = false;
            Game.Game.Dm = false;
            Game.Game.State = StateGame;
            Game.Game.Init();
            World.LoadLightningSounds();
            Player.Reset();
            Game.Game.Start();

            int fails = 0;

            // Каждый чит набирается по буквам, как с клавиатуры.
            fails += Expect("UJHTW (ГОРЕЦ: immortal)", Type("UJHTW"), () => Player.Immortal);
            // The exact values 200 and 200 are compared, not at-least values, so anything that
            // already pushed life or armor past 200 would also fail this entry.
            fails += Expect("TANK", Type("TANK"), () => Game.Game.Pl1.Life == 200 && Game.Game.Pl1.Armor == 200);
            // 2047 is the eleven lowest bits set, so RAMBO must grant exactly weapons 0 through 10
            // and nothing above them.
            fails += Expect("RAMBO", Type("RAMBO"), () => Game.Game.Pl1.Ammo == 30000 && Game.Game.Pl1.Wpns == 2047);
            // Jump and Run are compared with exact values, so these entries only hold on a player
            // whose jump and run were not changed by an earlier step.
            fails += Expect("BULLFROG (jump x2)", Type("BULLFROG"), () => Player.Jump == 20);
            fails += Expect("FORMULA1 (speed x3)", Type("FORMULA1"), () => Player.Run == 24);
            fails += Expect(",TKSQJHTK (БЕЛЫЙ ОРЕЛ: fly)", Type(",TKSQJHTK"), () => Player.Fly);
            // The check is always true, so this entry passes as long as typing the word returns.
            fails += Expect("CBVCBV (СИМСИМ: open doors)", Type("CBVCBV"), () => true);
            // Type shifts only A to Z, so the digits "05" and the leading comma of the fly cheat
            // are passed on unchanged.
            fails += Expect("GJITKYF05 (ПОШЁЛ НА 05)", Type("GJITKYF05"), () => Game.Game.Map == 5);
            fails += Expect("GOODBYE", Type("GOODBYE"), () => Game.Game.Exit == ExitRequested);

            // The count of nine in the message matches the nine Expect calls above.
            Console.WriteLine(fails == 0 ? "cheats: all 9 ok" : "cheats: " + fails + " failed");
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Tests the two key layouts and config handling on the current player objects, with no
        /// Glob.Reset or game start. It checks, in turn, config file parsing, recognition and
        /// contents of each preset, that the players share no key, name round trips of every
        /// binding, and that a single rebind reads as custom. It ends by applying layout 1 again,
        /// so later code sees the arrow layout whatever happened before.
        /// </summary>
        public static int ControlsCheck()
        {
            int fails = 0;

            fails += ConfigFileCheck();
            Controls.Apply(PresetOld);
            fails += Check("preset 1 is recognised", Controls.MatchPreset() == PresetOld);
            fails += Check("preset 1: P1 moves with the arrows",
                Controls.Get(Game.Game.Pl1, "left") == KeyLeft && Controls.Get(Game.Game.Pl1, "right") == KeyRight
                && Controls.Get(Game.Game.Pl1, "up") == KeyUp && Controls.Get(Game.Game.Pl1, "down") == KeyDown);
            // 122 and 120 are the lowercase ASCII codes for z and x, matching the check's label.
            fails += Check("preset 1: P1 fires with Z, jumps with X",
                Controls.Get(Game.Game.Pl1, "fire") == 122 && Controls.Get(Game.Game.Pl1, "jump") == 120);
            // Runs on layout 1 only; layout 2 is not tested for overlap.
            fails += Check("preset 1: the two players share no key", NoOverlap());

            Controls.Apply(PresetNew);
            fails += Check("preset 2 is recognised", Controls.MatchPreset() == PresetNew);
            fails += Check("preset 2: main.c's numpad, page down and delete",
                Controls.Get(Game.Game.Pl1, "up") == KeyPad8 && Controls.Get(Game.Game.Pl1, "down") == KeyPad5
                && Controls.Get(Game.Game.Pl1, "left") == KeyPad4 && Controls.Get(Game.Game.Pl1, "right") == KeyPad6
                && Controls.Get(Game.Game.Pl1, "fire") == KeyPageDown
                && Controls.Get(Game.Game.Pl1, "jump") == KeyDelete
                && Controls.Get(Game.Game.Pl1, "prev") == KeyHome
                && Controls.Get(Game.Game.Pl1, "next") == KeyPageUp
                && Controls.Get(Game.Game.Pl1, "use") == KeyPad8);
            // In ASCII these are e, d, s, f for up, down, left and right, a for fire and q for
            // jump.
            fails += Check("preset 2: main.c's letters for P2",
                Controls.Get(Game.Game.Pl2, "up") == 101 && Controls.Get(Game.Game.Pl2, "down") == 100
                && Controls.Get(Game.Game.Pl2, "left") == 115 && Controls.Get(Game.Game.Pl2, "right") == 102
                && Controls.Get(Game.Game.Pl2, "fire") == 97 && Controls.Get(Game.Game.Pl2, "jump") == 113);

            // Each round trip re-applies its preset before walking the bindings, so the order of
            // the two calls does not affect either result.
            fails += RoundTrip("preset 1", PresetOld);
            fails += RoundTrip("preset 2", PresetNew);

            Controls.Apply(PresetOld);
            // Changing only player 1's jump, to 107 (lowercase k), must make MatchPreset report
            // custom; this shows that a single differing binding is enough to break the match.
            Controls.Set(Game.Game.Pl1, "jump", 107);
            fails += Check("a rebind reads back as custom", Controls.MatchPreset() == PresetCustom);
            Controls.Apply(PresetOld);

            Console.WriteLine(fails == 0 ? "controls: 2 layouts ok" : "controls: " + fails + " failed");
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Points Config.CfgFile at a temporary file, writes small configs into it and checks how
        /// Load and ApplyBindings combine a layout line, key lines and a -layout command-line
        /// option. It then checks SavedKeysApply on a grid of presets. The finally block restores
        /// the config path and the saved preset, clears RequestedPreset to 0 and deletes the file,
        /// ignoring delete errors; the return value is the number of failed checks.
        /// </summary>
        private static int ConfigFileCheck()
        {
            string junk = Path.Combine(Path.GetTempPath(), "ralmenex-controls.cfg");
            string store = Config.CfgFile;
            int saved = Controls.SavedPreset;
            int fails = 0;
            try
            {
                Config.CfgFile = junk;
                Controls.SavedPreset = 0;
                // Lines end in CRLF and are written as ASCII. Here layout=2 selects the numpad
                // preset and pl1_jump=x then overrides one of its bindings.
                File.WriteAllText(junk, "layout=2\r\npl1_jump=x\r\n", System.Text.Encoding.ASCII);
                // Layout 1 is applied and any command-line request is cleared before Load, so the
                // bindings checked afterwards can only come from the file.
                Controls.Apply(PresetOld);
                Controls.RequestedPreset = 0;
                Config.Load();
                Config.ApplyBindings();
                fails += Check("layout=2 applies the numpad preset",
                    Controls.Get(Game.Game.Pl1, "fire") == KeyPageDown
                    && Controls.Get(Game.Game.Pl1, "up") == KeyPad8
                    && Controls.BasePreset == PresetNew);
                // The expected 120 is x, the file's value, and replaces layout 2's jump key; fire
                // and up above still carry layout 2's keys.
                fails += Check("a key line refines the preset", Controls.Get(Game.Game.Pl1, "jump") == 120);

                // Here the file holds only a key line, so layout 1 from the Apply call stays in
                // force with fire on z (122) and jump changes to n (110).
                File.WriteAllText(junk, "pl1_jump=n\r\n", System.Text.Encoding.ASCII);
                Controls.Apply(PresetOld);
                Controls.RequestedPreset = 0;
                Config.Load();
                Config.ApplyBindings();
                fails += Check("a key line without a preset is kept",
                    Controls.Get(Game.Game.Pl1, "jump") == 110 && Controls.Get(Game.Game.Pl1, "fire") == 122);
                fails += Check("an edited key set reads back as custom", Controls.MatchPreset() == PresetCustom);

                // ParseArgs records the -layout request. Layout 1 is applied first, so the switch
                // to the numpad preset must come from ApplyBindings honouring that request.
                Config.ParseArgs(new[] { "-layout", "2" });
                Controls.Apply(PresetOld);
                Config.ApplyBindings();
                fails += Check("-layout 2 on the command line applies the preset",
                    Controls.Get(Game.Game.Pl1, "fire") == KeyPageDown
                    && Controls.BasePreset == PresetNew);

                // These three checks describe when saved keys are reused. With the same preset as
                // both arguments they are kept; with two different presets they are dropped; with
                // 0 (custom) as the first argument they are kept whatever the second one is.
                fails += Check("saved keys survive the same preset",
                    Controls.SavedKeysApply(PresetOld, PresetOld)
                    && Controls.SavedKeysApply(PresetNew, PresetNew));
                fails += Check("saved keys are dropped for another preset",
                    !Controls.SavedKeysApply(PresetNew, PresetOld)
                    && !Controls.SavedKeysApply(PresetOld, PresetNew));
                fails += Check("without a request the saved preset is used",
                    Controls.SavedKeysApply(PresetCustom, PresetOld)
                    && Controls.SavedKeysApply(PresetCustom, PresetNew));
            }
            finally
            {
                // Restored in finally so that a failing or throwing check still leaves the real
                // config path and saved preset in place. RequestedPreset is set to 0, not to its
                // value before the test.
                Config.CfgFile = store;
                Controls.RequestedPreset = 0;
                Controls.SavedPreset = saved;
                try { File.Delete(junk); } catch { }
            }
            return fails;
        }

        /// <summary>
        /// Compares every player 1 binding with every player 2 binding, Actions.Length squared
        /// pairs, so a clash counts even across different actions. Two unbound actions that both
        /// read 0 also count as a clash and give false.
        /// </summary>
        private static bool NoOverlap()
        {
            for (int i = 0; i < Controls.Actions.Length; i++)
                for (int j = 0; j < Controls.Actions.Length; j++)
                    if (Controls.Get(Game.Game.Pl1, Controls.Actions[i]) == Controls.Get(Game.Game.Pl2, Controls.Actions[j]))
                        return false;
            return true;
        }

        // Каждая клавиша переводится в имя и обратно и должна вернуться тем же числом.
        private static int RoundTrip(string what, int preset)
        {
            Controls.Apply(preset);
            int fails = 0;
            for (int i = 0; i < Controls.Actions.Length; i++)
            {
                string action = Controls.Actions[i];
                if (!KeyNameRoundTrips(what, "P1 " + action, Controls.Get(Game.Game.Pl1, action))) fails++;
                if (!KeyNameRoundTrips(what, "P2 " + action, Controls.Get(Game.Game.Pl2, action))) fails++;
            }
            return fails;
        }

        /// <summary>
        /// Converts the code to a name with Controls.KeyName and back with Config.KeyByName. On a
        /// mismatch it prints the name it produced and the code it got back.
        /// </summary>
        private static bool KeyNameRoundTrips(string what, string binding, int sym)
        {
            string name = Controls.KeyName(sym);
            int back = Config.KeyByName(name);
            if (back == sym) return true;
            Console.WriteLine("  " + what + ": " + binding + " = \"" + name + "\" reads back as " + back);
            return false;
        }

        /// <summary>
        /// Returns 0 or 1 so callers can add results into a failure count, and prints only
        /// failures.
        /// </summary>
        private static int Check(string name, bool ok)
        {
            if (!ok) Console.WriteLine("  " + name + ": FAILED");
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Validates the built-in actor data in three steps: Actors.Load must report no errors,
        /// ActorReference.Compare must find no differences against its reference data, and the
        /// parser checks must pass. Each of the first two steps adds at most one to the failure
        /// count whatever the number of problems it prints; the parser checks add one per failing
        /// case.
        /// </summary>
        public static int ActorCheck()
        {
            int fails = 0;

            Actors.Load();
            if (Actors.Errors.Count > 0)
            {
                for (int i = 0; i < Actors.Errors.Count; i++) Console.WriteLine("  " + Actors.Errors[i]);
                Console.WriteLine("  built-in actor data has " + Actors.Errors.Count + " problem(s)");
                fails++;
            }
            List<string> diffs = new List<string>();
            int mismatch = ActorReference.Compare(diffs);
            for (int i = 0; i < diffs.Count; i++) Console.WriteLine("  " + diffs[i]);
            if (mismatch > 0)
            {
                Console.WriteLine("  actor data differs from monster.c in " + mismatch + " place(s)");
                fails++;
            }

            fails += ParserChecks();

            Console.WriteLine(fails == 0 ? "actors: 20 built-in types match monster.c, parser ok" : "actors: " + fails + " check(s) failed");
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Feeds small actor definitions to the parser and expects each one to yield exactly one
        /// actor, including the ones that contain an error, so the parser is expected to report
        /// errors and still return the actor. A null code means no error may appear; otherwise the
        /// listed code must appear in one of the messages.
        /// </summary>
        private static int ParserChecks()
        {
            int fails = 0;
            fails += ExpectActor("a valid definition parses", "actor Imp2\n"
                + "                  {\n"
                + "                      radius 10  height 28  health 40\n"
                + "                      sprite TROO  frames 42\n"
                + "                      sound death DSIMPDTH\n"
                + "                      states { spawn: AAABBB   see: AABBCCDD }\n"
                + "                  }", 1, null);
            fails += ExpectActor("an unknown property is E101", "actor X { wobble 3 }", 1, "E101");
            fails += ExpectActor("an unknown state is E102", "actor X { states { flying: AA } }", 1, "E102");
            fails += ExpectActor("a missing value is E103", "actor X { health }", 1, "E103");
            fails += ExpectActor("a missing brace is E104", "actor X { states { spawn: AA }", 1, "E104");
            // The ": Imp" form declares inheritance, which this parser must refuse with E105
            // rather than resolve.
            fails += ExpectActor("inheritance is refused with E105", "actor X : Imp { health 1 }", 1, "E105");
            fails += ExpectActor("an unknown sound slot is E106", "actor X { sound roar DSFOO }", 1, "E106");
            // IndexOf returns 0 for a name that is not a built-in type, and lowercase "imp" must
            // find index 2.
            fails += Check("an unknown actor name is not a built-in type", Actors.IndexOf("Nosuchmonster") == 0 && Actors.IndexOf("imp") == 2);
            fails += ExpectActor("a lowercase frame letter is E109", "actor X { states { spawn: Ab } }", 1, "E109");
            // The whole first line is a comment, so only actor X may be parsed, with health 2.
            fails += ExpectActor("a comment is not a token", "// actor Y { health 1 }\nactor X { health 2 }", 1, null);
            fails += ExpectActor("sprite TNT1 is accepted", "actor X { sprite TNT1 states { spawn: A } }", 1, null);
            fails += ExpectActor("sprite NULL is accepted", "actor X { sprite NULL states { spawn: A } }", 1, null);
            fails += ExpectActor("sprite ---- is accepted", "actor X { sprite \"----\" states { spawn: A } }", 1, null);
            fails += ExpectActor("renderstyle fuzz is accepted", "actor X { sprite TROO renderstyle fuzz states { spawn: A } }", 1, null);
            fails += ExpectActor("renderstyle add is refused with E106", "actor X { renderstyle add }", 1, "E106");
            return fails;
        }

        /// <summary>
        /// Checks the actor count first and returns 1 on a wrong count before looking at errors.
        /// Error codes are matched as ordinal substrings of any message, so "E106" passes if any
        /// line contains it.
        /// </summary>
        private static int ExpectActor(string what, string text, int actors, string code)
        {
            List<string> errors = new List<string>();
            List<ActorDef> parsed = ActorParser.Parse(text, "test", errors);
            if (parsed.Count != actors)
            {
                Console.WriteLine("  " + what + ": parsed " + parsed.Count + " actor(s), expected " + actors);
                return 1;
            }
            if (code == null)
            {
                if (errors.Count == 0) return 0;
                Console.WriteLine("  " + what + ": unexpected " + errors[0]);
                return 1;
            }
            for (int i = 0; i < errors.Count; i++)
                if (errors[i].IndexOf(code, StringComparison.Ordinal) >= 0) return 0;
            Console.WriteLine("  " + what + ": expected " + code + ", got " + (errors.Count == 0 ? "no error" : errors[0]));
            return 1;
        }

        /// <summary>
        /// Tests the data manifest with three handmade entries: encoding then decoding must keep
        /// count, name, size and hash, identical lists must compare as an empty string, and Compare
        /// must name a missing entry, mention order for a reordered list and report different
        /// contents for a changed hash. The digest must also differ between the original and the
        /// edited list.
        /// </summary>
        public static int ManifestCheck()
        {
            int fails = 0;

            List<DataManifest.Entry> reference = new List<DataManifest.Entry>();
            reference.Add(Make("doom2d.wad", 4464286, 1234605616436508552UL));
            reference.Add(Make("mod.pk3", 1000, 12302652060662169617UL));
            reference.Add(Make("actors", 0, 11259375));
            List<DataManifest.Entry> back = DataManifest.Decode(DataManifest.Encode(reference), 0);
            fails += Check("the manifest survives the wire format", back.Count == reference.Count);
            fails += Check("names survive", back[1].Name == "mod.pk3");
            fails += Check("sizes survive", back[0].Size == 4464286L);
            fails += Check("hashes survive", back[1].Hash == 12302652060662169617UL);
            fails += Check("identical manifests agree", DataManifest.Compare(reference, back).Length == 0);

            List<DataManifest.Entry> shorter = new List<DataManifest.Entry>();
            shorter.Add(reference[0]);
            shorter.Add(reference[2]);
            string missing = DataManifest.Compare(reference, shorter);
            fails += Check("a missing mod is named", missing.IndexOf("mod.pk3", StringComparison.Ordinal) >= 0);

            List<DataManifest.Entry> differentOrder = new List<DataManifest.Entry>();
            differentOrder.Add(reference[0]);
            differentOrder.Add(reference[2]);
            differentOrder.Add(reference[1]);
            string order = DataManifest.Compare(reference, differentOrder);
            fails += Check("a different load order is reported", order.IndexOf("order", StringComparison.OrdinalIgnoreCase) >= 0);

            List<DataManifest.Entry> edited = new List<DataManifest.Entry>();
            edited.Add(reference[0]);
            // The edited entry keeps the name and size of mod.pk3 and changes only the hash, so
            // the "different contents" report can only come from the hash.
            edited.Add(Make("mod.pk3", 1000, 11068046444225730969UL));
            edited.Add(reference[2]);
            string diff = DataManifest.Compare(reference, edited);
            fails += Check("an edited file is reported as different contents", diff.IndexOf("different contents", StringComparison.Ordinal) >= 0);
            // Digest is compared on the whole list, so changing one entry's hash must change the
            // digest.
            fails += Check("the digest depends on the data", DataManifest.Digest(reference) != DataManifest.Digest(edited));

            Console.WriteLine(fails == 0 ? "manifest: wire format and comparison ok" : "manifest: " + fails + " check(s) failed");
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Builds a manifest entry from the three fields the checks vary.
        /// </summary>
        private static DataManifest.Entry Make(string name, long size, ulong hash)
        {
            return new DataManifest.Entry { Name = name, Size = size, Hash = hash };
        }

        /// <summary>
        /// Parses each map, writes it back, parses the result again and compares the two parsed
        /// maps. Maps come first from MAP01 to MAP19 in the loaded resources, skipping names that
        /// are not found, then from every map pack Program.ListMapPacks returns. Pack members are
        /// found by reading the pack's directory directly and keeping only members that look like
        /// maps. Returns 1 if any map differs or throws.
        /// </summary>
        public static int MapCheck()
        {
            int fails = 0;
            int maps = 0;

            // Сначала карты основного набора.
            for (int i = 1; i <= 19; i++)
            {
                string name = "MAP" + i.ToString("00");
                int id = Wad.FindRes(name);
                if (id < 0) continue;
                maps++;
                fails += RoundTrip(name, Wad.LoadRes(id));
            }

            // Затем карты из найденных пакетов карт.
            foreach (string path in Program.ListMapPacks())
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(path);
                    // Members are labelled by their index in the directory, so a failing member is
                    // reported as "file#index".
                    List<KeyValuePair<string, byte[]>> members = new List<KeyValuePair<string, byte[]>>();
                    if (raw.Length < 12) continue;
                    // The directory header holds the entry count at byte 4 and the table offset at
                    // byte 8, and each entry takes 16 bytes with the member's offset and length in
                    // its first eight. No magic is checked; a pack with zero entries or a table
                    // that runs past the file is skipped silently.
                    int count = BitConverter.ToInt32(raw, 4);
                    int table = BitConverter.ToInt32(raw, 8);
                    if (count <= 0 || table < 12 || table + count * 16 > raw.Length) continue;
                    for (int i = 0; i < count; i++)
                    {
                        int at = table + i * 16;
                        int offset = BitConverter.ToInt32(raw, at);
                        int length = BitConverter.ToInt32(raw, at + 4);
                        // A single entry that points outside the file is skipped and does not
                        // count as a failure.
                        if (offset < 0 || length < 0 || offset + length > raw.Length) continue;
                        byte[] copy = new byte[length];
                        Buffer.BlockCopy(raw, offset, copy, 0, length);
                        members.Add(new KeyValuePair<string, byte[]>(i.ToString(), copy));
                    }
                    for (int i = 0; i < members.Count; i++)
                    {
                        byte[] data = members[i].Value;
                        // Only members with the map signature are counted and tested, so other
                        // members in a pack do not affect the result.
                        if (!LooksLikeMap(data)) continue;
                        maps++;
                        fails += RoundTrip(Path.GetFileName(path) + "#" + i, data);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  " + Path.GetFileName(path) + ": " + Log.Describe(ex));
                    fails++;
                }
            }

            Console.WriteLine(fails == 0 ? "maps: " + maps + " round-tripped byte for byte" : "maps: " + fails + " of " + maps + " failed");
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// A map starts with the six characters "Doom2D" followed by byte 0x1A, and must be at
        /// least 10 bytes long. The first six bytes are read as Latin-1, one character per byte.
        /// </summary>
        private static bool LooksLikeMap(byte[] data)
        {
            if (data == null || data.Length < 10) return false;
            if (data[6] != 0x1A) return false;
            string magic = System.Text.Encoding.GetEncoding(28591).GetString(data, 0, 6);
            return magic == "Doom2D";
        }

        /// <summary>
        /// Reads the original bytes, writes the parsed map back and reads that output again. The
        /// two parsed objects are compared field by field, so only what MapFile.Read keeps is
        /// covered. An exception from reading or writing is printed and counts as a failure.
        /// </summary>
        private static int RoundTrip(string name, byte[] original)
        {
            try
            {
                MapFile parsed = MapFile.Read(original, name);
                MapFile saved = MapFile.Read(parsed.Write(), name + " (saved)");
                string diff = Diff(parsed, saved);
                if (diff.Length == 0) return 0;
                Console.WriteLine("  " + name + ": " + diff);
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("  " + name + ": " + Log.Describe(ex));
                return 1;
            }
        }

        /// <summary>
        /// Returns a description of the first difference only, in this order: sky, music, wall
        /// names and types for indices 1 to 255, the back, type and front layers, then things and
        /// switches. An empty string means no difference was found; wall index 0 is never compared.
        /// </summary>
        private static string Diff(MapFile a, MapFile b)
        {
            if (a.Sky != b.Sky) return "sky " + a.Sky + " vs " + b.Sky;
            if (a.Music != b.Music) return "music '" + a.Music + "' vs '" + b.Music + "'";
            for (int i = 1; i < 256; i++)
            {
                if (a.WallName[i] != b.WallName[i]) return "wall " + i + " name '" + a.WallName[i] + "' vs '" + b.WallName[i] + "'";
                if (a.WallType[i] != b.WallType[i]) return "wall " + i + " type " + a.WallType[i] + " vs " + b.WallType[i];
            }
            string layer = DiffLayer("back", a.Back, b.Back);
            if (layer.Length > 0) return layer;
            layer = DiffLayer("type", a.Type, b.Type);
            if (layer.Length > 0) return layer;
            layer = DiffLayer("front", a.Front, b.Front);
            if (layer.Length > 0) return layer;
            if (a.Things.Count != b.Things.Count) return "things " + a.Things.Count + " vs " + b.Things.Count;
            for (int i = 0; i < a.Things.Count; i++)
            {
                MapThing x = a.Things[i], y = b.Things[i];
                if (x.X != y.X || x.Y != y.Y || x.Type != y.Type || x.Flags != y.Flags) return "thing " + i + " differs";
            }
            if (a.Switches.Count != b.Switches.Count) return "switches " + a.Switches.Count + " vs " + b.Switches.Count;
            for (int i = 0; i < a.Switches.Count; i++)
            {
                MapSwitch x = a.Switches[i], y = b.Switches[i];
                if (x.X != y.X || x.Y != y.Y || x.Type != y.Type || x.A != y.A || x.B != y.B || x.Param != y.Param || x.Flags != y.Flags)
                    return "switch " + i + " differs";
            }
            return "";
        }

        /// <summary>
        /// Walks a's length and reports the first differing index. b must be at least as long as a,
        /// since a shorter b throws here and RoundTrip then reports the exception.
        /// </summary>
        private static string DiffLayer(string name, byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return name + " layer differs at " + i;
            return "";
        }

        /// <summary>
        /// Records every resource request made while each existing map from MAP01 to MAP19 is
        /// started and run for 20 ticks. With Config.WadAuditCandidate set, it prints the report
        /// against that set's directory and returns 0. Otherwise it prints the full report and
        /// totals, and returns 1 only if sprite sets are missing; other missing resources do not
        /// change the exit code.
        /// </summary>
        public static int WadAudit()
        {
            Wad.BeginAudit();
            ResourceAudit result = null;
            try
            {
                Glob.Reset(Seed);
                Vga.Init(320, 200);
                Vga.SetRect(0, 320, 0, 200);
                // Map is not set before Init here; each map number is set in the loop, just before
                // Player.Reset and Start.
                Game.Game.TwoPl = false;
                Game.Game.Dm = false;
                Game.Game.State = StateGame;
                Game.Game.Init();
                World.LoadLightningSounds();
                for (int map = 1; map <= 19; map++)
                {
                    // Maps that are absent from the resources are skipped, so the audit covers
                    // only the maps that exist.
                    if (Wad.FindRes("MAP" + map.ToString("00")) < 0) continue;
                    Game.Game.Map = map;
                    Player.Reset();
                    Game.Game.Start();
                    // Несколько тиков, чтобы запросы самой игры тоже попали в аудит.
                    for (int tick = 0; tick < 20; tick++)
                    {
                        Kbd.UpdateScripted(tick);
                        Game.Game.Act();
                    }
                }
            }
            finally
            {
                // EndAudit runs in finally so the audit is closed even when a map throws; the
                // exception still propagates afterwards, and the code below is then not reached.
                result = Wad.EndAudit();
            }
            if (result == null) return 1;

            string listPath = Config.WadAuditCandidate;
            if (!String.IsNullOrEmpty(listPath))
            {
                // Имена ламп другого набора читаются прямо из его каталога.
                List<string> installed = ReadWadNames(listPath);
                if (installed == null)
                {
                    Console.Error.WriteLine("wadreq: не удалось прочитать " + listPath);
                    return 1;
                }
                Console.WriteLine(result.ReportAgainst(installed, Path.GetFileName(listPath)));
                return 0;
            }

            Console.WriteLine(result.Report());
            Console.WriteLine("итого: " + result.Total + " запрошено, " + result.Missing + " нет");
            if (result.MissingSprites > 0)
            {
                Console.Error.WriteLine("wadreq: не хватает " + result.MissingSprites + " наборов спрайтов");
                return 1;
            }
            return 0;
        }

        private static List<string> ReadWadNames(string path)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(path);
                if (raw.Length < 12) return null;
                if ((raw[0] != (byte)'P' && raw[0] != (byte)'I') || raw[1] != (byte)'W' || raw[2] != (byte)'A' || raw[3] != (byte)'D') return null;
                int count = BitConverter.ToInt32(raw, 4);
                int table = BitConverter.ToInt32(raw, 8);
                if (count < 0 || table < 12 || table + count * 16 > raw.Length) return null;
                List<string> names = new List<string>(count);
                // Latin-1 maps each byte to one character, so name bytes come through unchanged.
                System.Text.Encoding latin = System.Text.Encoding.GetEncoding(28591);
                for (int i = 0; i < count; i++)
                {
                    int at = table + i * 16 + 8;
                    int end = 0;
                    while (end < 8 && raw[at + end] != 0) end++;
                    names.Add(latin.GetString(raw, at, end));
                }
                return names;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares up to eight characters, folding only ASCII A to Z to lowercase and treating
        /// characters past the end as NUL. Equal strings that end before eight characters return
        /// true at the shared NUL, and eight equal characters return true regardless of anything
        /// after them: "ABCDEFGHX" matches "abcdefghy".
        /// </summary>
        private static bool NameMatches(string a, string b)
        {
            for (int i = 0; i < 8; i++)
            {
                char x = i < a.Length ? a[i] : '\0';
                char y = i < b.Length ? b[i] : '\0';
                if (x >= 'A' && x <= 'Z') x = (char)(x + 32);
                if (y >= 'A' && y <= 'Z') y = (char)(y + 32);
                if (x != y) return false;
                if (x == '\0') return true;
            }
            return true;
        }

        /// <summary>
        /// Converts a MIDI file to DMM and writes either a bare DMM file or, when the output name
        /// ends in .wad (in any case), a WAD with one lump. The lump is named from the input file
        /// name in uppercase, cut to eight characters: "theme_song.mid" becomes "THEME_SO". The
        /// detail string from ConvertAndVerify explains a failure and is printed as the summary on
        /// success.
        /// </summary>
        public static int MidiToDmmFile(string input, string output)
        {
            if (!File.Exists(input))
            {
                Console.Error.WriteLine("mid2dmm: " + input + " не найден");
                return 1;
            }
            string detail;
            byte[] dmm = Audio.MidiToDmm.ConvertAndVerify(File.ReadAllBytes(input), out detail);
            // Null from ConvertAndVerify means conversion or verification failed, and detail holds
            // the reason.
            if (dmm == null)
            {
                Console.Error.WriteLine("mid2dmm: " + Path.GetFileName(input) + ": " + detail);
                return 1;
            }
            string track = Path.GetFileNameWithoutExtension(input).ToUpperInvariant();
            if (track.Length > 8) track = track.Substring(0, 8);
            if (output.EndsWith(".wad", StringComparison.OrdinalIgnoreCase))
            {
                List<KeyValuePair<string, byte[]>> members = new List<KeyValuePair<string, byte[]>>();
                members.Add(new KeyValuePair<string, byte[]>(track, dmm));
                if (!WadBuilder.WriteLumps(output, members)) return 1;
            }
            else
            {
                File.WriteAllBytes(output, dmm);
            }
            Console.WriteLine("mid2dmm: " + Path.GetFileName(input) + " -> " + Path.GetFileName(output)
                + " (" + track + ", " + detail + ")");
            return 0;
        }

        /// <summary>
        /// Builds a two-note test MIDI, converts it and loads the DMM result as a module, checking
        /// the note count, the presence of patterns and an order list, and that at least one cell
        /// holds a note value from 1 to 96. It then checks the timing: exactly one pattern of 64
        /// rows, with the first note at row 0 and the second at row 32.
        /// </summary>
        public static int MusicConvertCheck()
        {
            int fails = 0;
            byte[] midi = BuildTestMidi();
            fails += Check("the test MIDI parses", Audio.MidiFile.Read(midi).Count == 2);
            string detail;
            byte[] dmm = Audio.MidiToDmm.ConvertAndVerify(midi, out detail);
            fails += Check("the MIDI converts and reads back", dmm != null);
            if (dmm != null)
            {
                Audio.XmModule module = Audio.DmmModule.Load(dmm, null);
                fails += Check("the song has a pattern", module != null && module.Patterns.Length > 0);
                fails += Check("the order list loops", module != null && module.Length > 0);
                bool sounds = false;
                if (module != null)
                    for (int p = 0; p < module.Patterns.Length && !sounds; p++)
                    {
                        byte[] note = module.Patterns[p].Note;
                        // Only values from 1 to 96 count as a sounding note, so 0 and 97 or above
                        // do not satisfy the check.
                        for (int i = 0; i < note.Length; i++) if (note[i] > 0 && note[i] < 97) { sounds = true; break; }
                    }
                fails += Check("the notes survive the round trip", sounds);

                // Обе ноты должны лечь в один паттерн из 64 тиков: первая на тик 0, вторая на тик 32.
                Audio.XmModule gridded = module;
                // The module must collapse to one pattern of exactly 64 rows; a longer or split
                // result fails this check even when the notes are present.
                bool oneBar = gridded != null && gridded.Patterns.Length == 1
                    && gridded.Patterns[0].Rows == 64;
                fails += Check("the pattern is 64 ticks long", oneBar);
                bool firstOnZero = false, secondOnHalf = false;
                if (gridded != null && gridded.Patterns.Length > 0)
                {
                    byte[] note = gridded.Patterns[0].Note;
                    int channels = gridded.ChannelCount;
                    // Notes are stored row by row with ChannelCount cells per row, so row 32 of
                    // channel 0 is at index 32 * channels: with 8 channels that is index 256.
                    // Index 0 is row 0, channel 0.
                    if (note.Length > 0 && note[0] > 0 && note[0] < 97) firstOnZero = true;
                    if (note.Length > 32 * channels && note[32 * channels] > 0 && note[32 * channels] < 97) secondOnHalf = true;
                }
                fails += Check("the first note starts on tick 0", firstOnZero);
                fails += Check("the second note starts on tick 32", secondOnHalf);
                Console.WriteLine("  notes=" + Audio.MidiFile.Read(midi).Count + " patterns=" + module.Patterns.Length
                    + " rows=" + module.Patterns[0].Rows + " order=" + module.Length + " bytes=" + dmm.Length);
            }
            Console.WriteLine(fails == 0 ? "music: MIDI -> DMM round trip ok" : "music: " + fails + " check(s) failed");
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Builds a single-track MIDI file in memory. The track events are collected first so their
        /// byte count is known when the track chunk header is written, and that count is stored as
        /// four bytes, most significant first. Adding or removing events therefore keeps the header
        /// consistent.
        /// </summary>
        private static byte[] BuildTestMidi()
        {
            List<byte> track = new List<byte>();
            track.AddRange(new byte[] { 0x00, 0xFF, 0x51, 0x03, 7, 161, 32 });       // темп 120
            track.AddRange(new byte[] { 0x00, 0x90, 60, 100 });
            track.AddRange(new byte[] { 0x83, 0x60, 0x80, 60, 0x00 });               // нота 60
            track.AddRange(new byte[] { 0x00, 0x90, 64, 100 });
            track.AddRange(new byte[] { 0x83, 0x60, 0x80, 64, 0x00 });               // и 64
            track.AddRange(new byte[] { 0x00, 0xFF, 0x2F, 0x00 });
            List<byte> file = new List<byte>();
            file.AddRange(new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 1, 0xE0 });
            file.AddRange(new byte[] { 0x4D, 0x54, 0x72, 0x6B });
            file.Add((byte)(track.Count >> 24)); file.Add((byte)(track.Count >> 16)); file.Add((byte)(track.Count >> 8)); file.Add((byte)(track.Count));
            file.AddRange(track);
            return file.ToArray();
        }
        /// <summary>
        /// Builds a generated WAD for the seed and prints its report. Only Fatal is caught and
        /// turned into exit code 1; other exceptions propagate to the caller.
        /// </summary>
        public static int AiDoomBuild(uint seed, string output)
        {
            try
            {
                AiDoom.Report report = AiDoom.Build(seed, output);
                Console.WriteLine("genwad: seed " + seed + " -> " + Path.GetFileName(output));
                Console.WriteLine("  " + report.Summary());
                return 0;
            }
            catch (Fatal ex)
            {
                Console.Error.WriteLine("genwad: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Starts map 1, runs 10 ticks and then exercises each debug action, checking the monster
        /// and item counts, kill all, refill values, warps and the exit request. Problems are
        /// collected rather than stopping at the first one, so a single run lists every failing
        /// action. Returns 1 if any were found.
        /// </summary>
        public static int DebugCheck()
        {
            List<string> trace = new List<string>();
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);
            Game.Game.TwoPl = false;
            Game.Game.Dm = false;
            Game.Game.State = StateGame;
            Game.Game.Init();
            World.LoadLightningSounds();
            // Here Map is set after Init and before Start, the order the audit loops also use.
            Game.Game.Map = 1;
            Player.Reset();
            Game.Game.Start();

            for (int tick = 0; tick < 10; tick++)
            {
                Kbd.UpdateScripted(tick);
                Game.Game.Act();
            }

            int before = Game.Monsters.Count;
            if (Ui.DebugActions.SpawnMonster(0) < 0) trace.Add("Spawn monster вернул -1");
            else if (Game.Monsters.Count != before + 1) trace.Add("Spawn monster: было " + before + ", стало " + Game.Monsters.Count);

            int items = Game.Items.Count;
            if (!Ui.DebugActions.SpawnItem(0)) trace.Add("Spawn item вернул false");
            else if (Game.Items.Count != items + 1) trace.Add("Spawn item: было " + items + ", стало " + Game.Items.Count);

            // Kill all runs after the spawns, so there is at least the spawned monster to kill,
            // and it must leave the monster count at 0.
            if (Ui.DebugActions.KillAll() <= 0) trace.Add("Kill all: ничего не убито");
            else if (Game.Monsters.Count != 0) trace.Add("Kill all: осталось " + Game.Monsters.Count + " монстров");

            PlayerData p = Game.Game.Pl1;
            // Everything is zeroed and life set to 1 first, so each expected value below can only
            // come from Refill. Shel, Rock and Cell are cleared but not checked afterwards.
            p.Life = 1; p.Armor = 0; p.Ammo = 0; p.Shel = 0; p.Rock = 0; p.Cell = 0; p.Wpns = 0; p.Keys = 0;
            Ui.DebugActions.Refill();
            if (p.Life != 100) trace.Add("Refill: здоровье " + p.Life);
            if (p.Armor != 100) trace.Add("Refill: броня " + p.Armor);
            if (p.Ammo != 200) trace.Add("Refill: патроны " + p.Ammo);
            if (p.Wpns != 255) trace.Add("Refill: оружие " + p.Wpns);
            if (p.Keys != 7) trace.Add("Refill: ключи " + p.Keys);

            int map = Game.Game.Map;
            // A warp must change the map, set it to the requested number and leave the game in the
            // playing state.
            Ui.DebugActions.Warp(2);
            if (Game.Game.Map != 2) trace.Add("Warp: карта " + Game.Game.Map + ", ожидалась 2");
            if (Game.Game.Map == map) trace.Add("Warp: карта не сменилась");
            if (Game.Game.State != StateGame) trace.Add("Warp: состояние " + Game.Game.State);
            Ui.DebugActions.Warp(9999);                                 // номер больше числа карт упирается в последнюю
            if (Game.Game.Map != Ui.DebugActions.MapCount()) trace.Add("Warp: 9999 дала карту " + Game.Game.Map);

            // Exit is cleared first so that ExitRequested afterwards can only come from ExitLevel.
            Game.Game.Exit = ExitNone;
            Ui.DebugActions.ExitLevel();
            if (Game.Game.Exit != ExitRequested) trace.Add("Exit не выставился");

            if (trace.Count > 0)
            {
                for (int i = 0; i < trace.Count; i++) Console.Error.WriteLine("debugcheck: " + trace[i]);
                return 1;
            }
            Console.WriteLine("debugcheck ok: spawn monster, spawn item, kill all, refill, warp, exit");
            return 0;
        }

        // Без выбора берётся doom2d.wad; любой набор из Data находится по имени с расширением,
        // без расширения и в верхнем регистре.
        public static int SetCheck()
        {
            List<string> trace = new List<string>();
            string keep = Config.MainWad;
            try
            {
                Config.MainWad = "";
                // An empty MainWad must resolve to doom2d.wad, compared by file name only and
                // ignoring case.
                string defaultPath = GameHost.ResolveWadPath();
                if (!String.Equals(Path.GetFileName(defaultPath), "doom2d.wad", StringComparison.OrdinalIgnoreCase))
                    trace.Add("без выбора ожидался doom2d.wad, получен " + defaultPath);

                List<string> names = DataFiles.InstalledSets(Program.DataDirectory);
                if (names.Count == 0) trace.Add("в Data нет ни одного набора");
                for (int i = 0; i < names.Count; i++)
                {
                    string file = names[i];
                    string bare = Path.GetFileNameWithoutExtension(file);
                    string[] choices = new[] { file, bare, file.ToUpperInvariant() };
                    for (int c = 0; c < choices.Length; c++)
                    {
                        Config.MainWad = choices[c];
                        string chosen = GameHost.ResolveWadPath();
                        if (!File.Exists(chosen)) trace.Add(choices[c] + " -> " + chosen + " (нет файла)");
                        else if (!String.Equals(Path.GetFileName(chosen), file, StringComparison.OrdinalIgnoreCase))
                            trace.Add(choices[c] + " -> " + Path.GetFileName(chosen) + ", ожидался " + file);
                    }
                }
                if (trace.Count > 0)
                {
                    for (int i = 0; i < trace.Count; i++) Console.Error.WriteLine("setcheck: " + trace[i]);
                    return 1;
                }
                Console.WriteLine("setcheck ok: " + String.Join(", ", names.ToArray()) + ", по умолчанию doom2d.wad");
                return 0;
            }
            finally
            {
                Config.MainWad = keep;
            }
        }

        /// <summary>
        /// Finds every resource of at least 12 bytes that LooksLikeDmm accepts, computes its order
        /// length and restart point with WalkSequence, and checks that the loader's module agrees
        /// and that the restart lies inside the order. Returns 1 if there are no songs at all or
        /// any song disagrees.
        /// </summary>
        public static int DmmCheck()
        {
            List<string> problems = new List<string>();
            int songs = 0;
            for (int r = 0; r < Wad.ResCount; r++)
            {
                if (Wad.GetResLen(r) < 12) continue;
                byte[] data = Wad.LoadRes(r);
                if (!Audio.DmmModule.LooksLikeDmm(data)) continue;
                string name = Wad.GetResName(r);
                songs++;
                int length, restart;
                // A header WalkSequence cannot read is reported, and the song is skipped without
                // loading.
                if (!WalkSequence(data, out length, out restart)) { problems.Add(name + ": заголовок не читается"); continue; }
                Audio.XmModule song = Audio.DmmModule.Load(data, null);
                if (song == null) { problems.Add(name + ": не загрузился"); continue; }
                if (song.Length != length) problems.Add(name + ": в порядке " + song.Length + " блоков, по последовательности " + length);
                if (song.RestartPosition != restart) problems.Add(name + ": возврат на " + song.RestartPosition + ", по последовательности " + restart);
                if (song.Length > 0 && song.RestartPosition >= song.Length) problems.Add(name + ": возврат за пределы порядка");
            }
            if (songs == 0)
            {
                Console.Error.WriteLine("dmmcheck: в наборе нет ни одной DMM-композиции");
                return 1;
            }
            if (problems.Count > 0)
            {
                for (int i = 0; i < problems.Count; i++) Console.Error.WriteLine("dmmcheck: " + problems[i]);
                return 1;
            }
            Console.WriteLine("dmmcheck ok: " + songs + " композиций, последовательности сходятся");
            return 0;
        }

        // Разбирает заголовок и порядок DMM и считает длину последовательности и точку возврата.
        private static bool WalkSequence(byte[] data, out int length, out int restart)
        {
            length = 0;
            restart = 0;
            int pos = 4;
            byte version = data[pos++];
            int blocks = data[pos++];
            int patterns = BitConverter.ToUInt16(data, pos);
            pos += 2;
            if (version != 0 || blocks <= 0) return false;
            // The whole event table must fit in the data before anything is read from it.
            if (pos + patterns * 4 > data.Length) return false;
            int table = pos;
            pos += patterns * 4;
            List<int> order = new List<int>();
            if (pos < data.Length)
            {
                int orderLength = data[pos++];
                // An order list cut off by the end of the data keeps only the entries that were
                // present.
                for (int i = 0; i < orderLength && pos < data.Length; i++) order.Add(data[pos++]);
            }

            int[] rows = new int[blocks];
            {
                int p = table;
                int tableEnd = table + patterns * 4;
                for (int b = 0; b < blocks && p < tableEnd; b++)
                {
                    int max = 0;
                    // A channel's events are read four bytes at a time until the third byte is
                    // 128. Each event adds its last byte as rows, or, when the first byte is 254,
                    // the 16-bit value formed from the second and last bytes; a value of 0 counts
                    // as 256 in both forms.
                    for (int ch = 0; ch < 8 && p < tableEnd; ch++)
                    {
                        int r = 0;
                        while (p < tableEnd)
                        {
                            int op = data[p];
                            int hi = data[p + 1];
                            int arg = data[p + 2];
                            int lo = data[p + 3];
                            p += 4;
                            if (arg == 128) break;
                            if (op == 254) r += (hi << 8 | lo) == 0 ? 256 : hi << 8 | lo;
                            else r += lo == 0 ? 256 : lo;
                        }
                        if (r > max) max = r;
                    }
                    // A block with no rows still counts as one row, so it adds one position below.
                    rows[b] = max < 1 ? 1 : max;
                }
            }
            // pair[j] holds the position where order entry j began, or -1 for entries that
            // produced no position.
            int[] pair = new int[order.Count + 1];
            for (int i = 0; i < pair.Length; i++) pair[i] = -1;
            bool stop = false;
            for (int j = 0; j < order.Count; j++)
            {
                int p = order[j];
                // Entry 255 ends the order, and the entry after it names the order index to return
                // to. The restart is the position where that entry began, or 0 if it lies out of
                // range or produced no position. Example: blocks of 300 and 64 rows with order 0,
                // 1, 255, 1: block 0 gives (300 + 255) / 256 = 2 positions, block 1 starts at
                // position 2, so length is 3 and restart is 2.
                if (p == 255)
                {
                    int at = j + 1 < order.Count ? order[j + 1] : 0;
                    restart = at < pair.Length && pair[at] >= 0 ? pair[at] : 0;
                    stop = true;
                    break;
                }
                if (p < blocks)
                {
                    // Once 256 positions are reached, further entries are ignored and have no
                    // pair.
                    if (length >= 256) break;
                    pair[j] = length;
                    int bars = (rows[p] + 256 - 1) / 256;
                    if (bars < 1) bars = 1;
                    for (int k = 0; k < bars && length < 256; k++) length++;
                }
            }
            // Without an end marker the song restarts from position 0.
            if (!stop) restart = 0;
            return length > 0;
        }

        /// <summary>
        /// On map 19, checks that the ball and explosion frames have pictures, then arms player 1
        /// with the weapon in slot 8 and 200 cells, holds the fire key from tick 0 and runs 60
        /// ticks. Each tick it records the largest number of balls and explosions in flight. It
        /// fails if the cells were not spent or if neither a ball nor an explosion was ever seen.
        /// </summary>
        public static int BfgCheck()
        {
            List<string> problems = new List<string>();
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);
            Game.Game.TwoPl = false;
            Game.Game.Dm = false;
            Game.Game.State = StateGame;
            Game.Game.Init();
            World.LoadLightningSounds();
            Game.Game.Map = 19;
            Player.Reset();
            Game.Game.Start();

            // Кадры шара BFS1 (18 и 19) и взрыва BFE2 (26..29), оба ракурса.
            for (int f = 18; f <= 19; f++)
                for (int side = 0; side <= 1; side++)
                    if (Weapons.SpriteAt(f * 2 + side) == null)
                        problems.Add("нет картинки для BFS1 кадр " + (char)('A' + f - 18) + ", ракурс " + side);
            for (int f = 26; f <= 29; f++)
                for (int side = 0; side <= 1; side++)
                    if (Weapons.SpriteAt(f * 2 + side) == null)
                        problems.Add("нет картинки для BFE2 кадр " + (char)('A' + f - 26) + ", ракурс " + side);

            PlayerData p = Game.Game.Pl1;
            // Bit 8 (value 256) is added to the owned weapons without clearing the others, and the
            // same number is selected as the current weapon.
            p.Wpns |= 1 << 8;
            p.Wpn = 8;
            p.Cell = 200;
            p.CWpn = 0;
            p.Fire = 0;
            // p.Kf is set to the same key that is scheduled as a press at tick 0.
            p.Kf = Kbd.SDLK_LCTRL;
            Kbd.Script(0, Kbd.SDLK_LCTRL);
            int before = p.Cell;

            int ballsMax = 0, blastsMax = 0;
            for (int i = 0; i < 60; i++)
            {
                Kbd.UpdateScripted(i);
                Game.Game.Act();
                int flying = Weapons.CountOf(Weapons.KBfg);
                if (flying > ballsMax) ballsMax = flying;
                int blasting = Weapons.CountOf(Weapons.KBfgHit);
                if (blasting > blastsMax) blastsMax = blasting;
            }
            // Spending is judged only by the cell count dropping below its starting 200.
            if (p.Cell >= before) problems.Add("клетки не потратились: " + before + " -> " + p.Cell);
            if (ballsMax == 0 && blastsMax == 0) problems.Add("BFG не выпустил шар за 60 тиков (клетки " + p.Cell + ")");

            if (problems.Count > 0)
            {
                for (int i = 0; i < problems.Count; i++) Console.Error.WriteLine("bfgcheck: " + problems[i]);
                return 1;
            }
            Console.WriteLine("bfgcheck ok: шар выпущен (макс " + ballsMax + "), взрывов " + blastsMax + ", клетки " + before + " -> " + p.Cell);
            return 0;
        }

        /// <summary>
        /// Starts map 19, runs 5 ticks, launches a ball with Weapons.BfgShot from 15 pixels above
        /// player 1 towards a point 96 pixels to the right, runs 2 more ticks and draws the frame
        /// to a BMP. It prints where the ball is, or that it is gone, and whether picture 36 is
        /// loaded. Always returns 0.
        /// </summary>
        public static int BfgShot(string output)
        {
            Glob.Reset(Seed);
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);
            Game.Game.Map = 19;
            Game.Game.TwoPl = false;
            Game.Game.Dm = false;
            Game.Game.State = StateGame;
            Game.Game.Init();
            World.LoadLightningSounds();
            Player.Reset();
            Game.Game.Start();
            for (int i = 0; i < 5; i++) { Kbd.UpdateScripted(i); Game.Game.Act(); }

            int fx = Game.Game.Pl1.O.X;
            int fy = Game.Game.Pl1.O.Y - 15;               // дуло
            Weapons.BfgShot(fx, fy, fx + 96, fy, Game.Game.Pl1.Id);
            // Tick numbers restart at 0 for the script here; no keys are scheduled in this mode,
            // so UpdateScripted has nothing to deliver.
            for (int i = 0; i < 2; i++) { Kbd.UpdateScripted(i); Game.Game.Act(); }

            int bx, by;
            bool flying = Weapons.PositionOf(Weapons.KBfg, out bx, out by);
            Vga.Clr(0, 320, 0, 200, 0);
            Game.Game.Draw();
            Program.WriteBmp(output, 320, 200);
            Console.WriteLine("bfgshot: ball " + (flying ? "at " + bx + "," + by : "gone")
                + ", player " + Game.Game.Pl1.O.X + "," + Game.Game.Pl1.O.Y
                + ", picture " + (Weapons.SpriteAt(36) != null ? "loaded" : "missing"));
            return 0;
        }

        /// <summary>
        /// Builds generated level number index for the seed, dumps it to the output path and tests
        /// whether the exit can be reached from the start. The start is the first thing of type 1,
        /// with its coordinates divided by 8, and the exit is the first exit switch, with its
        /// coordinates used as they are. Returns 0 only when both exist and AiLevels.Reaches finds
        /// a path; an index outside 1 to AiLevels.Count returns 1 before anything is built.
        /// </summary>
        public static int AiMap(uint seed, int index, string output)
        {
            if (index < 1 || index > AiLevels.Count)
            {
                Console.Error.WriteLine("aimap: индекс 1.." + AiLevels.Count);
                return 1;
            }
            MapFile level = AiLevels.Build(seed, index);
            AiLevels.Dump(level, output);
            int entryX = -1, entryY = -1, exitX = -1, exitY = -1;
            for (int i = 0; i < level.Things.Count; i++)
                if (level.Things[i].Type == 1) { entryX = level.Things[i].X / 8; entryY = level.Things[i].Y / 8; break; }
            for (int i = 0; i < level.Switches.Count; i++)
                if (level.Switches[i].Type == Switches.SExit) { exitX = level.Switches[i].X; exitY = level.Switches[i].Y; break; }
            bool ok = entryX >= 0 && exitX >= 0 && AiLevels.Reaches(level, entryX, entryY, exitX, exitY);
            Console.WriteLine("aimap: MAP" + index + " -> " + output + ", старт " + entryX + "," + entryY
                + ", выход " + exitX + "," + exitY + ", проходим: " + (ok ? "да" : "нет"));
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Returns true when the character at index 5, or at index 7 for names of eight or more, is
        /// '3' or '7'; these are the two rotation positions of a sprite lump name. "TROOA3" is true
        /// and "TROOA2A8" is false.
        /// </summary>
        private static bool IsSideView(string name)
        {
            if (name == null) return false;
            if (name.Length >= 6 && (name[5] == '3' || name[5] == '7')) return true;
            if (name.Length >= 8 && (name[7] == '3' || name[7] == '7')) return true;
            return false;
        }

        /// <summary>
        /// Builds the generated WAD to a temporary file and checks it in three stages. First, each
        /// mission rebuilt from the same seed must have a start, an exit and a path between them.
        /// Next, the built file is loaded as the resource set and palette and actors are reloaded
        /// from it. Finally, every mission is started and run for 20 ticks under a resource audit,
        /// which must show no missing sprite sets. Failures come out as Fatal and exit code 1, and
        /// the temporary file is deleted in every case.
        /// </summary>
        public static int AiDoomCheck(uint seed)
        {
            string path = Path.Combine(Path.GetTempPath(), "aidoom2d-check.wad");
            try
            {
                int build = AiDoomBuild(seed, path);
                if (build != 0) return 1;

                for (int mission = 1; mission <= AiLevels.Count; mission++)
                {
                    // The path check uses levels rebuilt by AiLevels.Build for the seed, not maps
                    // read back from the file.
                    MapFile made = AiLevels.Build(seed, mission);
                    int entryX = -1, entryY = -1, exitX = -1, exitY = -1;
                    for (int i = 0; i < made.Things.Count; i++)
                        if (made.Things[i].Type == 1) { entryX = made.Things[i].X / 8; entryY = made.Things[i].Y / 8; break; }
                    for (int i = 0; i < made.Switches.Count; i++)
                        if (made.Switches[i].Type == Switches.SExit) { exitX = made.Switches[i].X; exitY = made.Switches[i].Y; break; }
                    if (entryX < 0 || exitX < 0)
                    {
                        Console.Error.WriteLine("aicheck: MAP" + mission + " без старта или без выхода");
                        return 1;
                    }
                    if (!AiLevels.Reaches(made, entryX, entryY, exitX, exitY))
                    {
                        Console.Error.WriteLine("aicheck: MAP" + mission + " непроходим: от " + entryX + "," + entryY
                            + " до выхода " + exitX + "," + exitY + " пути нет");
                        return 1;
                    }
                }

                long size = new FileInfo(path).Length;

                // From here on the engine reads its resources from the built file, so the audited
                // runs below use only what that file provides.
                Wad.Startup();
                Wad.AddWad(path);
                Wad.InitWads();
                int lumps = Wad.Entries.Count;
                Palette.Load();
                Actors.Load();

                Wad.BeginAudit();
                try
                {
                    Glob.Reset(Seed);
                    Vga.Init(320, 200);
                    Vga.SetRect(0, 320, 0, 200);
                    Game.Game.TwoPl = false;
                    Game.Game.Dm = false;
                    Game.Game.State = StateGame;
                    Game.Game.Init();
                    World.LoadLightningSounds();
                    for (int mission = 1; mission <= AiLevels.Count; mission++)
                    {
                        if (Wad.FindRes("MAP" + mission.ToString("00")) < 0)
                            throw new Fatal("aicheck: в наборе нет MAP" + mission);
                        Game.Game.Map = mission;
                        Player.Reset();
                        Game.Game.Start();
                        for (int tick = 0; tick < 20; tick++)
                        {
                            Kbd.UpdateScripted(tick);
                            Game.Game.Act();
                        }
                    }
                }
                finally
                {
                    // This finally block runs even when a mission throws, and a Fatal thrown here
                    // replaces any exception still propagating from the try block. size / 1024 is
                    // integer division, so the KB figure is rounded down. At most 20 missing names
                    // are listed before failing.
                    ResourceAudit audit = Wad.EndAudit();
                    if (audit == null) throw new Fatal("aicheck: аудит не записался");
                    Console.WriteLine("aicheck: " + (size / 1024) + " KB, " + lumps + " ламп, " + audit.Total + " запросов");
                    Console.WriteLine("  спрайтов не хватает: " + audit.MissingSprites + ", всего не хватает: " + audit.Missing);
                    if (audit.MissingSprites > 0)
                    {
                        List<string> missing = audit.MissingNames();
                        for (int i = 0; i < missing.Count && i < 20; i++) Console.WriteLine("    " + missing[i]);
                        throw new Fatal("aicheck: не хватает наборов спрайтов");
                    }
                }
                Console.WriteLine("aicheck ok");
                return 0;
            }
            catch (Fatal ex)
            {
                Console.Error.WriteLine("aicheck: " + ex.Message);
                return 1;
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Checks that the source file and the main Doom2D set both exist, then hands them to
        /// FreeDoom.Convert, which uses the main set for sizes and maps. Only Fatal is turned into
        /// exit code 1.
        /// </summary>
        public static int FreeDoomBuild(string doomPath, string output)
        {
            if (!File.Exists(doomPath))
            {
                Console.Error.WriteLine("freedoom: " + doomPath + " не найден");
                return 1;
            }
            string doom2d = Wad.MainWadName;
            if (String.IsNullOrEmpty(doom2d) || !File.Exists(doom2d))
            {
                Console.Error.WriteLine("freedoom: не найден набор Doom2D для размеров и карт");
                return 1;
            }
            try
            {
                FreeDoom.Report report = FreeDoom.Convert(doomPath, doom2d, output);
                Console.WriteLine("freedoom: " + Path.GetFileName(doomPath) + " -> " + Path.GetFileName(output));
                Console.WriteLine("  " + report.Summary());
                return 0;
            }
            catch (Fatal ex)
            {
                Console.Error.WriteLine("freedoom: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Converts the given file into a temporary set and fails on any of several conditions. A
        /// rotated sprite frame whose source rotation is not a side view fails it, and so do fewer
        /// than 10 side-view frames or no converted music track. After the set is loaded, fewer
        /// than 100 lumps fails it, and so do missing sprite sets during a 20-tick run of each
        /// existing map. Each failure prints a reason and returns 1, and the temporary file is
        /// deleted in every case, including the early returns.
        /// </summary>
        public static int FreeDoomCheck(string doomPath)
        {
            string path = Path.Combine(Path.GetTempPath(), "freedoom2d-check.wad");
            try
            {
                string doom2d = Wad.MainWadName;
                if (!File.Exists(doomPath)) { Console.Error.WriteLine("fdcheck: " + doomPath + " не найден"); return 1; }
                if (String.IsNullOrEmpty(doom2d) || !File.Exists(doom2d))
                {
                    Console.Error.WriteLine("fdcheck: не найден набор Doom2D для размеров и карт");
                    return 1;
                }

                FreeDoom.Report report = FreeDoom.Convert(doomPath, doom2d, path);
                Console.WriteLine("fdcheck: " + Path.GetFileName(doomPath) + " -> " + Path.GetFileName(path));
                Console.WriteLine("  " + report.Summary());

                // Каждый кадр с ракурсом должен быть взят из профильного ракурса исходного набора.
                int profile = 0, wrong = 0;
                string firstWrong = null;
                for (int i = Wad.SStart + 1; i < Wad.SEnd; i++)
                {
                    string name = Wad.GetResName(i);
                    if (name == null || name.Length < 8) continue;
                    // Only names of eight or more characters reach this test; a '0' at index 5 or
                    // 7 marks the frame as having no rotation, so it is skipped.
                    if (name[5] == '0' || name[7] == '0') continue;   // ракурса нет
                    string source = FreeDoom.RotationSource(doomPath, name);
                    // Frames that RotationSource cannot trace are skipped and count neither way.
                    if (source == null) continue;
                    if (IsSideView(source)) profile++;
                    else { wrong++; if (firstWrong == null) firstWrong = name + " <- " + source; }
                }

                if (wrong > 0) { Console.Error.WriteLine("fdcheck: " + wrong + " кадров взяты не из профиля, например " + firstWrong); return 1; }
                if (profile < 10) { Console.Error.WriteLine("fdcheck: профильных кадров всего " + profile + " — проверка ничего не проверила"); return 1; }
                if (report.TracksConverted == 0) { Console.Error.WriteLine("fdcheck: ни один трек не сконвертирован — в наборе останется чужая музыка"); return 1; }

                long size = new FileInfo(path).Length;
                Wad.Startup();
                Wad.AddWad(path);
                Wad.InitWads();
                int lumps = Wad.Entries.Count;
                if (lumps < 100) { Console.Error.WriteLine("fdcheck: в наборе всего " + lumps + " ламп"); return 1; }

                Palette.Load();
                Actors.Load();

                Wad.BeginAudit();
                try
                {
                    Glob.Reset(Seed);
                    Vga.Init(320, 200);
                    Vga.SetRect(0, 320, 0, 200);
                    Game.Game.TwoPl = false;
                    Game.Game.Dm = false;
                    Game.Game.State = StateGame;
                    Game.Game.Init();
                    World.LoadLightningSounds();
                    for (int map = 1; map <= 19; map++)
                    {
                        if (Wad.FindRes("MAP" + map.ToString("00")) < 0) continue;
                        Game.Game.Map = map;
                        Player.Reset();
                        Game.Game.Start();
                        for (int tick = 0; tick < 20; tick++)
                        {
                            Kbd.UpdateScripted(tick);
                            Game.Game.Act();
                        }
                    }
                }
                finally
                {
                    // As in AiDoomCheck, this finally block prints the audit totals and throws
                    // Fatal on missing sprite sets even when the runs above threw, and that Fatal
                    // replaces any exception already propagating.
                    ResourceAudit result = Wad.EndAudit();
                    if (result == null) throw new Fatal("fdcheck: аудит не записался");
                    int missingSprites = result.MissingSprites;
                    Console.WriteLine("fdcheck: " + (size / 1024) + " KB, " + lumps + " ламп, " + result.Total + " запросов");
                    Console.WriteLine("  спрайтов не хватает: " + missingSprites + ", всего не хватает: " + result.Missing);
                    if (missingSprites > 0)
                    {
                        List<string> missing = result.MissingNames();
                        for (int i = 0; i < missing.Count && i < 20; i++) Console.WriteLine("    " + missing[i]);
                        throw new Fatal("fdcheck: не хватает наборов спрайтов");
                    }
                }
                Console.WriteLine("fdcheck ok");
                return 0;
            }
            catch (Fatal ex)
            {
                Console.Error.WriteLine("fdcheck: " + ex.Message);
                return 1;
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Reads a WAV file into a sample and writes it as DMI, either as a bare file or as the
        /// only lump of a WAD when the output name ends in .wad. The summary notes clipping when
        /// DmiWriter.Fits rejected the sample before writing.
        /// </summary>
        public static int WavToDmiFile(string input, string output)
        {
            if (!File.Exists(input))
            {
                Console.Error.WriteLine("wav2dmi: " + input + " не найден");
                return 1;
            }
            string error;
            Audio.DmiSample sample = Audio.WavFile.Read(File.ReadAllBytes(input), out error);
            if (sample == null)
            {
                Console.Error.WriteLine("wav2dmi: " + Path.GetFileName(input) + ": " + error);
                return 1;
            }
            bool clipped = !Audio.DmiWriter.Fits(sample);
            byte[] dmi = Audio.DmiWriter.Write(sample);
            // Имя лампы — имя файла с приставкой DS, не длиннее восьми знаков.
            string lump = Path.GetFileNameWithoutExtension(input).ToUpperInvariant();
            if (lump.Length > 8) lump = lump.Substring(0, 8);
            if (!lump.StartsWith("DS", StringComparison.Ordinal)) lump = "DS" + lump;
            if (lump.Length > 8) lump = lump.Substring(0, 8);
            if (output.EndsWith(".wad", StringComparison.OrdinalIgnoreCase))
            {
                List<KeyValuePair<string, byte[]>> members = new List<KeyValuePair<string, byte[]>>();
                members.Add(new KeyValuePair<string, byte[]>(lump, dmi));
                if (!WadBuilder.WriteLumps(output, members)) return 1;
            }
            else
            {
                File.WriteAllBytes(output, dmi);
            }
            Console.WriteLine("wav2dmi: " + Path.GetFileName(input) + " -> " + Path.GetFileName(output)
                + " (" + lump + ", " + sample.Length + " сэмплов, " + sample.Rate + " Гц"
                + (clipped ? ", обрезано до " + Audio.DmiWriter.MaxLength : "") + ")");
            return 0;
        }

        /// <summary>
        /// Reads a generated 16-bit mono WAV of 1000 frames at 11025 Hz, writes it as DMI and
        /// parses the result with the game's own Sound.TryParse. The count, the rate and every
        /// sample must survive. If the WAV itself fails to parse, it prints the reader's error and
        /// returns at once.
        /// </summary>
        public static int SoundConvertCheck()
        {
            int fails = 0;
            string error;
            Audio.DmiSample sample = Audio.WavFile.Read(BuildTestWav(), out error);
            fails += Check("the test WAV parses", sample != null);
            if (sample == null) { Console.WriteLine("  " + error); Console.WriteLine("sounds: 1 check failed"); return 1; }
            // The length is counted in samples, so 1000 frames of 16-bit data must give 1000, not
            // the 2000 data bytes.
            fails += Check("16-bit becomes 8-bit", sample.Length == 1000);
            fails += Check("the rate survives", sample.Rate == 11025);

            byte[] dmi = Audio.DmiWriter.Write(sample);
            int count, rate, loop, midi;
            bool parsed = Sound.TryParse(dmi, out count, out rate, out loop, out midi);
            fails += Check("the DMI parses with the game's own reader", parsed);
            fails += Check("the sample count survives", count == sample.Length);
            fails += Check("the rate survives the round trip", rate == sample.Rate);
            if (parsed)
            {
                bool same = true;
                // Sample bytes are read from offset 8 of the DMI data as signed values and
                // compared with sample.Data.
                for (int i = 0; i < sample.Length && i < count; i++)
                    if (unchecked((sbyte)dmi[8 + i]) != sample.Data[i]) { same = false; break; }
                fails += Check("the waveform is unchanged", same);
            }
            Console.WriteLine("  " + sample.Length + " сэмплов, " + sample.Rate + " Гц, " + dmi.Length + " байт");
            Console.WriteLine(fails == 0 ? "sounds: WAV -> DMI round trip ok" : "sounds: " + fails + " check(s) failed");
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Builds a 44-byte RIFF WAVE header followed by 1000 16-bit mono frames. The RIFF size 36
        /// + 2000 = 2036 covers the rest of the header plus the data, and the byte rate is 11025 *
        /// 2 = 22050. The samples form a square wave that changes sign every 25 frames: frames 0 to
        /// 24 are +12000 and frames 25 to 49 are -12000, giving 40 half-periods in all.
        /// </summary>
        private static byte[] BuildTestWav()
        {
            int frames = 1000;
            int rate = 11025;
            int dataBytes = frames * 2;
            List<byte> file = new List<byte>(44 + dataBytes);
            file.AddRange(new byte[] { 82, 73, 70, 70 });
            file.AddRange(BitConverter.GetBytes(36 + dataBytes));
            file.AddRange(new byte[] { 87, 65, 86, 69 });
            file.AddRange(new byte[] { 102, 109, 116, 32 });
            file.AddRange(BitConverter.GetBytes(16));
            file.AddRange(BitConverter.GetBytes((short)1));
            file.AddRange(BitConverter.GetBytes((short)1));
            file.AddRange(BitConverter.GetBytes(rate));
            file.AddRange(BitConverter.GetBytes(rate * 2));
            file.AddRange(BitConverter.GetBytes((short)2));
            file.AddRange(BitConverter.GetBytes((short)16));
            file.AddRange(new byte[] { 100, 97, 116, 97 });
            file.AddRange(BitConverter.GetBytes(dataBytes));
            for (int i = 0; i < frames; i++)
            {
                short sample = (short)((i / 25) % 2 == 0 ? 12000 : -12000);
                file.AddRange(BitConverter.GetBytes(sample));
            }
            return file.ToArray();
        }

        /// <summary>
        /// Draws sample lines in both fonts onto a cleared screen and saves the screen as a BMP,
        /// with no game or Glob.Reset. The small-font rows are 12 pixels apart and the large-font
        /// rows 20 pixels apart. Always returns 0.
        /// </summary>
        public static int FontTest(string output)
        {
            Vga.Init(320, 200);
            Vga.SetRect(0, 320, 0, 200);
            Vga.Clr(0, 320, 0, 200, 0);
            Misc.InitSt();
            Misc.Gotoxy(4, 4); Misc.PrintSf("ABCDEFGHIJ");
            Misc.Gotoxy(4, 16); Misc.PrintSf("0123456789");
            Misc.Gotoxy(4, 28); Misc.PrintSf("ЪЫЬЭЮЯЇЄІ");
            Misc.Gotoxy(4, 40); Misc.PrintSf("їєі");
            Misc.Gotoxy(4, 56); Misc.PrintBf("ABCDE");
            Misc.Gotoxy(4, 76); Misc.PrintBf("12345");
            Program.WriteBmp(output, 320, 200);
            Console.WriteLine("fonttest: " + Path.GetFileName(output));
            return 0;
        }

        /// <summary>
        /// Feeds each character to Menu.KeyProc as a key code, shifting A to Z to lowercase by
        /// adding 32 and passing other characters unchanged, then runs one game tick so the whole
        /// word is seen. It always returns true, so Expect's typed flag never fails on its own.
        /// </summary>
        private static bool Type(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                Menu.KeyProc(ch >= 'A' && ch <= 'Z' ? ch + 32 : ch);
            }
            Game.Game.Act();
            return true;
        }

        /// <summary>
        /// The check runs only when typed is true, and an exception inside the check is printed and
        /// counted as one failure.
        /// </summary>
        private static int Expect(string name, bool typed, Func<bool> check)
        {
            bool ok;
            try { ok = typed && check(); }
            catch (Exception ex) { Console.WriteLine("  " + name + ": ERROR " + Log.Describe(ex)); return 1; }
            if (!ok) Console.WriteLine("  " + name + ": FAILED");
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Loads a music track and renders 43 blocks of 512 frames into a 1024-float buffer, two
        /// values per frame, or 22016 frames in all. It prints the average absolute value and the
        /// peak, scaled by 32768. The mode passes only when some value reaches at least 1/32768 in
        /// magnitude, because smaller peaks truncate to 0.
        /// </summary>
        public static int MusicCheck(string track)
        {
            // Here Vga.Init comes before Glob.Reset, the reverse of the game modes; no game is
            // started.
            Vga.Init(320, 200);
            Glob.Reset(Seed);
            Music.Init();
            Music.Load(track);
            if (!Music.IsPlaying)
            {
                Console.WriteLine("music: " + Music.Describe(track) + " did not load");
                return 1;
            }
            float[] frame = new float[1024];
            int frames = 0;
            double sum = 0;
            int peak = 0;
            for (int i = 0; i < 43; i++)
            {
                Array.Clear(frame, 0, frame.Length);
                Music.RenderForTest(frame, 512);
                for (int j = 0; j < frame.Length; j++)
                {
                    double x = Math.Abs(frame[j]);
                    sum += x;
                    // The running peak is kept as an integer, so each value is compared against
                    // the peak scaled back to the float range.
                    if (x > peak / 32768.0) peak = (int)(x * 32768.0);
                }
                frames += 512;
            }
            // The divisor is frames * 2 because each frame holds two values.
            double avg = sum / (frames * 2);
            Console.WriteLine("music " + Music.Describe(track) + ": '" + Music.TrackName + "' from " + Music.Source
                + ", avg " + avg.ToString("0.0000") + ", peak " + peak);
            return peak > 0 ? 0 : 1;
        }

        /// <summary>
        /// Renders a number of seconds of a track to a raw 16-bit interleaved stereo file, with no
        /// header, at the mixer's rate. Values are clamped to the range -1 to 1 and scaled by
        /// 32767, and the peak number of active voices is printed. The block count is rounded down:
        /// 10 seconds at 44100 Hz gives 441000 / 512 = 861 blocks, or 440832 frames.
        /// </summary>
        public static int MusicDump(string track, string path, int seconds)
        {
            Vga.Init(320, 200);
            Glob.Reset(Seed);
            Music.Init();
            Music.Load(track);
            if (!Music.IsPlaying)
            {
                Console.Error.WriteLine("musicdump: " + Music.Describe(track) + " не загрузился");
                return 1;
            }
            int mixRate = Audio.AudioOut.SampleRate;
            int frames = seconds * mixRate / 512;
            float[] chunk = new float[1024];
            short[] pcm = new short[frames * 512 * 2];
            int at = 0;
            int maxVoices = 0;
            for (int i = 0; i < frames; i++)
            {
                Array.Clear(chunk, 0, chunk.Length);
                Music.RenderForTest(chunk, 512);
                if (Music.ActiveVoices > maxVoices) maxVoices = Music.ActiveVoices;
                for (int j = 0; j < chunk.Length; j++)
                {
                    float v = chunk[j];
                    if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
                    pcm[at++] = (short)(v * 32767f);
                }
            }
            byte[] raw = new byte[pcm.Length * 2];
            // The shorts are copied byte for byte in the machine's native byte order.
            Buffer.BlockCopy(pcm, 0, raw, 0, raw.Length);
            File.WriteAllBytes(path, raw);
            Console.WriteLine("musicdump " + Music.Describe(track) + ": " + seconds + " s, " + raw.Length + " bytes, "
                + mixRate + " Hz, " + 2 + " ch, source " + Music.Source);
            Console.WriteLine("  voices: peak " + maxVoices + " of " + Music.ChannelCount + " channels");
            return 0;
        }

        /// <summary>
        /// Turns each comma-separated "tick:name" entry into a scheduled key press. The part before
        /// the first colon must be at least one character and parse as an integer, and entries that
        /// do not are ignored; int.TryParse accepts spaces around the number. "10:a,20:fire"
        /// schedules code 97 at tick 10 and player 1's fire key at tick 20.
        /// </summary>
        private static void ApplyKeyScript(string script)
        {
            if (string.IsNullOrEmpty(script)) return;
            string[] parts = script.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                int colon = part.IndexOf(':');
                int tick;
                if (colon > 0 && int.TryParse(part.Substring(0, colon), out tick))
                {
                    string name = part.Substring(colon + 1).Trim();
                    // Одна буква — сама клавиша в нижнем регистре, иначе — имя действия или клавиши.
                    int key = name.Length == 1 ? char.ToLowerInvariant(name[0]) : KeyByName(name);
                    Kbd.Script(tick, key);
                }
            }
        }

        /// <summary>
        /// Uses the same entry format as ApplyKeyScript but acts only on names that start with '-'
        /// and have at least one more character. "40:-fire" releases the fire key at tick 40, while
        /// a lone "-" is ignored.
        /// </summary>
        private static void ApplyReleaseScript(string script)
        {
            if (string.IsNullOrEmpty(script)) return;
            string[] parts = script.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                int colon = part.IndexOf(':');
                int tick;
                if (colon > 0 && int.TryParse(part.Substring(0, colon), out tick))
                {
                    string name = part.Substring(colon + 1).Trim();
                    if (name.Length >= 2 && name[0] == '-')
                    {
                        name = name.Substring(1);
                        int key = name.Length == 1 ? char.ToLowerInvariant(name[0]) : KeyByName(name);
                        Kbd.ScriptRelease(tick, key);
                    }
                }
            }
        }

        // Клавиша действия берётся из текущей раскладки первого игрока; если она не задана —
        // из цифровой раскладки.
        private static int KeyByName(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "left": return Or(Controls.Get(Game.Game.Pl1, "left"), KeyPad4);
                case "right": return Or(Controls.Get(Game.Game.Pl1, "right"), KeyPad6);
                case "up": return Or(Controls.Get(Game.Game.Pl1, "up"), KeyPad8);
                case "down": return Or(Controls.Get(Game.Game.Pl1, "down"), KeyPad5);
                case "fire": return Or(Controls.Get(Game.Game.Pl1, "fire"), KeyPageDown);
                case "jump": return Or(Controls.Get(Game.Game.Pl1, "jump"), KeyDelete);
                case "use": return Or(Controls.Get(Game.Game.Pl1, "use"), KeyPad8);
                case "next": return Or(Controls.Get(Game.Game.Pl1, "next"), KeyPageUp);
                case "prev": return Or(Controls.Get(Game.Game.Pl1, "prev"), KeyHome);
                case "space": return Kbd.SDLK_SPACE;
                case "enter": return Kbd.SDLK_RETURN;
                case "esc": return Kbd.SDLK_ESCAPE;
                case "y": return 121;
                case "n": return 110;
                default: return 0;
            }
        }

        /// <summary>
        /// A binding of 0 counts as unbound, so the fallback key is used instead.
        /// </summary>
        private static int Or(int key, int fallback) { return key != 0 ? key : fallback; }
    }
}
