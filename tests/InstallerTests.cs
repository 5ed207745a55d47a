/*
 * Drives the installer window and its static helpers end to end, with one fresh temporary folder
 * per test that Dispose deletes. The helpers show a form, gather its visible controls recursively,
 * find buttons and the disc field by text, and pump the window's messages while waiting, so the
 * tests press buttons and read labels as a user would. Plain facts cover the folder checks, the
 * version comparison and the parsing of build output lines. The longer tests run a real build and
 * poll the window until it reports "Built in" or "Installation failed", or stop the build from
 * another thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one display and the builds share StopTree's state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstallerTests : IDisposable
{
    /// <summary>
    /// A new Guid per test instance keeps each test's files apart.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
    // The installer's folder, apart from the discs that the tests make.
    readonly string folder;

    public InstallerTests()
    {
        // The installer looks for Windows PowerShell from where it starts: the stand-ins' folder.
        Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        // The folder is nested inside dir, so the disc files that Disc writes there never count as
        // files in the installer's folder.
        folder = Path.Combine(dir, "game-folder");
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    // A file with, or without, an original Xbox disc's header.
    string Disc(string name, bool header)
    {
        // 70000 bytes leaves room for the 20-byte header text written at offset 65536; without a
        // header the bytes stay zero.
        byte[] data = new byte[70000];
        if (header) System.Text.Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").CopyTo(data, 65536);
        string path = Path.Combine(dir, name);
        // Creates subfolders such as "lone" or "extracted" that the name may include.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
    }

    static InstallerForm Open(string folder, params string[] args)
    {
        InstallerForm form = Program.Open(folder, args);
        // Showing the form and processing its messages makes its controls report Visible as true,
        // which Shown depends on.
        form.Show();
        Application.DoEvents();
        return form;
    }

    // Every control that the window shows now.
    static List<Control> Shown(Control parent)
    {
        List<Control> shown = new List<Control>();
        foreach (Control c in parent.Controls)
            if (c.Visible) { shown.Add(c); shown.AddRange(Shown(c)); }
        return shown;
    }

    static bool Shows(Form form, string start)
    {
        return Shown(form).Any(c => c.Text.StartsWith(start));
    }

    static FlatButton Button(Form form, string text)
    {
        // Single throws when no visible button or more than one has this text, which fails the
        // test.
        return Shown(form).OfType<FlatButton>().Single(b => b.Text == text);
    }

    static void PickDisc(Form form, string path)
    {
        // The only editable field is taken to be the disc path; processing messages afterwards
        // lets the window update its hint and Install button before the caller checks them.
        Shown(form).OfType<Field>().Single(f => !f.Box.ReadOnly).Box.Text = path;
        Application.DoEvents();
    }

    // Welcome, then "Your game" with the disc picked, then Install.
    static void StartInstall(Form form, string disc)
    {
        Button(form, "Next").PerformClick();
        PickDisc(form, disc);
        Button(form, "Install").PerformClick();
    }

    // Runs the window's events until the condition holds or the time is up.
    static bool Until(Func<bool> condition, int seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Gives up with false once the limit passes, so callers can assert on the result and
            // print what the window shows.
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Application.DoEvents();
            // Polls every 50 ms, processing the window's messages between checks so it can keep
            // updating while the test waits.
            Thread.Sleep(50);
        }
        return true;
    }

    [Theory]
    [InlineData(false, "", "Welcome")]
    [InlineData(true, "", "SSX 3 is ready")]
    [InlineData(true, "--setup", "Your game")]
    public void OpensAtThePageThatTheFolderNeeds(bool built, string arg, string title)
    {
        // Marking the folder built before opening changes the first page from Welcome to the ready
        // page; "--setup" still opens at "Your game".
        if (built) Install.MarkBuilt(folder);
        using (InstallerForm form = Open(folder, arg))
            Assert.Contains(Shown(form).OfType<Label>(), l => l.Text == title);
    }

    [Fact]
    public void TheHintsAndTheInstallButtonFollowTheChosenCopy()
    {
        string lone = Disc("lone/default.xbe", false);
        string xbe = Disc("extracted/default.xbe", false);
        // The data subfolder beside default.xbe is what separates this extracted copy from the
        // lone one.
        Directory.CreateDirectory(Path.Combine(dir, "extracted", "data"));
        string iso = Disc("game.iso", true);
        using (InstallerForm form = Open(folder))
        {
            Button(form, "Next").PerformClick();
            // Each case sets the path in turn on the same page; only the extracted folder and the
            // image with the header enable Install.
            foreach (var c in new[] {
                new { Path = "", Hint = "SSX 3 (Europe or USA) for the original Xbox", Valid = false },
                new { Path = Path.Combine(dir, "missing.iso"), Hint = "File not found.", Valid = false },
                new { Path = lone, Hint = "Only default.xbe is in that folder", Valid = false },
                new { Path = xbe, Hint = "Extracted disc found.", Valid = true },
                new { Path = iso, Hint = "Disc image found", Valid = true } })
            {
                PickDisc(form, c.Path);
                Assert.True(Shows(form, c.Hint), c.Hint);
                Assert.Equal(c.Valid, Button(form, "Install").Enabled);
            }
        }
    }

    [Fact]
    public void TheRecordedDiscIsOfferedAgainWhileItIsThere()
    {
        string iso = Disc("game.iso", true);
        // Writing the path into the disc record is enough for IsoOf to return it, and only while
        // that file exists.
        File.WriteAllText(Install.DiscFile(folder), iso);
        Assert.Equal(iso, Install.IsoOf(folder));
        File.Delete(iso);
        Assert.Null(Install.IsoOf(folder));
    }

    [Fact]
    public void NeedsRebuildWhenAnotherVersionBuiltTheFolder()
    {
        Install.MarkBuilt(folder);
        Assert.True(Install.Built(folder));
        Assert.False(Install.NeedsRebuild(folder));
        // After MarkBuilt the folder holds exactly one file; overwriting it with an older version
        // string makes the folder need a rebuild.
        File.WriteAllText(Directory.GetFiles(folder).Single(), "0.0.1");
        Assert.True(Install.NeedsRebuild(folder));
        using (InstallerForm form = Open(folder))
            Assert.True(Shows(form, "Version " + Install.AppVersion + " isn't built yet"));
    }

    [Fact]
    public void OthersCountsOnlyWhatTheInstallerDidNotPutThere()
    {
        // The installer's own file name, the disc record, the source folder and whatever UserData
        // creates all count as 0; one added file and one added folder then make 2.
        File.WriteAllText(Path.Combine(folder, Path.GetFileName(Install.Self)), "");
        File.WriteAllText(Install.DiscFile(folder), "");
        Directory.CreateDirectory(Path.Combine(folder, "source"));
        Install.UserData(folder);
        Assert.Equal(0, Install.Others(folder));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
        Directory.CreateDirectory(Path.Combine(folder, "Music"));
        Assert.Equal(2, Install.Others(folder));
        using (InstallerForm form = Open(folder))
        {
            Button(form, "Next").PerformClick();
            Assert.True(Shows(form, "This folder has other files."));
        }
    }

    [Fact]
    public void UnpackSourceLeavesAFreshCopy()
    {
        string stale = Path.Combine(folder, "source", "stale.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(stale));
        File.WriteAllText(stale, "");
        List<string> lines = new List<string>();
        // lines.Add collects the progress lines so the test can check that something was reported.
        Install.UnpackSource(folder, lines.Add);
        Assert.True(File.Exists(Path.Combine(folder, "source", "scripts", "build-ssx3.ps1")));
        Assert.False(File.Exists(stale));
        Assert.NotEmpty(lines);
    }

    [Theory]
    [InlineData("Unpacking the SSX 3 PC port source (no game files)", 0)]
    [InlineData("Select your SSX 3 disc image", 1)]
    [InlineData("Checking build tools", 2)]
    [InlineData("Getting the build package", 3)]
    [InlineData("Build package already here", 3)]
    [InlineData("Copying the game's files", 4)]
    [InlineData("Recompiling SSX 3", 5)]
    [InlineData("Building the PC version", 6)]
    [InlineData("Building something else", -1)]
    public void StageOfReadsEachAnnouncement(string text, int stage)
    {
        // Both the fetch and the already-present announcement map to stage 3; text matching no
        // stage gives -1.
        Assert.Equal(stage, InstallerForm.StageOf(text));
    }

    [Theory]
    [InlineData("  installing Kitware.CMake with winget...", "CMake")]
    [InlineData("  installing ninja from its official download.", "Ninja")]
    [InlineData("  installing LLVM.LLVM (about 400 MB) with winget...", "LLVM")]
    [InlineData("  installing Python.Python.3.12...", "Python")]
    [InlineData("  installing capstone 5.0.1", "capstone")]
    [InlineData("  installing Git.Git", "Git.Git")]
    [InlineData("installing cmake", null)]
    [InlineData("  cmake: found", null)]
    public void ToolOfNamesTheToolBeingInstalled(string line, string tool)
    {
        // A line needs the two-space indent to name a tool; some package ids are shortened, such
        // as Kitware.CMake to CMake, while Git.Git stays whole.
        Assert.Equal(tool, InstallerForm.ToolOf(line));
    }

    [Fact]
    public void IsNewerComparesTheNumbersOfTheTag()
    {
        Version v = Version.Parse(Install.AppVersion);
        // A higher build, a higher major, or an extra fourth part above zero counts as newer; the
        // same version with "v", a "-beta" suffix, a trailing ".0" or a non-numeric tag does not.
        Assert.True(Install.IsNewer("v" + v.Major + "." + v.Minor + "." + (v.Build + 1)));
        Assert.True(Install.IsNewer((v.Major + 1).ToString()));
        Assert.True(Install.IsNewer(Install.AppVersion + ".1"));
        Assert.False(Install.IsNewer("v" + Install.AppVersion));
        Assert.False(Install.IsNewer(Install.AppVersion + "-beta"));
        Assert.False(Install.IsNewer(v.Major + "." + v.Minor + "." + v.Build + ".0"));
        Assert.False(Install.IsNewer("nightly"));
    }

    [Fact]
    public void InstallBuildsTheGameThatPlayStarts()
    {
        string iso = Disc("game.iso", true);
        using (InstallerForm form = Open(folder))
        {
            StartInstall(form, iso);
            // On a timeout the message lists every visible text, showing where the window stopped.
            Assert.True(Until(() => Shows(form, "Built in"), 120), string.Join("\n", Shown(form).Select(c => c.Text)));
            Assert.True(Install.Built(folder));
            Assert.True(File.Exists(Install.GameExe(folder)));
            // A rebuild's bar starts again from nothing.
            Button(form, "Rebuild").PerformClick();
            Button(form, "Rebuild").PerformClick();
            Assert.True(Until(() => Shows(form, "0%"), 5));
            Assert.True(Until(() => Shows(form, "Built in"), 120));
            Button(form, "Play SSX 3").PerformClick();
        }
        // Play runs after the form is disposed; the game's start log appearing in GameDir within
        // 10 seconds shows it was launched.
        Assert.True(Until(() => File.Exists(Path.Combine(Install.GameDir(folder), "starts.log")), 10));
    }

    [Fact]
    public void ADiscWithoutTheHeaderFailsTheInstall()
    {
        string other = Disc("other.iso", false);
        using (InstallerForm form = Open(folder))
        {
            StartInstall(form, other);
            Assert.True(Until(() => Shows(form, "Installation failed"), 60));
            Assert.True(Button(form, "Retry").Enabled);
            // A disc without the header leaves Retry enabled and the folder unbuilt.
            Assert.False(Install.Built(folder));
        }
    }

    [Fact]
    public void StopTreeEndsARunningBuild()
    {
        string iso = Disc("game.iso", true);
        // Set once the build reports checking build tools, so StopTree runs only while a build is
        // under way.
        ManualResetEventSlim tools = new ManualResetEventSlim();
        int exit = 0;
        // exit is written on the build thread and read only after Join returns.
        Thread build = new Thread(() => exit = InstallerForm.Build(iso, folder, line => {
            if (line != null && line.StartsWith("==> Checking build tools")) tools.Set();
        }, null));
        build.Start();
        Assert.True(tools.Wait(60000));
        InstallerForm.StopTree();
        Assert.True(build.Join(15000));
        // A stopped build must return non-zero and leave no game executable behind.
        Assert.NotEqual(0, exit);
        Assert.False(File.Exists(Install.GameExe(folder)));
    }
}
