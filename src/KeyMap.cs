/*
 * Translates a Windows Forms key code into a name string, using a dictionary filled once when the
 * class is first used. ToSdl returns null for any key not in the table, which CaptureForm treats
 * as not bindable.
 */
using System.Collections.Generic;
using System.Windows.Forms;

// Windows.Forms.Keys → SDL scancode names.
static class KeyMap
{
    public static string ToSdl(Keys k)
    {
        string name;
        return map.TryGetValue(k, out name) ? name : null;
    }

    static Dictionary<Keys, string> Build()
    {
        Dictionary<Keys, string> m = new Dictionary<Keys, string>();
        // Keys.ToString for A to Z is the bare letter, so Keys.Q maps to "Q".
        for (Keys k = Keys.A; k <= Keys.Z; k++) m[k] = k.ToString();
        for (int i = 0; i <= 9; i++)
        {
            // D0 to D9 and NumPad0 to NumPad9 are each contiguous enum values, so adding i reaches
            // each digit; for example, NumPad0 + 3 gives "Keypad 3".
            m[Keys.D0 + i] = i.ToString();
            m[Keys.NumPad0 + i] = "Keypad " + i;
        }
        // F1 to F12 are contiguous.
        for (int i = 1; i <= 12; i++) m[Keys.F1 + i - 1] = "F" + i;
        m[Keys.Up] = "Up";
        m[Keys.Down] = "Down";
        m[Keys.Left] = "Left";
        m[Keys.Right] = "Right";
        m[Keys.Space] = "Space";
        m[Keys.Return] = "Return";
        m[Keys.Tab] = "Tab";
        m[Keys.Back] = "Backspace";
        m[Keys.Capital] = "CapsLock";
        // These codes name the modifier without a side, so they are stored under the left-side
        // names.
        m[Keys.ShiftKey] = "Left Shift";
        m[Keys.ControlKey] = "Left Ctrl";
        m[Keys.Menu] = "Left Alt";
        m[Keys.LWin] = "Left GUI";
        m[Keys.RWin] = "Right GUI";
        m[Keys.Insert] = "Insert";
        m[Keys.Delete] = "Delete";
        m[Keys.Home] = "Home";
        m[Keys.End] = "End";
        m[Keys.Prior] = "PageUp";
        m[Keys.Next] = "PageDown";
        m[Keys.Pause] = "Pause";
        m[Keys.Scroll] = "ScrollLock";
        m[Keys.NumLock] = "Numlock";
        m[Keys.Add] = "Keypad +";
        m[Keys.Subtract] = "Keypad -";
        m[Keys.Multiply] = "Keypad *";
        m[Keys.Divide] = "Keypad /";
        m[Keys.Decimal] = "Keypad .";
        m[Keys.Oemcomma] = "Comma";
        m[Keys.OemPeriod] = ".";
        m[Keys.OemQuestion] = "/";
        m[Keys.OemSemicolon] = ";";
        m[Keys.OemQuotes] = "'";
        m[Keys.Oemtilde] = "`";
        m[Keys.OemOpenBrackets] = "[";
        m[Keys.OemCloseBrackets] = "]";
        m[Keys.OemPipe] = "\\";
        m[Keys.OemMinus] = "-";
        m[Keys.Oemplus] = "=";
        return m;
    }

    /// <summary>
    /// Filled by the static initializer, so the table exists before ToSdl first runs.
    /// </summary>
    static readonly Dictionary<Keys, string> map = Build();
}
