/*
 * Looks for an existing registration of the backup product in the Windows uninstall registry lists
 * and collects the result into an Inventory. Scan reads the 32-bit view of the machine and
 * current-user hives and, on 64-bit Windows, the 64-bit machine view. For each hive and view pair
 * it asks a reader for entries. Hidden or non-matching entries are dropped and identical lines are
 * collapsed. A failed read in one pair is recorded as an error and the scan continues. The reader
 * is a parameter, so the filtering can also run on supplied entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlroVel {
    internal sealed class RegisteredApplication {
        internal string DisplayName;
        internal string Version;
        internal string Source;
        internal bool Hidden;
    }

    internal static class Detection {
        private const string AppListPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Strips every character outside a-z and 0-9 and lowercases, so spacing and punctuation do
        /// not matter. The result must be one of three stems plus an optional version-like tail,
        /// x64 or x86. Example: a stem followed by " V 9.1" becomes the stem plus "v91", which
        /// matches; the stem followed by " Tools" leaves "tools", which fails. A null name becomes
        /// empty and fails.
        /// </summary>
        internal static bool IsACB(string displayName) {
            string id = Regex.Replace(displayName ?? "", @"[^a-z0-9]", "", RegexOptions.IgnoreCase)
                .ToLowerInvariant();
            return Regex.IsMatch(id, @"^(?:ahsayacb|ahsayaclickbackup|zebismanagedbackup)(?:(?:version|v)?\d[a-z0-9]*|x64|x86)?$");
        }

        /// <summary>
        /// Yields only subkeys whose DisplayName passes IsACB, and nothing when the Uninstall key
        /// is missing; subkeys that cannot be opened are skipped.
        /// </summary>
        private static IEnumerable<RegisteredApplication> ReadApplications(RegistryHive hive, RegistryView view) {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey apps = root.OpenSubKey(AppListPath)) {
                if (apps == null) {
                    yield break;
                }

                foreach (string subKey in apps.GetSubKeyNames()) {
                    using (RegistryKey app = apps.OpenSubKey(subKey)) {
                        if (app == null) {
                            continue;
                        }

                        string name = Convert.ToString(app.GetValue("DisplayName"));
                        if (!IsACB(name)) {
                            continue;
                        }

                        int systemComponent;
                        // A missing or non-numeric SystemComponent leaves 0, so the entry is
                        // visible unless it also names a ParentKeyName.
                        int.TryParse(Convert.ToString(app.GetValue("SystemComponent")), out systemComponent);
                        yield return new RegisteredApplication {
                            DisplayName = name,
                            Version = Convert.ToString(app.GetValue("DisplayVersion")),
                            Hidden = systemComponent == 1 || !string.IsNullOrEmpty(Convert.ToString(app.GetValue("ParentKeyName"))),
                            Source = hive + " / " + view + " / " + subKey
                        };
                    }
                }
            }
        }

        internal static Inventory Scan() {
            return Scan(ReadApplications);
        }

        internal static Inventory Scan(Func<RegistryHive, RegistryView, IEnumerable<RegisteredApplication>> readApps) {
            Inventory inventory = new Inventory();
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                // On a 32-bit OS only the 32-bit view is read.
                if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem) {
                    continue;
                }

                // The current-user key is shared by both views, so it is read in the 32-bit view only.
                foreach (RegistryHive hive in view == RegistryView.Registry64 ? new[] { RegistryHive.LocalMachine } : new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
                    // Each pair is wrapped separately, so an exception thrown while enumerating
                    // one reader only adds an error for that pair.
                    try {
                        foreach (RegisteredApplication app in readApps(hive, view)) {
                            // Entries are checked again here because a supplied reader need not
                            // filter them.
                            if (app == null || app.Hidden || !IsACB(app.DisplayName)) {
                                continue;
                            }
                            string text = "Registered Windows app: " + app.DisplayName.Trim() + " " + (app.Version ?? "").Trim() + " [" + app.Source + "]";
                            // The line includes the source key, so the same product found in two
                            // views produces two lines; only exact repeats collapse.
                            if (!inventory.Installed.Contains(text)) {
                                inventory.Installed.Add(text);
                            }
                        }
                    } catch (Exception caught) {
                        inventory.Errors.Add("Could not read Windows Installed Apps (" + hive + " / " + view + "): " + caught.Message);
                    }
                }
            }

            // The note appears under the same condition as Inventory.CanInstall, so it never
            // accompanies an error.
            if (!inventory.AlreadyInstalled && inventory.Errors.Count == 0) {
                inventory.Notes.Add("Brisaria Managed Backup is not registered in Windows Installed Apps; installation is permitted.");
            }
            return inventory;
        }
    }
}
