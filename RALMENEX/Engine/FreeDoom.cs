/*
 * Builds a new wad from a reference wad by walking the reference's lumps in order and replacing
 * each lump with converted source-wad art, sound or music where a match can be found, fitted to
 * the reference lump's size and colours. Each lump is routed to one converter by its name or
 * position: sprite range, glyph prefix, sound prefix, music header, map wall list or instrument
 * name. A converter that returns null leaves the reference lump copied as it is. The converters
 * share tables built once in Convert, a patch-name list read on first demand, a per-name wall
 * cache and a running music counter. Each converter counts its outcome in a Report, and generated
 * instruments are appended last before the list is written as an IWAD.
 */
namespace RALMENEX.Engine {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using RALMENEX.Audio;
    using RALMENEX.Game;
    using RALMENEX.Prototypes;
    
    public static class FreeDoom {
        /// <summary>
        /// Throws Fatal when the reference has no usable palette or the output cannot be written.
        /// Otherwise it returns the per-category counts, the lump total and the size of the written
        /// file.
        /// </summary>
        public static Report Convert(string doomPath, string doom2dPath, string outputPath) {
            DoomWad doom = new DoomWad(doomPath);
            DoomWad reference = new DoomWad(doom2dPath);
            // Runs first, so the engine palette holds the reference colours before the palette map
            // or any image is built.
            InstallPalette(reference);
            byte[] paletteMap = DoomGfx.BuildPaletteMap(doom.Palette);
            Dictionary<string, DoomGfx.TextureDef> textures = DoomGfx.ReadTextures(doom);
            // PNAMES is read on first demand, so a run that converts no composite
            // texture never touches the name table.
            List<string> patchNames = null;
            Report report = new Report();
            List<KeyValuePair<string, byte[]>> lumps = new List<KeyValuePair<string, byte[]>>();
            List<string> spriteNames = SpriteNames(reference);
            List<string> wallNames = WallNames(reference);
            List<int> musicLumps = MusicLumps(reference);

            // Maps each non-empty source lump name to its index, ignoring case. When a name
            // repeats, the later index overwrites the earlier one, so the last copy in the wad
            // wins; LoadArt uses this table to find flats by name.
            Dictionary<string, int> sourceLumps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < doom.Count; i++) {
                string fname = doom.NameOf(i);
                if (fname.Length == 0) {
                    continue;
                }
                sourceLumps[fname] = i;
            }
            // Wall resolution is computed once per name and remembered, so converting a
            // wall does not rescan every TEXTURE directory every time it is met.
            Dictionary<string, string> wallSource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Shared by every ConvertTrack call, so successive reference music lumps take
            // successive source tracks.
            int musicAt = 0;
            DmiSample[] instruments = Instruments.Generate();
            List<string> names = reference.Names();
            // Reference lumps are visited in wad order and the output keeps that order and those
            // names. The checks run in a fixed order, so a lump in the sprite range is never
            // treated as a glyph, sound or wall even if its name would match those tests.
            for (int i = 0; i < names.Count; i++) {
                string name = names[i];
                if (name.Length == 0) {
                    continue;
                }
                byte[] data = null;
                if (IsSprite(spriteNames, name)) {
                    data = ConvertSprite(doom, reference, name, paletteMap, report);
                } else if (IsGlyph(name)) {
                    data = ConvertGlyph(doom, reference, name, paletteMap, report);
                } else if (IsSound(name)) {
                    data = ConvertSound(doom, reference, name, report);
                } else if (musicLumps.Contains(i)) {
                    data = ConvertTrack(doom, reference, musicLumps, ref musicAt, report);
                } else if (wallNames.Contains(name)) {
                    data = ConvertWall(doom, reference, name, textures, ref patchNames, sourceLumps, wallSource, paletteMap, report);
                } else if (IsInstrument(name)) {
                    // Reference instrument lumps are copied unchanged here; the generated
                    // instruments are added separately after the loop.
                    data = reference.Read(i);
                }
                // A converter returns null both when it declines and when it fails, and either way
                // the reference lump's own bytes are used.
                if (data == null) {
                    data = reference.Read(i);
                }
                // A lump for which Read returned no data is left out of the output.
                if (data == null) {
                    continue;
                }
                lumps.Add(new KeyValuePair<string, byte[]>(name, data));
            }
            // The instruments are this engine's own and are emitted under their native names.
            for (int k = 0; k < instruments.Length; k++) {
                lumps.Add(new KeyValuePair<string, byte[]>(Instruments.Names[k], DmiWriter.Write(instruments[k])));
            }
            report.Instruments = instruments.Length;
            report.Lumps = lumps.Count;
            if (!WadBuilder.WriteLumps(outputPath, lumps, "IWAD")) {
                throw new Fatal("не удалось записать " + outputPath);
            }
            // The reported size is the length of the file on disk after writing.
            report.Bytes = new FileInfo(outputPath).Length;
            return report;
        }
        /// <summary>
        /// Requires at least 768 bytes (256 RGB triples) and copies exactly the first 768, so any
        /// bytes past that are ignored. The bright table is then rebuilt from the new colours and
        /// gamma is reset to 0.
        /// </summary>
        private static void InstallPalette(DoomWad reference) {
            byte[] play = reference.Palette;
            if ((play == null) || (play.Length < 768)) {
                throw new Fatal("в наборе нет PLAYPAL");
            }
            Buffer.BlockCopy(play, 0, Palette.Main, 0, 768);
            Palette.RebuildBright();
            Palette.SetGamma(0);
        }
        /// <summary>
        /// Collects the names strictly between the S_START and S_END markers, skipping empty names.
        /// A missing marker, or an end marker at or before the start, gives an empty list, so no
        /// lump is treated as a sprite.
        /// </summary>
        private static List<string> SpriteNames(DoomWad wad) {
            List<string> names = new List<string>();
            int begin = wad.Find("S_START");
            int end = wad.Find("S_END");
            if ((begin < 0) || (end <= begin)) {
                return names;
            }
            for (int i = begin + 1; i < end; i++) {
                string name = wad.NameOf(i);
                if (name.Length <= 0) {
                    continue;
                }
                names.Add(name);
            }
            return names;
        }
        /// <summary>
        /// A linear, case-insensitive scan of the sprite list, run once for each reference lump.
        /// </summary>
        private static bool IsSprite(List<string> range, string name) {
            for (int i = 0; i < range.Count; i++) {
                if (string.Compare(range[i], name, StringComparison.OrdinalIgnoreCase) == 0) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Gathers every wall name used by MAP01 through MAP32 in the reference, in order of first
        /// appearance and without case-sensitive duplicates. Slot 0 is skipped and slots run up to
        /// 255; a map that is absent or that MapFile.Read rejects with Fatal is passed over.
        /// </summary>
        private static List<string> WallNames(DoomWad wad) {
            List<string> names = new List<string>();
            for (int n = 1; n <= 32; n++) {
                int at = wad.Find(string.Format("MAP{0:00}", n));
                if (at < 0) {
                    continue;
                }
                MapFile map;
                try {
                    // The label passed to MapFile.Read is unpadded, for example MAP7, while the
                    // lookup above uses MAP07.
                    map = MapFile.Read(wad.Read(at), "MAP" + n);
                } catch (Fatal) {
                    continue;
                }
                for (int slot = 1; slot < 256; slot++) {
                    string wall = map.WallName[slot];
                    if ((string.IsNullOrEmpty(wall)) || names.Contains(wall)) {
                        continue;
                    }
                    names.Add(wall);
                }
            }
            return names;
        }
        /// <summary>
        /// Returns the indexes of lumps at least 16 bytes long whose first four bytes are D, M, M
        /// and 0. Every lump of that length is read in full to check its header.
        /// </summary>
        private static List<int> MusicLumps(DoomWad wad) {
            List<int> lumps = new List<int>();
            for (int i = 0; i < wad.Count; i++) {
                if (wad.LengthOf(i) < 16) {
                    continue;
                }
                byte[] data = wad.Read(i);
                if ((data == null) || (data.Length < 4)) {
                    continue;
                }
                if ((data[0] == (byte)'D') && (data[1] == (byte)'M') && (data[2] == (byte)'M') && (data[3] == 0)) {
                    lumps.Add(i);
                }
            }
            return lumps;
        }
        /// <summary>
        /// The prefix tests are ordinal and case-sensitive; WICOLON is the only exact-name match.
        /// </summary>
        private static bool IsGlyph(string name) {
            return (name.StartsWith("STCFN", StringComparison.Ordinal))
                || (name.StartsWith("STBF_", StringComparison.Ordinal))
                || (name.StartsWith("WINUM", StringComparison.Ordinal))
                || (name == "WICOLON");
        }
        /// <summary>
        /// True for DS followed by at least one more character, so a lump named just DS is not a
        /// sound.
        /// </summary>
        private static bool IsSound(string name) {
            return name.StartsWith("DS", StringComparison.Ordinal) && (name.Length > 2);
        }
        /// <summary>
        /// Matches exactly DMI followed by four decimal digits: DMI0012 passes, while DMI12 and
        /// DMI00A1 do not.
        /// </summary>
        private static bool IsInstrument(string name) {
            if ((!name.StartsWith("DMI", StringComparison.Ordinal)) || (name.Length != 7)) {
                return false;
            }
            for (int k = 3; k < 7; k++) {
                if ((name[k] < '0') || (name[k] > '9')) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Opens the wad at doomPath and returns the lump name that sprite conversion would take
        /// for spriteName, or null when none is found.
        /// </summary>
        public static string RotationSource(string doomPath, string spriteName) {
            DoomWad wad = new DoomWad(doomPath);
            int at = FindRotation(wad, spriteName);
            return (at >= 0) ? wad.NameOf(at) : null;
        }
        /// <summary>
        /// Takes one rotation from the source, reads it as a patch and resizes it to the width and
        /// height stored in the reference lump of the same name, remapping colours through
        /// paletteMap. Any missing piece counts the sprite as copied and returns null, so the
        /// reference sprite is kept.
        /// </summary>
        private static byte[] ConvertSprite(DoomWad source, DoomWad reference, string name, byte[] paletteMap, Report report) {
            int at = FindRotation(source, name);
            if (at < 0) {
                report.SpritesCopied++;
                return null;
            }
            DoomImage image = DoomGfx.ReadPatch(source.Segment(at));
            if (image == null) {
                report.SpritesCopied++;
                return null;
            }
            int[] header = Header(reference, name);
            if (header == null) {
                report.SpritesCopied++;
                return null;
            }
            DoomImage sprite = DoomGfx.Resize(image, header[0], header[1], paletteMap);
            if (sprite == null) {
                report.SpritesCopied++;
                return null;
            }
            report.SpritesConverted++;
            return DoomGfx.ToVgaImage(sprite);
        }
        /// <summary>
        /// Returns the index of the first lump found, or a negative value when nothing matches.
        /// </summary>
        private static int FindRotation(DoomWad source, string name) {
            if (name.Length < 6) {
                // A short name is looked up as a whole lump, not as a rotation set.
                return source.Find(name);
            }
            // The first four characters name the motion and the fifth the frame. The side
            // views are tried first, then the remaining single rotations.
            string prefix = name.Substring(0, 4);
            char letter = name[4];
            // For ABCDE1 the tries are ABCDE3E7, ABCDE7E3, ABCDE3, ABCDE7, ABCDE1 and ABCDE5, then
            // ABCDE1 itself. For the eight-character ABCDE1E5 the final try is the six-character
            // ABCDE1.
            string[] rotations = new string[] { prefix + letter + "3" + letter + "7", prefix + letter + "7" + letter + "3", prefix + letter + "3", prefix + letter + "7", prefix + letter + "1", prefix + letter + "5" };
            for (int i = 0; i < rotations.Length; i++) {
                int at = source.Find(rotations[i]);
                if (at >= 0) {
                    return at;
                }
            }
            // A decoration with a single view has no rotation entries at all.
            string whole = (name.Length == 8) ? name.Substring(0, 6) : name;
            return source.Find(whole);
        }
        /// <summary>
        /// Uses the source lump with the same name and only remaps its colours, so the glyph keeps
        /// the source image's own size rather than the reference lump's.
        /// </summary>
        private static byte[] ConvertGlyph(DoomWad source, DoomWad reference, string name, byte[] paletteMap, Report report) {
            int at = source.Find(name);
            if (at >= 0) {
                DoomImage image = DoomGfx.ReadPatch(source.Segment(at));
                if (image != null) {
                    DoomImage glyph = DoomGfx.MapColours(image, paletteMap);
                    report.GlyphsConverted++;
                    return DoomGfx.ToVgaImage(glyph);
                }
            }
            report.GlyphsCopied++;
            return null;
        }
        /// <summary>
        /// Replaces a wall with source art chosen by PickWallArt, fitted to the reference lump's
        /// width and height. Every failure path counts the wall as copied and returns null.
        /// </summary>
        private static byte[] ConvertWall(DoomWad source, DoomWad reference, string name, Dictionary<string, DoomGfx.TextureDef> textures, ref List<string> patchNames, Dictionary<string, int> sourceLumps, Dictionary<string, string> wallSource, byte[] paletteMap, Report report) {
            int[] header = Header(reference, name);
            if (header == null) {
                report.WallsCopied++;
                return null;
            }
            string art;
            // A null pick is cached as well, so a wall whose reference art is kept is not picked
            // again.
            if (!wallSource.TryGetValue(name, out art)) {
                art = PickWallArt(name, source, textures);
                wallSource[name] = art;
            }
            if (string.IsNullOrEmpty(art)) {
                report.WallsCopied++;
                return null;
            }
            DoomImage image = LoadArt(source, art, textures, ref patchNames, sourceLumps, paletteMap);
            if (image == null) {
                report.WallsCopied++;
                return null;
            }
            // A flat is one tile, while a wall lump has to be the same size as the one
            // it replaces, so the source is stretched to it.
            DoomImage wall;
            // A 64x64 flat for a 64x64 wall is used as it is. For a 32x32 wall both sides halve,
            // so the nearest-neighbour path runs. For a 48x64 wall, 96 exceeds 64, so the
            // palette-aware Resize is used.
            if ((image.W == header[0]) && (image.H == header[1])) {
                wall = image;
            } else if ((header[0] * 2 <= image.W) && (header[1] * 2 <= image.H)) {
                // At least two source texels per output texel: a straight stretch keeps
                // the colours measured from those texels rather than a blend of them.
                wall = DoomGfx.ResizeNearest(image, header[0], header[1]);
            } else {
                wall = DoomGfx.Resize(image, header[0], header[1], paletteMap);
            }
            if (wall == null) {
                report.WallsCopied++;
                return null;
            }
            report.WallsConverted++;
            return DoomGfx.ToVgaImage(wall);
        }
        /// <summary>
        /// Chooses a source texture or lump name from words in the lowered wall name, tested in the
        /// order shown, so a name containing both door and exit takes a door texture. Null means
        /// the reference art is kept.
        /// </summary>
        private static string PickWallArt(string name, DoomWad source, Dictionary<string, DoomGfx.TextureDef> textures) {
            string lower = name.ToLowerInvariant();
            // The animated liquids keep their own art.
            if (lower.StartsWith("_water")) {
                return null;
            }
            if (lower.Contains("door")) {
                return FirstTexture(textures, "BIGDOOR1", "DOOR1", "BIGDOOR2", "DOOR3");
            }
            // sw must be a prefix, while the other words may appear anywhere in the name.
            if ((lower.StartsWith("sw")) || (lower.Contains("trap"))) {
                return FirstTexture(textures, "SW1BRN1", "SW1COMP", "SW2SLAD", "SW1STONE");
            }
            if (lower.Contains("exit")) {
                return FirstTexture(textures, "EXITSIGN", "SW2EXIT", "EXITDOOR");
            }
            if (lower.Contains("comp")) {
                return FirstTexture(textures, "COMPUTE1", "COMPTILE", "COMPUTER", "STARTAN3");
            }
            // Reached only by names that contain water but do not start with _water.
            if (lower.Contains("water")) {
                return FirstFlat(source, "FWATER1", "NUKAGE1", "SLIME01", "WATER1");
            }
            if (lower.Contains("lava")) {
                return FirstFlat(source, "LAVA1", "NUKAGE3", "SLIME15", "LAVA2");
            }
            if ((lower.Contains("kvas")) || (lower.Contains("crate"))) {
                return FirstFlat(source, "BROWN1", "STONE2", "METAL1", "WOOD1");
            }
            // Plain walls take their likeness from a spread so one map does not end up a
            // single colour, keyed on the name so a given wall keeps the same art between
            // runs of the converter.
            string[] stones = new string[] { "STONE1", "STONE2", "STONE3", "BROWN1", "STARTAN3", "GRAY1", "METAL1", "METAL2", "SUPPORT2", "STEP1", "TEKWALL1", "SILVER1" };
            // The hash runs over the name as given, not the lowered copy. The mask clears the sign
            // bit after each step, so the index stays non-negative even when the multiplication
            // wraps. For AB: 65, then 65*31+66 = 2081, and 2081 % 12 = 5, so the search starts at
            // GRAY1 and wraps round the list.
            int hash = 0;
            for (int k = 0; k < name.Length; k++) {
                hash = ((hash * 31) + name[k]) & 0x7fffffff;
            }
            for (int j = 0; j < stones.Length; j++) {
                string pick = stones[(hash + j) % stones.Length];
                // A candidate qualifies if either a source lump or a texture definition has that
                // name; LoadArt tries the lump first.
                if ((source.Has(pick)) || (textures.ContainsKey(pick))) {
                    return pick;
                }
            }
            // Reached only when none of the twelve names exists in either form.
            return FirstFlat(source, "FLOOR0_1", "FLAT1", "STONE1", "BROWN1");
        }
        /// <summary>
        /// Returns the first candidate that has a texture definition, or the first candidate
        /// regardless when none has one. In that case LoadArt finds nothing unless a lump of that
        /// name exists, and the wall is copied.
        /// </summary>
        private static string FirstTexture(Dictionary<string, DoomGfx.TextureDef> textures, params string[] candidates) {
            for (int i = 0; i < candidates.Length; i++) {
                if (textures.ContainsKey(candidates[i])) {
                    return candidates[i];
                }
            }
            return (candidates.Length > 0) ? candidates[0] : null;
        }
        /// <summary>
        /// Follows the same rule as FirstTexture, but checks for a lump in the source wad.
        /// </summary>
        private static string FirstFlat(DoomWad source, params string[] candidates) {
            for (int i = 0; i < candidates.Length; i++) {
                if (source.Has(candidates[i])) {
                    return candidates[i];
                }
            }
            return (candidates.Length > 0) ? candidates[0] : null;
        }
        // A wall may be a flat or a composite texture. The texture is assembled from the
        // source wad's own patches.
        private static DoomImage LoadArt(DoomWad source, string name, Dictionary<string, DoomGfx.TextureDef> textures, ref List<string> patchNames, Dictionary<string, int> sourceLumps, byte[] paletteMap) {
            int flat;
            // Any source lump with this name is tried as a flat first; if ReadFlat gives no data,
            // the name falls through to the texture table.
            if (sourceLumps.TryGetValue(name, out flat)) {
                int size;
                byte[] raw = source.ReadFlat(flat, out size);
                if (raw != null) {
                    return DoomGfx.FlatToImage(raw, size, paletteMap);
                }
            }
            DoomGfx.TextureDef def;
            if (!textures.TryGetValue(name, out def)) {
                return null;
            }
            // The list is handed back through the ref parameter, so Convert keeps it for every
            // later wall.
            if (patchNames == null) {
                patchNames = PatchNames(source);
            }
            return DoomGfx.ComposeTexture(source, def, patchNames, paletteMap);
        }
        /// <summary>
        /// Parses PNAMES as a 32-bit count followed by that many 8-byte names, with trailing NULs
        /// trimmed. A missing or short lump, or a count that does not fit, gives an empty list; for
        /// example, a count of 3 needs at least 4 + 24 = 28 bytes.
        /// </summary>
        private static List<string> PatchNames(DoomWad wad) {
            int at = wad.Find("PNAMES");
            if (at < 0) {
                return new List<string>();
            }
            byte[] data = wad.Read(at);
            if ((data == null) || (data.Length < 4)) {
                return new List<string>();
            }
            int count = BitConverter.ToInt32(data, 0);
            if ((count < 0) || (4 + (count * 8) > data.Length)) {
                return new List<string>();
            }
            List<string> names = new List<string>(count);
            for (int k = 0; k < count; k++) {
                names.Add(Encoding.ASCII.GetString(data, 4 + (k * 8), 8).TrimEnd('\0'));
            }
            return names;
        }
        /// <summary>
        /// Reads width and height from the first two 16-bit fields of the named reference lump.
        /// Returns null when the lump is missing, shorter than 8 bytes or has a zero dimension, and
        /// callers then keep the reference lump.
        /// </summary>
        private static int[] Header(DoomWad wad, string name) {
            int at = wad.Find(name);
            if (at < 0) {
                return null;
            }
            byte[] data = wad.Read(at);
            if ((data == null) || (data.Length < 8)) {
                return null;
            }
            int width = BitConverter.ToUInt16(data, 0);
            int height = BitConverter.ToUInt16(data, 2);
            return ((width <= 0) || (height <= 0)) ? null : new int[] { width, height };
        }
        /// <summary>
        /// Uses the source lump of the same name when ReadSound yields 8-bit PCM and a rate, and
        /// rewrites it as a DmiSample; otherwise the reference sound is kept.
        /// </summary>
        private static byte[] ConvertSound(DoomWad source, DoomWad reference, string name, Report report) {
            int at = source.Find(name);
            byte[] pcm;
            int rate;
            if ((at >= 0) && source.ReadSound(at, out pcm, out rate)) {
                DmiSample sample = DmiSample.FromPcm8(pcm, rate);
                report.SoundsConverted++;
                return DmiWriter.Write(sample);
            }
            report.SoundsCopied++;
            return null;
        }
        // Notes starting after eight minutes are dropped, and a tune left with fewer
        // notes than the minimum keeps the reference music instead.
        private const double MaxTrackSeconds = 480d;
        private const int MinNotes = 30;
        /// <summary>
        /// Picks source tracks in rotation: with three source tracks and five reference music
        /// lumps, the picks are tracks 0, 1, 2, 0, 1. The counter advances even when the picked
        /// track is later rejected, and the source wad is rescanned for tracks on every call.
        /// </summary>
        private static byte[] ConvertTrack(DoomWad source, DoomWad reference, List<int> musicLumps, ref int musicAt, Report report) {
            List<string> tracks = MusicTracks(source);
            if (tracks.Count == 0) {
                report.TracksKept++;
                return null;
            }
            string pick = tracks[musicAt % tracks.Count];
            musicAt++;
            byte[] raw = source.Read(pick);
            if (raw == null) {
                report.TracksKept++;
                return null;
            }
            // MIDI is recognised by its MThd header; anything else is parsed as MUS.
            List<MidiNote> notes = (LooksLikeMidi(raw)) ? MidiFile.Read(raw) : MusFile.Read(raw, false);
            // Counts the notes that start before the limit, then keeps that many from the front of
            // the list and drops the rest.
            int keep = 0;
            for (int i = 0; i < notes.Count; i++) {
                if (notes[i].Start < MaxTrackSeconds) {
                    keep++;
                }
            }
            if (keep < notes.Count) {
                notes.RemoveRange(keep, notes.Count - keep);
            }
            if (notes.Count < MinNotes) {
                report.TracksKept++;
                return null;
            }
            string[] instruments = ChannelInstruments();
            byte[] module = DmmWriter.Write(MidiToDmm.Convert(notes, instruments));
            // A module that cannot be read back is not written; the reference music is kept.
            if (DmmModule.Load(module, null) == null) {
                report.TracksKept++;
                return null;
            }
            report.TracksConverted++;
            return module;
        }
        // The first eight channels get a fixed instrument each; the rest use the first one.
        private static string[] ChannelInstruments() {
            string[] channels = new string[16];
            for (int i = 0; i < channels.Length; i++) {
                channels[i] = "AIDMI01";
            }
            channels[0] = "AIDMI01";
            channels[1] = "AIDMI02";
            channels[2] = "AIDMI04";
            channels[3] = "AIDMI05";
            channels[4] = "AIDMI03";
            channels[5] = "AIDMI01";
            channels[6] = "AIDMI04";
            channels[7] = "AIDMI05";
            return channels;
        }
        /// <summary>
        /// Lists, in wad order, the source lumps of at least 16 bytes that begin with M, U, S and
        /// 0x1a or carry a MIDI header.
        /// </summary>
        private static List<string> MusicTracks(DoomWad source) {
            List<string> tracks = new List<string>();
            for (int i = 0; i < source.Count; i++) {
                if (source.LengthOf(i) < 16) {
                    continue;
                }
                byte[] data = source.Read(i);
                if ((data == null) || (data.Length < 4)) {
                    continue;
                }
                if ((data[0] == (byte)'M') && (data[1] == (byte)'U') && (data[2] == (byte)'S') && (data[3] == 0x1a)) {
                    tracks.Add(source.NameOf(i));
                } else if (LooksLikeMidi(data)) {
                    tracks.Add(source.NameOf(i));
                }
            }
            return tracks;
        }
        /// <summary>
        /// Requires the 14 bytes of a MIDI header chunk before checking the MThd tag.
        /// </summary>
        private static bool LooksLikeMidi(byte[] data) {
            return (data != null) && (data.Length >= 14) && (data[0] == (byte)'M') && (data[1] == (byte)'T') && (data[2] == (byte)'h') && (data[3] == (byte)'d');
        }
        /// <summary>
        /// Counters filled during Convert. Each Converted and Copied (or Kept) pair splits one
        /// category of lump between replaced data and reference data left in place.
        /// </summary>
        public sealed class Report {
            public int Lumps;
            public int SpritesConverted;
            public int SpritesCopied;
            public int WallsConverted;
            public int WallsCopied;
            public int SoundsConverted;
            public int SoundsCopied;
            public int TracksConverted;
            public int TracksKept;
            public int GlyphsConverted;
            public int GlyphsCopied;
            public int Instruments;
            public long Bytes;
            /// <summary>
            /// Shows converted over total for each pair, and the size in whole kilobytes with a
            /// floor of 1: 500 bytes shows as 1 KB and 3000 bytes as 2 KB.
            /// </summary>
            public string Summary() {
                return string.Format("lumps {0}: sprites {1}/{2}, walls {3}/{4}, sounds {5}/{6}, tracks {7} new + {8} kept, glyphs {9}/{10}, instruments {11}, {12} KB", this.Lumps, this.SpritesConverted, this.SpritesConverted + this.SpritesCopied, this.WallsConverted, this.WallsConverted + this.WallsCopied, this.SoundsConverted, this.SoundsConverted + this.SoundsCopied, this.TracksConverted, this.TracksKept, this.GlyphsConverted, this.GlyphsConverted + this.GlyphsCopied, this.Instruments, Math.Max(1L, this.Bytes / 1024L));
            }
        }
    }
}
