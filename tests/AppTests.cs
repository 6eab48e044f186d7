/*
 * End-to-end xUnit tests that start the built app under Mono through Run. They send bridge
 * requests on standard input and check the replies, the Mono registry files, the backup file and
 * what reaches standard error. Each test first sets up any registry values or folders it needs,
 * then starts the app. It ends with a "win close" request followed by Exit, so the app shuts down
 * before the files are checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EgoTweaks.Tests
{
    public class AppTests
    {
        private const string Mouse = @"Control Panel\Mouse";
        /// <summary>
        /// The path of the app's build that matches the test build's configuration, worked out once
        /// for all tests.
        /// </summary>
        private static readonly string App = Run.Built("EgoTweaks", "FennetoTweaks.exe");

        /// <summary>
        /// Fails with the reply's error text when ok is false; the result is null when it is not a
        /// JSON object.
        /// </summary>
        private static Dictionary<string, object> Ok(Dictionary<string, object> reply)
        {
            Assert.True((bool)reply["ok"], reply.ContainsKey("error") ? (string)reply["error"] : "");
            return reply["result"] as Dictionary<string, object>;
        }

        private static string Error(Dictionary<string, object> reply)
        {
            Assert.False((bool)reply["ok"]);
            return (string)reply["error"];
        }

        /// <summary>
        /// JavaScriptSerializer gives JSON arrays as object[]; Single fails if the id is missing or
        /// appears twice.
        /// </summary>
        private static bool IsOn(Run run, string id, params object[] exe)
        {
            var list = (object[])run.Ask("tweaks", exe)["result"];
            return (bool)list.Cast<Dictionary<string, object>>().Single(t => (string)t["id"] == id)["on"];
        }

        /// <summary>
        /// The two build folders differ only in the write time of their .ready marker, two days ago
        /// against now. After the run the old folder is gone, the recent one is kept, and a new
        /// folder holds the unpacked page and library.
        /// </summary>
        [Fact]
        public void Unpacks_answers_info_over_the_bridge_and_prunes_stale_builds()
        {
            using (var run = new Run())
            {
                string runtime = Path.Combine(run.LocalData, "EgoTweaks", "runtime");
                string stale = Path.Combine(runtime, "000000000000"), recent = Path.Combine(runtime, "111111111111");
                foreach (string dir in new[] { stale, recent })
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, ".ready"), "1.0");
                }
                File.SetLastWriteTimeUtc(Path.Combine(stale, ".ready"), DateTime.UtcNow.AddDays(-2));

                run.Start(App);
                var info = Ok(run.Ask("info"));
                Assert.Equal("1.2.0", info["version"]);
                Assert.Equal(Path.Combine(run.LocalData, "EgoTweaks", "backup.json"), info["backupPath"]);
                Ok(run.Ask("win", "close"));
                Assert.Equal(0, run.Exit());

                Assert.False(Directory.Exists(stale));
                Assert.True(Directory.Exists(recent));
                // The stale folder has been deleted, so the new build is whichever folder remains
                // besides the recent one.
                string build = Directory.GetDirectories(runtime).Single(d => d != recent);
                Assert.True(File.Exists(Path.Combine(build, ".ready")));
                Assert.True(File.Exists(Path.Combine(build, "web", "src", "index.html")));
                Assert.True(File.Exists(Path.Combine(build, "lib", "Microsoft.Web.WebView2.Core.dll")));
            }
        }

        /// <summary>
        /// MouseSpeed starts as "1", so mouse-accel starts off. After undo it is "1" again, and
        /// MouseThreshold1, which was absent, has been deleted. The backup no longer mentions the
        /// Mouse key because an emptied key is removed from it.
        /// </summary>
        [Fact]
        public void Apply_turns_a_tweak_on_and_undo_puts_the_values_back()
        {
            using (var run = new Run())
            {
                run.SetString(Mouse, "MouseSpeed", "1");
                run.Start(App);
                Assert.True((bool)Ok(run.Ask("apply", "mouse-accel"))["on"]);
                Assert.True(IsOn(run, "mouse-accel"));
                Assert.False((bool)Ok(run.Ask("undo", "mouse-accel"))["on"]);
                Assert.False(IsOn(run, "mouse-accel"));
                Ok(run.Ask("win", "close"));
                Assert.Equal(0, run.Exit());

                Assert.Equal("1", run.GetString(Mouse, "MouseSpeed"));
                Assert.Null(run.GetString(Mouse, "MouseThreshold1"));
                Assert.DoesNotContain("Mouse", File.ReadAllText(Path.Combine(run.LocalData, "EgoTweaks", "backup.json")));
            }
        }

        /// <summary>
        /// If the second apply saved the already-changed "0", undo would leave MouseSpeed at "0"
        /// instead of "1".
        /// </summary>
        [Fact]
        public void Applying_twice_keeps_the_first_original()
        {
            using (var run = new Run())
            {
                run.SetString(Mouse, "MouseSpeed", "1");
                run.Start(App);
                Ok(run.Ask("apply", "mouse-accel"));
                Ok(run.Ask("apply", "mouse-accel"));
                Ok(run.Ask("undo", "mouse-accel"));
                Ok(run.Ask("win", "close"));
                run.Exit();
                Assert.Equal("1", run.GetString(Mouse, "MouseSpeed"));
            }
        }

        /// <summary>
        /// The GPU value is named by the exe path. It counts as on only when the same exe is asked
        /// about, and as off with no exe or another exe. It did not exist before, so undo must
        /// delete it.
        /// </summary>
        [Fact]
        public void A_game_tweak_acts_on_the_chosen_exe_only_and_undo_deletes_a_value_that_was_absent()
        {
            const string key = @"Software\Microsoft\DirectX\UserGpuPreferences", exe = @"C:\Games\My Game\game.exe";
            using (var run = new Run())
            {
                run.Start(App);
                Assert.True((bool)Ok(run.Ask("apply", "gpu-high", exe))["on"]);
                Assert.True(IsOn(run, "gpu-high", exe));
                Assert.False(IsOn(run, "gpu-high"));
                Assert.False(IsOn(run, "gpu-high", @"C:\Games\other.exe"));
                Ok(run.Ask("undo", "gpu-high", exe));
                Ok(run.Ask("win", "close"));
                run.Exit();
                Assert.Null(run.GetString(key, exe));
            }
        }

        /// <summary>
        /// Unknown tweaks and a game tweak without an exe get their error text from HostCore; the
        /// unknown method gets its text from the request handling.
        /// </summary>
        [Fact]
        public void Bad_requests_get_error_replies()
        {
            using (var run = new Run())
            {
                run.Start(App);
                Assert.Equal("Unknown tweak: no-such-tweak", Error(run.Ask("apply", "no-such-tweak")));
                Assert.Equal("Choose the game’s .exe first.", Error(run.Ask("apply", "gpu-high")));
                Assert.Equal("Unknown request: nope", Error(run.Ask("nope")));
                Ok(run.Ask("win", "close"));
                Assert.Equal(0, run.Exit());
            }
        }

        /// <summary>
        /// The first reading has a null cpu figure; after a 300 ms pause the second gives a figure
        /// between 0 and 100. The drag reply is read directly, without Ok.
        /// </summary>
        [Fact]
        public void Usage_reports_real_cpu_and_ram_figures_and_drag_answers()
        {
            using (var run = new Run())
            {
                run.Start(App);
                Assert.Null(Ok(run.Ask("usage"))["cpu"]);
                System.Threading.Thread.Sleep(300);
                var usage = Ok(run.Ask("usage"));
                double cpu = Convert.ToDouble(usage["cpu"]);
                Assert.InRange(cpu, 0, 100);
                Assert.True(Convert.ToDouble(usage["ramUsed"]) < Convert.ToDouble(usage["ramTotal"]));
                Assert.True((bool)run.Ask("drag")["result"]);
                Ok(run.Ask("win", "close"));
                Assert.Equal(0, run.Exit());
            }
        }

        /// <summary>
        /// The commands are checked by finding the command line of each program in the captured
        /// standard error.
        /// </summary>
        [Fact]
        public void OpenPath_and_the_restarts_reach_the_windows_programs()
        {
            using (var run = new Run())
            {
                run.Start(App);
                Ok(run.Ask("openPath", "/tmp/my backup.json"));
                Ok(run.Ask("restart"));
                Ok(run.Ask("restartToBios"));
                Ok(run.Ask("win", "close"));
                Assert.Equal(0, run.Exit());
                Assert.Contains("explorer.exe /select,/tmp/my backup.json", run.Stderr);
                Assert.Contains("shutdown.exe /r /t 5 /c Restarting to finish", run.Stderr);
                Assert.Contains("shutdown.exe /r /fw /t 5 /c Restarting into BIOS setup", run.Stderr);
            }
        }
    }
}
