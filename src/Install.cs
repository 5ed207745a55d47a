using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The installer's folder and what it holds: the port's source, the disc it was given, the build
// and its record, and the installer's own updates.
static class Install {
    internal static readonly string Self = Application.ExecutablePath;
    internal static readonly string AppVersion = typeof(Install).Assembly.GetName().Version.ToString(3);
    // RecompLauncher sets this variable for the installer it starts; the update's restart inherits it.
    internal static readonly bool UnderLauncher = Environment.GetEnvironmentVariable("RECOMPLAUNCHER") != null;
    // GitHub's API for the repository's releases, unless RECOMP_RELEASES names another address.
    static string Releases {
        get {
            return Environment.GetEnvironmentVariable("RECOMP_RELEASES")
                ?? "https://api.github.com/repos/" + InstallerForm.RepoUrl.Substring("https://github.com/".Length) + "/releases";
        }
    }
    const string ExeName = "ssx3-recomp.exe";

    // Written once a build has finished, with the version that built it.
    static string Marker(string folder) { return Path.Combine(folder, "built.txt"); }
    internal static bool Built(string folder) { return File.Exists(Marker(folder)); }
    internal static void MarkBuilt(string folder) { File.WriteAllText(Marker(folder), AppVersion); }
    internal static bool NeedsRebuild(string folder) {
        return !Built(folder) || File.ReadAllText(Marker(folder)).Trim() != AppVersion;
    }

    internal static string DiscFile(string folder) { return Path.Combine(folder, "disc.txt"); }

    // The disc image the last build was given, while it is still there.
    internal static string IsoOf(string folder) {
        if (!File.Exists(DiscFile(folder))) return null;
        string iso = File.ReadAllText(DiscFile(folder)).Trim();
        return IsGameCopy(iso) ? iso : null;
    }

    // A disc image, or a default.xbe with the rest of its extracted disc beside it. The build
    // checks the contents.
    internal static bool IsGameCopy(string path) { return File.Exists(path) && !IsLoneXbe(path); }

    internal static bool IsLoneXbe(string path) {
        return File.Exists(path) && Path.GetFileName(path).Equals("default.xbe", StringComparison.OrdinalIgnoreCase)
            && Directory.GetFileSystemEntries(Path.GetDirectoryName(Path.GetFullPath(path))).Length == 1;
    }

    // Entries of the folder that are neither the installer nor put there by it.
    internal static int Others(string folder) {
        string self = Path.GetFileName(Self);
        HashSet<string> own = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            self, self + ".old", "source", Path.GetFileName(DiscFile(folder)), Path.GetFileName(Marker(folder)), Path.GetFileName(GameDir(folder))
        };
        int n = 0;
        foreach (string entry in Directory.GetFileSystemEntries(folder))
            if (!own.Contains(Path.GetFileName(entry))) n++;
        return n;
    }

    internal static string GameDir(string folder) { return Path.Combine(folder, "game"); }
    internal static string GameExe(string folder) { return Path.Combine(GameDir(folder), "ssx3.exe"); }

    // The game keeps its saves and settings in these folders of its own; the build only writes
    // its files around them, so a rebuild keeps them.
    internal static void UserData(string folder) {
        Directory.CreateDirectory(Path.Combine(GameDir(folder), "saves"));
        Directory.CreateDirectory(Path.Combine(GameDir(folder), "settings"));
    }

    // The port's source travels in this executable as source.zip; each build gets a fresh copy.
    internal static void UnpackSource(string folder, Action<string> onLine) {
        string source = Path.Combine(folder, "source");
        if (Directory.Exists(source)) Directory.Delete(source, true);
        using (Stream s = typeof(Install).Assembly.GetManifestResourceStream("source.zip"))
        using (ZipArchive zip = new ZipArchive(s)) {
            zip.ExtractToDirectory(source);
            onLine("  " + zip.Entries.Count + " files unpacked to " + source);
        }
    }

    internal static void StartGame(string folder, string[] args) {
        ProcessStartInfo psi = new ProcessStartInfo(GameExe(folder), string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
        psi.WorkingDirectory = GameDir(folder);
        psi.UseShellExecute = false;
        Process.Start(psi).Dispose();
    }

    // The newest release's tag; url is the download of its ssx3-recomp.exe, or null without one.
    internal static string LatestRelease(out string url) {
        string json;
        using (WebClient web = Web()) json = web.DownloadString(Releases + "/latest");
        Dictionary<string, object> release = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        url = null;
        foreach (Dictionary<string, object> asset in (object[])release["assets"])
            if (ExeName.Equals((string)asset["name"], StringComparison.OrdinalIgnoreCase)) url = (string)asset["browser_download_url"];
        return (string)release["tag_name"];
    }

    // Compares the tag's numbers ("v1.10.0" is 1.10.0) with AppVersion's, one by one.
    internal static bool IsNewer(string tag) {
        Match m = Regex.Match(tag, @"^[vV]?(\d+(?:\.\d+)*)");
        if (!m.Success) return false;
        string[] theirs = m.Groups[1].Value.Split('.'), ours = AppVersion.Split('.');
        for (int i = 0; i < Math.Max(theirs.Length, ours.Length); i++) {
            long a = i < theirs.Length ? long.Parse(theirs[i]) : 0, b = i < ours.Length ? long.Parse(ours[i]) : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    internal static string DownloadUpdate(string url, string tag) {
        string file = Path.Combine(Path.GetTempPath(), "ssx3-recomp-" + tag + ".exe");
        using (WebClient web = Web()) web.DownloadFile(url, file);
        return file;
    }

    // A running executable can be renamed but not overwritten, so the old one steps aside.
    internal static void Replace(string file, string target) {
        string old = target + ".old";
        if (File.Exists(old)) File.Delete(old);
        File.Move(target, old);
        File.Move(file, target);
    }

    // GitHub's API refuses requests without a User-Agent.
    static WebClient Web() {
        WebClient web = new WebClient();
        web.Headers[HttpRequestHeader.UserAgent] = "ssx3-recomp/" + AppVersion;
        return web;
    }
}
