using System;
using RALMENEX.Game;

namespace RALMENEX.Engine
{
    /// <summary>
    /// Levels of our own design. The map is nine rooms on a three by three grid, joined by corridors:
    /// one room is partly flooded, the last one carries the exit switch, and the rooms hold the
    /// pickups and the monsters. The whole layout is deterministic on the seed.
    /// </summary>
    internal static class AiLevels
    {
        /// <summary>
        /// The map is Size x Size squares indexed y * Size + x. With Grid 3 each grid cell is 100 /
        /// 3 = 33 squares, so the last row and column of the map fall in no cell.
        /// </summary>
        const int Size = 100;
        const int Grid = 3;

        /// <summary>The wall textures a level may use.</summary>
        public static readonly string[] WallNames = new string[]
        {
            "",            // 0, none
            "AIWALL01", "AIWALL02", "AIWALL03", "AIWALL04",
            "AIDOOR01", "AIDOOR02", "AIEXIT", "AITRAP",
            "WALL22_1",
            "WALL23_1", "WALL23_2",
            "WALL58_1", "WALL58_2", "WALL58_3",
            "W73A_1", "W73A_2",
            "RP2_1", "RP2_2", "RP2_3", "RP2_4",
            "AIWALL05", "AIWALL06"
        };

        /// <summary>The textures that animate.</summary>
        public static readonly string[] AnimatedWalls = new string[]
        {
            "WALL22_1", "WALL23_1", "WALL23_2", "WALL58_1", "WALL58_2", "WALL58_3",
            "W73A_1", "W73A_2", "RP2_1", "RP2_2", "RP2_3", "RP2_4"
        };

        public const int Count = 19;

        /// <summary>Builds the map for a level number, the same on every machine.</summary>
        public static MapFile Build(uint seed, int index)
        {
            MapFile map = new MapFile();
            // The level number is mixed into the hash, so each level differs while staying
            // reproducible from the same seed.
            AiArt.Rand random = new AiArt.Rand(AiArt.Hash("map" + index, seed));

            for (int w = 0; w < WallNames.Length; w++)
            {
                map.WallName[w] = WallNames[w];
                map.WallType[w] = 0;
            }

            // the backdrop: every cell gets one of four backdrops
            for (int i = 0; i < map.Back.Length; i++)
            {
                // Solid squares keep a nonzero backdrop. Carve clears it to 0, and Flood and
                // AddThing treat Back == 0 as carved open.
                map.Back[i] = (byte)(1 + random.Below(4));
                map.Type[i] = 1;               // a wall until carved open below
            }

            // the rooms: a grid of nine rooms, each carved out of the solid space
            int[][] room = new int[9][];
            for (int gy = 0; gy < Grid; gy++)
            {
                for (int gx = 0; gx < Grid; gx++)
                {
                    int cell = Size / Grid;
                    // Inside a 33-square cell the room's random size is bounded by cell - 16 and
                    // its offset by cell - w - 6. This keeps a margin of at least three squares
                    // around each room, so rooms in neighbouring cells stay apart except through
                    // corridors.
                    int w = 10 + random.Below(cell - 16);
                    int h = 10 + random.Below(cell - 16);
                    int x = gx * cell + 3 + random.Below(cell - w - 6);
                    int y = gy * cell + 3 + random.Below(cell - h - 6);
                    Carve(map, x, y, w, h);
                    room[gy * Grid + gx] = new int[] { x, y, w, h };
                }
            }
            // the corridors: along and down, each joined to its neighbour so every room is reachable
            for (int gy = 0; gy < Grid; gy++)
                for (int gx = 0; gx < Grid; gx++)
                {
                    int a = gy * Grid + gx;
                    // a + 1 is the room to the right and a + 3, that is a + Grid, the room below.
                    // That makes twelve corridors in all, each between adjacent rooms only.
                    if (gx + 1 < Grid) Connect(map, room[a], room[a + 1], true, random);
                    if (gy + 1 < Grid) Connect(map, room[a], room[a + Grid], false, random);
                }

            // the flooded room, never the first or the last
            int flooded = 1 + random.Below(room.Length - 2);
            Flood(map, room[flooded], ref random);

            // the starts in the first room, and deathmatch spots there and in the last
            AddThing(map, room[0], 1, ref random);
            AddThing(map, room[0], 2, ref random);
            AddThing(map, room[0], 3, ref random);
            AddThing(map, room[room.Length - 1], 3, ref random);

            // the exit switch in the far corner
            int[] far = room[room.Length - 1];
            MapSwitch exit = new MapSwitch();
            // The switch sits at the centre square of the last room. Every coordinate is below
            // 100, so the byte cast keeps it.
            exit.X = (byte)(far[0] + far[2] / 2);
            exit.Y = (byte)(far[1] + far[3] / 2);
            exit.A = exit.X;
            exit.B = exit.Y;
            exit.Type = 1;
            exit.Flags = 3;
            map.Switches.Add(exit);

            // the pickups and the monsters
            int useful = 3 + random.Below(6);
            int foes = 5 + random.Below(8);
            for (int i = 0; i < useful; i++)
            {
                // Starting at 1 keeps pickups out of the start room. Monsters below may land in
                // any room, the start room included.
                int at = 1 + random.Below(room.Length - 1);
                AddThing(map, room[at], (short)(100 + random.Below(36)), ref random);
            }
            for (int i = 0; i < foes; i++)
            {
                int at = random.Below(room.Length);
                AddThing(map, room[at], (short)(200 + random.Below(12)), ref random);
            }

            // Levels are numbered from 1: level 1 and level 7 both get AIMUS1, and the sky
            // alternates 1, 2, 1, 2.
            map.Music = "AIMUS" + (1 + (index - 1) % AiMusic.Count);
            map.Sky = 1 + (index - 1) % 2;
            map.Source = "AIDooM2D";

            return map;
        }

