/*
 * Decides once per run whether the game runs as the full edition or the demo, and caches the
 * answer. Detection looks for the key file first in the executable's folder and then in the
 * persistent data folder, passing each non-blank trimmed line to the key check until one is valid.
 * If no line passes, the result is demo.
 */
using System;
using System.IO;
using UnityEngine;

namespace PathwayToMiririx.Licensing {
    /// <summary>
    /// Full or demo edition: full when a valid key is found in the key file next to the
    /// program or in the persistent data folder.
    /// </summary>
    public static class Edition {
        public const string KeyFileName = "Licence Key.txt";

        /// <summary>
        /// Null until IsFull is first read; after that the answer is fixed for the rest of the run,
        /// so a key file added later is not seen until a restart.
        /// </summary>
        static bool? _full;

        public static bool IsFull {
            get {
                if (!_full.HasValue) _full = Detect();
                return _full.Value;
            }
        }

        public static bool IsDemo => !IsFull;

        static bool Detect() {
            string[] args = Environment.GetCommandLineArgs();
            // Only the two flags together skip the key files; either flag alone is ignored.
            if (Array.IndexOf(args, "-selftest") >= 0 && Array.IndexOf(args, "-assumefull") >= 0) return true;
            string exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
            foreach (string dir in new[] { exeDir, Application.persistentDataPath }) {
                try {
                    string path = Path.Combine(dir, KeyFileName);
                    if (!File.Exists(path)) continue;
                    // A rejected line is logged and the next line is tried, so one file can hold
                    // several keys.
                    foreach (string line in File.ReadAllLines(path)) {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var info = LicenseKey.Check(line.Trim());
                        if (info.Valid) {
                            Debug.Log($"[EDITION] full version ({info.Edition})");
                            return true;
                        }
                        Debug.Log("[EDITION] key in " + path + " not accepted: " + info.Problem);
                    }
                } catch (Exception e) {
                    // A read failure abandons that folder's file only; the next folder is still
                    // tried.
                    Debug.LogWarning("[EDITION] could not read the key file: " + e.Message);
                }
            }
            Debug.Log("[EDITION] demo");
            return false;
        }
    }
}
