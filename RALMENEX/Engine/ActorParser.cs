/*
 * Turns actor source text into ActorDef objects in two passes. Lex scans the whole text into a
 * token list that always ends with an End token. Parse then walks that list with one cursor, at,
 * which it passes by ref through ParseActor, ParseProperty, ParseSound, ParseStates and
 * ParseFrames. Each of these moves the cursor past what it consumed and leaves the next token for
 * its caller. Problems are added as formatted strings to the caller's list instead of being
 * thrown, and small skip helpers move the cursor to a place where parsing can pick up again. State
 * bodies are expanded into flat strings with one character per tick.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RALMENEX.Engine
{
    /// <summary>
    /// The ralmenex actors dialect: a loader for small monster actors written in a program lump.
    ///
    /// The language is a readable subset of DECORATE, the actor language ZDoom made famous. It is
    /// a READER, not a second engine: an actor here is *data* (frame letters, durations and
    /// a handful of properties). So:
    ///
    ///     actor Trite
    ///     {
    ///         sprite "TRIT"
    ///         frames 32
    ///         states
    ///         {
    ///             spawn: "AB" 10
    ///             see:   "AB" 4
    ///             death: "C"  8
    ///         }
    ///     }
    ///
    /// Parse never throws. A bad actor costs you that actor and a clear error; it never takes
    /// the game down, because modders write these by hand and a game that dies on a semicolon
    /// is a game nobody mods.
    /// </summary>
    public static class ActorParser
    {
        /// <summary>The state labels an actor may define.</summary>
        public static readonly string[] Labels = new string[]
        {
            "spawn", "see", "pain", "wait", "melee",
            "death", "slop", "dead", "mess", "missile",
        };

        /// <summary>Sound slots an actor can name.</summary>
        public static readonly string[] SoundSlots = new string[]
        {
            "see", "pain", "attack", "idle", "death",
        };

        /// <summary>Properties we accept, and that is all we accept: unknown is an error.</summary>
        public static readonly string[] Properties = new string[]
        {
            "radius", "height", "health", "painchance", "revisit", "jump",
            "slop", "minpain", "sprite", "frames", "renderstyle", "translation",
        };

        /// <summary>Render styles this renderer can honour.</summary>
        public static readonly string[] RenderStyles = new string[]
        {
            "normal", "invisible", "fuzz",
        };

        /// <summary>
        /// Matched without regard to case by IsNoSprite. A sprite property naming any of these
        /// leaves Sprite empty instead of holding a four-character name.
        /// </summary>
        private static readonly string[] NoSprite = new string[] { "NONE", "NULL", "----", "TNT1", "TNT2" };

        /// <summary>
        /// Upper bound for a frame duration in ParseFrames. A duration outside 1..MaxTicks is
        /// reported and replaced by 1.
        /// </summary>
        private const int MaxTicks = 120;

        /// <summary>
        /// Parse actor source. Problems are appended to errors (source, line, message) and parsing
        /// continues at the next recognisable place, so one mistake costs one actor. Null never:
        /// the return value may be empty, it is never null.
        /// </summary>
        public static List<ActorDef> Parse(string text, string source, List<string> errors)
        {
            // Lexing covers the whole text first, so its errors come before any parse error in the
            // list. The End token it always appends is what stops the loop below.
            List<Token> tokens = Lex(text, source, errors);

            List<ActorDef> defs = new List<ActorDef>();
            int at = 0;
            // Each pass either reads one actor through ParseActor, which moves at by ref, or skips
            // to the next 'actor' word, so the cursor only moves forward.
            while (at < tokens.Count && tokens[at].Kind != Kind.End)
            {
                Token t = tokens[at];
                if (t.Kind != Kind.Word || !Eq(t.Text, "actor"))
                {
                    Error(errors, source, t.Line, "E104", "expected 'actor', found '" + Show(t) + "'");
                    // SkipActor starts on the offending token, which is known not to be 'actor',
                    // so at moves on by at least one token.
                    at = SkipActor(tokens, at);
                    continue;
                }

                ActorDef def = ParseActor(tokens, ref at, source, errors);
                // A null comes back only when the actor has no name. An actor with other errors is
                // still returned, holding whatever was read.
                if (def != null) defs.Add(def);
            }

            return defs;
        }

        /// <summary>Convenience: parse and hand the log every problem.</summary>
        public static List<ActorDef> ParseFile(string text, string source)
        {
            List<string> problems = new List<string>();
            List<ActorDef> defs = Parse(text, source, problems);

            // Each message already carries its source, line and code from Error; the count line
            // that follows gives one summary per file that had problems.
            for (int i = 0; i < problems.Count; i++)
                Log.Warn("actors: " + problems[i]);

            if (problems.Count > 0)
                Log.Warn("actors: " + problems.Count + " problem(s) in " + source);

            return defs;
        }

        private static ActorDef ParseActor(List<Token> tokens, ref int at, string source, List<string> errors)
        {
            ActorDef def = new ActorDef();
            def.Source = source;
            // This is the line of the 'actor' keyword. It is used for errors that have no better
            // token, such as an actor that is never closed.
            def.Line = tokens[at].Line;

            at++; // 'actor'

            if (at >= tokens.Count || tokens[at].Kind != Kind.Word)
            {
                Error(errors, source, def.Line, "E104", "actor needs a name");
                // Resynchronises from the token after 'actor'. If that token is another 'actor'
                // keyword, Parse restarts there.
                at = SkipActor(tokens, at);
                return null;
            }

            def.Name = tokens[at].Text;
            at++;

            // Inheritance is reserved, and we say so rather than pretending it works.
            if (at < tokens.Count && tokens[at].Kind == Kind.Sym && tokens[at].Text == ":")
            {
                Error(errors, source, tokens[at].Line, "E105",
                      "inheritance ('" + def.Name + " : ...') is not supported yet; name a built-in actor instead");
                at++;

                // The parent name is dropped and the body is parsed as for a plain actor.
                if (at < tokens.Count && tokens[at].Kind == Kind.Word) at++; // skip the parent name
            }

            // Without an opening brace, the partly filled def is still kept. Parse then reports
            // and skips whatever follows, up to the next 'actor'.
            if (!ExpectSym(tokens, ref at, "{", source, errors))
                return def;

            while (at < tokens.Count)
            {
                Token t = tokens[at];

                if (t.Kind == Kind.Sym && t.Text == "}")
                {
                    at++;
                    return def;
                }
                if (t.Kind == Kind.End)
                {
                    Error(errors, source, t.Line, "E104", "unexpected end of file inside '" + def.Name + "'");
                    return def;
                }

                // A stray number or symbol inside the body is reported and stepped over one token
                // at a time.
                if (t.Kind != Kind.Word)
                {
                    Error(errors, source, t.Line, "E104", "expected a property, found '" + Show(t) + "'");
                    at++;
                    continue;
                }

                // 'states' and 'sound' are checked as keywords before the property lookup. Every
                // other word goes to ParseProperty, which always consumes at least the name token,
                // so this loop keeps moving.
                if (Eq(t.Text, "states"))
                {
                    at++;
                    ParseStates(tokens, ref at, def, source, errors);
                    continue;
                }

                if (Eq(t.Text, "sound"))
                {
                    at++;
                    ParseSound(tokens, ref at, def, source, errors);
                    continue;
                }

                ParseProperty(tokens, ref at, def, source, errors);
            }

            // Reached when the cursor has run past the final End token. A property or sound at end
            // of file can consume that token as its value.
            Error(errors, source, def.Line, "E104", "unexpected end of file, '" + def.Name + "' is not closed");
            return def;
        }

        private static void ParseProperty(List<Token> tokens, ref int at, ActorDef def, string source, List<string> errors)
        {
            Token name = tokens[at];
            at++;

            // Keys are lower-cased and compared with ==, so the entries in Properties must stay
            // lower case, while the source may use any case.
            string key = name.Text.ToLowerInvariant();
            bool known = false;
            for (int i = 0; i < Properties.Length; i++)
                if (Properties[i] == key) { known = true; break; }

            if (!known)
            {
                Error(errors, source, name.Line, "E101", "unknown property '" + name.Text + "' (known: " + string.Join(", ", Properties) + ")");
                // SkipValue drops one following non-symbol token. So "colour 5" loses both tokens,
                // but a following brace is kept.
                SkipValue(tokens, ref at);
                return;
            }

            // Only a symbol counts as a missing value here. The End token passes this test and is
            // then rejected by the kind checks below, where it is shown as 'end of file'.
            if (at >= tokens.Count || tokens[at].Kind == Kind.Sym)
            {
                Error(errors, source, name.Line, "E103", "'" + key + "' needs a value");
                return;
            }

            Token value = tokens[at];
            at++;

            if (Eq(key, "sprite"))
            {
                if (value.Kind != Kind.Word && value.Kind != Kind.Text)
                {
                    Error(errors, source, value.Line, "E103", "'sprite' needs a name, found '" + Show(value) + "'");
                    return;
                }

                // The name is upper-cased before both the NoSprite check and the length check, so
                // "trit" is stored as "TRIT". An empty quoted name is not a NoSprite name and
                // fails the 1..4 length rule.
                string name4 = value.Text.ToUpperInvariant();
                // SpriteSet records that a sprite line was read, even when Sprite is left empty.
                if (IsNoSprite(name4)) { def.Sprite = ""; def.SpriteSet = true; return; }

                if (name4.Length == 0 || name4.Length > 4)
                {
                    Error(errors, source, value.Line, "E103", "sprite name must be 1..4 characters, got '" + value.Text + "'");
                    return;
                }
                def.Sprite = name4;
                def.SpriteSet = true;
                return;
            }

            if (Eq(key, "renderstyle"))
            {
                if (value.Kind != Kind.Word && value.Kind != Kind.Text)
                {
                    Error(errors, source, value.Line, "E103", "'renderstyle' needs a name: " + string.Join(", ", RenderStyles));
                    return;
                }

                string style = value.Text.ToLowerInvariant();
                // The stored value is the index into RenderStyles: normal is 0, invisible 1 and
                // fuzz 2. Reordering that array changes what Props holds.
                int found = Array.IndexOf(RenderStyles, style);
                if (found < 0)
                {
                    Error(errors, source, value.Line, "E106",
                          "unknown renderstyle '" + value.Text + "' (this renderer supports: " + string.Join(", ", RenderStyles) +
                          "; additive styles need a true-colour renderer)");
                    return;
                }
                def.Props["renderstyle"] = found;
                return;
            }

            // Every remaining property takes a Number token. A leading minus makes a word in the
            // lexer, so "-5" fails here. Negative numbers arrive only through hex: 0xFFFFFFFF
            // parses to -1.
            if (value.Kind != Kind.Number)
            {
                Error(errors, source, value.Line, "E103", "'" + key + "' needs a number, found '" + Show(value) + "'");
                return;
            }

            int number = value.Value;

            if (Eq(key, "frames"))
            {
                // frames has its own range and returns before the general negative check below.
                if (number < 0 || number > 58)
                {
                    Error(errors, source, value.Line, "E103", "'frames' must be 0..58, got " + number);
                    return;
                }
                def.Props["frames"] = number;
                return;
            }

            if (number < 0)
            {
                Error(errors, source, value.Line, "E103", "'" + key + "' cannot be negative");
                return;
            }

            // 'slop' here is the property. The 'slop' state label is parsed separately in
            // ParseStates, because a label needs a trailing colon.
            def.Props[key] = number;
        }

        private static void ParseSound(List<Token> tokens, ref int at, ActorDef def, string source, List<string> errors)
        {
            if (at >= tokens.Count || tokens[at].Kind != Kind.Word)
            {
                // The actor's line is used only when the cursor is already past the end of the
                // tokens.
                Error(errors, source, at < tokens.Count ? tokens[at].Line : def.Line, "E104", "'sound' needs a slot");
                return;
            }

            Token slot = tokens[at];
            at++;

            // Uses the same lower-case lookup rule as properties; the slot name becomes the key in
            // Sounds.
            string key = slot.Text.ToLowerInvariant();
            bool known = false;
            for (int i = 0; i < SoundSlots.Length; i++)
                if (SoundSlots[i] == key) { known = true; break; }

            if (!known)
            {
                Error(errors, source, slot.Line, "E106", "unknown sound slot '" + slot.Text + "' (known: " + string.Join(", ", SoundSlots) + ")");
                SkipValue(tokens, ref at);
                return;
            }

            if (at >= tokens.Count || tokens[at].Kind == Kind.Sym)
            {
                Error(errors, source, slot.Line, "E103", "'sound " + key + "' needs a lump name");
                return;
            }

            Token lump = tokens[at];
            at++;

            // "none", in any case, records an empty lump name for that slot. Other names are
            // upper-cased, so "dsbang" becomes "DSBANG".
            if (Eq(lump.Text, "none"))
            {
                def.Sounds[key] = "";
                return;
            }

            // The Text of a word, a quoted string or a number token is taken here, whatever the
            // token kind.
            def.Sounds[key] = lump.Text.ToUpperInvariant();
        }

        private static void ParseStates(List<Token> tokens, ref int at, ActorDef def, string source, List<string> errors)
        {
            // The caller has already consumed 'states', so the cursor should be on the opening
            // brace.
            if (!ExpectSym(tokens, ref at, "{", source, errors))
                return;

            while (at < tokens.Count)
            {
                Token t = tokens[at];

                if (t.Kind == Kind.Sym && t.Text == "}") { at++; return; }

                if (t.Kind == Kind.End)
                {
                    Error(errors, source, t.Line, "E104", "unexpected end of file in 'states'");
                    return;
                }

                // A label is a word immediately followed by a ':' symbol. Both tokens are checked
                // before either is consumed.
                if (t.Kind != Kind.Word || at + 1 >= tokens.Count || tokens[at + 1].Kind != Kind.Sym || tokens[at + 1].Text != ":")
                {
                    Error(errors, source, t.Line, "E104", "expected a state label like 'see:', found '" + Show(t) + "'");
                    at++;
                    continue;
                }

                string label = t.Text.ToLowerInvariant();
                int labelLine = t.Line;
                // Steps over the label and its colon.
                at += 2;

                bool known = false;
                for (int i = 0; i < Labels.Length; i++)
                    if (Labels[i] == label) { known = true; break; }

                if (!known)
                {
                    Error(errors, source, labelLine, "E102", "unknown state '" + label + "' (known: " + string.Join(", ", Labels) + ")");
                    // SkipFrames drops the body up to the next label or symbol, so one unknown
                    // label does not set off a run of frame errors.
                    SkipFrames(tokens, ref at);
                    continue;
                }

                // This is checked before ParseFrames consumes the token. A body of just 'none'
                // gives an empty sequence that is stored, while a body with no usable frames is
                // reported as W201 and not stored.
                bool empty = at < tokens.Count
                             && tokens[at].Kind == Kind.Word && Eq(tokens[at].Text, "none");
                string sequence = ParseFrames(tokens, ref at, label, source, errors);

                if (sequence.Length == 0 && !empty)
                {
                    Error(errors, source, labelLine, "W201", "state '" + label + "' is empty");
                    continue;
                }

                // sequence holds one character per tick, as built by ParseFrames.
                def.States[label] = sequence;
            }
        }

        /// <summary>
        /// Builds the state as a flat string with each frame letter repeated once per tick: "AB" 10
        /// gives ten A followed by ten B, twenty characters, and "C" with no number gives "C". It
        /// stops, without consuming anything, at a symbol or at the next label. It returns at once
        /// after consuming 'none', keeping any frames read before it.
        /// </summary>
        private static string ParseFrames(List<Token> tokens, ref int at, string label, string source, List<string> errors)
        {
            StringBuilder sb = new StringBuilder();

            while (at < tokens.Count)
            {
                Token t = tokens[at];

                if (t.Kind == Kind.Sym) break;                         // '}' or a stray symbol
                if (t.Kind == Kind.Word && at + 1 < tokens.Count
                    && tokens[at + 1].Kind == Kind.Sym && tokens[at + 1].Text == ":") break; // next label

                if (t.Kind == Kind.Word && Eq(t.Text, "none")) { at++; return sb.ToString(); }

                // The unsupported keyword is reported and skipped, and frames after it are still
                // read.
                if (t.Kind == Kind.Word && IsUnsupported(t.Text))
                {
                    Error(errors, source, t.Line, "E105",
                          "'" + t.Text + "' is not supported yet: the engine's state machine is still in monster.c");
                    at++;
                    continue;
                }

                // A stray number, such as a second duration, lands here.
                if (t.Kind != Kind.Word && t.Kind != Kind.Text)
                {
                    Error(errors, source, t.Line, "E104", "expected frame letters, found '" + Show(t) + "'");
                    at++;
                    continue;
                }

                string frames = t.Text;
                at++;

                // An optional duration belongs to the whole frame string: "AB 14" is A and B,
                // fourteen ticks each. Different lengths per frame are *not* allowed yet (that
                // would need an entry per frame).
                int ticks = 1;
                // Only a Number directly after the frame token counts as a duration. "AB10" lexes
                // as one word, and its digits then fail IsFrameChar.
                if (at < tokens.Count && tokens[at].Kind == Kind.Number)
                {
                    ticks = tokens[at].Value;
                    if (ticks < 1 || ticks > MaxTicks)
                    {
                        Error(errors, source, tokens[at].Line, "E103", "frame duration must be 1.." + MaxTicks + " ticks, got " + ticks);
                        // The frames are still added, at one tick each.
                        ticks = 1;
                    }
                    at++;
                }

                for (int i = 0; i < frames.Length; i++)
                {
                    char c = frames[i];
                    // Lower-case letters and digits fail this test. Each bad character is reported
                    // on its own and the good ones are kept, so "AbC" gives A and C.
                    if (!IsFrameChar(c))
                    {
                        Error(errors, source, t.Line, "E109", "frame letter '" + c + "' is out of range: use A..Z, or quote the sequence");
                        continue;
                    }
                    for (int n = 0; n < ticks; n++) sb.Append(c);
                }

                // The limit is tested after a whole frame token is expanded, so the returned
                // string may be longer than 512. Tokens left in the state after this break are
                // seen by ParseStates, which reports each one as a missing label.
                if (sb.Length > 512)
                {
                    Error(errors, source, t.Line, "E103", "state '" + label + "' is longer than 512 frames");
                    break;
                }
            }

            return sb.ToString();
        }

        // ------------------------------------------------------------------------ the lexer

        private enum Kind { Word, Number, Text, Sym, End }

        /// <summary>
        /// Text holds the source spelling, or the unquoted content for Text tokens. Value has
        /// meaning only for Number tokens, and Line is the line where the token starts.
        /// </summary>
        private struct Token
        {
            public Kind Kind;
            public string Text;
            public int Value;
            public int Line;
        }

        /// <summary>
        /// A single pass with a line counter that goes up at each '\n'. '\r' is skipped like a
        /// space, so CRLF counts as one line. Lexical errors are reported and scanning goes on,
        /// except for an unterminated block comment, which ends the scan.
        /// </summary>
        private static List<Token> Lex(string text, string source, List<string> errors)
        {
            List<Token> tokens = new List<Token>();

            int i = 0;
            int line = 1;

            while (i < text.Length)
            {
                char c = text[i];

                if (c == '\n') { line++; i++; continue; }
                if (c == '\r' || c == ' ' || c == '\t' || c == '\f' || c == '\v') { i++; continue; }

                // Both ';' and '//' start a comment that runs to the end of the line. The newline
                // itself is left for the check above, so the line count stays right.
                if (c == ';' || (c == '/' && i + 1 < text.Length && text[i + 1] == '/'))
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }

                if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    // The comment's start line is kept for the error message, because line keeps
                    // advancing through the comment body.
                    int start = line;
                    i += 2;
                    while (i + 1 < text.Length && !(text[i] == '*' && text[i + 1] == '/'))
                    {
                        if (text[i] == '\n') line++;
                        i++;
                    }
                    if (i + 1 >= text.Length)
                    {
                        Error(errors, source, start, "E104", "unterminated /* comment");
                        break;
                    }
                    i += 2;
                    continue;
                }

                // Either quote can open a string, and only the same kind closes it, so 'say "hi"'
                // keeps its double quotes as literal text.
                if (c == '"' || c == '\'')
                {
                    char quote = c;
                    int start = line;
                    StringBuilder sb = new StringBuilder();
                    i++;
                    bool closed = false;

                    while (i < text.Length)
                    {
                        char d = text[i];
                        if (d == quote) { i++; closed = true; break; }
                        // The newline is not consumed here, so the outer loop still counts it.
                        if (d == '\n') break; // strings do not span lines

                        if (d == '\\' && i + 1 < text.Length)
                        {
                            char e = text[i + 1];
                            // Only these three escapes are decoded, and any other backslash is
                            // kept as it is. So "\\" gives a single backslash, which is a valid
                            // frame letter.
                            if (e == '\\' || e == '"' || e == '\'') { sb.Append(e); i += 2; continue; }
                        }

                        sb.Append(d);
                        i++;
                    }

                    if (!closed) Error(errors, source, start, "E104", "unterminated string");
                    // The token is kept even when the string is unterminated, holding the text up
                    // to the end of the line.
                    tokens.Add(new Token { Kind = Kind.Text, Text = sb.ToString(), Line = start });
                    continue;
                }

                if (c >= '0' && c <= '9')
                {
                    int start = i;

                    // HexNumber fills all 32 bits, so 0xFFFFFFFF becomes -1. A bare "0x", or more
                    // than eight hex digits, fails to parse and becomes 0.
                    if (c == '0' && i + 1 < text.Length && (text[i + 1] == 'x' || text[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < text.Length && IsHex(text[i])) i++;

                        int hexValue;
                        if (!int.TryParse(text.Substring(start + 2, i - start - 2), System.Globalization.NumberStyles.HexNumber, null, out hexValue))
                            hexValue = 0;

                        tokens.Add(new Token { Kind = Kind.Number, Text = text.Substring(start, i - start), Value = hexValue, Line = line });
                        continue;
                    }

                    while (i < text.Length && text[i] >= '0' && text[i] <= '9') i++;

                    int number;
                    if (!int.TryParse(text.Substring(start, i - start), out number))
                        number = 0;

                    tokens.Add(new Token { Kind = Kind.Number, Text = text.Substring(start, i - start), Value = number, Line = line });
                    continue;
                }

                // Word characters include digits, '.' and '-', so "-5" and "a.b" are single words.
                // The digit branch above runs first, so a word never starts with a digit.
                if (IsWordChar(c))
                {
                    int start = i;
                    while (i < text.Length && IsWordChar(text[i])) i++;
                    tokens.Add(new Token { Kind = Kind.Word, Text = text.Substring(start, i - start), Line = line });
                    continue;
                }

                // These become Sym tokens, and the parser loops stop on them just as they stop at
                // braces.
                if (c == '{' || c == '}' || c == ':' || c == ',' || c == '=')
                {
                    tokens.Add(new Token { Kind = Kind.Sym, Text = c.ToString(), Line = line });
                    i++;
                    continue;
                }

                // Any other character is reported and dropped.
                Error(errors, source, line, "E104", "unexpected character '" + c + "'");
                i++;
            }

            tokens.Add(new Token { Kind = Kind.End, Text = "", Line = line });
            return tokens;
        }

        /// <summary>
        /// '[', '\\' and ']' are the three characters after 'Z' in ASCII. None of them is a word
        /// character, so they reach this check only inside a quoted sequence.
        /// </summary>
        private static bool IsFrameChar(char c)
        {
            // A..Z is the frame alphabet; '[', '\\' and ']' are accepted as well.
            return (c >= 'A' && c <= 'Z') || c == '[' || c == '\\' || c == ']';
        }

        private static bool IsUnsupported(string word)
        {
            // We refuse these rather than read them wrongly: stop/loop/goto need the FSM to read a
            // label back. ("wait" is a label.)
            return Eq(word, "stop") || Eq(word, "loop") || Eq(word, "goto");
        }

        /// <summary>
        /// Public, so other code can test a name against the same list; the comparison ignores
        /// case.
        /// </summary>
        public static bool IsNoSprite(string name)
        {
            for (int i = 0; i < NoSprite.Length; i++)
                if (String.Equals(name, NoSprite[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool IsWordChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-';
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        private static bool ExpectSym(List<Token> tokens, ref int at, string symbol, string source, List<string> errors)
        {
            if (at < tokens.Count && tokens[at].Kind == Kind.Sym && tokens[at].Text == symbol) { at++; return true; }
            int line = at < tokens.Count ? tokens[at].Line : 0;
            Error(errors, source, line, "E104", "expected '" + symbol + "', found '" + (at < tokens.Count ? Show(tokens[at]) : "end of file") + "'");
            return false;
        }

        /// <summary>
        /// Drops at most one token and never a symbol, so a closing brace survives for the actor
        /// loop.
        /// </summary>
        private static void SkipValue(List<Token> tokens, ref int at)
        {
            if (at < tokens.Count && tokens[at].Kind != Kind.Sym) at++;
        }

        private static void SkipFrames(List<Token> tokens, ref int at)
        {
            while (at < tokens.Count && tokens[at].Kind != Kind.Sym)
            {
                // Stop before the next label so it is not swallowed.
                if (tokens[at].Kind == Kind.Word && at + 1 < tokens.Count
                    && tokens[at + 1].Kind == Kind.Sym && tokens[at + 1].Text == ":") break;
                at++;
            }
        }

        /// <summary>
        /// Returns the new index rather than taking at by ref. It stops on the End token, which
        /// lets Parse's loop finish.
        /// </summary>
        private static int SkipActor(List<Token> tokens, int at)
        {
            // Resynchronise at the next 'actor' keyword, or at the end.
            while (at < tokens.Count && tokens[at].Kind != Kind.End)
            {
                if (tokens[at].Kind == Kind.Word && Eq(tokens[at].Text, "actor")) return at;
                at++;
            }
            return at;
        }

        /// <summary>
        /// Text tokens are shown in quotes so that a quoted "AB" can be told apart from the word AB
        /// in messages.
        /// </summary>
        private static string Show(Token token)
        {
            if (token.Kind == Kind.End) return "end of file";
            return token.Kind == Kind.Text ? "\"" + token.Text + "\"" : token.Text;
        }

        private static bool Eq(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends "source:line: code: message", for example "monsters:12: E101: unknown property
        /// ...". Codes starting with W are stored exactly like E codes.
        /// </summary>
        private static void Error(List<string> errors, string source, int line, string code, string message)
        {
            errors.Add(source + ":" + line + ": " + code + ": " + message);
        }
    }
}
