/*
 * Shows a modal prompt that records one key, mouse button or wheel step as a name in Result and
 * closes with OK. Keys are named through KeyMap.ToSdl. Delete stores an empty string, and Escape
 * closes with Cancel without touching Result. Any input with no name keeps the dialog open.
 */
using System.Windows.Forms;

// Modal "press a key" dialog.
class CaptureForm : Form
{
    /// <summary>
    /// Null until something is captured; an empty string means unbind.
    /// </summary>
    public string Result;

    public CaptureForm()
    {
        Text = "Bind";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(300, 74);
        KeyPreview = true;

        Label l = new Label
        {
            Text = "Press a key or mouse button\n(Delete = unbind, Esc cancels)",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter
        };
        // The label fills the client area and receives most clicks, so the same handler is
        // attached to both the label and the form.
        l.MouseDown += OnMouse;
        MouseDown += OnMouse;
        Controls.Add(l);
    }

    void OnMouse(object sender, MouseEventArgs e)
    {
        switch (e.Button)
        {
            case MouseButtons.Left: Result = "Mouse Left"; break;
            case MouseButtons.Right: Result = "Mouse Right"; break;
            case MouseButtons.Middle: Result = "Mouse Middle"; break;
            case MouseButtons.XButton1: Result = "Mouse X1"; break;
            case MouseButtons.XButton2: Result = "Mouse X2"; break;
        }
        if (Result != null)
            DialogResult = DialogResult.OK;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (e.Delta != 0)
        {
            Result = e.Delta > 0 ? "Mouse Wheel Up" : "Mouse Wheel Down";
            DialogResult = DialogResult.OK;
        }
        base.OnMouseWheel(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Modifier bits are masked off, so Shift+A gives "A". Pressing Shift alone gives ShiftKey,
        // which has its own name.
        Keys k = keyData & Keys.KeyCode;
        if (k == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            return true;
        }
        if (k == Keys.Delete)
        {
            Result = "";
            DialogResult = DialogResult.OK;
            return true;
        }
        string name = KeyMap.ToSdl(k);
        if (name != null)
        {
            Result = name;
            DialogResult = DialogResult.OK;
            return true;
        }
        // Keys with no name in KeyMap fall through here, and the dialog stays open.
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
