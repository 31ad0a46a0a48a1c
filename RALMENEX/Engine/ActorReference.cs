/*
 * Checks the actor tables Actors builds against a fixed text copy. Compare loads Actors and splits
 * each reference row at the bars into four groups of space-separated words. Each loaded field,
 * turned to text, is compared with the word in the same place, and every mismatch adds a line to
 * diffs. Row i describes type i+1, so Actors.Sizes is indexed one higher than the other per-type
 * arrays. Word order must match the order of got and what, SoundSlots and Labels; reordering
 * either side breaks every later match.
 */
using System.Collections.Generic;

namespace RALMENEX.Engine
{
    /// <summary>
    /// A reference of the 20 built-in actors, kept apart from the definition text Actors parses, so
    /// that --actorcheck sees any change the parser or the loader makes to the built-in data.
    /// </summary>
    public static class ActorReference
    {
        /// <summary>
        /// One row per type 1..20: sprite, frames, translation | radius, height, health,
        /// painchance, revisit, jump, slop, minpain | sounds see, pain, attack, idle, death ("-"
        /// silent) | letters spawn, see, pain, wait, melee, death, slop, dead, mess, missile ("."
        /// none).
        /// </summary>
        private static readonly string[] Rows =
        {
            @"SARG 28 0 | 15 28 60 20 7 10 0 10 | DMACT DMPAIN SGTATK SGTSIT SGTDTH | AAABBB AABBCCDD H A EEFFGG IIIJJJKKKLLLMMM . N . EEFFGG", // 1 Demon
            @"TROO 42 0 | 10 28 25 15 3 10 30 0 | BGACT POPAIN CLAW - - | AAABBB AABBCCDD H A EEFFGG IIIJJJKKKLLL NNNOOOPPPRRRSSSTTT M U EEFFGG", // 2 Imp
            @"POSS 42 0 | 10 28 15 10 3 10 30 0 | POSACT POPAIN - - - | AAABBB AABBDDAACCDD G A EEEEEF HHHIIIJJJKKK MMMNNNOOOPPPRRRSSSTTT L U EEEEEF", // 3 Zombie
            @"SPOS 42 0 | 10 28 20 10 3 10 30 0 | POSACT POPAIN - - - | AAABBB AABBDDAACCDD G A EEEEEF HHHIIIJJJKKK MMMNNNOOOPPPRRRSSSTTT L U EEEEEF", // 4 Sergeant
            @"CYBR 32 0 | 20 55 500 70 5 10 0 50 | - DMPAIN HOOF CYBSIT CYBDTH | AAABBB AABBDDCCDDBB G A EEEEEF HHHIIIJJJKKKLLLMMMNNNOOO . P . EEEEEF", // 5 Cyberdemon
            @"CPOS 40 0 | 12 28 60 20 3 10 30 10 | POSACT POPAIN - - - | AAABBB AABBDDAACCDD G A EF HHHIIIJJJKKKLLLMMM OOOPPPQQQRRRSSS N T EF", // 6 Chaingunner
            @"BOSS 30 0 | 12 32 150 40 3 10 0 30 | - DMPAIN - BRSSIT BRSDTH | AAABBB AABBCCDD H A EEFFGG IIIJJJKKKLLLMMMNNN . O . EEFFGG", // 7 Baron
            @"BOS2 30 0 | 12 32 75 40 3 10 0 30 | - DMPAIN - KNTSIT KNTDTH | AAABBB AABBCCDD H A EEFFGG IIIJJJKKKLLLMMMNNN . O . EEFFGG", // 8 Knight
            @"HEAD 24 0 | 15 28 100 10 4 4 0 0 | DMACT DMPAIN - CACSIT CACDTH | A A F A BBCCDD GGGHHHIIIJJJKKK . L . BBCCDD", // 9 Cacodemon
            @"SKUL 22 0 | 8 18 60 10 4 4 0 0 | DMACT DMPAIN SKLATK SKLATK FIRXPL | AAABBB AABB E AABB CCDD FFFGGGHHHIIIJJJKKK . . . CCDD", // 10 Soul
            @"PAIN 26 0 | 15 28 100 10 4 4 0 0 | DMACT PEPAIN - PESIT PEDTH | AAABBB AABBCCBB G A DDEEFF HHHIIIJJJKKKLLLMMM . . . DDEEFF", // 11 PainElemental
            @"SPID 38 0 | 64 50 500 70 4 10 0 50 | - DMPAIN METAL SPISIT SPIDTH | AAABBB AABBCCDDEEFF I A GH JJJJKKKKLLLLMMMMNNNNOOOOPPPPQQQQRRRR . S . GH", // 12 Spider
            @"BSPI 32 0 | 25 27 150 20 4 10 0 0 | BSPACT DMPAIN BSPWLK BSPSIT BSPDTH | AAABBB AABBCCDDEEFF I A GH JJJKKKLLLMMMNNNOOO . P . GH", // 13 Arachnotron
            @"FATT 40 0 | 18 30 200 40 3 7 0 20 | DMACT MNPAIN MANATK MANSIT MANDTH | AAABBB AABBCCDDEEFF J I GGGGHH KKKLLLMMMNNNOOOPPPRRRSSS . T . GGGGHH", // 14 Mancubus
            @"SKEL 34 0 | 17 36 200 40 6 11 0 20 | SKEACT POPAIN SKEATK SKESIT SKEDTH | AAABBB AABBCCDDEEFF L K GGHHII MMMNNNOOOPPP . Q . KKKKJJ", // 15 Revenant
            @"VILE 58 0 | 17 36 150 30 7 12 0 10 | VILACT VIPAIN VILATK VILSIT VILDTH | AAABBB AABBCCDDEEFF Q A [[\\]] RRRSSSTTTUUUVVVWWWXXXYYY . Z . [[\\]]", // 16 Archvile
            @"FISH 12 0 | 5 5 35 20 14 6 0 10 | - - BITE1 - - | AAABBB AABB EECCDDCC A BBFFAA DDDD . C . BBFFAA", // 17 Fish
            @"BAR1 4 0 | 5 17 20 0 7 6 0 0 | - - - - BAREXP | A A A A A CCCDDDEEEFFFGGG . . . A", // 18 Barrel
            @"ROBO 34 0 | 17 38 20 40 3 6 0 20 | BSPACT - BSPWLK BSPSIT BSPDTH | A DDEEFFGGHHIIJJKKLLAABBCC D D OOPPQQ D . D . MN", // 19 Robot
            @"PLAY 46 208 | 8 26 400 70 8 10 30 50 | HAHA1 PLPAIN - STOP1 PDIEHI | AAABBB ACDABD G E EEEEFF HHHHIIIIJJJJKKKKLLLLMMMM OOPPQQRRSSTTUUVV N W EEEEFF", // 20 Man
        };

