/*
 * Builds a small Windows Forms window that collects launch choices, turns them into environment
 * variables for a child ge process, and writes that process's stdout and stderr to a timestamped
 * log. The constructor lays out the controls and wires OnDifficultyChanged and OnLaunch. OnLaunch
 * resolves the executable with FindGe, refreshes the ROM label through FindRom, fills a
 * ProcessStartInfo and starts the process with asynchronous output reading. The log writer, its
 * lock and the Process object are shared by the output callbacks and the Exited handler, which
 * closes the log and posts the result to the UI thread with BeginInvoke. Main sets the static
 * SteamBlockedBackend from the first command-line argument before the form exists, and every
 * launch reads it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Launcher for the engine executable (ge.exe next to the launcher). Turns the chosen
/// mission, difficulty, cheats and debug options into environment variables, starts
/// ge.exe with them and logs its output.
/// </summary>
class GELauncher : Form
{
    /// <summary>
    /// Index 0 is a placeholder. OnLaunch and the status text treat SelectedIndex 0 as "no stage",
    /// so it must stay first; every other entry is sent verbatim as GE_STAGE.
    /// </summary>
    static readonly string[] Missions = new string[] {
        "(menus - no direct launch)",
        "dam","facility","runway","surface","bunker1","silo","frigate",
        "surface2","bunker2","statue","archives","streets","depot","train","jungle","control","caverns",
        "cradle","aztec","egypt","citadel","complex","temple","cuba"
    };
    /// <summary>
    /// Replaces Missions in the mission combo in MP mode. It has no placeholder, so index 0 is a
    /// real arena that is sent as GE_MP.
    /// </summary>
    static readonly string[] Arenas = new string[] {
        "temple","complex","caves","library","basement","stack","facility","bunker",
        "archives","caverns","egypt"
    };
    /// <summary>
    /// Index 0 "(none)" means no demo, because demoMode requires SelectedIndex &gt; 0.
    /// </summary>
    static readonly string[] Demos = new string[] {
        "(none)", "dam1","dam2","facility1","facility2","facility3","runway1","runway2",
        "bunker1","bunker2","silo1","silo2","frigate1","frigate2","train"
    };

    ComboBox mission, difficulty;
    CheckBox invuln, invis, allguns, turbo, debuglog, posview, mpdrive;
    TextBox testpos, extraenv;
    ComboBox demo;
    Button launch;
    Label status;
    Label romstatus;
    /// <summary>
    /// Order matters. OnLaunch sends the selected index as GE_DIFF (0 for Agent up to 3 for 007),
    /// and IsMpMode treats the last entry as multiplayer, so any new single-player level must go
    /// before it.
    /// </summary>
    static readonly string[] Difficulties = new string[] {
        "Agent","Secret Agent","00 Agent","007","Multiplayer (4P)"
    };

    /// <summary>
    /// The variable is added after the extra env tokens, so it overrides a same-named KEY=VALUE
    /// typed by the user.
    /// </summary>
    public static string SteamBlockedBackend;  // when set, passed to ge.exe as <name>=0

    GELauncher()
    {
        Text = "GE Launcher";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ClientSize = new Size(280, 218);
        StartPosition = FormStartPosition.CenterScreen;

        Label labM = new Label { Text = "Mission", Location = new Point(12, 15), AutoSize = true };
        mission = new ComboBox { Location = new Point(90, 12), Width = 178,
                                 DropDownStyle = ComboBoxStyle.DropDownList };
        mission.Items.AddRange(Missions);
        // With the placeholder selected, a launch sends no GE_STAGE or GE_DIFF.
        mission.SelectedIndex = 0;

        Label labD = new Label { Text = "Difficulty", Location = new Point(12, 44), AutoSize = true };
        difficulty = new ComboBox { Location = new Point(90, 41), Width = 178,
                                    DropDownStyle = ComboBoxStyle.DropDownList };
        difficulty.Items.AddRange(Difficulties);
        difficulty.SelectedIndex = 0;
        difficulty.SelectedIndexChanged += OnDifficultyChanged;

        invuln = new CheckBox { Text = "Invulnerable", Location = new Point(16, 74), AutoSize = true };
        invis  = new CheckBox { Text = "Invisible", Location = new Point(16, 97), AutoSize = true };
        allguns = new CheckBox { Text = "All Weapons + Infinite Ammo", Location = new Point(16, 120), AutoSize = true };
        turbo  = new CheckBox { Text = "Turbo Bond", Location = new Point(16, 143), AutoSize = true };
        debuglog = new CheckBox { Text = "Debug log (GE_DUMP_BOND)", Location = new Point(16, 166), AutoSize = true };
        posview   = new CheckBox { Text = "Testing man pos (pos/aim overlay)", Location = new Point(16, 189), AutoSize = true };
        // Starts hidden. OnDifficultyChanged shows it only in MP mode, and OnLaunch reads it only
        // in MP mode.
        mpdrive   = new CheckBox { Text = "MP auto-drive soak (GE_MPDRIVE)", Location = new Point(16, 212), AutoSize = true,
                                   Visible = false };

        Label labT = new Label { Text = "Test pos", Location = new Point(12, 238), AutoSize = true };
        testpos = new TextBox { Location = new Point(90, 235), Width = 178 };
        ToolTip tips = new ToolTip();
        tips.SetToolTip(testpos, "Spawn Bond at x,y,z[,heading 0-360[,pitch]] (GE_SPAWNXYZ). Empty = normal spawn.");

        Label labDemo = new Label { Text = "Demo", Location = new Point(12, 267), AutoSize = true };
        demo = new ComboBox { Location = new Point(90, 264), Width = 178,
                              DropDownStyle = ComboBoxStyle.DropDownList };
        demo.Items.AddRange(Demos);
        demo.SelectedIndex = 0;
        tips.SetToolTip(demo, "Play an attract-mode recording immediately (GE_DEMO). Overrides mission/cheats.");

        Label labX = new Label { Text = "Extra env", Location = new Point(12, 296), AutoSize = true };
        extraenv = new TextBox { Location = new Point(90, 293), Width = 178 };
        tips.SetToolTip(extraenv, "Extra environment variables for ge.exe, space-separated KEY=VALUE, e.g. GE_BLOCKDBG=1 GE_CLIPDBG=1 GE_ROM=<path to a .z64>. Applied last.");

        // This final size replaces the 280x218 set above, so the rows down to the status label at
        // y=396 fit.
        ClientSize = new Size(280, 418);

        launch = new Button { Text = "Launch", Location = new Point(40, 326), Width = 95, Height = 30 };
        launch.Click += OnLaunch;
        AcceptButton = launch;

        Button options = new Button { Text = "Options...", Location = new Point(145, 326), Width = 95, Height = 30 };
        // The ROM label is recomputed after the modal dialog closes, so changes to ge.ini or Data\
        // made meanwhile show up.
        options.Click += delegate {
            using (OptionsForm f = new OptionsForm(AppDomain.CurrentDomain.BaseDirectory)) {
                f.ShowDialog(this);
            }
            RefreshRomStatus();
        };

        romstatus = new Label { Text = "", Location = new Point(12, 362), AutoSize = true,
                                ForeColor = Color.DimGray, MaximumSize = new Size(260, 0) };
        tips.SetToolTip(romstatus, "The game reads all its data from your own GoldenEye 007 (U) cart image. Put the .z64/.v64/.n64 in the Data folder next to ge.exe, or set [data] rom=<path> in ge.ini, or drop the file onto ge.exe.");

        status = new Label { Text = "", Location = new Point(12, 396), AutoSize = true, ForeColor = Color.DimGray };
        // Must run after romstatus is created, since RefreshRomStatus writes to it.
        RefreshRomStatus();

        Controls.AddRange(new Control[] { labM, mission, labD, difficulty, invuln, invis, allguns, turbo,
                                          debuglog, posview, mpdrive, labT, testpos, labDemo, demo, labX, extraenv,
                                          launch, options, romstatus, status });

        // When the window closes, kill the launcher process after a short delay as a backstop.
        this.FormClosed += delegate {
            // The thread is a background thread, so it does not itself keep the process alive.
            // Kill ends only the launcher; a running ge child is a separate process and is left
            // alone.
            new System.Threading.Thread(delegate() {
                System.Threading.Thread.Sleep(2000);
                try { Process.GetCurrentProcess().Kill(); } catch { }
            }) { IsBackground = true }.Start();
        };
    }

    // ----- ROM discovery -----

    static string RomOrderOf(byte[] h)
    {
        // Shorter arrays give null rather than an index exception.
        if (h.Length < 4) return null;
        // The three checks test the same four header bytes in three byte orders. None of the
        // returned labels contains "NOT", which RefreshRomStatus uses to pick the red colour.
        if (h[0] == 0x80 && h[1] == 0x37 && h[2] == 0x12 && h[3] == 0x40) return "z64";
        if (h[0] == 0x37 && h[1] == 0x80 && h[2] == 0x40 && h[3] == 0x12) return "v64, byte-swapped - fine";
        if (h[0] == 0x40 && h[1] == 0x12 && h[2] == 0x37 && h[3] == 0x80) return "n64, word-swapped - fine";
        return null;
    }
    static string RomOrderOfFile(string path)
    {
        try {
            FileInfo fi = new FileInfo(path);
            // Missing files and files under 12582912 bytes (12 MiB) are rejected before opening.
            // Any IO error also maps to null.
            if (!fi.Exists || fi.Length < 12582912L) return null;
            byte[] h = new byte[4];
            using (FileStream fs = File.OpenRead(path)) { if (fs.Read(h, 0, 4) != 4) return null; }
            return RomOrderOf(h);
        } catch { return null; }
    }
    // Looks for the ROM the game will use:
    //   1. [data] rom= in ge.ini (returned even when it is not a usable ROM)
    //   2. ordinal-sorted first file in Data\ whose header reads as a ROM
    // Returns the path, or null if none is found.
    public static string FindRom(string dir, out string how)
    {
        how = null;
        string ini = Path.Combine(dir, "ge.ini");
        if (File.Exists(ini)) {
            bool inData = false;
            foreach (string line in File.ReadAllLines(ini)) {
                string t = line.Trim();
                // Any line starting with "[" switches section. Both the section name and the key
                // "rom" are compared case-sensitively, so "[Data]" or "ROM=" are not recognised.
                if (t.StartsWith("[")) { inData = t.StartsWith("[data]"); continue; }
                if (!inData || t.StartsWith(";") || t.StartsWith("#")) continue;
                int eq = t.IndexOf('=');
                if (eq < 0 || t.Substring(0, eq).Trim() != "rom") continue;
                string v = t.Substring(eq + 1).Trim();
                // An empty value is skipped and scanning continues, so the first non-empty rom= in
                // [data] wins.
                if (v.Length == 0) continue;
                // Relative paths resolve against the launcher directory, not the current working
                // directory.
                string p = Path.IsPathRooted(v) ? v : Path.Combine(dir, v);
                string order = RomOrderOfFile(p);
                // The ini path is returned even when its header check fails, so Data\ is never
                // searched once ini names a ROM.
                how = order != null ? "ge.ini [data] rom= (" + order + ")" : "ge.ini [data] rom= - NOT a usable ROM";
                return p;
            }
        }
        // 2. first ROM in Data\, sorted ordinally.
        string path = Path.Combine(dir, "Data");
        if (Directory.Exists(path)) {
            string[] files = Directory.GetFiles(path);
            // Ordinal sort makes the pick independent of culture and of GetFiles order; "B.z64"
            // comes before "a.z64" because uppercase code points are lower.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string p in files) {
                string order = RomOrderOfFile(p);
                if (order != null) {
                    how = "Data\\ (" + order + ")";
                    return p;
                }
            }
        }
        // Reached when ini gives no non-empty rom= and Data\ is missing or holds no file that
        // passes the checks; how stays null.
        return null;
    }

    /// <summary>
    /// Re-reads the disk each time it is called: at startup, after Options and before each launch.
    /// It never blocks a launch, and OnLaunch proceeds even without a ROM.
    /// </summary>
    void RefreshRomStatus()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string how;
        string rom = FindRom(dir, out how);
        if (rom == null) {
            romstatus.ForeColor = Color.Firebrick;
            romstatus.Text = "No ROM in Data\\ - put your GoldenEye 007 (U) .z64/.v64/.n64 there";
        } else {
            // how is always set when a path is returned; the ini fallback text is the only one
            // containing "NOT".
            romstatus.ForeColor = how.Contains("NOT") ? Color.Firebrick : Color.DimGray;
            romstatus.Text = "ROM: " + Path.GetFileName(rom) + " from " + how;
        }
    }

    /// <summary>
    /// Returns the extensionless "ge" path without checking it; OnLaunch does the existence test.
    /// </summary>
    public static string FindGe(string dir)
    {
        string exe = Path.Combine(dir, "ge.exe");
        if (File.Exists(exe)) return exe;
        return Path.Combine(dir, "ge");
    }

    // True when the selected difficulty is MP: the dropdown's last entry.
    bool IsMpMode()
    {
        // With five entries, index 4 is MP.
        return difficulty.SelectedIndex == Difficulties.Length - 1;
    }

    // MP mode retargets the mission list to arenas and disables cheats and demos.
    void OnDifficultyChanged(object sender, EventArgs e)
    {
        bool mp = IsMpMode();
        // Captured before Clear, which would drop the selection.
        string prev = mission.SelectedItem as string;
        mission.Items.Clear();
        if (mp) mission.Items.AddRange(Arenas); else mission.Items.AddRange(Missions);
        // Keep the selection if it exists in both lists ("facility").
        int keep = prev != null ? mission.Items.IndexOf(prev) : -1;
        mission.SelectedIndex = keep >= 0 ? keep : 0;
        mpdrive.Visible = mp;
        // This only greys the boxes; their checked states remain. OnLaunch ignores cheats by
        // testing the mode, not Enabled.
        invuln.Enabled = invis.Enabled = allguns.Enabled = turbo.Enabled = !mp;
        demo.Enabled = !mp;
    }

    void OnLaunch(object sender, EventArgs e)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string ge = FindGe(dir);
        if (!File.Exists(ge)) {
            status.ForeColor = Color.Firebrick;
            status.Text = "ge.exe / ge not found next to the launcher";
            return;
        }
        RefreshRomStatus();
        ProcessStartInfo psi = new ProcessStartInfo(ge);
        psi.WorkingDirectory = dir;
        // Must be false for output redirection and for EnvironmentVariables to be applied to the
        // child.
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;

        // MP drops cheats and demos.
        bool demoMode = !IsMpMode() && demo.SelectedIndex > 0;
        if (IsMpMode()) {
            psi.EnvironmentVariables["GE_MP"] = (string)mission.SelectedItem;
            // The player count is fixed to match the "Multiplayer (4P)" label.
            psi.EnvironmentVariables["GE_MPPLAYERS"] = "4";
            if (mpdrive.Checked)
                psi.EnvironmentVariables["GE_MPDRIVE"] = "1";
        } else if (demoMode) {
            psi.EnvironmentVariables["GE_DEMO"] = (string)demo.SelectedItem;
        } else if (mission.SelectedIndex > 0) {
            psi.EnvironmentVariables["GE_STAGE"] = (string)mission.SelectedItem;
            psi.EnvironmentVariables["GE_DIFF"] = difficulty.SelectedIndex.ToString();
        }

        string cheats = "";
        if (!IsMpMode() && !demoMode) {
            if (invuln.Checked) cheats += "invuln,";
            if (invis.Checked)  cheats += "invis,";
            if (allguns.Checked) cheats += "guns,";
            if (turbo.Checked)  cheats += "turbo,";
        }
        // With invuln and turbo checked, the string is "invuln,turbo," and becomes
        // GE_CHEATS=invuln,turbo; with nothing checked, no variable is set.
        if (cheats.Length > 0) psi.EnvironmentVariables["GE_CHEATS"] = cheats.TrimEnd(',');

        // The debug log and overlay apply in every mode, including MP and demo.
        if (debuglog.Checked) psi.EnvironmentVariables["GE_DUMP_BOND"] = "1";
        if (posview.Checked)  psi.EnvironmentVariables["GE_DEBUGPOS"] = "1";
        if (!IsMpMode() && !demoMode && testpos.Text.Trim().Length > 0)
            psi.EnvironmentVariables["GE_SPAWNXYZ"] = testpos.Text.Trim();

        // Tokens split on spaces, tabs and commas, so values cannot contain them. A token without
        // "=" gets "1", and keys must start with a letter or underscore. "GE_BLOCKDBG GE_ROM=x"
        // gives GE_BLOCKDBG=1 and GE_ROM=x, overriding anything set above.
        foreach (string tok in extraenv.Text.Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)) {
            int eq = tok.IndexOf('=');
            string k = eq > 0 ? tok.Substring(0, eq) : tok;
            string v = eq > 0 ? tok.Substring(eq + 1) : "1";
            if (k.Length > 0 && (Char.IsLetter(k[0]) || k[0] == '_')) psi.EnvironmentVariables[k] = v;
        }

        // Optional probe: pass the named backend variable to ge.exe as disabled (=0).
        if (SteamBlockedBackend != null) psi.EnvironmentVariables[SteamBlockedBackend] = "0";

        // The zero-padded timestamp has second resolution, so two launches in the same second
        // share a name and the second overwrites the first.
        string logPath = Path.Combine(dir, "ge_run_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
        try {
            // Pruning runs before the new file exists, so five old logs plus the new one remain.
            PruneOldLogs(dir);
            StreamWriter log = new StreamWriter(logPath);
            log.AutoFlush = true;
            // Output and error callbacks arrive on pool threads, possibly at the same time. The
            // lock serialises writes.
            object logLock = new object();
            // Written before Start, so this is always the first line of the log.
            log.WriteLine("[launcher] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + " steam overlay in launcher: " + (SteamOverlayLoaded() ? "yes" : "no")
                + (Environment.GetEnvironmentVariable("SteamGameId") != null ? " (SteamGameId set)" : "")
                + (SteamBlockedBackend != null ? " probe bisect: " + SteamBlockedBackend + "=0 passed to ge.exe" : ""));
            Process proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            DataReceivedEventHandler pump = delegate(object s, DataReceivedEventArgs ev) {
                // A null Data marks end of stream and is dropped.
                if (ev.Data == null) return;
                lock (logLock) log.WriteLine(ev.Data);
            };
            proc.OutputDataReceived += pump;
            proc.ErrorDataReceived += pump;
            proc.Exited += delegate {
                // Exited can come before the last output callbacks. WaitForExit() returns once both
                // streams have reached their end, so no line is written after the log is closed.
                proc.WaitForExit();
                // Read only after WaitForExit, when the exit code is final.
                int code = proc.ExitCode;
                // Errors here are swallowed so the UI update below still runs.
                try {
                    lock (logLock) {
                        log.WriteLine("[launcher] exit code " + FormatExitCode(code));
                        log.Close();
                    }
                } catch { }
                // Exited fires off the UI thread, so control updates are marshalled through
                // BeginInvoke.
                BeginInvoke(new Action(delegate {
                    // Any nonzero code shows a dialog. The log is already closed by then, so
                    // TailOfLog can read it.
                    if (code == 0) {
                        status.ForeColor = Color.DimGray;
                        status.Text = "Exited cleanly";
                    } else {
                        status.ForeColor = Color.Firebrick;
                        status.Text = "Crashed: " + FormatExitCode(code);
                        MessageBox.Show(this,
                            "ge.exe exited with " + FormatExitCode(code) + "\n\nLog: " + logPath
                            + "\n\n--- last lines ---\n" + TailOfLog(logPath, 15),
                            "GE crashed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }));
            };
            // A failed start leaves no Exited to close the log, so it is closed here.
            try { proc.Start(); } catch { log.Close(); throw; }
            // Async reads may only begin after Start. The handlers were attached earlier, so no
            // line is missed.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            status.ForeColor = Color.DimGray;
            status.Text = "Launched" + (demoMode ? ": demo " + demo.SelectedItem :
                                        (mission.SelectedIndex > 0 ? ": " + mission.SelectedItem : ""));
        } catch (Exception ex) {
            status.ForeColor = Color.Firebrick;
            status.Text = "Launch failed: " + ex.Message;
        }
    }

    // Maps a GE_* environment variable name to its lowercase ini key ("GE_FLAVOR" -> "flavor").
    public static string IniKeyFor(string env)
    {
        // Names without the prefix come back unchanged, including their case.
        return env.StartsWith("GE_") ? env.Substring(3).ToLowerInvariant() : env;
    }

    // True when Steam's overlay DLL (gameoverlayrenderer) is loaded in this process.
    public static bool SteamOverlayLoaded()
    {
        try {
            // Enumerating modules can throw, and any failure reads as false.
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules) {
                if (m.ModuleName.ToLowerInvariant().Contains("gameoverlayrenderer")) return true;
            }
        } catch { }
        return false;
    }

    // Negative exit codes (e.g. 0xC0000005) are shown in hex.
    static string FormatExitCode(int code)
    {
        // X8 prints the two's-complement bits, so -1 becomes 0xFFFFFFFF.
        return code < 0 ? "0x" + code.ToString("X8") : code.ToString();
    }

    static string TailOfLog(string path, int lines)
    {
        try {
            string[] all = File.ReadAllLines(path);
            // For a 40-line log and 15 lines, start is 25 and the last 15 are joined; a shorter
            // log comes back whole.
            int start = Math.Max(0, all.Length - lines);
            return String.Join("\n", all, start, all.Length - start);
        } catch (Exception ex) { return "(could not read log: " + ex.Message + ")"; }
    }

    static void PruneOldLogs(string dir)
    {
        try {
            string[] logs = Directory.GetFiles(dir, "ge_run_*.log");
            // The fixed-width timestamp makes alphabetical order chronological, so with 7 logs the
            // oldest 2 are deleted.
            Array.Sort(logs);
            for (int i = 0; i < logs.Length - 5; i++) File.Delete(logs[i]);
        } catch { }
    }

    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // A game client passes the launch options as arguments; the first names the probed backend.
        if (args.Length > 0) SteamBlockedBackend = args[0];
        Application.EnableVisualStyles();
        // Blocks until the form closes; any arguments after the first are ignored.
        Application.Run(new GELauncher());
    }
}
