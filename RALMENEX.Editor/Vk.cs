/*
 * Names the numeric key codes that the editor compares against window key results, and converts
 * them to text for TextPrompt. Digit and letter codes equal the ASCII codes of '0' to '9' and 'A'
 * to 'Z', and ToChar relies on that.
 */
namespace RALMENEX.Editor
{
    /// <summary>
    /// The Win32 virtual-key codes the editor reads.
    /// </summary>
    internal static class Vk
    {
        //  modifier bits of a key's state
        public const int ShiftMask = 1;
        public const int CtrlMask = 2;
        public const int AltMask = 4;

        public const int Back = 8;
        public const int Tab = 9;
        public const int Return = 13;
        public const int Escape = 27;

        public const int Left = 37;
        public const int Up = 38;
        public const int Right = 39;
        public const int Down = 40;

        public const int D1 = 49, D2 = 50, D3 = 51, D4 = 52, D5 = 53;
        public const int B = 66;
        public const int F = 70;
        public const int T = 84;
        public const int N = 78;
        public const int O = 79;
        public const int S = 83;
        public const int Z = 90;

        public const int F1 = 112, F2 = 113, F3 = 114, F5 = 116, F10 = 121;

        /// <summary>a key as a typed character: digits, lowercase letters,
        /// some punctuation ('\0' for anything else)</summary>
        public static char ToChar(int key)
        {
            // D1 - 1 is 48, the code for digit 0, and 57 is the code for 9, so the code already is
            // the character: key 53 returns '5'.
            if (key >= D1 - 1 && key <= 57)
            {
                return (char)key; // '0' - '9'
            }
            // Z - 25 is 65, the code for A, so key 66 gives 'a' + 1 = 'b'. Letters always come out
            // lowercase, because no modifier state is consulted.
            if (key >= Z - 25 && key <= Z)
            {
                return (char)('a' + (key - (Z - 25))); // a - z
            }
            switch (key)
            {
                // These codes are the Win32 OEM punctuation keys, returned as their unshifted
                // characters on a US layout.
                case 190: return '.';
                case 191: return '/';
                case 189: return '-';
                case 219: return '[';
                case 221: return ']';
                default: return '\0';
            }
        }
    }
}
