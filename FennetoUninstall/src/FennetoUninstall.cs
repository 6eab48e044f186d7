using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

// Takes out the shortcuts, the "Add or remove programs" entry and the app
// files. What it leaves alone, and why:
//   - the settings and the backup file. Fenneto can undo the tweaks using that
//     backup, so it is the user's one chance to put things back.
//   - any tweaks still switched on.
public static class FennetoUninstall {
    private const string APP = "FennetoTweaks";

    static string AppDir {
        get {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", APP);
        }
    }

    static string AppExe { get { return Path.Combine(AppDir, "FennetoTweaks.exe"); } }
    static string Self   { get { return Application.ExecutablePath; } }

    [STAThread]
    public static void Main(string[] args) {
        bool silent = false;
        for (int n = 0; n < args.Length; n++)
            if (string.Equals(args[n], "/S", StringComparison.OrdinalIgnoreCase)) silent = true;

        if (!silent) {
            DialogResult go = MessageBox.Show(
                "Remove FennetoTweaks from this PC?\n\n" +
                "The app and its Start menu shortcut go away. Your settings and the backup " +
                "file that lets you undo tweaks are NOT deleted, and any tweaks you switched " +
                "on stay switched on until you undo them in the app.",
                "Remove FennetoTweaks", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (go != DialogResult.Yes) return;
        }

        if (isRunning()) {
            Environment.ExitCode = 1;
            if (!silent) MessageBox.Show("FennetoTweaks is still open. Close it first, then run this again.",
                "Remove FennetoTweaks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try {
            DeleteRegistryEntry();
            DeleteShortcuts();
            DeleteFolder();
            if (!silent)
                MessageBox.Show("FennetoTweaks has been removed.\n\nYour backup file is still in your " +
                    "AppData folder if you ever need it.",
                    "Remove FennetoTweaks", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Runs last, only after the steps above finished without throwing and the last message
            // was closed, because it starts the process that waits a few seconds for this one to
            // go and then deletes this executable.
            DeleteSelfAfterExit();
        } catch (Exception ex) {
            Environment.ExitCode = 1;
            if (!silent) MessageBox.Show("Removal stopped:\n\n" + ex.Message,
                "Remove FennetoTweaks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    static bool isRunning() {
        if (!File.Exists(AppExe)) return false;
        try {
            // Opening with FileShare.None fails while the app holds its exe open, so any failure
            // here, including a locked or unreadable file, counts as running.
            using (FileStream f = File.Open(AppExe, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return false;
        } catch (Exception) { return true; }
    }

    static void DeleteRegistryEntry() {
        RegistryKey root = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true);
        if (root == null) return;
        try {
            // The false argument keeps a missing FennetoTweaks key from throwing.
            if (root.SubKeyCount > 0) root.DeleteSubKeyTree(APP, false);
        } finally { root.Close(); }
    }

    static void DeleteShortcuts() {
        string[] paths = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FennetoTweaks.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "FennetoTweaks.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FennetoTweaks.lnk"),
        };
        for (int n = 0; n < paths.Length; n++)
            try { if (File.Exists(paths[n])) File.Delete(paths[n]); } catch (Exception) { }
    }

    static void DeleteFolder() {
        string dir = AppDir;
        if (!Directory.Exists(dir)) return;
        string[] files = Directory.GetFiles(dir);
        for (int n = 0; n < files.Length; n++) {
            // The uninstaller may itself sit in this folder and cannot delete its running file;
            // the temp script removes it afterwards.
            if (string.Equals(Path.GetFullPath(files[n]), Path.GetFullPath(Self),
                StringComparison.OrdinalIgnoreCase)) continue;
            // Files that cannot be deleted now stay for the rmdir in the temp script.
            try { File.Delete(files[n]); } catch (Exception) { }
        }
        string[] dirs = Directory.GetDirectories(dir);
        for (int n = 0; n < dirs.Length; n++)
            try { Directory.Delete(dirs[n], true); } catch (Exception) { }
        // Non-recursive, so it fails while the uninstaller or any leftover remains; the script's
        // rmdir /s covers that.
        try { Directory.Delete(dir, false); } catch (Exception) { }
    }

    // Windows will not delete a running executable, so finish from a detached
    // helper that waits a few seconds for this process to go. It is written to
    // %TEMP%, never to the folder being removed.
    static void DeleteSelfAfterExit() {
        string cleanup = Path.Combine(Path.GetTempPath(),
            "fenneto-uninstall-" + Guid.NewGuid().ToString("N") + ".cmd");
        // Doubling % stops cmd from expanding it as a variable inside the script's quoted paths.
        string self = Self.Replace("%", "%%");
        string appDir = AppDir.Replace("%", "%%");
        string body =
            "@echo off\r\n" +
            // cmd reads the script in the console code page; UTF-8 keeps non-ASCII paths whole.
            "chcp 65001 >nul\r\n" +
            "ping -n 6 127.0.0.1 >nul\r\n" +
            "del /f /q \"" + self + "\" >nul 2>&1\r\n" +
            "if exist \"" + self + "\" ping -n 6 127.0.0.1 >nul & del /f /q \"" + self + "\" >nul 2>&1\r\n" +
            "rmdir /q /s \"" + appDir + "\" >nul 2>&1\r\n" +
            "del /f /q \"%~f0\" >nul 2>&1\r\n";
        File.WriteAllText(cleanup, body);
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + cleanup + "\"");
        // UseShellExecute must be false for CreateNoWindow to take effect, keeping the console
        // hidden.
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(psi);
    }
}
