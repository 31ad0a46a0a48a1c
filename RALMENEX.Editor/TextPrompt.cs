/*
 * Holds the state of one line of input. The caller constructs it with a label, a starting value
 * and a kind, calls Tick every frame, and reads Value once Done is set. Accepted tells Enter apart
 * from Esc. Tick drains the window's queued keys in order and turns printable ones into text
 * through Vk.ToChar.
 */
using RALMENEX.Win32;

namespace RALMENEX.Editor
{
    /// <summary>The editor's one-line text box, filled by keys:
    /// Enter accepts, Esc cancels, Backspace removes the last character.</summary>
    internal sealed class TextPrompt
    {
        public readonly string Label;
        public readonly TextPromptKind Kind;

        public bool Done;
        public bool Accepted;
        public string Value = "";

        public TextPrompt(string label, string value, TextPromptKind kind)
        {
            Label = label;
            Kind = kind;
            Value = value ?? "";
        }

        public void Tick(Win32Window window)
        {
            // TakePressed has already removed every key in this batch from the window, so any keys
            // after Enter or Esc in the same batch are lost when the loop breaks.
            foreach (int key in window.TakePressed())
            {
                if (key == Vk.Return)
                {
                    Accepted = true;
                    Done = true;
                    break;
                }
                if (key == Vk.Escape)
                {
                    Accepted = false;
                    Done = true;
                    break;
                }
                if (key == Vk.Back)
                {
                    if (Value.Length > 0)
                    {
                        Value = Value.Substring(0, Value.Length - 1);
                    }
                    continue;
                }
                char c = Vk.ToChar(key);
                // Value is capped at 40 characters. Further keys are ignored, as are keys that
                // ToChar maps to '\0'.
                if (c != '\0' && Value.Length < 40)
                {
                    Value += c;
                }
            }
        }
    }
}
