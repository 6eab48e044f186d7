/*
 * Startup code unpacks the embedded web and lib resources into a per-user directory for each
 * build, installs an assembly resolver that loads DLLs from that directory's lib folder, and then
 * hands off to Launcher. Launcher checks for the WebView2 runtime before it shows MainForm.
 * RuntimeDir must be set before Resolve or Launcher.Run use it. The exit codes are 0 for a normal
 * run, 1 when unpacking fails, 2 when the runtime is missing and 3 when WebView2 fails to load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace EgoTweaks
{
    internal static class Program
    {
        /// <summary>
        /// Written into the .ready marker of each unpacked directory.
        /// </summary>
        internal const string Version = "1.2.0";
        /// <summary>
        /// Set once by Main from Unpack before the resolver or Launcher reads it.
        /// </summary>
        internal static string RuntimeDir;

        [STAThread]
        static int Main(string[] args)
        {
            try { RuntimeDir = Unpack(); }
            catch (Exception e)
            {
                MessageBox.Show("Fenneto Tweaks couldn't unpack its files.\n\n" + e.Message,
                    "FennetoTweaks", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            return Launcher.Run();
        }

        static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            // Reduces the full display name to its simple name, so a request for any version maps
            // to lib/<name>.dll; returning null leaves the load unresolved.
            string name = new AssemblyName(e.Name).Name;
            string path = Path.Combine(RuntimeDir, "lib", name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        // Embedded web files and native libs unpack on first run into a
        // per-user directory keyed by build.
        static string Unpack()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Uses the first 12 of the 32 hex digits of the module version id, which gives each
            // build its own directory.
            string build = asm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12);
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EgoTweaks", "runtime");
            string dir = Path.Combine(baseDir, build);

            if (!File.Exists(Path.Combine(dir, ".ready")))
            {
                // The temporary name starts with the build id, so the pruning loop below skips it
                // while it is being filled.
                string tmp = Path.Combine(baseDir, build + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                foreach (string res in asm.GetManifestResourceNames())
                {
                    bool ours = res.StartsWith("web/", StringComparison.Ordinal)
                             || res.StartsWith("lib/", StringComparison.Ordinal);
                    // Skips names containing "..", so no resource can be written outside tmp.
                    if (!ours || res.Contains("..")) continue;
                    string dest = Path.Combine(tmp, res.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream src = asm.GetManifestResourceStream(res))
                    using (FileStream dst = File.Create(dest)) src.CopyTo(dst);
                }
                // Writes the marker last, so a directory that has .ready holds a complete copy.
                File.WriteAllText(Path.Combine(tmp, ".ready"), Version);
                try
                {
                    // Removes a directory left without a marker, since Directory.Move fails when
                    // the destination exists.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    Directory.Move(tmp, dir);
                }
                catch
                {
                    // Another instance won the race; keep its directory.
                    if (!File.Exists(Path.Combine(dir, ".ready"))) throw;
                    // Cleanup is best effort; a leftover tmp directory is pruned later once it is
                    // idle.
                    try { Directory.Delete(tmp, true); } catch { }
                }
            }

            // Prune other unpack dirs, but only once they have been idle for
            // a while so a second instance isn't swept out from under itself.
            foreach (string stale in Directory.GetDirectories(baseDir))
            {
                string name = Path.GetFileName(stale);
                // Skips the current build's directory and its temporary siblings.
                if (name.StartsWith(build, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    string marker = Path.Combine(stale, ".ready");
                    // For example, a directory whose marker was last written 25 hours ago is
                    // deleted, while one written 23 hours ago is kept.
                    DateTime used = File.Exists(marker)
                        ? File.GetLastWriteTimeUtc(marker) : Directory.GetLastWriteTimeUtc(stale);
                    if (DateTime.UtcNow - used > TimeSpan.FromDays(1)) Directory.Delete(stale, true);
                }
                catch { }
            }
            return dir;
        }

        // Open a page through the shell so the browser process runs at the
        // shell's integrity level instead of inheriting ours.
        internal static void OpenUnelevated(string target)
        {
            // Quotes the target so that a value with spaces reaches explorer as one argument;
            // failures are ignored.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = false }); }
            catch { }
        }
    }

    static class Launcher
    {
        /// <summary>
        /// Kept out of Main so that its WebView2 references are bound only when Run is compiled,
        /// after the AssemblyResolve handler exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Run()
        {
            // Points the loader at the unpacked lib folder before any other WebView2 call.
            CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(Program.RuntimeDir, "lib"));

            string installed;
            // Null for both arguments queries the installed runtime; a null or empty result means
            // none is installed.
            try { installed = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch (WebView2RuntimeNotFoundException) { installed = null; }
            catch (Exception e)
            {
                MessageBox.Show("Fenneto Tweaks couldn't load Microsoft Edge WebView2.\n\n" + e.Message
                    + "\n\nIf antivirus software quarantined part of Fenneto Tweaks, allow it and start the app again.",
                    "FennetoTweaks", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }

            if (string.IsNullOrEmpty(installed))
            {
                var ask = MessageBox.Show(
                    "Fenneto Tweaks needs Microsoft Edge WebView2 to draw its window. It's built into Windows 11 and"
                    + " most Windows 10 PCs, but it isn't installed on this one.\n\nOpen Microsoft's download page now?"
                    + " Install the \"Evergreen Bootstrapper\", then start Fenneto Tweaks again.",
                    "FennetoTweaks", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (ask == DialogResult.Yes)
                    Program.OpenUnelevated("https://developer.microsoft.com/microsoft-edge/webview2/");
                // Returns 2 whichever button is chosen, because the app can't run until the
                // runtime is installed.
                return 2;
            }

            Application.Run(new MainForm());
            return 0;
        }
    }
}
