/*
 * Runs the built installer and uninstaller silently inside a Run sandbox. The checks look at the
 * files and folders left behind, the registry entry's folder, the installer's log, the exit codes
 * and the commands that reach standard error. Each test builds its starting state by hand before
 * Start.
 */
using System.IO;
using Xunit;

namespace EgoTweaks.Tests
{
    public class SetupTests
    {
        [Fact]
        public void Silent_install_writes_both_programs_and_logs_each_step_until_the_shortcut()
        {
            using (var run = new Run())
            {
                string log = Path.Combine(run.Home, "setup.log");
                string dir = Path.Combine(run.LocalData, "Programs", "FennetoTweaks");
                // Exit code 1 is expected, yet both programs must already have been copied byte
                // for byte. The log must show the steps and a FAILED line.
                run.Start(Run.Built("FennetoSetup", "FennetoSetup.exe"), "/S", "/LOG=" + log);
                // Mono has no WScript.Shell, so the Start menu shortcut is where setup stops here.
                Assert.Equal(1, run.Exit());
                Assert.Equal(File.ReadAllBytes(Run.Built("EgoTweaks", "FennetoTweaks.exe")), File.ReadAllBytes(Path.Combine(dir, "FennetoTweaks.exe")));
                Assert.Equal(File.ReadAllBytes(Run.Built("FennetoUninstall", "FennetoUninstall.exe")), File.ReadAllBytes(Path.Combine(dir, "uninstall.exe")));
                string text = File.ReadAllText(log);
                Assert.Contains("target " + dir, text);
                Assert.Contains("application -> ", text);
                Assert.Contains("uninstaller -> ", text);
                Assert.Contains("FAILED", text);
            }
        }

        /// <summary>
        /// Sets up an install folder with a nested file, a desktop shortcut, an uninstall registry
        /// entry and a backup file. After the run the first three must be gone and the backup must
        /// remain. The cmd.exe line with rmdir on the install folder must reach standard error.
        /// </summary>
        [Fact]
        public void Silent_uninstall_removes_the_app_its_entry_and_shortcuts_and_hands_on_to_cmd()
        {
            using (var run = new Run())
            {
                string dir = Path.Combine(run.LocalData, "Programs", "FennetoTweaks");
                string entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FennetoTweaks";
                string shortcut = Path.Combine(run.Home, "Desktop", "FennetoTweaks.lnk");
                Directory.CreateDirectory(Path.Combine(dir, "sub"));
                Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
                foreach (string f in new[] { Path.Combine(dir, "FennetoTweaks.exe"), Path.Combine(dir, "sub", "x"), shortcut }) { File.WriteAllText(f, ""); }
                run.SetString(entry, "DisplayName", "FennetoTweaks");
                string backup = Path.Combine(run.LocalData, "EgoTweaks", "backup.json");
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.WriteAllText(backup, "{}");

                run.Start(Run.Built("FennetoUninstall", "FennetoUninstall.exe"), "/S");
                Assert.Equal(0, run.Exit());
                Assert.False(Directory.Exists(dir));
                Assert.False(File.Exists(shortcut));
                // The entry's key counts as removed when its folder of Mono registry files is
                // gone.
                Assert.False(Directory.Exists(Path.GetDirectoryName(run.RegistryFile(entry))));
                Assert.True(File.Exists(backup));
                Assert.Contains("cmd.exe /c ", run.Stderr);
                Assert.Contains("rmdir /q /s \"" + dir + "\"", run.Stderr);
            }
        }

        [Fact]
        public void Silent_uninstall_that_cannot_finish_exits_with_1_and_no_dialog()
        {
            using (var run = new Run())
            {
                // With no temp folder the helper script cannot be written.
                Directory.Delete(Path.Combine(run.Home, "tmp"));
                // With nothing to write to, the silent run must end on its own with exit code 1.
                run.Start(Run.Built("FennetoUninstall", "FennetoUninstall.exe"), "/S");
                Assert.Equal(1, run.Exit());
            }
        }
    }
}
