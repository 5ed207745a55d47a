/*
 * Runs a four-page setup wizard (welcome, game choice, install progress, done) that builds the
 * game by running a PowerShell build script on a background thread and turns the script's output
 * into a progress bar, a stage list and a log. Build starts the script with redirected output and
 * puts it in a kernel job object, so StopTree can end it together with its children. Each output
 * line goes through OnLine, which queues the text and moves the stage and in-stage fraction
 * forward under a lock. An 80 ms UI timer (OnTick) drains that queue into the log box and repaints
 * progress, and Finish moves the result back to the UI thread to show either the done page or the
 * failure state. The done page can also check for a newer release in the background, replace the
 * file at Install.Self with the download, and start it again with --rebuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

class InstallerForm : Form {
    /// <summary>
    /// Display names of the build stages, indexed by the numbers StageOf returns and OnLine stores
    /// in stage; StageStart has one more entry than this array.
    /// </summary>
    internal static readonly string[] Stages = {
        "Unpack the port's source code",
        "Check your disc",
        "Install the build tools",
        "Get the build package",
        "Copy the game's files",
        "Recompile the Xbox code",
        "Build the PC version"
    };
    /// <summary>
    /// Index 6 is the only stage whose progress within the stage comes from step counters in the
    /// output; every other stage jumps straight to its start on the bar.
    /// </summary>
    internal const int BuildStage = 6; // the longest stage
    // Where each stage starts along the bar; the last entry is the end of the bar.
    internal static readonly float[] StageStart = { 0.00f, 0.02f, 0.04f, 0.12f, 0.16f, 0.26f, 0.40f, 1.00f };
    /// <summary>
    /// Matches a progress prefix such as "[150/600] ..." at the start of a line, capturing the
    /// steps done (150) and the total (600).
    /// </summary>
    internal static readonly Regex NinjaStep = new Regex(@"^\[(\d+)/(\d+)\]");
    /// <summary>
    /// Captures the name after "installing" and drops an optional parenthesised note, a " with
    /// winget" or " from its official download" tail and a trailing "..." or "."; the lazy group
    /// plus the $ anchor keep those suffixes out of the name. For example, "  installing cmake with
    /// winget..." captures "cmake".
    /// </summary>
    static readonly Regex ToolLine = new Regex(@"^\s+installing (.+?)(?: \(.*\))?(?: with winget| from its official download)?(?:\.\.\.|\.)?$");
    /// <summary>
    /// Separator placed between the version and the folder path in the done page's subtitle.
    /// </summary>
    const string Dot = "  ·  ";
    /// <summary>
    /// Base address for the footer link and the release page; OnLatestRelease appends
    /// "/releases/latest".
    /// </summary>
    internal const string RepoUrl = "https://github.com/ZenviVan/ssx3-recomp";

    // Names the tool that a line of the build script says it is installing.
    internal static string ToolOf(string text) {
        // A null result means the line isn't an install line, so OnLine can decide to keep or
        // clear the tool it showed before.
        Match m = ToolLine.Match(text);
        if (!m.Success) return null;
        string what = m.Groups[1].Value;
        // Package ids and bare command names map to the same short display name; any name not
        // listed is returned exactly as captured.
        if (what == "Kitware.CMake" || what == "cmake") return "CMake";
        if (what == "Ninja-build.Ninja" || what == "ninja") return "Ninja";
        if (what == "LLVM.LLVM") return "LLVM";
        // Prefix checks catch versioned package ids, so every Python id shows as "Python".
        if (what.StartsWith("Python")) return "Python";
        if (what.StartsWith("capstone")) return "capstone";
        return what;
    }

    readonly StepRail rail = new StepRail();
    /// <summary>
    /// One panel per wizard page, indexed the same way as page and ShowPage's argument.
    /// </summary>
    readonly Panel[] pages = new Panel[4];
    readonly FlatButton backButton = new FlatButton("Back", false);
    readonly FlatButton nextButton = new FlatButton("Next", true);
    readonly Field isoField = new Field();
    readonly Field folderField = new Field();
    /// <summary>
    /// Hint labels under the two path rows; UpdateHints rewrites their text and colour.
    /// </summary>
    Label isoHint, folderHint;
    Label installTitle, installStatus, percentLabel, elapsedLabel;
    Link detailsLink;
    readonly Bar bar = new Bar();
    readonly StageList stageList = new StageList();
    readonly TextBox logBox = new TextBox();
    Label doneSub;
    readonly Check shortcutCheck = new Check("Create a desktop shortcut");
    /// <summary>
    /// The install folder, fixed for the life of the form; the source subfolder, the hints and the
    /// game executable are all derived from it.
    /// </summary>
    readonly string folder;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Guards pendingLog, stage, stageFrac and tool, which build-output threads write and the UI
    /// timer reads.
    /// </summary>
    readonly object sync = new object();
    /// <summary>
    /// Output text not yet shown; OnLine appends to it and OnTick takes all of it and empties it.
    /// </summary>
    readonly StringBuilder pendingLog = new StringBuilder();
    /// <summary>
    /// Highest stage announced in the current build; it only grows between StartBuild resets.
    /// </summary>
    int stage;
    /// <summary>
    /// Progress inside the current stage, from 0 to 1; it is reset to 0 whenever stage advances.
    /// </summary>
    float stageFrac;
    /// <summary>
    /// Last tool name seen while stage 2 runs, shown in the status line; null means a general
    /// status text.
    /// </summary>
    string tool;
    /// <summary>
    /// Tick counter used to throttle the consent-process lookup, whose latest result is kept in
    /// uacOpen.
    /// </summary>
    int uacCheck;
    bool uacOpen;
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    /// <summary>
    /// Replaced by a started stopwatch in StartBuild; before any build it stays unstarted, so the
    /// elapsed label reads 0:00.
    /// </summary>
    Stopwatch clock = new Stopwatch();
    Process buildProcess;
    /// <summary>
    /// running is true from StartBuild until Finish on the UI thread; cancelled is set by StopBuild
    /// so the failure message and title say cancelled; shortcutMade keeps MakeShortcut to one
    /// attempt; firstBuild decides whether the shortcut box is pre-checked.
    /// </summary>
    bool running, failed, cancelled, shortcutMade, firstBuild;
    /// <summary>
    /// Index of the visible page, read by UpdateFooter, Next and Back.
    /// </summary>
    int page;
    [DllImport("kernel32.dll")]
    static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll")]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")]
    static extern bool TerminateJobObject(IntPtr job, uint exitCode);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    // The running build, in a job so that stopping it also ends the processes it started.
    static IntPtr buildJob;
    /// <summary>
    /// Fallback for StopTree when no job handle could be created or assigned; like buildJob it is
    /// static, so one build at a time is tracked per process.
    /// </summary>
    static Process buildMain;

    /// <summary>
    /// Ends every process in the job with exit code 1, or kills only the main process when there is
    /// no job. Any exception, such as one from a process that ended meanwhile, is ignored.
    /// </summary>
    internal static void StopTree() {
        try {
            if (buildJob != IntPtr.Zero) TerminateJobObject(buildJob, 1);
            else if (buildMain != null && !buildMain.HasExited) buildMain.Kill();
        } catch (Exception) {}
    }

    // Runs the whole build: every output line goes to onLine, and started gets the
    // build process once it runs. Returns the build script's exit code.
    internal static int Build(string iso, string folder, Action<string> onLine, Action<Process> started) {
        // The unpacked source folder holds the build script and is the script's working directory.
        string source = Path.Combine(folder, "source");
        // The "==> " prefix lets OnLine map this line to stage 0 through StageOf.
        onLine("==> Unpacking the SSX 3 PC port source (no game files)");
        Install.UnpackSource(folder, onLine);
        // Records the chosen disc path in Install.DiscFile; if writing fails, the build still goes
        // on.
        try { File.WriteAllText(Install.DiscFile(folder), iso); } catch (Exception) {}
        // The full path under the system directory is used, so PATH is never searched for
        // powershell.exe.
        string powershell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        if (!File.Exists(powershell)) throw new FileNotFoundException(
            "Windows PowerShell, which builds the game, wasn't found at " + powershell +
            ". It is part of Windows; a repair of Windows (sfc /scannow) restores it.");
        // The execution policy given here applies only to this PowerShell process. The disc path
        // is passed to the script as -Iso in quotes.
        ProcessStartInfo psi = new ProcessStartInfo(powershell,
            "-NoProfile -ExecutionPolicy RemoteSigned -File \"" + Path.Combine(source, @"scripts\build-ssx3.ps1") +
            "\" -Iso \"" + iso + "\" -NoPause");
        psi.UseShellExecute = false;
        // Removing PSModulePath makes the child PowerShell build its own module path instead of
        // inheriting the one in this process's environment.
        psi.EnvironmentVariables.Remove("PSModulePath");
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // Console programs write in the OEM code page, so decoding both streams with it keeps
        // non-ASCII characters in the log readable.
        Encoding oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        psi.StandardOutputEncoding = oem;
        psi.StandardErrorEncoding = oem;
        psi.WorkingDirectory = source;
        Process p = new Process();
        p.StartInfo = psi;
        // These handlers run on thread-pool threads; the last event of each stream carries null
        // Data, which OnLine ignores.
        p.OutputDataReceived += delegate(object s, DataReceivedEventArgs a) { onLine(a.Data); };
        p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs a) { onLine(a.Data); };
        p.Start();
        // If the job can't be created, buildJob stays zero; if the process can't be added to it,
        // the handle is closed and zeroed. Either way StopTree falls back to killing buildMain.
        buildJob = CreateJobObject(IntPtr.Zero, null);
        if (buildJob != IntPtr.Zero && !AssignProcessToJobObject(buildJob, p.Handle)) {
            CloseHandle(buildJob); buildJob = IntPtr.Zero;
        }
        buildMain = p;
        if (started != null) started(p);
        // Asynchronous reading starts only after the started callback has been given the process.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Blocks the calling background thread; with asynchronous reads started, this
        // parameterless wait also waits for both output streams to reach their end.
        p.WaitForExit();
        int exit = p.ExitCode;
        // The ended build's job and process are released, so the next build starts afresh.
        IntPtr job = buildJob;
        buildJob = IntPtr.Zero; buildMain = null;
        if (job != IntPtr.Zero) CloseHandle(job);
        p.Dispose();
        return exit;
    }

    /// <summary>
    /// setup and rebuild select the start page and whether a rebuild starts by itself; the folder
    /// is where the game is built.
    /// </summary>
    public InstallerForm(string folder, bool setup, bool rebuild) {
        this.folder = folder;
        Text = "SSX 3 PC Port";
        // WinForms scaling is turned off; every size in the form is passed through Th.D instead.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Th.D(900), Th.D(724));
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Th.Bg;
        ForeColor = Th.Text;
        Font = Th.F(10f);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        int heroH = Th.D(112), railW = Th.D(232), footH = Th.D(62);
        // The footer ends 28 units above the bottom edge, and the body fills the height between
        // the hero and the footer.
        int footY = ClientSize.Height - Th.D(28) - footH;
        int bodyH = footY - heroH;
        Th.Client = ClientSize; Th.HeroH = heroH; Th.RailW = railW; Th.FootY = footY; Th.FootH = footH;

        Controls.Add(new Hero { Bounds = new Rectangle(0, 0, ClientSize.Width, heroH) });

        rail.Items = new[] { "Welcome", "Your game", "Install", "Play" };
        rail.Bounds = new Rectangle(0, heroH, railW, bodyH);
        Controls.Add(rail);
        // All four pages share the same bounds to the right of the rail; ShowPage makes exactly
        // one visible.
        for (int i = 0; i < pages.Length; i++) {
            pages[i] = new Sky { Bounds = new Rectangle(railW, heroH, ClientSize.Width - railW, bodyH), Visible = false };
            Controls.Add(pages[i]);
        }
        BuildWelcome(pages[0]);
        BuildGame(pages[1]);
        BuildInstall(pages[2]);
        BuildDone(pages[3]);
        BuildFooter(footY, footH);

        // Whatever SSX 3 the folder already holds is selected by default.
        string existing = Install.IsoOf(folder);
        if (existing != null) isoField.Box.Text = existing;

        // At 80 ms the timer ticks about 12 times a second, so the consent check in OnTick, done
        // on every 12th tick, runs about once a second.
        timer.Interval = 80;
        timer.Tick += delegate { OnTick(); };

        // Not built yet opens the welcome page. Built with setup opens the game page, and with
        // rebuild and a known disc the build starts once the window is shown, if the disc passes
        // Valid. Any other case opens the done page.
        if (!Install.Built(folder)) {
            ShowPage(0);
        } else if (setup) {
            ShowPage(1);
            if (rebuild && existing != null)
                Shown += delegate { if (Valid()) StartBuild(); };
        } else {
            ShowPlayStatus();
            ShowPage(3);
        }
    }

    /// <summary>
    /// Shows either a prompt to rebuild, when Install.NeedsRebuild reports the build is behind this
    /// version, or the version and folder.
    /// </summary>
    void ShowPlayStatus() {
        doneSub.Text = Install.NeedsRebuild(folder)
            ? "Version " + Install.AppVersion + " isn't built yet: click Rebuild."
            : "Version " + Install.AppVersion + Dot + folder;
    }

    /// <summary>
    /// The caption settings are applied each time a window handle is created. If a call throws, the
    /// window keeps its default caption.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            int dark = 1; // light caption text over the dark hero
            DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
            // Packs the colour as a Win32 COLORREF with red in the low byte. For example, R=0x10,
            // G=0x20, B=0x30 gives 0x302010.
            int caption = Th.Caption.R | (Th.Caption.G << 8) | (Th.Caption.B << 16);
            DwmSetWindowAttribute(Handle, 35, ref caption, sizeof(int)); // caption = the hero's bottom
        } catch (Exception) {}
    }

    /// <summary>
    /// The base method isn't called, so Th.Backdrop paints the whole background itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        Th.Backdrop(e.Graphics, this);
    }

    /// <summary>
    /// Page width minus a 40-unit margin on each side; every page lays out its rows within this
    /// width.
    /// </summary>
    int PageWidth { get { return pages[0].Width - 2 * Th.D(40); } }

    void BuildWelcome(Panel p) {
        int x = Th.D(40), w = PageWidth;
        p.Controls.Add(Th.Label("Welcome", Th.Semi(17f), Th.Text, x, Th.D(26), w, Th.D(40)));
        p.Controls.Add(Th.Label("This sets up a native Windows version of SSX 3. The game's original Xbox code is recompiled to run directly on your PC: no emulator involved.", Th.F(10.5f), Th.Dim, x, Th.D(70), w, Th.D(46)));
        p.Controls.Add(new Bullets {
            Items = new[] {
                "A steady 60 fps, as on the console",
                "Drawn at up to 4x the original resolution, with SMAA or MSAA",
                "Settings menu in game: F1, or Back + Start on a controller",
                "Keyboard and controller, windowed or fullscreen, 4:3 or 16:9"
            },
            Bounds = new Rectangle(x, Th.D(122), w, Th.D(120))
        });
        Card c = new Card {
            Title = "You need your own copy of the game",
            Body = "This installer contains no game code, graphics, music or other EA content, and downloads none. You need SSX 3 (Europe or USA) for the original Xbox, dumped to an ISO from your own disc.",
            Tone = Th.Warn
        };
        c.Bounds = new Rectangle(x, Th.D(254), w, c.FitHeight(w));
        p.Controls.Add(c);
        Link eula = new Link {
            Text = "A PC without Microsoft's Visual Studio Build Tools gets them installed: by installing SSX 3 you accept the Visual Studio license terms.",
            Font = Th.F(9.5f), ForeColor = Th.Faint, LinkColor = Th.Link, ActiveLinkColor = Th.Accent,
            Bounds = new Rectangle(x, c.Bottom + Th.D(14), w, Th.D(40))
        };
        // Only the quoted phrase inside the sentence is made clickable, starting where IndexOf
        // finds it.
        eula.LinkArea = new LinkArea(eula.Text.IndexOf("Visual Studio license terms"), "Visual Studio license terms".Length);
        eula.LinkClicked += delegate { Process.Start("https://visualstudio.microsoft.com/license-terms/"); };
        p.Controls.Add(eula);
    }

    /// <summary>
    /// Builds the game-choice page: an editable path row for the disc and a read-only row for the
    /// install folder, whose button opens it in Explorer.
    /// </summary>
    void BuildGame(Panel p) {
        int x = Th.D(40), w = PageWidth;
        p.Controls.Add(Th.Label("Your game", Th.Semi(17f), Th.Text, x, Th.D(26), w, Th.D(40)));
        p.Controls.Add(Th.Label("Pick the disc image you made from your own SSX 3 disc. It is built in this program's folder.", Th.F(10.5f), Th.Dim, x, Th.D(70), w, Th.D(24)));
        isoHint = AddPathRow(p, "Your SSX 3: disc image (.iso) or extracted default.xbe", isoField, Th.D(104), "Browse...",
            BrowseIso);
        folderHint = AddPathRow(p, "SSX 3 folder", folderField, Th.D(198), "Open", delegate {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\""));
        });
        folderField.Box.Text = folder;
        folderField.Box.ReadOnly = true;
        folderField.Cursor = folderField.Box.Cursor = Cursors.Default;
        // Fills in both hints once at build time, before any text change fires.
        UpdateHints();
    }

    /// <summary>
    /// Lays out a caption, the field, a button on the right and a hint line below, then returns the
    /// hint label for UpdateHints. Every text change re-runs the hints and the footer, so Next's
    /// enabled state follows the field.
    /// </summary>
    Label AddPathRow(Panel p, string caption, Field field, int y, string button, EventHandler browse) {
        int x = Th.D(40), w = PageWidth, bw = Th.D(112), fh = Th.D(40);
        p.Controls.Add(Th.Label(caption, Th.Semi(10f), Th.Text, x, y, w, Th.D(24)));
        field.Bounds = new Rectangle(x, y + Th.D(26), w - bw - Th.D(10), fh);
        field.Box.TextChanged += delegate { UpdateHints(); UpdateFooter(); };
        p.Controls.Add(field);
        FlatButton b = new FlatButton(button, false) { Bounds = new Rectangle(x + w - bw, y + Th.D(26), bw, fh) };
        b.Click += browse;
        p.Controls.Add(b);
        Label hint = Th.Label("", Th.F(9.5f), Th.Faint, x + Th.D(2), y + Th.D(70), w, Th.D(22));
        p.Controls.Add(hint);
        return hint;
    }

    /// <summary>
    /// Builds the progress page. The stage list and the log box share the same area, and ShowLog
    /// shows one of them at a time.
    /// </summary>
    void BuildInstall(Panel p) {
        int x = Th.D(40), w = PageWidth;
        installTitle = Th.Label("Installing SSX 3", Th.Semi(17f), Th.Text, x, Th.D(26), w - Th.D(130), Th.D(40));
        percentLabel = Th.Label("0%", Th.Semi(17f), Th.Accent, x + w - Th.D(130), Th.D(26), Th.D(130), Th.D(40));
        percentLabel.TextAlign = ContentAlignment.TopRight;

        installStatus = Th.Label("", Th.F(10.5f), Th.Dim, x, Th.D(70), w, Th.D(24));
        installStatus.AutoEllipsis = true;
        bar.Bounds = new Rectangle(x, Th.D(104), w, Th.D(10));
        elapsedLabel = Th.Label("", Th.F(9.5f), Th.Faint, x, Th.D(122), w / 2, Th.D(22));
        detailsLink = new Link { Text = "Show details", Font = Th.F(9.5f), LinkColor = Th.Link, ActiveLinkColor = Th.Accent, LinkBehavior = LinkBehavior.HoverUnderline, TextAlign = ContentAlignment.TopRight,
            Bounds = new Rectangle(x + w / 2, Th.D(122), w / 2, Th.D(22)) };
        detailsLink.LinkClicked += delegate { ShowLog(!logBox.Visible); };

        stageList.Items = Stages;
        // 34 units per row, one row for each stage.
        stageList.Bounds = new Rectangle(x, Th.D(156), w, Stages.Length * Th.D(34));

        logBox.Multiline = true;
        logBox.ReadOnly = true;
        logBox.ScrollBars = ScrollBars.Vertical;
        logBox.BackColor = Th.Surface;
        logBox.ForeColor = Th.Dim;
        logBox.BorderStyle = BorderStyle.None;
        logBox.Font = new Font("Consolas", 9f);
        logBox.Bounds = new Rectangle(x, Th.D(154), w, p.Height - Th.D(166));
        logBox.Visible = false;

        p.Controls.AddRange(new Control[] { installTitle, percentLabel, installStatus, bar, elapsedLabel, detailsLink, stageList, logBox });
    }

    /// <summary>
    /// Builds the done page. The update button is added only when Install.UnderLauncher is false;
    /// otherwise Rebuild takes its slot at 172.
    /// </summary>
    void BuildDone(Panel p) {
        int x = Th.D(40), w = PageWidth, badge = Th.D(56);
        p.Controls.Add(new Badge { Bounds = new Rectangle(x, Th.D(28), badge, badge) });
        p.Controls.Add(Th.Label("SSX 3 is ready", Th.Semi(17f), Th.Text, x + badge + Th.D(18), Th.D(26), w, Th.D(40)));
        doneSub = Th.Label("", Th.F(10f), Th.Dim, x + badge + Th.D(20), Th.D(64), w - badge - Th.D(20), Th.D(24));
        doneSub.AutoEllipsis = true;
        p.Controls.Add(doneSub);
        Card c = new Card {
            Title = "Good to know",
            Items = new[] {
                "F1 (or Back + Start) opens the settings: resolution, anti-aliasing, display mode.",
                "The game's files were copied from your disc into this folder: the disc image can go.",
                "Saves and settings stay in this folder.",
                (Install.UnderLauncher ? "RecompLauncher keeps SSX 3 up to date." : "Check for updates gets the newest version and rebuilds SSX 3 with it.")
            },
            Tone = Th.Accent
        };
        c.Bounds = new Rectangle(x, Th.D(112), w, c.FitHeight(w));
        p.Controls.Add(c);
        int y = c.Bottom + Th.D(18), bh = Th.D(44), btn = Th.D(160);
        shortcutCheck.Bounds = new Rectangle(x, y, w, Th.D(30));
        p.Controls.Add(shortcutCheck);
        FlatButton play = new FlatButton("Play SSX 3", true);
        play.Bounds = new Rectangle(x, y + Th.D(46), btn, bh); play.Font = Th.Semi(11f);
        // Tries to make the shortcut first; the form closes only if Play didn't throw, and an
        // error is shown in a message box instead.
        play.Click += delegate {
            MakeShortcut();
            try { Play(); Close(); } catch (Exception ex) {
                MessageBox.Show(this, "SSX 3 couldn't be started: " + ex.Message, "SSX 3", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        FlatButton rebuild = new FlatButton("Rebuild", false);
        // Under RecompLauncher, updates come from there, so the update button isn't shown.
        FlatButton update = new FlatButton("Check for updates", false);
        update.Bounds = new Rectangle(x + Th.D(172), y + Th.D(46), Th.D(180), bh);
        update.Click += delegate { MakeShortcut(); CheckForUpdates(update); };
        rebuild.Bounds = new Rectangle(x + (Install.UnderLauncher ? Th.D(172) : Th.D(364)), y + Th.D(46), Th.D(170), bh);
        // Rebuild returns to the game page, where Next starts a new build over the same folder.
        rebuild.Click += delegate { MakeShortcut(); ShowPage(1); };
        Link folderLink = new Link { Text = "Open the SSX 3 folder", Font = Th.F(9.5f), LinkColor = Th.Link, ActiveLinkColor = Th.Accent, LinkBehavior = LinkBehavior.HoverUnderline, AutoSize = true, Location = new Point(x, y + Th.D(104)) };
        folderLink.LinkClicked += delegate { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + InstallFolder() + "\"")); };
        p.Controls.Add(play);
        if (!Install.UnderLauncher) p.Controls.Add(update);
        p.Controls.Add(rebuild);
        p.Controls.Add(folderLink);
    }

    // Compares this version against the newest release on GitHub.
    void CheckForUpdates(FlatButton button) {
        // The button stays disabled until a result or an error comes back through the UI thread.
        button.Enabled = false;
        doneSub.Text = "Checking for updates...";
        RunInBackground(delegate {
            string url;
            // Runs on a background thread; the release tag is returned and the download address
            // comes through url.
            string tag = Install.LatestRelease(out url);
            Ui(delegate { button.Enabled = true; OnLatestRelease(tag, url, button); });
        }, delegate(Exception ex) {
            button.Enabled = true;
            doneSub.Text = "Couldn't check for updates: " + ex.Message;
        });
    }

    // When a newer version is out: ask, and if asked to, download its ssx3-recomp.exe,
    // swap it over this one and start it again to rebuild.
    void OnLatestRelease(string tag, string url, FlatButton button) {
        // Three early exits: no newer version, a newer release without the executable (which
        // offers the release page), or the user declining the update.
        if (!Install.IsNewer(tag)) {
            doneSub.Text = "SSX 3 is up to date (version " + Install.AppVersion + ").";
            return;
        }
        if (url == null) {
            string missing = "SSX 3 " + tag + " is out, but its release has no ssx3-recomp.exe to update to.";
            doneSub.Text = missing;
            if (MessageBox.Show(this, missing + "\n\nOpen the release page?", "SSX 3", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(RepoUrl + "/releases/latest");
            return;
        }
        if (MessageBox.Show(this, "SSX 3 " + tag + " is available (you have " + Install.AppVersion + ").\n\nUpdate now? This downloads the new ssx3-recomp.exe and rebuilds SSX 3 with it, which takes a few minutes. Your saves and settings stay.",
                "SSX 3", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
            doneSub.Text = "SSX 3 " + tag + " is available.";
            return;
        }
        button.Enabled = false;
        doneSub.Text = "Downloading SSX 3 " + tag + "...";
        RunInBackground(delegate {
            // Downloads the new executable and replaces the file at Install.Self with it. Only
            // after that succeeds does the UI thread start it with --rebuild in the install folder
            // and close this form.
            Install.Replace(Install.DownloadUpdate(url, tag), Install.Self);
            Ui(delegate {
                Process.Start(new ProcessStartInfo(Install.Self, "--rebuild") { WorkingDirectory = folder });
                Close();
            });
        }, delegate(Exception ex) {
            button.Enabled = true;
            doneSub.Text = "The update failed: " + ex.Message;
        });
    }

    /// <summary>
    /// Runs the work on a background thread. Only exceptions are sent to the UI thread
    /// automatically, so a successful path must call Ui itself.
    /// </summary>
    void RunInBackground(Action work, Action<Exception> onError) {
        new Thread(delegate() {
            try { work(); }
            catch (Exception ex) { Ui(delegate { onError(ex); }); }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting. Nothing is posted once the form is
    /// disposed.
    /// </summary>
    void Ui(Action action) {
        if (!IsDisposed) BeginInvoke(action);
    }

    void BuildFooter(int y, int h) {
        Sky foot = new Sky { Bounds = new Rectangle(0, y, ClientSize.Width, h) };
        Link repo = new Link { Text = "github.com/ZenviVan/ssx3-recomp", Font = Th.F(9.5f), LinkColor = Color.FromArgb(225, 236, 246), ActiveLinkColor = Th.White, LinkBehavior = LinkBehavior.HoverUnderline, AutoSize = true, Location = new Point(Th.D(58), (h - Th.D(18)) / 2) };
        repo.LinkClicked += delegate { Process.Start(RepoUrl); };
        int bw = Th.D(124), bh = Th.D(40), by = (h - bh) / 2;
        nextButton.Bounds = new Rectangle(ClientSize.Width - Th.D(26) - bw, by, bw, bh);
        backButton.Bounds = new Rectangle(nextButton.Left - Th.D(12) - Th.D(104), by, Th.D(104), bh);
        nextButton.Click += delegate { Next(); };
        backButton.Click += delegate { Back(); };
        foot.Controls.AddRange(new Control[] { repo, backButton, nextButton });
        Controls.Add(foot);
        // Enter triggers the Next button.
        AcceptButton = nextButton;
    }

    // Lets the user pick the disc image or the extracted default.xbe.
    void BrowseIso(object sender, EventArgs e) {
        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Title = "Select your own SSX 3 (original Xbox): the disc image, or default.xbe in the extracted disc";
            dialog.Filter = "SSX 3 disc image or extracted default.xbe (*.iso, default.xbe)|*.iso;default.xbe|All files (*.*)|*.*";
            // Setting the text fires TextChanged, which refreshes the hints and the footer.
            if (dialog.ShowDialog(this) == DialogResult.OK)
                isoField.Box.Text = dialog.FileName;
        }
    }

    void StartBuild() {
        string iso = isoField.Box.Text.Trim();
        // Shared state is reset under the lock before the build thread starts, so nothing from an
        // earlier build carries over.
        lock (sync) { stage = 0; stageFrac = 0f; tool = null; pendingLog.Length = 0; }
        // Taken before the build, because a successful build marks the folder as built.
        firstBuild = !Install.Built(folder);
        running = true; failed = cancelled = false;
        logBox.Clear();
        bar.Failed = stageList.Failed = false;
        bar.Value = 0f;
        installTitle.Text = "Installing SSX 3";
        installTitle.ForeColor = Th.Text;
        percentLabel.ForeColor = Th.Accent;
        installStatus.ForeColor = Th.Dim;
        ShowLog(false);
        clock = Stopwatch.StartNew();
        ShowPage(2);
        timer.Start();
        new Thread(delegate() {
            // If user data can't be set up, that is only logged as a line and the build still
            // runs.
            try { Install.UserData(folder); }
            catch (Exception ex) { OnLine("Couldn't set up " + Install.GameDir(folder) + ": " + ex.Message); }
            RunBuild(iso, folder);
        }) { IsBackground = true }.Start();
    }

    // Runs on a background thread: its lines are queued, and the timer shows them.
    void RunBuild(string iso, string folder) {
        try {
            int exit = Build(iso, folder, OnLine, delegate(Process p) { buildProcess = p; });
            // Success requires both exit code 0 and the game executable existing afterwards; only
            // then is the folder marked as built.
            bool ok = exit == 0 && File.Exists(GameExe());
            if (ok) Install.MarkBuilt(folder);
            Finish(ok, ok ? "" : (cancelled
                ? "Installation cancelled."
                : "Something went wrong. The full log is saved as build-ssx3.log in the source folder."));
        } catch (Exception ex) {
            OnLine(ex.ToString());
            Finish(false, "Something went wrong: " + ex.Message);
        }
    }

    /// <summary>
    /// Called on output threads and the build thread: it queues the line and updates progress
    /// state, and touches no controls.
    /// </summary>
    void OnLine(string line) {
        if (line == null) return;
        lock (sync) {
            pendingLog.Append(line).Append("\r\n");
            // Stage lines start with "==> ". The stage only moves forward: -1 from an unknown line
            // and repeats are ignored. For example, "==> Recompiling SSX 3 ..." maps to 5.
            if (line.StartsWith("==> ")) {
                int s = StageOf(line.Substring(4));
                if (s > stage) { stage = s; stageFrac = 0f; }
                return;
            }
            // During stage 2, an install line sets the tool shown, a "found" or "clang:" line
            // clears it, and any other line keeps it.
            if (stage == 2)
                tool = ToolOf(line) ?? (Regex.IsMatch(line, @"^\s+(.+: found|clang: .+)$") ? null : tool);
            Match m = NinjaStep.Match(line);
            // Step counters count only during the build stage, and totals under 20 are ignored.
            // Math.Max keeps a lower count from moving progress back; for example, "[150/600]"
            // gives 0.25.
            if (m.Success && stage == BuildStage) {
                float total = float.Parse(m.Groups[2].Value);
                if (total >= 20) stageFrac = Math.Max(stageFrac, float.Parse(m.Groups[1].Value) / total);
            }
        }
    }

    // Whether a Windows permission prompt (the UAC dialog's host, consent.exe) is up.
    internal static bool UacPromptOpen() {
        // Only the count is needed, so each returned Process is disposed right away.
        Process[] consents = Process.GetProcessesByName("consent");
        foreach (Process c in consents) c.Dispose();
        return consents.Length > 0;
    }

    // Which installer step a pipeline line announces, by its start. -1 for other lines.
    internal static int StageOf(string text) {
        // Matches the text after "==> " by its start, so trailing details on a line don't matter;
        // two different openings both mean stage 3.
        if (text.StartsWith("Unpacking the SSX 3")) return 0;
        if (text.StartsWith("Select your SSX 3")) return 1;
        if (text.StartsWith("Checking build tools")) return 2;
        if (text.StartsWith("Getting the build package") || text.StartsWith("Build package already")) return 3;
        if (text.StartsWith("Copying the game's files")) return 4;
        if (text.StartsWith("Recompiling SSX 3")) return 5;
        if (text.StartsWith("Building the PC version")) return 6;
        return -1;
    }

    /// <summary>
    /// Copies the shared state under the lock and does all control updates after releasing it.
    /// </summary>
    void OnTick() {
        string text;
        int s;
        float frac;
        string t;
        lock (sync) { text = pendingLog.ToString(); pendingLog.Length = 0; s = stage; frac = stageFrac; t = tool; }
        if (text.Length > 0) {
            // Once the log passes 600000 characters it is cut to its last 300000 characters before
            // new text is appended.
            if (logBox.TextLength > 600000) logBox.Text = logBox.Text.Substring(300000);
            logBox.AppendText(text);
        }
        if (running) {
            // The bar goes to the stage's start plus its span times the fraction. For example,
            // stage 6 at 0.25 gives 0.40 + 0.60 × 0.25 = 0.55, or 55%. The value is capped at
            // 0.99, so only Finish shows 100%.
            float target = Math.Min(0.99f, StageStart[s] + (StageStart[s + 1] - StageStart[s]) * frac);
            // Math.Max keeps the bar from ever moving backwards within a build.
            bar.Value = Math.Max(bar.Value, target);
            percentLabel.Text = (int)(bar.Value * 100f) + "%";
            stageList.Current = s;
            // The prompt is looked for on every 12th tick only.
            if (s == 2 && (++uacCheck % 12) == 0) uacOpen = UacPromptOpen();
            // In stage 2 a detected consent prompt comes first, then a named tool; otherwise the
            // stage name is shown with a note for the longest step or for the tool stage.
            installStatus.Text = (s == 2 && uacOpen) ? "Windows is asking for administrator permission: allow it (look in the taskbar)."
                : (s == 2 && t != null) ? "Installing " + t + ": Windows may ask for permission."
                : Stages[s] + "..." + (s == BuildStage ? "  This is the longest step." : (s == 2 ? "  Windows may ask for administrator permission." : ""));
        }
        TimeSpan e = clock.Elapsed;
        // Whole minutes and zero-padded seconds; for example, 75 seconds shows "1:15".
        elapsedLabel.Text = "Elapsed " + (int)e.TotalMinutes + ":" + e.Seconds.ToString("00");
        // These counters advance on every tick, running or not, and drive the animation of the two
        // controls.
        bar.Phase++;
        stageList.Pulse++;
        bar.Invalidate();
        stageList.Invalidate();
        // The timer stops only when the build has ended and a tick found no queued text, so the
        // last lines always reach the log.
        if (!running && text.Length == 0) timer.Stop();
    }

    void Finish(bool ok, string message) {
        // Finish is called from the build thread, so it re-runs itself on the UI thread. A window
        // closed during the build has no handle left, and nothing to show.
        if (InvokeRequired) {
            try { BeginInvoke(new Action<bool, string>(Finish), ok, message); } catch (InvalidOperationException) {}
            return;
        }
        // running is cleared first, so the closing OnTick leaves the status text that Finish sets
        // here.
        running = false;
        clock.Stop();
        if (ok) {
            bar.Value = 1f;
            percentLabel.Text = "100%";
            stageList.Current = Stages.Length;
            // Minutes are rounded and at least 1; for example, 0.3 minutes shows "1 min".
            doneSub.Text = "Built in " + Math.Max(1, (int)Math.Round(clock.Elapsed.TotalMinutes)) + " min" + Dot + folder;
            if (firstBuild) shortcutCheck.Checked = true;
            ShowPage(3);
        } else {
            failed = true;
            bar.Failed = stageList.Failed = true;
            installTitle.Text = cancelled ? "Installation cancelled" : "Installation failed";
            installTitle.ForeColor = Th.Bad;
            percentLabel.ForeColor = Th.Bad;
            installStatus.Text = message;
            installStatus.ForeColor = Th.Bad;
            // The log opens by itself on a failure, but not on a cancel.
            if (!cancelled) ShowLog(true);
            UpdateFooter();
        }
        // Flushes any queued output into the log and lets the timer stop.
        OnTick();
    }

    /// <summary>
    /// cancelled is set before the processes are ended, so RunBuild sees it once Build returns.
    /// </summary>
    void StopBuild() {
        cancelled = true;
        StopTree();
    }

    void ShowLog(bool show) {
        logBox.Visible = show;
        stageList.Visible = !show;
        detailsLink.Text = show ? "Hide details" : "Show details";
        // When the log is shown it scrolls to its end.
        if (show) { logBox.SelectionStart = logBox.TextLength; logBox.ScrollToCaret(); }
    }

    // ---- steps ----
    void ShowPage(int p) {
        page = p;
        for (int i = 0; i < pages.Length; i++) pages[i].Visible = (i == p);
        // On the last page the rail's current step is past its final item, so every step counts as
        // done.
        rail.Current = p == 3 ? rail.Items.Length : p;
        rail.Invalidate();
        UpdateFooter();
        // On the game page with no disc chosen the path field takes focus; otherwise the Next
        // button does.
        if (p == 1 && isoField.Box.Text.Length == 0)
            isoField.Box.Focus();
        else
            nextButton.Focus();
    }

    void UpdateFooter() {
        // Back shows on the game page, and on the progress page only after a failure or a cancel.
        backButton.Visible = (page == 1) || (page == 2 && failed);
        nextButton.Enabled = true;
        nextButton.Primary = true;
        switch (page) {
            case 0: nextButton.Text = "Next"; break;
            case 1: nextButton.Text = Install.Built(folder) ? "Rebuild" : "Install";
                    nextButton.Enabled = Valid(); break;
            // Cancel is drawn as a secondary button while running; after the build it becomes a
            // primary Retry.
            case 2: nextButton.Text = running ? "Cancel" : "Retry"; nextButton.Primary = !running; break;
            case 3: nextButton.Text = "Close"; nextButton.Primary = false; break;
        }
        nextButton.Invalidate();
    }

    /// <summary>
    /// The path is trimmed the same way StartBuild trims it, so what passes here is what gets
    /// built.
    /// </summary>
    bool Valid() { return Install.IsGameCopy(isoField.Box.Text.Trim()); }

    void Next() {
        switch (page) {
            case 0: ShowPage(1); break;
            case 1:
                if (!Valid()) return;
                StartBuild();
                break;
            case 2:
                // Stopping asks first; the build thread then ends and Finish shows the cancelled
                // state.
                if (running) { if (MessageBox.Show(this, "Stop the installation?", "SSX 3 PC Port Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) StopBuild(); }
                else StartBuild();
                break;
            case 3: MakeShortcut(); Close(); break;
        }
    }

    void Back() {
        // From the game page Back goes to the done page if a build exists, otherwise to the
        // welcome page; the progress page can go back only when nothing is running.
        if (page == 1) ShowPage(Install.Built(folder) ? 3 : 0);
        else if (page == 2 && !running) ShowPage(1);
    }

    void UpdateHints() {
        string iso = isoField.Box.Text.Trim();
        // Checks in order: empty, a lone default.xbe, an extracted default.xbe, an existing image
        // with its size in decimal GB, then a missing file.
        if (iso.Length == 0) SetHint(isoHint, "SSX 3 (Europe or USA) for the original Xbox: the disc image, or default.xbe in the extracted disc's folder.", Th.Faint);
        else if (Install.IsLoneXbe(iso)) SetHint(isoHint, "Only default.xbe is in that folder: pick default.xbe in your whole extracted disc (the data folder next to it), or the disc image.", Th.Warn);
        else if (File.Exists(iso) && Path.GetFileName(iso).Equals("default.xbe", StringComparison.OrdinalIgnoreCase))
            SetHint(isoHint, "Extracted disc found. It is checked before the build starts.", Th.Good);
        else if (File.Exists(iso)) SetHint(isoHint, string.Format("Disc image found ({0:0.0} GB). It is checked before the build starts.", new FileInfo(iso).Length / 1e9), Th.Good);
        else SetHint(isoHint, "File not found.", Th.Warn);

        try {
            DriveInfo d = new DriveInfo(Path.GetPathRoot(folder));
            // Shifting by 30 turns bytes into whole GiB, rounded down; for example, 16.9 GiB
            // becomes 16, which passes the 15 GB check.
            long gb = d.AvailableFreeSpace >> 30;
            // Other files in a folder that isn't built yet take priority over the free-space hint.
            // Any exception, such as one from an unreadable drive, falls back to a plain space
            // note.
            if (!Install.Built(folder) && Install.Others(folder) > 0)
                SetHint(folderHint, "This folder has other files. Put ssx3-recomp.exe in a folder of its own first, e.g. C:\\Games\\SSX 3.", Th.Warn);
            else
                SetHint(folderHint, string.Format("{0} free on {1} (needs about 15 GB)", FormatGb(gb), d.Name.TrimEnd('\\')), gb >= 15 ? Th.Faint : Th.Warn);
        } catch (Exception) { SetHint(folderHint, "Needs about 15 GB of free space.", Th.Faint); }
    }

    /// <summary>
    /// Values of 1024 and up switch to TB with one decimal; for example, 2048 becomes "2.0 TB".
    /// </summary>
    static string FormatGb(long gb) { return gb < 1024 ? gb + " GB" : string.Format("{0:0.0} TB", gb / 1024.0); }
    static void SetHint(Label l, string text, Color c) { l.Text = text; l.ForeColor = c; }

    string InstallFolder() { return folder; }
    string GameExe() { return Install.GameExe(InstallFolder()); }

    void Play() { Install.StartGame(InstallFolder(), new string[0]); }

    void MakeShortcut() {
        // Runs at most once per form: shortcutMade is set before the attempt, so a failed attempt
        // isn't repeated, and errors are ignored.
        if (!shortcutCheck.Checked || shortcutMade) return;
        shortcutMade = true;
        try {
            string target = Install.Self;
            // The shortcut goes on the current user's desktop, points at Install.Self, runs in its
            // folder and uses its first icon.
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SSX 3.lnk");
            IShellLinkW link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(Path.GetDirectoryName(target));
            link.SetDescription("SSX 3 PC port");
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
        } catch (Exception) {}
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Closing during a build asks first. No keeps the form open; Yes stops the build. The
        // build thread's later Finish call then meets a closed window, which Finish handles.
        if (running) {
            if (MessageBox.Show(this, "SSX 3 is still being installed. Stop and close?", "SSX 3 PC Port Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) { e.Cancel = true; return; }
            StopBuild();
        }
        base.OnFormClosing(e);
    }
}

// The Windows shell's link object, which MakeShortcut saves as a .lnk file. The methods keep the
// shell's own order, so that each call lands in its slot.
[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
interface IShellLinkW {
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr findData, int flags);
    void GetIDList(out IntPtr idList);
    void SetIDList(IntPtr idList);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCmd(out int showCmd);
    void SetShowCmd(int showCmd);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
    void Resolve(IntPtr hwnd, int flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}

/// <summary>
/// The shell's link class, created with new and cast to IShellLinkW and IPersistFile in
/// MakeShortcut.
/// </summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
class ShellLink {}
