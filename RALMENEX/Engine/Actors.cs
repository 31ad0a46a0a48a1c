/*
 * Builds a static table of 20 actor types from text definitions: the built-in text first, then
 * actors.txt files found on disk, then ACTORDEF and actors.txt resources from the wad. ActorParser
 * turns each source into definitions, which are applied in that order, so a later source overrides
 * an earlier one field by field. Load runs once and fills the per-type arrays (zero-based) and
 * Sizes (one-based). A final pass fills missing missile animations and frame counts and clamps
 * frame counts. Reported problems are collected in Errors and logged, and Digest and AnimOf call
 * Load before reading the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RALMENEX.Engine
{
    /// <summary>
    /// Monster and decoration characteristics: size, health, sprite, frames,
    /// sounds and animation, read from built-in text and optional actor files.
    /// </summary>
    public static class Actors
    {
        /// <summary>monster and decoration kinds</summary>
        public const int TypeCount = 20;

        /// <summary>animation labels</summary>
        public const int LabelCount = 10;
        /// <summary>
        /// Label positions: Apply fills Anim[i][j] from ActorParser.Labels[j], so each constant is
        /// the index of its label in that array as well as in Anim.
        /// </summary>
        public const int LblSpawn = 0, LblSee = 1, LblPain = 2, LblWait = 3;
        public const int LblMelee = 4, LblDeath = 5, LblSlop = 6, LblDead = 7;
        public const int LblMess = 8, LblMissile = 9;

        /// <summary>sound slots</summary>
        public const int SoundCount = 5;
        /// <summary>
        /// Slot positions: Apply fills Sound[i][j] from ActorParser.SoundSlots[j], so these indices
        /// must line up with that array.
        /// </summary>
        public const int SndSee = 0, SndPain = 1, SndAttack = 2, SndIdle = 3, SndDeath = 4;

        /// <summary>
        /// Values Apply copies from a "renderstyle" property into Style; Apply does not check the
        /// value against these three constants.
        /// </summary>
        public const int StyleNormal = 0;
        public const int StyleInvisible = 1;
        public const int StyleFuzz = 2;

        /// <summary>
        /// Size holds the numeric properties of one actor type; Apply fills each field from one
        /// property key and keeps its current value when the key is absent or out of range.
        /// </summary>
        public sealed class Size
        {
            /// <summary>
            /// Filled from the keys radius, height, health, painchance, revisit, jump, slop and
            /// minpain, in that order.
            /// </summary>
            public int R, H, L, Mp, Rv, Jv, Sp, MinP;
        }

        /// <summary>display names; also the actor names accepted in actor files</summary>
        public static readonly string[] Names =
        {
            "Demon", "Imp", "Zombie", "Sergeant", "Cyberdemon", "Chaingunner",
            "Baron", "Knight", "Cacodemon", "Soul", "PainElemental",
            "Spider", "Arachnotron", "Mancubus", "Revenant", "Archvile",
            "Fish", "Barrel", "Robot", "Man"
        };

        /// <summary>characteristics, indexed by type 1..<see cref="TypeCount"/>;
        /// index 0 is unused</summary>
        public static readonly Size[] Sizes = CreateSizes();

        /// <summary>
        /// Allocates TypeCount + 1 entries so a one-based type number indexes Sizes directly, with
        /// slot 0 left as an unused default.
        /// </summary>
        private static Size[] CreateSizes()
        {
            var sizes = new Size[TypeCount + 1];
            // Every slot gets an object, so readers never see null even before Load runs; Load
            // replaces them all again.
            for (var i = 0; i <= TypeCount; i++) sizes[i] = new Size();
            return sizes;
        }

        /// <summary>sprite name per type</summary>
        public static readonly string[] Sprite = new string[TypeCount];

        /// <summary>frame count per type; 0 or less = derived from the animation letters</summary>
        public static readonly int[] Frames = new int[TypeCount];

        /// <summary>sound name per type per slot; null = silent</summary>
        public static readonly string[][] Sound = new string[TypeCount][];

        /// <summary>animation letters per type per label; a missing missile
        /// animation uses the melee letters</summary>
        public static readonly string[][] Anim = new string[TypeCount][];

        /// <summary>render style per type</summary>
        public static readonly int[] Style = new int[TypeCount];

        /// <summary>palette translation 0..255</summary>
        public static readonly int[] Translation = new int[TypeCount];

        /// <summary>an actor that declares an empty sprite is not drawn, while its
        /// collision radius is kept</summary>
        public static readonly bool[] Hidden = new bool[TypeCount];

        /// <summary>hash of the final table: same sources -> same hash.
        /// FNV-1a over every byte</summary>
        public static uint Digest()
        {
            // Ensures the table is built before it is hashed; if Load has already run, this does
            // nothing.
            Load();
            // The FNV-1a 32-bit offset basis; Mix applies the matching prime.
            var hash = 2166136261u;
            for (var i = 0; i < TypeCount; i++)
            {
                // Sizes is one-based while the other arrays are zero-based, so type i + 1 pairs
                // with index i here.
                var s = Sizes[i + 1];
                hash = Mix(hash, (uint) s.R);
                hash = Mix(hash, (uint) s.H);
                hash = Mix(hash, (uint) s.L);
                hash = Mix(hash, (uint) s.Mp);
                hash = Mix(hash, (uint) s.Rv);
                hash = Mix(hash, (uint) s.Jv);
                hash = Mix(hash, (uint) s.Sp);
                hash = Mix(hash, (uint) s.MinP);
                // Hashed before Hidden, so a hidden actor still contributes the sprite name it
                // kept.
                hash = MixText(hash, Sprite[i]);
                hash = Mix(hash, Hidden[i] ? 1u : 0u);
                hash = Mix(hash, (uint) Frames[i]);
                hash = Mix(hash, (uint) Style[i]);
                hash = Mix(hash, (uint) Translation[i]);
                // A null (silent) slot and an empty name hash the same, because MixText feeds 0
                // for null and a zero length for "".
                for (var j = 0; j < SoundCount; j++) hash = MixText(hash, Sound[i][j]);
                // Includes the missile letters copied from melee in Build, so the hash covers the
                // final table rather than the raw definitions.
                for (var j = 0; j < LabelCount; j++) hash = MixText(hash, Anim[i][j]);
            }
            return hash;
        }

        private static uint MixText(uint hash, string text)
        {
            // Null is mixed as the value 0, the same bytes an empty string produces through its
            // length prefix.
            if (text == null) return Mix(hash, 0);
            // The length prefix keeps neighbouring strings apart: "AB" then "C" mixes differently
            // from "A" then "BC".
            hash = Mix(hash, (uint) text.Length);
            // Each char is widened to uint and fed as four bytes, the upper two being zero.
            for (var i = 0; i < text.Length; i++) hash = Mix(hash, text[i]);
            return hash;
        }

        /// <summary>
        /// Feeds the four bytes of value into FNV-1a, low byte first; negative ints cast to uint
        /// contribute their two's-complement bytes.
        /// </summary>
        private static uint Mix(uint hash, uint value)
        {
            // Example: value 0x0102 mixes byte 0x02, then 0x01, then 0x00 twice, each followed by
            // a multiply by the prime.
            hash ^= value & 0xFF;
            hash *= 16777619u;
            hash ^= (value >> 8) & 0xFF;
            hash *= 16777619u;
            hash ^= (value >> 16) & 0xFF;
            hash *= 16777619u;
            hash ^= (value >> 24) & 0xFF;
            hash *= 16777619u;
            return hash;
        }

        /// <summary>errors of the last load: "file:line: message"</summary>
        public static readonly List<string> Errors = new List<string>();

        /// <summary>sources that were read, built-in first</summary>
        public static readonly List<string> Loaded = new List<string>();

        /// <summary>
        /// Set at the start of Load, so every later call returns at once, including a call made
        /// while loading is still in progress.
        /// </summary>
        private static bool loaded;

        /// <summary>largest frame count the sprite table holds</summary>
        private const int SpriteFrames = 58;

        /// <summary>built-in definitions, in the same format as actors.txt</summary>
        private const string Builtin = @"
// ---------------------------------------------------------------- 1 demon
actor Demon
{
    radius 15   height 28   health 60   painchance 20
    revisit 7   jump 10     slop 0      minpain 10
    sprite SARG    frames 28
    sound see    DMACT
    sound pain   DMPAIN
    sound attack SGTATK
    sound idle   SGTSIT
    sound death  SGTDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDD
    pain:   H
    wait:   A
    melee:  EEFFGG
    death:  IIIJJJKKKLLLMMM
    dead:   N
    }
}

// ---------------------------------------------------------------- 2 imp
actor Imp
{
    radius 10   height 28   health 25   painchance 15
    revisit 3   jump 10     slop 30     minpain 0
    sprite TROO    frames 42
    sound see    BGACT
    sound pain   POPAIN
    sound attack CLAW
    states
    {
    spawn:  AAABBB
    see:    AABBCCDD
    pain:   H
    wait:   A
    melee:  EEFFGG
    death:  IIIJJJKKKLLL
    slop:   NNNOOOPPPRRRSSSTTT
    dead:   M
    mess:   U
    }
}

// ---------------------------------------------------------------- 3 zombieman
actor Zombie
{
    radius 10   height 28   health 15   painchance 10
    revisit 3   jump 10     slop 30     minpain 0
    sprite POSS    frames 42
    sound see    POSACT
    sound pain   POPAIN
    states
    {
    spawn:  AAABBB
    see:    AABBDDAACCDD
    pain:   G
    wait:   A
    melee:  EEEEEF
    death:  HHHIIIJJJKKK
    slop:   MMMNNNOOOPPPRRRSSSTTT
    dead:   L
    mess:   U
    }
}

// ---------------------------------------------------------------- 4 shotgun guy
actor Sergeant
{
    radius 10   height 28   health 20   painchance 10
    revisit 3   jump 10     slop 30     minpain 0
    sprite SPOS    frames 42
    sound see    POSACT
    sound pain   POPAIN
    states
    {
    spawn:  AAABBB
    see:    AABBDDAACCDD
    pain:   G
    wait:   A
    melee:  EEEEEF
    death:  HHHIIIJJJKKK
    slop:   MMMNNNOOOPPPRRRSSSTTT
    dead:   L
    mess:   U
    }
}

// ---------------------------------------------------------------- 5 cyberdemon
actor Cyberdemon
{
    radius 20   height 55   health 500   painchance 70
    revisit 5   jump 10     slop 0       minpain 50
    sprite CYBR    frames 32
    sound pain   DMPAIN
    sound attack HOOF
    sound idle   CYBSIT
    sound death  CYBDTH
    states
    {
    spawn:  AAABBB
    see:    AABBDDCCDDBB
    pain:   G
    wait:   A
    melee:  EEEEEF
    death:  HHHIIIJJJKKKLLLMMMNNNOOO
    dead:   P
    }
}

// ---------------------------------------------------------------- 6 chaingunner
actor Chaingunner
{
    radius 12   height 28   health 60   painchance 20
    revisit 3   jump 10     slop 30     minpain 10
    sprite CPOS    frames 40
    sound see    POSACT
    sound pain   POPAIN
    states
    {
    spawn:  AAABBB
    see:    AABBDDAACCDD
    pain:   G
    wait:   A
    melee:  EF
    death:  HHHIIIJJJKKKLLLMMM
    slop:   OOOPPPQQQRRRSSS
    dead:   N
    mess:   T
    }
}

// ---------------------------------------------------------------- 7 baron of hell
actor Baron
{
    radius 12   height 32   health 150   painchance 40
    revisit 3   jump 10     slop 0       minpain 30
    sprite BOSS    frames 30
    sound pain   DMPAIN
    sound idle   BRSSIT
    sound death  BRSDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDD
    pain:   H
    wait:   A
    melee:  EEFFGG
    death:  IIIJJJKKKLLLMMMNNN
    dead:   O
    }
}

// ---------------------------------------------------------------- 8 hell knight
actor Knight
{
    radius 12   height 32   health 75   painchance 40
    revisit 3   jump 10     slop 0      minpain 30
    sprite BOS2    frames 30
    sound pain   DMPAIN
    sound idle   KNTSIT
    sound death  KNTDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDD
    pain:   H
    wait:   A
    melee:  EEFFGG
    death:  IIIJJJKKKLLLMMMNNN
    dead:   O
    }
}

// ---------------------------------------------------------------- 9 cacodemon
actor Cacodemon
{
    radius 15   height 28   health 100   painchance 10
    revisit 4   jump 4      slop 0      minpain 0
    sprite HEAD    frames 24
    sound see    DMACT
    sound pain   DMPAIN
    sound idle   CACSIT
    sound death  CACDTH
    states
    {
    spawn:  A
    see:    A
    pain:   F
    wait:   A
    melee:  BBCCDD
    death:  GGGHHHIIIJJJKKK
    dead:   L
    }
}

// ---------------------------------------------------------------- 10 lost soul
actor Soul
{
    radius 8    height 18   health 60   painchance 10
    revisit 4   jump 4      slop 0      minpain 0
    sprite SKUL    frames 22
    sound see    DMACT
    sound pain   DMPAIN
    sound attack SKLATK
    sound idle   SKLATK
    sound death  FIRXPL
    states
    {
    spawn:  AAABBB
    see:    AABB
    pain:   E
    wait:   AABB
    melee:  CCDD
    death:  FFFGGGHHHIIIJJJKKK
    dead:   none
    }
}

// ---------------------------------------------------------------- 11 pain elemental
actor PainElemental
{
    radius 15   height 28   health 100   painchance 10
    revisit 4   jump 4      slop 0       minpain 0
    sprite PAIN    frames 26
    sound see    DMACT
    sound pain   PEPAIN
    sound idle   PESIT
    sound death  PEDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCBB
    pain:   G
    wait:   A
    melee:  DDEEFF
    death:  HHHIIIJJJKKKLLLMMM
    dead:   none
    }
}

// ---------------------------------------------------------------- 12 spider mastermind
actor Spider
{
    radius 64   height 50   health 500   painchance 70
    revisit 4   jump 10     slop 0       minpain 50
    sprite SPID    frames 38
    sound pain   DMPAIN
    sound attack METAL
    sound idle   SPISIT
    sound death  SPIDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDDEEFF
    pain:   I
    wait:   A
    melee:  GH
    death:  JJJJKKKKLLLLMMMMNNNNOOOOPPPPQQQQRRRR
    dead:   S
    }
}

// ---------------------------------------------------------------- 13 arachnotron
actor Arachnotron
{
    radius 25   height 27   health 150   painchance 20
    revisit 4   jump 10     slop 0       minpain 0
    sprite BSPI    frames 32
    sound see    BSPACT
    sound pain   DMPAIN
    sound attack BSPWLK
    sound idle   BSPSIT
    sound death  BSPDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDDEEFF
    pain:   I
    wait:   A
    melee:  GH
    death:  JJJKKKLLLMMMNNNOOO
    dead:   P
    }
}

// ---------------------------------------------------------------- 14 mancubus
actor Mancubus
{
    radius 18   height 30   health 200   painchance 40
    revisit 3   jump 7      slop 0       minpain 20
    sprite FATT    frames 40
    sound see    DMACT
    sound pain   MNPAIN
    sound attack MANATK
    sound idle   MANSIT
    sound death  MANDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDDEEFF
    pain:   J
    wait:   I
    melee:  GGGGHH
    death:  KKKLLLMMMNNNOOOPPPRRRSSS
    dead:   T
    }
}

// ---------------------------------------------------------------- 15 revenant
actor Revenant
{
    radius 17   height 36   health 200   painchance 40
    revisit 6   jump 11     slop 0       minpain 20
    sprite SKEL    frames 34
    sound see    SKEACT
    sound pain   POPAIN
    sound attack SKEATK
    sound idle   SKESIT
    sound death  SKEDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDDEEFF
    pain:   L
    wait:   K
    melee:  GGHHII
    missile: KKKKJJ
    death:  MMMNNNOOOPPP
    dead:   Q
    }
}

// ---------------------------------------------------------------- 16 archvile
actor Archvile
{
    radius 17   height 36   health 150   painchance 30
    revisit 7   jump 12     slop 0       minpain 10
    sprite VILE    frames 58
    sound see    VILACT
    sound pain   VIPAIN
    sound attack VILATK
    sound idle   VILSIT
    sound death  VILDTH
    states
    {
    spawn:  AAABBB
    see:    AABBCCDDEEFF
    pain:   Q
    wait:   A
    melee:  ""[[\\\\]]""
    death:  RRRSSSTTTUUUVVVWWWXXXYYY
    dead:   Z
    }
}

// ---------------------------------------------------------------- 17 fish
actor Fish
{
    radius 5    height 5    health 35   painchance 20
    revisit 14  jump 6      slop 0      minpain 10
    sprite FISH    frames 12
    sound attack BITE1
    states
    {
    spawn:  AAABBB
    see:    AABB
    pain:   EECCDDCC
    wait:   A
    melee:  BBFFAA
    death:  DDDD
    dead:   C
    }
}

// ---------------------------------------------------------------- 18 barrel
actor Barrel
{
    radius 5    height 17   health 20   painchance 0
    revisit 7   jump 6      slop 0      minpain 0
    sprite BAR1    frames 4
    sound death  BAREXP
    states
    {
    spawn:  A
    see:    A
    pain:   A
    wait:   A
    melee:  A
    death:  CCCDDDEEEFFFGGG
    dead:   none
    }
}

// ---------------------------------------------------------------- 19 robot
actor Robot
{
    radius 17   height 38   health 20   painchance 40
    revisit 3   jump 6      slop 0      minpain 20
    sprite ROBO    frames 34
    sound see    BSPACT
    sound attack BSPWLK
    sound idle   BSPSIT
    sound death  BSPDTH
    states
    {
    spawn:  A
    see:    DDEEFFGGHHIIJJKKLLAABBCC
    pain:   D
    wait:   D
    melee:  OOPPQQ
    missile: MN
    death:  D
    dead:   D
    }
}

// ---------------------------------------------------------------- 20 player corpse
actor Man
{
    radius 8    height 26   health 400   painchance 70
    revisit 8   jump 10     slop 30     minpain 50
    sprite PLAY    frames 46
    translation 0xD0
    sound see    HAHA1
    sound pain   PLPAIN
    sound idle   STOP1
    sound death  PDIEHI
    states
    {
    spawn:  AAABBB
    see:    ACDABD
    pain:   G
    wait:   E
    melee:  EEEEFF
    death:  HHHHIIIIJJJJKKKKLLLLMMMM
    slop:   OOPPQQRRSSTTUUVV
    dead:   N
    mess:   W
    }
}
";

        /// <summary>loads the table once; later calls do nothing</summary>
        public static void Load()
        {
            // Flag is raised before any work, so the table is built at most once per process.
            if (loaded) return;
            loaded = true;

            // Resets every Size, including the unused slot 0, so Apply always starts from zeros.
            for (var i = 0; i <= TypeCount; i++) Sizes[i] = new Size();
            for (var i = 0; i < TypeCount; i++)
            {
                // Sprite starts empty, so Build can tell which types received no sprite from any
                // source.
                Sprite[i] = "";
                // Sound slots start null, which means silent for any slot no definition names.
                Sound[i] = new string[SoundCount];
                Anim[i] = new string[LabelCount];
                // Labels start as "", so the length checks in Build and DeriveFrames never meet
                // null.
                for (var j = 0; j < LabelCount; j++) Anim[i][j] = "";
            }

            // Errors are gathered in a local list and published to Errors only after Build
            // finishes.
            var errors = new List<string>();
            // Built-in definitions come first in defs, so every later source can override them.
            var defs = ActorParser.Parse(Builtin, "built-in", errors);
            Loaded.Add("built-in");

            // Disk files follow the built-in text; a file that cannot be read is recorded as an
            // error and the rest continue.
            foreach (var path in DiskSources())
            {
                try
                {
                    // Files are decoded with the Windows-1251 code page rather than the default
                    // encoding.
                    var text = File.ReadAllText(path, Encoding.GetEncoding(1251));
                    defs.AddRange(ActorParser.Parse(text, path, errors));
                    Loaded.Add(path);
                }
                catch (Exception e)
                {
                    errors.Add(path + ":0: E110: cannot read: " + e.Message);
                }
            }

            // Wad resources are applied last, ACTORDEF before actors.txt, so a wad overrides both
            // the built-in text and the disk files.
            foreach (var lump in new[] { "ACTORDEF", "actors.txt" })
            {
                var at = Wad.FindRes(lump);
                // A negative result from FindRes means the resource is absent, and it is skipped
                // without an error.
                if (at < 0) continue;
                try
                {
                    var data = Wad.LoadRes(at);
                    var text = Encoding.GetEncoding(1251).GetString(data);
                    defs.AddRange(ActorParser.Parse(text, "wad:" + lump, errors));
                    Loaded.Add("wad:" + lump);
                }
                catch (Exception e)
                {
                    errors.Add("wad:" + lump + ":0: E110: cannot read: " + e.Message);
                }
            }

            // Build applies every definition in list order and then fills defaults, so it must run
            // after all sources are parsed.
            Build(defs, errors);

            // Errors is appended to, not cleared; with the once-only guard it receives this one
            // load's messages.
            Errors.AddRange(errors);
            for (var i = 0; i < errors.Count; i++) Log.Warn("actors: " + errors[i]);
            // The count covers every parsed definition, including ones Build rejected as unknown.
            Log.Info("actors: " + defs.Count + " definition(s) from " + string.Join(", ", Loaded.ToArray()));
        }

        /// <summary>
        /// Actor files on disk in load order: actors.txt in the program folder,
        /// then Data\actors.txt
        /// </summary>
        private static List<string> DiskSources()
        {
            // Only files that exist are returned, so a missing file is not an error.
            var list = new List<string>();
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // The program-folder file comes before the Data file, so Data\actors.txt wins where
            // both define the same property.
            var paths = new[] { Path.Combine(dir, "actors.txt"), Path.Combine(dir, "Data", "actors.txt") };
            for (var i = 0; i < paths.Length; i++) if (File.Exists(paths[i])) list.Add(paths[i]);
            return list;
        }

        private static void Build(List<ActorDef> defs, List<string> errors)
        {
            // Definitions apply in order, so for each property the last source that sets it
            // validly decides the value.
            for (var i = 0; i < defs.Count; i++)
            {
                var def = defs[i];
                // IndexOf returns a one-based type number, or 0 when the name matches none of
                // Names.
                var type = IndexOf(def.Name);
                // An unknown name is reported and skipped; Names is fixed, so no new type can be
                // added here.
                if (type == 0)
                {
                    errors.Add(def.Where + ": E108: unknown actor '" + def.Name + "'; " +
                        "new monster types are not supported yet (see docs/ROADMAP.md)");
                    continue;
                }
                // Apply takes the zero-based index; it adds 1 itself when it reaches Sizes.
                Apply(def, type - 1, errors);
            }

            // Post pass over all types, run after every definition has been applied.
            for (var i = 0; i < TypeCount; i++)
            {
                var name = Names[i];
                // A hidden actor may have no sprite; any other actor without one is reported.
                if (Sprite[i].Length == 0 && !Hidden[i])
                {
                    errors.Add("built-in:" + name + ": E107: no sprite");
                    // Falls back to "POSS" so the type can still be drawn; the error stays in the
                    // list.
                    Sprite[i] = "POSS";
                }
                // A missing spawn state is only reported; the empty string is left in place.
                if (Anim[i][LblSpawn].Length == 0) errors.Add("built-in:" + name + ": E107: no spawn state");
                // Example: Revenant defines missile letters and keeps them, while Demon defines
                // none and gets its melee letters "EEFFGG".
                if (Anim[i][LblMissile].Length == 0) Anim[i][LblMissile] = Anim[i][LblMelee];
                // Runs after the missile fallback, so copied letters count toward the derived
                // total.
                if (Frames[i] <= 0) Frames[i] = DeriveFrames(i);
                // Clamps to SpriteFrames (58); an explicit count of 60 becomes 58 with an E109
                // error.
                if (Frames[i] > SpriteFrames)
                {
                    errors.Add("built-in:" + name + ": E109: " + Frames[i] + " frames, the sprite table holds " + SpriteFrames);
                    Frames[i] = SpriteFrames;
                }
            }
        }

        private static void Apply(ActorDef def, int i, List<string> errors)
        {
            // Sizes is one-based, so zero-based index i uses entry i + 1.
            var s = Sizes[i + 1];
            // Each Number call receives the current value as its fallback, so an absent or
            // out-of-range key keeps what earlier sources set; radius 600, for example, is above
            // 512 and leaves the radius unchanged.
            s.R = Number(def, "radius", s.R, 0, 512, errors);
            s.H = Number(def, "height", s.H, 0, 512, errors);
            s.L = Number(def, "health", s.L, 0, 9999, errors);
            s.Mp = Number(def, "painchance", s.Mp, 0, 9999, errors);
            s.Rv = Number(def, "revisit", s.Rv, 0, 64, errors);
            s.Jv = Number(def, "jump", s.Jv, 0, 64, errors);
            s.Sp = Number(def, "slop", s.Sp, 0, 999, errors);
            s.MinP = Number(def, "minpain", s.MinP, 0, 999, errors);

            // Only a definition that states a sprite changes it; SpriteSet separates that from one
            // that says nothing.
            if (def.SpriteSet)
            {
                // An empty sprite hides the actor but keeps the previous sprite name and the Size
                // values, so the radius still applies.
                if (def.Sprite.Length == 0) { Hidden[i] = true; }
                else { Sprite[i] = def.Sprite; Hidden[i] = false; }
            }
            int style;
            // The render style is copied without a range check.
            if (def.Props.TryGetValue("renderstyle", out style)) Style[i] = style;

            int tr;
            // Translation is validated as a palette index; a bad value is reported and the
            // previous index is kept.
            if (def.Props.TryGetValue("translation", out tr))
            {
                if (tr < 0 || tr > 255)
                    errors.Add(def.Where + ": E103: 'translation' must be a palette index 0..255, got " + tr);
                else Translation[i] = tr;
            }
            int frames;
            // Frames is copied without a range check; a value of 0 or less is replaced in Build by
            // a derived count, and one above 58 is clamped.
            if (def.Props.TryGetValue("frames", out frames)) Frames[i] = frames;

            for (var j = 0; j < SoundCount; j++)
            {
                string name;
                // Only slots the definition names are overwritten; the others keep earlier values
                // or stay null.
                if (def.Sounds.TryGetValue(ActorParser.SoundSlots[j], out name)) Sound[i][j] = name;
            }
            for (var j = 0; j < LabelCount; j++)
            {
                string anim;
                // Only labels the definition lists are replaced, so a later file can change one
                // animation and leave the rest.
                if (def.States.TryGetValue(ActorParser.Labels[j], out anim)) Anim[i][j] = anim;
            }
        }

        /// <summary>
        /// Returns the property when present and within min..max inclusive, and fallback otherwise,
        /// adding an E103 error for out-of-range values.
        /// </summary>
        private static int Number(ActorDef def, string key, int fallback, int min, int max, List<string> errors)
        {
            int value;
            // An absent key is not an error; the caller's current value is kept.
            if (!def.Props.TryGetValue(key, out value)) return fallback;
            if (value < min || value > max)
            {
                errors.Add(def.Where + ": E103: '" + key + "' must be " + min + ".." + max + ", got " + value);
                return fallback;
            }
            return value;
        }

        /// <summary>highest letter used in the animation, counted in tics
        /// per letter</summary>
        private static int DeriveFrames(int i)
        {
            // Starts at 0, so characters below 'A' give negative offsets and are ignored, and an
            // actor with no letters still gets one letter's worth of frames.
            var high = 0;
            for (var j = 0; j < LabelCount; j++)
            {
                var a = Anim[i][j];
                for (var k = 0; k < a.Length; k++)
                {
                    // Offset of the letter from 'A'; any character above 'A' counts, including
                    // lowercase letters and characters past 'Z'.
                    var frame = a[k] - 'A';
                    if (frame > high) high = frame;
                }
            }
            // Example: Demon's highest letter is N in its dead state, offset 13, so (13 + 1) * 2 =
            // 28, the same value as its frames 28.
            return (high + 1) * TicsPerLetter;
        }

        /// <summary>two tics per letter</summary>
        private const int TicsPerLetter = 2;

        /// <summary>animation letters of one type and label; "" when out of range</summary>
        public static string AnimOf(int type, int label)
        {
            // Loads on first use so callers need no separate setup step.
            Load();
            // Type is one-based and label zero-based; any out-of-range pair returns "" rather than
            // throwing.
            if (type < 1 || type > TypeCount || label < 0 || label >= LabelCount) return "";
            return Anim[type - 1][label];
        }

        public static int IndexOf(string name)
        {
            // Ordinal, case-insensitive comparison: "imp" and "IMP" both give 2; the first match
            // wins.
            for (var i = 0; i < Names.Length; i++)
                if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return i + 1;
            // 0 is never a valid type, so callers treat it as "not found".
            return 0;
        }

        public static string NameOf(int type)
        {
            // Type is one-based, the inverse of IndexOf; "?" covers 0 and any out-of-range number.
            return type >= 1 && type <= TypeCount ? Names[type - 1] : "?";
        }
    }
}
