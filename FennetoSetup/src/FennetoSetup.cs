/*
 * Installs a per-user application by copying two executables embedded as manifest resources into a
 * folder under the user's local app data, adding a Start menu shortcut and optionally a desktop
 * shortcut, and registering an uninstall entry in the current user's registry hive. Main reads the
 * command line: any of /S, /SILENT or /VERYSILENT calls Install directly with no window, and
 * otherwise ShowForm builds a dialog that calls the same Install once the user confirms. The Dir,
 * Exe, Uninstall and StartMenu paths are recomputed on every read and shared by all steps. An
 * optional /LOG= path is passed down to Log, which appends timestamped lines. Install's order
 * matters: the folder must exist before the files are written, and both files must exist before
 * their sizes are summed for the registry entry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

// FennetoTweaks installer.

public static class FennetoSetup
{
    /// <summary>
    /// Id is used as the install folder name, the uninstall subkey name, its DisplayName and the
    /// caption of the message boxes.
    /// </summary>
    const string Id      = "FennetoTweaks";
    const string Version = "1.0.0";
    const string Vendor  = "Fenneto";

    /// <summary>
    /// Computed on each access, for example LocalApplicationData\Programs\FennetoTweaks, so it
    /// always follows the current user's profile.
    /// </summary>
    static string Dir
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", Id);
        }
    }

    static string Exe { get { return Path.Combine(Dir, "FennetoTweaks.exe"); } }

    /// <summary>
    /// This exact path goes into UninstallString and QuietUninstallString, so it must match where
    /// WriteResource writes the uninstaller.
    /// </summary>
    static string Uninstall
    {
        get { return Path.Combine(Dir, "uninstall.exe"); }
    }

    /// <summary>
    /// The .lnk sits directly in the user's Start menu Programs folder, not in a subfolder.
    /// </summary>
    static string StartMenu
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "FennetoTweaks.lnk");
        }
    }

    /// <summary>
    /// WinForms dialogs and the COM shell object used by MakeShortcut both run on this
    /// single-threaded apartment thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Null when no /LOG= argument is given, which makes every Log call return at once.
        string log = FlagValue(args, "/LOG=");

        // Flags must match a whole argument, ignoring case, so "/s" counts but "/S:1" does not;
        // the desktop shortcut is made only if /DESKTOP is also present.
        if (Has(args, "/S") || Has(args, "/SILENT") || Has(args, "/VERYSILENT"))
        {
            try
            {
                Install(Has(args, "/DESKTOP"), log);
                if (log != null) Log(log, "silent install finished");
            }
            catch (Exception ex)
            {
                if (log != null) Log(log, "FAILED " + ex);
                // In silent mode a failure shows only as exit code 1, plus the log line if one was
                // requested.
                Environment.ExitCode = 1;
            }
            return;
        }

        ShowForm(log);
    }

    static bool Has(string[] args, string flag)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the text after the first matching argument, e.g. "/log=C:\t\s.txt" gives
    /// "C:\t\s.txt"; a bare "/LOG=" gives an empty string, which Log treats the same as no log.
    /// </summary>
    static string FlagValue(string[] args, string prefix)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return args[i].Substring(prefix.Length);
            }
        }
        return null;
    }

    // -----------------------------------------------------------------------
    //  form
    // -----------------------------------------------------------------------

    static void ShowForm(string log)
    {
        Form form = new Form();
        form.Text            = "FennetoTweaks Setup";
        form.FormBorderStyle = FormBorderStyle.FixedSingle;
        form.MaximizeBox     = false;
        form.StartPosition   = FormStartPosition.CenterScreen;
        form.ClientSize      = new Size(430, 250);

        PictureBox logo = new PictureBox();
        logo.Location  = new Point(18, 18);
        logo.Size      = new Size(56, 56);
        logo.SizeMode  = PictureBoxSizeMode.Zoom;
        Image artwork = LoadImage("logo.png");
        if (artwork != null) logo.Image = artwork;
        form.Controls.Add(logo);

        Label title = new Label();
        title.Text      = "Install FennetoTweaks";
        title.Font      = new Font("Segoe UI", 13f, FontStyle.Bold);
        title.Location  = new Point(86, 16);
        title.AutoSize  = true;
        form.Controls.Add(title);

        Label intro = new Label();
        intro.Text = "Puts FennetoTweaks.exe in your own programs folder and adds it to the Start menu.\r\n"
                   + "No administrator rights are needed to install it, and it shows up in\r\n"
                   + "Settings - Apps so you can remove it any time.";
        intro.Location = new Point(86, 46);
        intro.Size     = new Size(336, 66);
        form.Controls.Add(intro);

        CheckBox desktop = new CheckBox();
        desktop.Text     = "Also put a shortcut on my desktop";
        desktop.Location = new Point(88, 122);
        desktop.AutoSize = true;
        form.Controls.Add(desktop);

        Label state = new Label();
        state.Location = new Point(18, 156);
        state.Size     = new Size(394, 22);
        // Checked once, when the form is built, against the same Exe path that Install will
        // overwrite.
        state.Text     = File.Exists(Exe) ? "FennetoTweaks is already installed - installing again replaces it." : "";
        form.Controls.Add(state);

        ProgressBar bar = new ProgressBar();
        bar.Location = new Point(18, 182);
        bar.Size     = new Size(394, 10);
        form.Controls.Add(bar);

        Button install = new Button();
        install.Text        = "Install";
        install.Location    = new Point(244, 208);
        install.Size        = new Size(84, 28);
        // With DialogResult set, either button closes the modal dialog and ShowDialog returns that
        // value; closing from the title bar returns Cancel.
        install.DialogResult = DialogResult.OK;
        form.Controls.Add(install);

        Button cancel = new Button();
        cancel.Text         = "Cancel";
        cancel.Location     = new Point(332, 208);
        cancel.Size         = new Size(84, 28);
        cancel.DialogResult = DialogResult.Cancel;
        form.Controls.Add(cancel);

        form.AcceptButton = install;

        if (form.ShowDialog() == DialogResult.OK)
        {
            // Install closes the dialog; it is shown again to carry the progress while installing.
            form.Show();
            // The buttons are disabled because the window is now modeless and DoEvents below can
            // deliver clicks.
            install.Enabled = false;
            cancel.Enabled  = false;
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 20;
            state.Text = "installing...";
            // Install runs on this UI thread, so the label is repainted and pending messages are
            // pumped once before the blocking call.
            state.Update();
            Application.DoEvents();

            bool ok = false;
            string error = null;
            try
            {
                Install(desktop.Checked, log);
                ok = true;
            }
            catch (Exception ex)
            {
                // Only the message is kept for the dialog; on this path the exception is not
                // written to the log.
                error = ex.Message;
            }

            bar.Style = ProgressBarStyle.Continuous;
            bar.MarqueeAnimationSpeed = 0;
            // The default Maximum is 100, so this fills the bar.
            bar.Value = 100;
            state.Update();

            if (ok)
            {
                state.Text = "done.";
                MessageBox.Show(form,
                    "FennetoTweaks is installed.\n\n"
                  + "Look for it in the Start menu, or run it from\n" + Exe,
                    Id, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The app is launched only after a successful install; if it fails to start, the
                // error is shown and the installed files stay.
                try { Process.Start(Exe); } catch (Exception ex) { MessageBox.Show(form, ex.Message, Id); }
            }
            else
            {
                state.Text = "did not finish.";
                MessageBox.Show(form, "Setup could not finish:\n\n" + error,
                    Id, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Reached on Cancel as well; Dispose also releases the child controls.
        form.Close();
        form.Dispose();
    }

    // -----------------------------------------------------------------------
    //  install
    // -----------------------------------------------------------------------

    static void Install(bool withDesktopShortcut, string log)
    {
        Log(log, "target " + Dir);

        // CreateDirectory does nothing when the folder already exists, so a reinstall reuses it.
        Directory.CreateDirectory(Dir);

        // The embedded resource app.exe is saved under the name FennetoTweaks.exe.
        WriteResource("app.exe", Exe,       log, "application");
        WriteResource("uninstall.exe", Uninstall, log, "uninstaller");

        // If any step throws from here on, the later steps are skipped, including the registry
        // entry, while the files already copied stay in place.
        MakeShortcut(StartMenu, Exe, DESC);
        Log(log, "start menu " + StartMenu);

        if (withDesktopShortcut)
        {
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FennetoTweaks.lnk");
            MakeShortcut(desktop, Exe, DESC);
            Log(log, "desktop " + desktop);
        }

        // Only the two copied files are counted; WriteUninstallEntry turns this into kilobytes.
        long size = new FileInfo(Exe).Length + new FileInfo(Uninstall).Length;
        WriteUninstallEntry(size, log);
        Log(log, "registered, " + size + " bytes");
    }

    const string DESC = "Free Windows tuning for games - 87 reversible settings.";

    static void MakeShortcut(string path, string target, string description)
    {
        // WScript.Shell COM object, reached by reflection so nothing needs a
        // compile-time reference to the Shell Controls type library
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) throw new InvalidOperationException("Windows could not make a shortcut.");

        // CreateShortcut opens a link object for the given path, and only Save below writes the
        // .lnk to disk.
        object shell = Activator.CreateInstance(shellType);
        object link  = shellType.InvokeMember("CreateShortcut",
                           BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type linkType = link.GetType();

        linkType.InvokeMember("TargetPath",      BindingFlags.SetProperty, null, link, new object[] { target });
        linkType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty, null, link, new object[] { Dir });
        // ",0" picks the first icon resource inside the target executable.
        linkType.InvokeMember("IconLocation",    BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
        linkType.InvokeMember("Description",     BindingFlags.SetProperty, null, link, new object[] { description });
        linkType.InvokeMember("Save",            BindingFlags.InvokeMethod, null, link, new object[0]);

        Log(null, "shortcut " + path);
        // Keeps the shell object reachable until the link has been saved.
        GC.KeepAlive(shell);
    }

    static void WriteUninstallEntry(long bytes, string log)
    {
        // Opened writable; OpenSubKey returns null when the key is absent, which is turned into an
        // error below.
        using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
        {
            if (root == null) throw new InvalidOperationException("Windows has no uninstall list here.");

            // CreateSubKey opens the key if it already exists, so a reinstall overwrites the same
            // values.
            using (Microsoft.Win32.RegistryKey key = root.CreateSubKey(Id))
            {
                key.SetValue("DisplayName",     Id);
                key.SetValue("DisplayVersion",  Version);
                key.SetValue("Publisher",       Vendor);
                key.SetValue("DisplayIcon",     Exe + ",0");
                key.SetValue("InstallLocation", Dir);
                key.SetValue("InstallDate",     DateTime.Now.ToString("yyyyMMdd"));
                // Integer division truncates to kilobytes, e.g. 3,146,000 bytes gives 3072, stored
                // as a DWORD.
                key.SetValue("EstimatedSize",   (int)(bytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                // The path is quoted because the user profile folder may contain spaces; the quiet
                // form adds /S to the same command.
                key.SetValue("UninstallString", "\"" + Uninstall + "\"");
                key.SetValue("QuietUninstallString", "\"" + Uninstall + "\" /S");
                // These two flags tell the Apps list to offer only removal, with no Modify or
                // Repair.
                key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                Log(log, "uninstall key written");
            }
        }
    }

    /// <summary>
    /// Returns null for a missing resource or any load error, which leaves the logo box empty.
    /// </summary>
    static Image LoadImage(string resourceName)
    {
        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                // The image keeps reading its stream, so a copy is returned before the stream closes.
                using (Image image = Image.FromStream(stream)) return new Bitmap(image);
            }
        }
        catch (Exception) { return null; }
    }

    static void WriteResource(string resourceName, string destination, string log, string label)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream input = asm.GetManifestResourceStream(resourceName))
        {
            if (input == null) throw new InvalidOperationException(
                "This setup file is missing its " + label + ".");

            // Deleting first means that a file which is locked, such as a running copy of the app,
            // makes the install fail here.
            if (File.Exists(destination)) File.Delete(destination);
            using (FileStream output = File.Create(destination))
            {
                input.CopyTo(output);
            }
        }
        Log(log, label + " -> " + destination);
    }

    static void Log(string logPath, string line)
    {
        // A null or empty path turns logging off.
        if (string.IsNullOrEmpty(logPath) || line == null) return;
        // Each line is prefixed with the local time as HH:mm:ss; write errors are swallowed so
        // logging never stops an install.
        try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss ") + line + "\r\n"); }
        catch (Exception) { }
    }
}
