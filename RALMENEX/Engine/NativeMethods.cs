/*
 * Gives key-name constants that alias Kbd's symbols, and packs colour components into the COLORREF
 * layout.
 */
namespace RALMENEX.Engine
{
    /// <summary>Key names for Kbd.Down/WasPressed, joined to Kbd's SDL-style symbols.</summary>
    public static class Key { public const int Space = Kbd.SDLK_SPACE, Enter = Kbd.SDLK_RETURN, KpEnter = Kbd.SDLK_KP_ENTER; }

    /// <summary>
    /// Space and Enter repeat Key's values; R is the character code of lowercase r.
    /// </summary>
    public static class Keys { public const int Left = Kbd.SDLK_LEFT, Right = Kbd.SDLK_RIGHT, Up = Kbd.SDLK_UP, Down = Kbd.SDLK_DOWN, NumPad4 = Kbd.SDLK_KP4, NumPad6 = Kbd.SDLK_KP6, Space = Kbd.SDLK_SPACE, Enter = Kbd.SDLK_RETURN, PageDown = Kbd.SDLK_PAGEDOWN, R = 'r'; }

    public static class NativeMethods
    {
        /// <summary>A Win32 COLORREF: 0x00BBGGRR.</summary>
        public static uint Rgb(int r, int g, int b)
        {
            // Rgb(255, 0, 0) gives 0x000000FF. Components are not masked, so each must be 0..255
            // to stay in its own byte.
            return (uint)(r | (g << 8) | (b << 16));
        }
    }
}