        /// <summary>Adds one line per field that differs from the loaded tables; returns their number.</summary>
        public static int Compare(List<string> diffs)
        {
            // Runs the loader first, so the check sees the tables exactly as loading leaves them.
            Actors.Load();
            int before = diffs.Count;
            // Rows is indexed by i, so it needs at least TypeCount rows; the size, sound and label
            // groups likewise need as many words as they are read for.
            for (int i = 0; i < Actors.TypeCount; i++)
            {
                // part[0] holds sprite, frames and translation; part[1] the eight sizes; part[2]
                // the sounds; part[3] the animation letters.
                string[] part = Rows[i].Split('|');
                string[] head = Words(part[0]), size = Words(part[1]), sound = Words(part[2]), anim = Words(part[3]);
                Actors.Size s = Actors.Sizes[i + 1];
                // Order matches the size group word for word, and what names each entry of got at
                // the same index.
                int[] got = { s.R, s.H, s.L, s.Mp, s.Rv, s.Jv, s.Sp, s.MinP };
                string[] what = { "radius", "height", "health", "painchance", "revisit", "jump", "slop", "minpain" };
                for (int k = 0; k < got.Length; k++)
                    Check(diffs, i, what[k], got[k].ToString(), size[k]);
                Check(diffs, i, "sprite", Actors.Sprite[i], head[0]);
                Check(diffs, i, "frames", Actors.Frames[i].ToString(), head[1]);
                Check(diffs, i, "translation", Actors.Translation[i].ToString(), head[2]);
                // Render style and hidden have no column: every built-in type is expected to have
                // style 0 and not be hidden.
                Check(diffs, i, "renderstyle", Actors.Style[i].ToString(), "0");
                Check(diffs, i, "hidden", Actors.Hidden[i].ToString(), false.ToString());
                for (int k = 0; k < Actors.SoundCount; k++)
                    Check(diffs, i, "sound " + ActorParser.SoundSlots[k], Actors.Sound[i][k] ?? "-", sound[k]);
                for (int k = 0; k < Actors.LabelCount; k++)
                    Check(diffs, i, ActorParser.Labels[k], Actors.Anim[i][k], anim[k] == "." ? "" : anim[k]);
            }
            // Counts only the lines this call added, so diffs may already hold others.
            return diffs.Count - before;
        }

        private static string[] Words(string text)
        {
            // Runs of spaces count as one separator.
            return text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        private static void Check(List<string> diffs, int i, string field, string loaded, string reference)
        {
            if (loaded != reference)
                diffs.Add(Actors.Names[i] + " " + field + ": '" + loaded + "', reference '" + reference + "'");
        }
    }
}
