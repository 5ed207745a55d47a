using System;
using System.IO;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(Open(Path.GetDirectoryName(Install.Self), args));
    }

    // The installer's folder is the game's. --setup opens at "Your game"; --rebuild, which an
    // update restarts with, is setup and rebuild together.
    internal static InstallerForm Open(string folder, string[] args) {
        bool rebuild = Array.IndexOf(args, "--rebuild") >= 0;
        return new InstallerForm(folder, rebuild || Array.IndexOf(args, "--setup") >= 0, rebuild);
    }
}