        /// <summary>Dumps a map, one char a square, for the proof that every level is whole.</summary>
        public static void Dump(MapFile map, string path)
        {
            // Each row takes Size characters and a newline, which fits within the Size + 2
            // reserved per row.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(Size * (Size + 2));
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                    sb.Append(Blocked(map.Type[y * Size + x]) ? '#' : '.');
                sb.Append('\n');
            }
            System.IO.File.WriteAllText(path, sb.ToString());
        }

        /// <summary>True when a walker on one square can reach another by flood fill over standable squares.</summary>
        public static bool Reaches(MapFile map, int startX, int startY, int targetX, int targetY)
        {
            bool[] seen = new bool[Size * Size];
            System.Collections.Generic.Queue<int> queue = new System.Collections.Generic.Queue<int>();
            if (!Standable(map, startX, startY)) return false;
            int first = startY * Size + startX;
            seen[first] = true;
            queue.Enqueue(first);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                int x = cell % Size, y = cell / Size;
                // The target is matched only when dequeued, so a target square that is not
                // standable is never reached.
                if (x == targetX && y == targetY) return true;
                Step(map, seen, queue, x - 1, y);
                Step(map, seen, queue, x + 1, y);
                Step(map, seen, queue, x, y - 1);
                Step(map, seen, queue, x, y + 1);
            }
            return false;
        }

        static void Step(MapFile map, bool[] seen, System.Collections.Generic.Queue<int> queue, int x, int y)
        {
            if (x < 0 || y < 0 || x >= Size || y >= Size) return;
            int cell = y * Size + x;
            if (seen[cell]) return;
            if (!Standable(map, x, y)) return;
            seen[cell] = true;
            queue.Enqueue(cell);
        }

        /// <summary>A square is standable when it and its left and right neighbours are not blocked.</summary>
        public static bool Standable(MapFile map, int x, int y)
        {
            // Columns 0 and Size - 1 are never standable because a neighbour on each side must
            // exist.
            if (x < 1 || y < 0 || x >= Size - 1 || y >= Size) return false;
            // Only left and right neighbours are checked. Three-wide corridors leave their centre
            // column standable along their whole length.
            for (int dx = x - 1; dx <= x + 1; dx++)
                if (Blocked(map.Type[y * Size + dx])) return false;
            return true;
        }

        static bool Blocked(byte cell)
        {
            // Types 1 and 2 both block; Build sets type 1 for every uncarved square.
            return cell == 1 || cell == 2;
        }

        /// <summary>
        /// Parts of the rectangle outside the map are skipped, not wrapped.
        /// </summary>
        static void Carve(MapFile map, int x, int y, int w, int h)
        {
            for (int dy = y; dy < y + h; dy++)
            {
                if (dy < 0 || dy >= Size) continue;
                for (int dx = x; dx < x + w; dx++)
                {
                    if (dx < 0 || dx >= Size) continue;
                    int cell = dy * Size + dx;
                    map.Back[cell] = 0;
                    map.Type[cell] = 0;
                }
            }
        }

        /// <summary>A corridor between two rooms at their mid height or width, 3 wide.</summary>
        static void Connect(MapFile map, int[] a, int[] b, bool horizontal, AiArt.Rand rnd)
        {
            // These are the room centres. A horizontal link runs along a's centre row to b's
            // centre column, then turns along that column to b's centre, making an L of three-wide
            // legs. A vertical link does the same with the turn on b's centre row.
            int ax = a[0] + a[2] / 2, ay = a[1] + a[3] / 2;
            int bx = b[0] + b[2] / 2, by = b[1] + b[3] / 2;
            if (horizontal)
            {
                Carve(map, Math.Min(ax, bx), ay - 1, Math.Abs(bx - ax) + 1, 3);
                Carve(map, bx - 1, Math.Min(ay, by), 3, Math.Abs(by - ay) + 1);
            }
            else
            {
                Carve(map, ax - 1, Math.Min(ay, by), 3, Math.Abs(by - ay) + 1);
                Carve(map, Math.Min(ax, bx), by - 1, Math.Abs(bx - ax) + 1, 3);
            }
        }

        /// <summary>The low rows of a room get one of three water textures on their open squares.</summary>
        static void Flood(MapFile map, int[] room, ref AiArt.Rand rnd)
        {
            int depth = 2 + rnd.Below(4);
            int kind = rnd.Below(3);
            string flood = "_WATER_" + kind;
            int wall = -1;
            for (int w = 0; w < WallNames.Length; w++)
            {
                if (WallNames[w] == flood)
                {
                    wall = w;
                    break;
                }
            }
            if (wall < 0)
            {
                wall = WallNames.Length;
                map.WallName[wall] = flood;
            }
            // These are the bottom depth rows of the room: with y 40, h 12 and depth 3 they are
            // rows 49 to 51.
            for (int y = room[1] + room[3] - depth; y < room[1] + room[3]; y++)
            {
                if (y < 0 || y >= Size) continue;
                for (int x = room[0]; x < room[0] + room[2]; x++)
                {
                    if (x < 0 || x >= Size) continue;
                    int cell = y * Size + x;
                    // Only carved squares get water, on the front layer. Type is left alone, so
                    // flooded squares stay walkable.
                    if (map.Back[cell] != 0) continue;
                    map.Front[cell] = (byte)wall;
                }
            }
        }

        /// <summary>A thing at a free spot of a room.</summary>
        static void AddThing(MapFile map, int[] room, short type, ref AiArt.Rand rnd)
        {
            for (int tries = 0; tries < 40; tries++)
            {
                // Picks an interior spot one square in from the sides and the floor, and three below
                // the ceiling, so that a player's 24 units of height stay inside the room. Max(1, ...)
                // keeps the bound positive for very narrow rooms.
                int x = room[0] + 1 + rnd.Below(Math.Max(1, room[2] - 2));
                int y = room[1] + 3 + rnd.Below(Math.Max(1, room[3] - 4));
                if (x <= 0 || y <= 0 || x >= Size - 1 || y >= Size - 1) continue;
                int cell = y * Size + x;
                if (map.Back[cell] != 0 || map.Type[cell] != 0) continue;
                MapThing thing = new MapThing();
                // Eight units to a square, plus 4 to centre the thing: square 20 becomes 164.
                thing.X = (short)(x * World.CELW + 4);
                thing.Y = (short)(y * World.CELH + 4);
                thing.Type = type;
                thing.Flags = 0;
                map.Things.Add(thing);
                // Nothing checks for other things on the square, so two may share it. After 40
                // failed tries the thing is silently left out.
                return;
            }
        }
    }
}
