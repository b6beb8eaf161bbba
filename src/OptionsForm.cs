using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// Options dialog: the ROM and the key bindings, saved into ge.ini next to the launcher, and the
// stick calibration review, which saves nothing.
class OptionsForm : Form
{
    // The N64 pad's inputs. Each is saved in [keys] under its name in lowercase with spaces and
    // hyphens dropped ("C-Up" -> "cup").
    static readonly string[] Inputs = new string[] {
        "A","B","Z","L","R","Start","C-Up","C-Down","C-Left","C-Right",
        "D-Up","D-Down","D-Left","D-Right","Stick Up","Stick Down","Stick Left","Stick Right"
    };

    readonly string dir;
    TextBox rom;
    ListView keys;

    public OptionsForm(string dir)
    {
        this.dir = dir;
        Text = "Options";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(360, 470);

        List<string> ini = ReadIni();
        Label labR = new Label { Text = "ROM", Location = new Point(12, 15), AutoSize = true };
        // The same setting as GE_ROM, which FindRom reads back from [data].
        rom = new TextBox { Location = new Point(60, 12), Width = 200,
                            Text = IniValue(ini, "data", GELauncher.IniKeyFor("GE_ROM")) ?? "" };
        Button browse = new Button { Text = "Browse...", Location = new Point(268, 10), Width = 80 };
        browse.Click += delegate {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "N64 ROM (*.z64;*.v64;*.n64)|*.z64;*.v64;*.n64" }) {
                if (d.ShowDialog(this) == DialogResult.OK) rom.Text = d.FileName;
            }
        };

        Label labK = new Label { Text = "Keys", Location = new Point(12, 44), AutoSize = true };
        keys = new ListView { Location = new Point(12, 62), Size = new Size(248, 360), View = View.Details,
                              FullRowSelect = true, MultiSelect = false, HideSelection = false };
        keys.Columns.Add("Input", 110);
        keys.Columns.Add("Key", 114);
        foreach (string input in Inputs)
            keys.Items.Add(new ListViewItem(new string[] { input, IniValue(ini, "keys", KeyOf(input)) ?? "" }));
        Button bind = new Button { Text = "Bind...", Location = new Point(268, 62), Width = 80 };
        bind.Click += delegate { Bind(); };

        Button calib = new Button { Text = "Calibrate stick...", Location = new Point(12, 432), Width = 120, Height = 28 };
        calib.Click += delegate { Calibrate(); };

        Button ok = new Button { Text = "OK", Location = new Point(188, 432), Width = 76, Height = 28 };
        ok.Click += delegate { Save(); DialogResult = DialogResult.OK; };
        Button cancel = new Button { Text = "Cancel", Location = new Point(272, 432), Width = 76, Height = 28,
                                     DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { labR, rom, browse, labK, keys, bind, calib, ok, cancel });
    }

    static string KeyOf(string input)
    {
        return input.ToLowerInvariant().Replace(" ", "").Replace("-", "");
    }

    // Opens CaptureForm for the selected input. A null Result is a cancel and keeps the binding,
    // "" unbinds it.
    void Bind()
    {
        if (keys.SelectedItems.Count == 0) return;
        using (CaptureForm c = new CaptureForm()) {
            c.ShowDialog(this);
            if (c.Result != null) keys.SelectedItems[0].SubItems[1].Text = c.Result;
        }
    }

    void Save()
    {
        List<string> ini = ReadIni();
        SetIni(ini, "data", GELauncher.IniKeyFor("GE_ROM"), rom.Text.Trim());
        foreach (ListViewItem it in keys.Items) SetIni(ini, "keys", KeyOf(it.Text), it.SubItems[1].Text);
        File.WriteAllLines(Path.Combine(dir, "ge.ini"), ini.ToArray());
    }

    List<string> ReadIni()
    {
        string path = Path.Combine(dir, "ge.ini");
        return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
    }

    // Index of the first key= line in [section], or -1. end is where a new key goes: after the
    // section's last non-blank line, or -1 when the section is missing. Headers and comments are
    // read as FindRom reads them.
    static int FindKey(List<string> lines, string section, string key, out int end)
    {
        end = -1;
        bool inSection = false;
        for (int i = 0; i < lines.Count; i++) {
            string t = lines[i].Trim();
            if (t.StartsWith("[")) { inSection = t.StartsWith("[" + section + "]"); if (inSection) end = i + 1; continue; }
            if (!inSection || t.Length == 0) continue;
            end = i + 1;
            int eq = t.IndexOf('=');
            if (t.StartsWith(";") || t.StartsWith("#") || eq < 0) continue;
            if (t.Substring(0, eq).Trim() == key) return i;
        }
        return -1;
    }

    static string IniValue(List<string> lines, string section, string key)
    {
        int end;
        int i = FindKey(lines, section, key, out end);
        return i < 0 ? null : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
    }

    // Replaces the key's first line in [section], else adds it to the section, else appends the
    // section. Every other line stays as it was.
    static void SetIni(List<string> lines, string section, string key, string value)
    {
        int end;
        int i = FindKey(lines, section, key, out end);
        string line = key + "=" + value;
        if (i >= 0) lines[i] = line;
        else if (end >= 0) lines.Insert(end, line);
        else { lines.Add("[" + section + "]"); lines.Add(line); }
    }

    // Runs ge in calibration mode, where it reads the stick, and returns its last output line with
    // the 16 raw readings, or null when it gave none.
    public static string RunCalibration(string dir)
    {
        ProcessStartInfo psi = new ProcessStartInfo(GELauncher.FindGe(dir)) {
            WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
        };
        psi.EnvironmentVariables["GE_CALIBRATE"] = "1";
        string found = null;
        using (Process p = Process.Start(psi)) {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
                if (line.Split(',').Length >= 16) found = line;
            p.WaitForExit();
        }
        return found;
    }

    void Calibrate()
    {
        if (!File.Exists(GELauncher.FindGe(dir))) {
            MessageBox.Show(this, "ge.exe / ge not found next to the launcher", Text);
            return;
        }
        string line = RunCalibration(dir);
        if (line == null) {
            MessageBox.Show(this, "The calibration gave no result: ge sent no stick reading.", Text);
            return;
        }
        using (CalibResultForm f = new CalibResultForm(line)) f.ShowDialog(this);
    }
}
