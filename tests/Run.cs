/*
 * Sets up a throwaway HOME for one run of a built program and talks to that program. Start
 * launches it with redirected streams, and Ask writes one JSON request line and reads output lines
 * until the reply with the same id arrives. Exit closes standard input and waits for the exit
 * code. SetString and GetString read and write Mono's registry files directly, so values set
 * before Start are what the program sees, and values read after Exit are what it left. Dispose
 * deletes the whole HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace EgoTweaks.Tests
{
    // Starts a built program as a user would here: under Mono, with a HOME of its own (so
    // ~/.mono/registry and ~/.local/share are its own) and the stand-ins of stubs/bin on PATH.
    internal sealed class Run : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// A new GUID per instance keeps parallel runs apart.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "fenneto-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Standard error arrives on another thread, so the buffer is always used under its own
        /// lock.
        /// </summary>
        private readonly StringBuilder err = new StringBuilder();
        private Process process;
        /// <summary>
        /// Request ids start at 1 and rise by one with each Ask.
        /// </summary>
        private int lastId;

        public Run()
        {
            // TMPDIR points here; one setup test deletes this folder so that nothing can be
            // written to it.
            Directory.CreateDirectory(Path.Combine(Home, "tmp"));
        }

        public string LocalData { get { return Path.Combine(Home, ".local", "share"); } }

        public string Stderr { get { lock (err) { return err.ToString(); } } }

        public static string Built(string folder, string exe)
        {
            // The test assembly's build configuration picks the app build of the same
            // configuration.
            string config = typeof(Run).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            return Path.Combine(Root, folder, "bin", config, "net48", exe);
        }

        public Run Start(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes; quotes inside an argument are not
            // escaped.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Home,
            };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(Home, "tmp");
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Without XDG_DATA_HOME the local data folder falls back to HOME/.local/share, which
            // is what LocalData expects.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            process = Process.Start(psi);
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (err) { err.AppendLine(e.Data); } } };
            // The handler is attached before reading starts, so no early line is missed.
            process.BeginErrorReadLine();
            return this;
        }

        // One page message over the bridge, and its reply.
        public Dictionary<string, object> Ask(string method, params object[] args)
        {
            var json = new JavaScriptSerializer();
            int id = ++lastId;
            process.StandardInput.WriteLine(json.Serialize(new Dictionary<string, object> { ["id"] = id, ["method"] = method, ["args"] = args }));
            process.StandardInput.Flush();
            while (true)
            {
                Task<string> line = process.StandardOutput.ReadLineAsync();
                // Waits up to 60 seconds for each line; a null line means the program closed its
                // output.
                if (!line.Wait(60000) || line.Result == null) { throw new InvalidOperationException("No reply to " + method + ": " + Stderr); }
                // Lines that do not start with a brace, and replies to other ids, are skipped.
                if (!line.Result.StartsWith("{")) { continue; }
                var reply = (Dictionary<string, object>)json.DeserializeObject(line.Result);
                if (Equals(reply["id"], id)) { return reply; }
            }
        }

        public int Exit()
        {
            // Closing standard input ends the lines the program reads as page messages.
            process.StandardInput.Close();
            if (!process.WaitForExit(60000)) { process.Kill(); }
            // If the timed wait ran out, the process is killed; the untimed wait then makes sure
            // it has exited before ExitCode is read.
            process.WaitForExit();
            return process.ExitCode;
        }

        // Mono keeps the current user's registry as folders of values.xml files.
        public string RegistryFile(string key)
        {
            return Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        public void SetString(string key, string name, string data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile(key)));
            // Overwrites the key's whole file, so it leaves exactly one string value under that
            // key.
            new XElement("values", new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), data)).Save(RegistryFile(key));
        }

        public string GetString(string key, string name)
        {
            // Gives null when the key's file or the named value does not exist.
            if (!File.Exists(RegistryFile(key))) { return null; }
            XElement value = XElement.Load(RegistryFile(key)).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        public void Dispose()
        {
            // Cleanup errors are ignored.
            try { Directory.Delete(Home, true); } catch { }
        }

        private static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "Directory.Build.props"))) { dir = Path.GetDirectoryName(dir.TrimEnd('/')); }
            return dir;
        }
    }
}
