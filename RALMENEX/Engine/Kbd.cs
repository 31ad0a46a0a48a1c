/*
 * Keeps the keyboard state the game reads each tick: Keys marks held keys by SDL-style symbol, and
 * PressedThisTick lists symbols newly pressed in the current update. The state comes from one of
 * three places: Update polls the window, ApplyRemote replaces it with a networked player's input
 * bits, and UpdateScripted plays back keys scheduled by tick. SaveLocal, ApplyRemote and
 * RestoreLocal share the local buffer, so remote input can be applied and the local keys put back
 * afterwards. Two tables translate between Windows virtual-key codes and symbols.
 */
namespace RALMENEX.Engine {
    using System;
    using System.Collections.Generic;
    using RALMENEX.Game;
    using RALMENEX.Net;
    using RALMENEX.Win32;
    
    public static class Kbd {
        public const int SDLK_BACKSPACE = 8;
        public const int SDLK_TAB = 9;
        public const int SDLK_RETURN = 13;
        public const int SDLK_ESCAPE = 27;
        public const int SDLK_SPACE = 32;
        public const int SDLK_DELETE = 127;
        /// <summary>
        /// Symbols from 256 up have no ASCII character; all of them, up to LALT at 308, fit below
        /// KeyCount.
        /// </summary>
        public const int SDLK_KP0 = 256;
        public const int SDLK_KP1 = SDLK_KP0+1;
        public const int SDLK_KP2 = SDLK_KP0+2;
        public const int SDLK_KP3 = SDLK_KP0+3;
        public const int SDLK_KP4 = SDLK_KP0+4;
        public const int SDLK_KP5 = SDLK_KP0+5;
        public const int SDLK_KP6 = SDLK_KP0+6;
        public const int SDLK_KP7 = SDLK_KP0+7;
        public const int SDLK_KP8 = SDLK_KP0+8;
        public const int SDLK_KP9 = SDLK_KP0+9;
        public const int SDLK_KP_PERIOD = SDLK_KP0 + 10;
        public const int SDLK_KP_DIVIDE = SDLK_KP0 + 11;
        public const int SDLK_KP_MULTIPLY = SDLK_KP0 + 12;
        public const int SDLK_KP_MINUS = SDLK_KP0 + 13;
        public const int SDLK_KP_PLUS = SDLK_KP0 + 14;
        public const int SDLK_KP_ENTER = SDLK_KP0 + 15;
        public const int SDLK_KP_EQUALS = SDLK_KP0 + 16;
        public const int SDLK_UP = SDLK_KP0 + 17;
        public const int SDLK_DOWN = SDLK_UP+1;
        public const int SDLK_RIGHT = SDLK_UP+2;
        public const int SDLK_LEFT = SDLK_UP+3;
        public const int SDLK_INSERT = SDLK_UP+4;
        public const int SDLK_HOME = SDLK_UP+5;
        public const int SDLK_PAGEUP = SDLK_UP+6;
        public const int SDLK_END = SDLK_UP+7;
        public const int SDLK_PAGEDOWN = SDLK_UP+8;
        public const int SDLK_F1 = SDLK_UP+9;
        public const int SDLK_F2 = SDLK_UP+10;
        public const int SDLK_F3 = SDLK_UP+11;
        public const int SDLK_F4 = SDLK_UP+12;
        public const int SDLK_F5 = SDLK_UP+13;
        public const int SDLK_F6 = SDLK_UP+14;
        public const int SDLK_F7 = SDLK_UP+15;
        public const int SDLK_F8 = SDLK_UP+16;
        public const int SDLK_F9 = SDLK_UP+17;
        public const int SDLK_F10 = SDLK_UP+18;
        public const int SDLK_F11 = SDLK_UP+19;
        public const int SDLK_F12 = SDLK_UP+20;
        public const int SDLK_F13 = SDLK_UP+21;
        public const int SDLK_F14 = SDLK_UP+22;
        public const int SDLK_F15 = SDLK_UP+23;
        /// <summary>
        /// UP+24 to UP+26 are left unassigned.
        /// </summary>
        public const int SDLK_NUMLOCK = SDLK_UP+27;
        public const int SDLK_CAPSLOCK = SDLK_UP+28;
        public const int SDLK_SCROLLOCK = SDLK_UP+29;
        public const int SDLK_RSHIFT = SDLK_UP+30;
        public const int SDLK_LSHIFT = SDLK_UP+31;
        public const int SDLK_RCTRL = SDLK_UP+32;
        public const int SDLK_LCTRL = SDLK_UP+33;
        public const int SDLK_RALT = SDLK_UP+34;
        public const int SDLK_LALT = SDLK_UP+35;
        public const int KeyCount = 512;
        public static readonly bool[] Keys = new bool[KeyCount];
        /// <summary>
        /// Set only while it is 0, by Update or UpdateScripted, so it holds the first key pressed
        /// until it is set back to 0.
        /// </summary>
        public static int LastKey;
        public static readonly List<int> PressedThisTick = new List<int>();
        // Virtual-key to SDL-symbol.
        private static readonly int[] vkToSym = BuildVkToSym();
        // The reverse mapping, for passing a key straight through to the console.
        // The lowest virtual key that maps to a symbol wins.
        private static readonly int[] symToVk = BuildSymToVk();
        /// <summary>
        /// True between the first ApplyRemote and the next RestoreLocal; while it is set, local
        /// holds the keys from before the remote input.
        /// </summary>
        private static bool remoteActive;
        private static readonly bool[] local = new bool[KeyCount];
        // Scripted input for replays, keyed by tick.
        private static readonly Dictionary<int, int> scripted = new Dictionary<int, int>();
        /// <summary>
        /// Each table holds one entry per tick, so a second Script call for the same tick replaces
        /// the first.
        /// </summary>
        private static readonly Dictionary<int, int> releases = new Dictionary<int, int>();
        /// <summary>
        /// Rebuilds Keys from scratch on each call, so a key counts as held only while the window
        /// reports it down at poll time.
        /// </summary>
        public static void Update(Win32Window window) {
            PressedThisTick.Clear();
            for (int i = 0; i < KeyCount; i++) {
                Keys[i] = false;
            }
            // Held keys are sampled by virtual key; the message queue only supplies
            // the presses that arrived between polls.
            for (int vk = 0; vk < vkToSym.Length; vk++) {
                int symbol = vkToSym[vk];
                if ((symbol >= 0) && (window.IsKeyDown(vk))) {
                    Keys[symbol] = true;
                }
            }
            // Presses are translated through the same table, and keys with no symbol are dropped.
            int[] pressed = window.TakePressed();
            for (int i = 0; i < pressed.Length; i++) {
                int symbol = vkToSym[pressed[i]];
                if (symbol >= 0) {
                    PressedThisTick.Add(symbol);
                    if (LastKey == 0) {
                        LastKey = symbol;
                    }
                }
            }
            // Releases are taken and discarded; held state comes only from the IsKeyDown poll
            // above.
            window.TakeReleased();
        }
        // Saved across the replay of remote input.
        public static void SaveLocal() {
            // While remote input is applied, Keys holds remote keys, so copying them now would
            // overwrite the saved local state.
            if (remoteActive) {
                return;
            }
            Array.Copy(Keys, local, KeyCount);
        }
        /// <summary>
        /// Does nothing unless ApplyRemote has run since the last restore.
        /// </summary>
        public static void RestoreLocal() {
            if (!remoteActive) {
                return;
            }
            Array.Copy(local, Keys, KeyCount);
            remoteActive = false;
        }
        // All keys are cleared and only the bindings of that player's slot are set.
        public static void ApplyRemote(int playerId, ushort bits) {
            // Only the first call in a run saves the keys, so applying both players in turn still
            // restores the original local keys.
            if (!remoteActive) {
                Array.Copy(Keys, local, KeyCount);
                remoteActive = true;
            }
            for (int i = 0; i < KeyCount; i++) {
                Keys[i] = false;
            }
            // Any id other than 2 uses player one's bindings.
            PlayerData p = (playerId == 2) ? Game.Pl2 : Game.Pl1;
            Set(bits, NetProtocol.InputBits.Left, p.Kl);
            Set(bits, NetProtocol.InputBits.Right, p.Kr);
            Set(bits, NetProtocol.InputBits.Up, p.Ku);
            Set(bits, NetProtocol.InputBits.Down, p.Kd);
            Set(bits, NetProtocol.InputBits.Fire, p.Kf);
            Set(bits, NetProtocol.InputBits.Jump, p.Kj);
            Set(bits, NetProtocol.InputBits.Use, p.Kp);
            Set(bits, NetProtocol.InputBits.NextWeapon, p.Kwr);
            Set(bits, NetProtocol.InputBits.PrevWeapon, p.Kwl);
        }
        private static void Set(ushort bits, NetProtocol.InputBits flag, int sym) {
            // A binding stored as a negative or too-large symbol is skipped.
            if (((bits & (ushort)flag) != 0) && (sym >= 0) && (sym < KeyCount)) {
                Keys[sym] = true;
            }
        }
        /// <summary>
        /// Uses Down, so a binding counts when its keypad twin is held: with Kl bound to LEFT,
        /// holding keypad 4 sets the Left bit.
        /// </summary>
        public static ushort PackLocal(PlayerData p) {
            ushort bits = 0;
            if (Down(p.Kl)) bits |= (ushort)NetProtocol.InputBits.Left;
            if (Down(p.Kr)) bits |= (ushort)NetProtocol.InputBits.Right;
            if (Down(p.Ku)) bits |= (ushort)NetProtocol.InputBits.Up;
            if (Down(p.Kd)) bits |= (ushort)NetProtocol.InputBits.Down;
            if (Down(p.Kf)) bits |= (ushort)NetProtocol.InputBits.Fire;
            if (Down(p.Kj)) bits |= (ushort)NetProtocol.InputBits.Jump;
            if (Down(p.Kp)) bits |= (ushort)NetProtocol.InputBits.Use;
            if (Down(p.Kwr)) bits |= (ushort)NetProtocol.InputBits.NextWeapon;
            if (Down(p.Kwl)) bits |= (ushort)NetProtocol.InputBits.PrevWeapon;
            return bits;
        }
        // The arrow, Home and End keys also answer to their keypad twins.
        public static bool Down(int sym) {
            if ((sym >= 0) && (sym < KeyCount) && (Keys[sym])) {
                return true;
            }
            int alias = Alias(sym);
            return (alias >= 0) && (alias < KeyCount) && (Keys[alias]);
        }
        /// <summary>
        /// Keypad 5 works one way only: a KP5 binding is satisfied by the down arrow, but holding
        /// keypad 5 does not satisfy a DOWN binding.
        /// </summary>
        private static int Alias(int sym) {
            switch (sym) {
                case SDLK_LEFT: return SDLK_KP4;
                case SDLK_KP4: return SDLK_LEFT;
                case SDLK_RIGHT: return SDLK_KP6;
                case SDLK_KP6: return SDLK_RIGHT;
                case SDLK_UP: return SDLK_KP8;
                case SDLK_KP8: return SDLK_UP;
                case SDLK_DOWN: return SDLK_KP2;
                case SDLK_KP2: return SDLK_DOWN;
                case SDLK_KP5: return SDLK_DOWN;
                case SDLK_HOME: return SDLK_KP7;
                case SDLK_KP7: return SDLK_HOME;
                case SDLK_END: return SDLK_KP1;
                case SDLK_KP1: return SDLK_END;
                default: return -1;
            }
        }
        /// <summary>
        /// True only during the update in which the press arrived, since each update clears the
        /// list first.
        /// </summary>
        public static bool WasPressed(int sym) {
            return PressedThisTick.Contains(sym);
        }
        /// <summary>
        /// A symbol of 0 is ignored.
        /// </summary>
        public static void Script(int tick, int sym) {
            if (sym != 0) {
                scripted[tick] = sym;
            }
        }
        public static void ScriptRelease(int tick, int sym) {
            if (sym != 0) {
                releases[tick] = sym;
            }
        }
        public static void ClearScript() {
            scripted.Clear();
            releases.Clear();
        }
        // A key is held until its release tick, so an action that looks at the
        // moment of a press runs once per key rather than once per tick it is
        // down for.
        public static void UpdateScripted(int tick) {
            // Unlike Update, this does not clear Keys, so scripted keys stay down across ticks
            // until their release entry.
            PressedThisTick.Clear();
            int sym;
            // Releases are applied before presses, so a key released and pressed on the same tick
            // registers as a fresh press. A press at tick 10 with a release at 14 gives one
            // PressedThisTick entry at tick 10 and leaves Keys set for ticks 10 to 13.
            if (releases.TryGetValue(tick, out sym)) {
                Keys[sym] = false;
            }
            if (scripted.TryGetValue(tick, out sym)) {
                if (!Keys[sym]) {
                    if (LastKey == 0) {
                        LastKey = sym;
                    }
                    PressedThisTick.Add(sym);
                }
                Keys[sym] = true;
            }
        }
        private static int[] BuildVkToSym() {
            // Holds 256 entries indexed by Windows virtual-key code, where -1 means no symbol.
            int[] t = new int[256];
            for (int i = 0; i < t.Length; i++) {
                t[i] = -1;
            }
            // Letter keys map to lowercase ASCII by adding 0x20, so 0x41 becomes 0x61, and digit
            // keys keep their ASCII codes.
            for (int vk = 0x41; vk <= 0x5a; vk++) {
                t[vk] = vk + 0x20;
            }
            for (int vk = 0x30; vk <= 0x39; vk++) {
                t[vk] = vk;
            }
            t[0x20] = SDLK_SPACE;
            t[0x1b] = SDLK_ESCAPE;
            t[0x0d] = SDLK_RETURN;
            t[9] = SDLK_TAB;
            t[8] = SDLK_BACKSPACE;
            // Punctuation keys map to their unshifted ASCII character.
            t[0xbd] = '-';
            t[0xbb] = '=';
            t[0xdb] = '[';
            t[0xdd] = ']';
            t[0xdc] = '\\';
            t[0xba] = ';';
            t[0xde] = '\'';
            t[0xbc] = ',';
            t[0xbe] = '.';
            t[0xbf] = '/';
            t[0xc0] = '`';
            for (int n = 0; n < 10; n++) {
                t[0x60 + n] = SDLK_KP0 + n;
            }
            t[0x6e] = SDLK_KP_PERIOD;
            t[0x6f] = SDLK_KP_DIVIDE;
            t[0x6a] = SDLK_KP_MULTIPLY;
            t[0x6d] = SDLK_KP_MINUS;
            t[0x6b] = SDLK_KP_PLUS;
            t[0x26] = SDLK_UP;
            t[0x28] = SDLK_DOWN;
            t[0x25] = SDLK_LEFT;
            t[0x27] = SDLK_RIGHT;
            t[0x2d] = SDLK_INSERT;
            t[0x24] = SDLK_HOME;
            t[0x21] = SDLK_PAGEUP;
            t[0x23] = SDLK_END;
            t[0x22] = SDLK_PAGEDOWN;
            t[0x2e] = SDLK_DELETE;
            // F1 to F15 sit at consecutive virtual keys starting at 0x70.
            for (int n = 0; n < 15; n++) {
                t[0x70 + n] = SDLK_F1 + n;
            }
            t[0x90] = SDLK_NUMLOCK;
            t[0x14] = SDLK_CAPSLOCK;
            t[0x91] = SDLK_SCROLLOCK;
            // Left and right modifier keys each have their own virtual key and symbol.
            t[0xa0] = SDLK_LSHIFT;
            t[0xa1] = SDLK_RSHIFT;
            t[0xa2] = SDLK_LCTRL;
            t[0xa3] = SDLK_RCTRL;
            t[0xa4] = SDLK_LALT;
            t[0xa5] = SDLK_RALT;
            return t;
        }
        private static int[] BuildSymToVk() {
            int[] t = new int[KeyCount];
            for (int i = 0; i < t.Length; i++) {
                t[i] = -1;
            }
            for (int vk = 0; vk < vkToSym.Length; vk++) {
                int sym = vkToSym[vk];
                if ((sym >= 0) && (sym < KeyCount) && (t[sym] < 0)) {
                    t[sym] = vk;
                }
            }
            return t;
        }
        // The virtual key for a symbol, or -1 for one with no direct key.
        public static int VkForSym(int sym) {
            if ((sym < 0) || (sym >= KeyCount)) {
                return -1;
            }
            return symToVk[sym];
        }
    }
}
