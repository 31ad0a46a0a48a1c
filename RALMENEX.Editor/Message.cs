using RALMENEX.Win32;

namespace RALMENEX.Editor
{
    /// <summary>
    /// The standard editor message: a line or two of text, dismissed by a key
    /// or a mouse click.
    /// </summary>
    internal sealed class Message
    {
        public readonly string[] Lines;
        public bool Done;

        //  Set once all mouse buttons have been seen released. A click must
        //  begin after the message appeared - otherwise a button still held
        //  down would dismiss it on the very first frame.
        private bool armed;

        public Message(string text)
        {
            // A null text gives one empty line; CR is dropped so that CRLF and LF text split into
            // the same lines.
            Lines = (text ?? "").Replace("\r", "").Split('\n');
        }

        /// <summary>
        /// Called once a frame. Keys are checked first, so a key dismisses the message even while a
        /// mouse button is held and before it is armed.
        /// </summary>
        public void Tick(Win32Window window)
        {
            // Any key dismisses it.
            if (window.TakePressed().Length > 0)
            {
                Done = true;
            }
            else if (window.MouseButtons == 0)
            {
                armed = true;
            }
            else if (armed)
            {
                Done = true;
            }
        }
    }
}
