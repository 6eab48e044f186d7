/*
 * Answers the bridge requests "tweaks", "apply" and "undo" for a fixed catalog of current-user
 * registry values and returns false for any other method. Apply first saves each value's original
 * into a JSON backup file and then writes the tweak's data. Undo puts back or deletes each saved
 * value and removes it from the backup. Each apply or undo reads, changes and writes the backup
 * inside one lock. Entry builds each reply by reading the registry again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace EgoTweaks
{
    // Reversible tweaks: current-user registry values whose originals stay in the backup file until
    // they are undone.
    internal static class HostCore
    {
        // Id, name, restart, game, then key, value name and data for each value. A game tweak's value
        // is named by the game's exe path.
        private static readonly object[][] Catalog =
        {
            new object[] { "game-mode", "Game Mode on", false, false,
                @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1 },
            new object[] { "game-dvr", "Background recording off", false, false,
                @"System\GameConfigStore", "GameDVR_Enabled", 0,
                @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0 },
            new object[] { "mouse-accel", "Enhance pointer precision off", true, false,
                @"Control Panel\Mouse", "MouseSpeed", "0",
                @"Control Panel\Mouse", "MouseThreshold1", "0",
                @"Control Panel\Mouse", "MouseThreshold2", "0" },
            new object[] { "gpu-high", "High-performance GPU for this game", false, true,
                @"Software\Microsoft\DirectX\UserGpuPreferences", null, "GpuPreference=2;" },
        };

        // Requests run on pool threads; the backup file is read and written by one at a time.
        private static readonly object backupLock = new object();

        /// <summary>
        /// Gives argument i as a string, or null when the list is too short or the item is not a
        /// string; for example, a list holding only "x" gives null for index 1.
        /// </summary>
        public static string Str(IList<object> a, int i)
        {
            return i < a.Count ? a[i] as string : null;
        }

        /// <summary>
        /// The file lives under the local application data folder; under Mono with the tests' HOME
        /// this is ~/.local/share/EgoTweaks/backup.json.
        /// </summary>
        public static string BackupPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EgoTweaks", "backup.json");
        }

        /// <summary>
        /// Returns false with a null result for any method it does not know. It throws
        /// InvalidOperationException for an unknown id, or for a game tweak that has no exe, and in
        /// both cases nothing is changed.
        /// </summary>
        public static bool TryHandle(string method, IList<object> a, out object result)
        {
            result = null;
            if (method == "tweaks")
            {
                List<object> list = new List<object>();
                // For "tweaks" the first argument is the optional exe, not an id, so every game
                // tweak is measured against that exe.
                foreach (object[] t in Catalog) { list.Add(Entry(t, Str(a, 0))); }
                result = list;
                return true;
            }
            if (method != "apply" && method != "undo") { return false; }

            string id = Str(a, 0), exe = Str(a, 1);
            // A null id or an unknown id finds nothing, because every catalog id is a non-null
            // string.
            object[] tweak = Array.Find(Catalog, t => (string)t[0] == id);
            if (tweak == null) { throw new InvalidOperationException("Unknown tweak: " + id); }
            if ((bool)tweak[3] && string.IsNullOrEmpty(exe)) { throw new InvalidOperationException("Choose the game’s .exe first."); }
            // Two pool threads could each read the old file and then overwrite the other's saved
            // originals; the lock makes the read, the change and the write one step.
            lock (backupLock)
            {
                Dictionary<string, object> backup = ReadBackup();
                if (method == "apply") { Apply(tweak, exe, backup); }
                else { Undo(tweak, exe, backup); }
            }
            // Read again after the change, so the reply shows what the registry now holds.
            result = Entry(tweak, exe);
            return true;
        }

        /// <summary>
        /// Reports "on" only when every value is present and equal to the tweak's data. Equals
        /// compares the boxed values, so a DWORD read back as the int 1 matches the catalog's 1,
        /// but a string "1" would not. For example, if MouseSpeed is "1", mouse-accel is off at its
        /// first triple and the loop stops there.
        /// </summary>
        private static Dictionary<string, object> Entry(object[] t, string exe)
        {
            // A game tweak is measured for the chosen game only.
            bool on = !(bool)t[3] || !string.IsNullOrEmpty(exe);
            for (int i = 4; on && i < t.Length; i += 3)
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey((string)t[i]))
                {
                    // A missing key counts as off; a null value name means the game's exe path
                    // names the value.
                    on = k != null && Equals(k.GetValue((string)t[i + 1] ?? exe), t[i + 2]);
                }
            }
            return new Dictionary<string, object> { ["id"] = t[0], ["name"] = t[1], ["restart"] = t[2], ["game"] = t[3], ["on"] = on };
        }

        // The originals are saved before anything changes; a value already in the backup keeps its
        // first original.
        private static void Apply(object[] t, string exe, Dictionary<string, object> backup)
        {
            // First pass: record originals without changing anything yet.
            for (int i = 4; i < t.Length; i += 3)
            {
                Dictionary<string, object> saved = Saved(backup, (string)t[i]);
                string name = (string)t[i + 1] ?? exe;
                if (saved.ContainsKey(name)) { continue; }
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey((string)t[i]))
                {
                    // Environment names are left unexpanded so that an expandable string is saved,
                    // and later restored, exactly as it was stored.
                    object data = k == null ? null : k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // The "absent" marker tells Undo to delete the value instead of writing it.
                    if (data == null) { saved[name] = new Dictionary<string, object> { ["absent"] = true }; continue; }
                    RegistryValueKind kind = k.GetValueKind(name);
                    // The kind is kept as its enum name, and binary data as Base64 text, which
                    // Restored turns back into bytes.
                    saved[name] = new Dictionary<string, object> { ["kind"] = kind.ToString(), ["data"] = kind == RegistryValueKind.Binary ? Convert.ToBase64String((byte[])data) : data };
                }
            }
            // Saved before any value changes, so the originals are already on disk if a later
            // write throws.
            WriteBackup(backup);
            for (int i = 4; i < t.Length; i += 3)
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey((string)t[i]))
                {
                    // SetValue picks the kind from the data: an int becomes a DWORD and a string
                    // becomes a plain string value.
                    k.SetValue((string)t[i + 1] ?? exe, t[i + 2]);
                }
            }
        }

        /// <summary>
        /// Only values that have a saved original are touched; a value with no backup entry stays
        /// as it is.
        /// </summary>
        private static void Undo(object[] t, string exe, Dictionary<string, object> backup)
        {
            for (int i = 4; i < t.Length; i += 3)
            {
                Dictionary<string, object> saved = Saved(backup, (string)t[i]);
                string name = (string)t[i + 1] ?? exe;
                object entry;
                if (saved.TryGetValue(name, out entry))
                {
                    Dictionary<string, object> e = (Dictionary<string, object>)entry;
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey((string)t[i]))
                    {
                        // Passing false means no exception if the value is already gone.
                        if (e.ContainsKey("absent")) { k.DeleteValue(name, false); }
                        else
                        {
                            RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), (string)e["kind"]);
                            k.SetValue(name, Restored(kind, e["data"]), kind);
                        }
                    }
                    saved.Remove(name);
                }
                // Saved makes an empty map for a key it has not seen, so this also drops that map;
                // for mouse-accel the key stays until its third value is restored and removed.
                if (saved.Count == 0) { backup.Remove((string)t[i]); }
            }
            WriteBackup(backup);
        }

        /// <summary>
        /// The JSON round trip gives numbers and arrays back as general types, so each one is
        /// converted to the type the kind needs: a saved DWORD comes back as an int, and a
        /// multi-string as an object[] that becomes a string[]. String kinds pass through
        /// unchanged.
        /// </summary>
        private static object Restored(RegistryValueKind kind, object data)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return Convert.ToInt32(data);
                case RegistryValueKind.QWord: return Convert.ToInt64(data);
                case RegistryValueKind.Binary: return Convert.FromBase64String((string)data);
                case RegistryValueKind.MultiString: return Array.ConvertAll((object[])data, s => (string)s);
                default: return data;
            }
        }

        // The backup file holds, per registry key, each value's original: its kind and data, or absent.
        private static Dictionary<string, object> Saved(Dictionary<string, object> backup, string key)
        {
            object values;
            // Adds the new map to the backup at once, so callers can write into it directly.
            if (!backup.TryGetValue(key, out values)) { backup[key] = values = new Dictionary<string, object>(); }
            return (Dictionary<string, object>)values;
        }

        private static Dictionary<string, object> ReadBackup()
        {
            string path = BackupPath();
            // A missing file gives an empty backup; the cast expects the file to hold a JSON
            // object at its top level.
            return File.Exists(path) ? (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(path)) : new Dictionary<string, object>();
        }

        private static void WriteBackup(Dictionary<string, object> backup)
        {
            string path = BackupPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Replaces the whole file with the current backup.
            File.WriteAllText(path, MiniJson.Serialize(backup));
        }
    }
}
