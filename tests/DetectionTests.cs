/*
 * Tests the Installed Apps detection that decides whether the backup client is present and whether
 * setup may go on to install. The name rules are checked on their own. Scan is then fed a delegate
 * that returns entries for each registry hive and view, so that failures, hidden entries and
 * duplicates can be staged without touching the registry. The last test writes real Uninstall keys
 * through Scratch and scans them with the default reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace AlroVel.Tests {
    public class DetectionTests {
        /// <summary>
        /// The rows accept a known client name alone or followed by a version or an architecture.
        /// They reject null, empty, any extra word (Helper, Agent after x64), a leading word ("My")
        /// and a different product name.
        /// </summary>
        [Theory]
        [InlineData("Zebis Managed Backup", true)]
        [InlineData("Ahsay ACB v9.1", true)]
        [InlineData("AhsayACB version 10", true)]
        [InlineData("Ahsay A-Click Backup 8.5 x64", true)]
        [InlineData("Zebis Managed Backup x86", true)]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("Zebis Managed Backup Helper", false)]
        [InlineData("My Ahsay ACB", false)]
        [InlineData("Ahsay ACB x64 Agent", false)]
        [InlineData("AhsayOBM", false)]
        public void IsACBAcceptsTheClientWithAVersionOrArchitectureOnly(string name, bool expected) {
            Assert.Equal(expected, Detection.IsACB(name));
        }

        /// <summary>
        /// Source "test" is what Scan prints in brackets at the end of each Installed line, as in
        /// "[test]".
        /// </summary>
        static RegisteredApplication App(string name, string version, bool hidden = false) {
            return new RegisteredApplication { DisplayName = name, Version = version, Source = "test", Hidden = hidden };
        }

        [Fact]
        public void ScanSkipsHiddenNullAndOtherEntriesRecordsDuplicatesOnceAndGoesOnAfterAFailedPair() {
            List<string> read = new List<string>();
            // Every requested hive/view pair is logged in read, so the test can check which pairs
            // Scan asked for after one of them failed.
            Inventory inventory = Detection.Scan((hive, view) => {
                read.Add(hive + "/" + view);
                // Only CurrentUser/Registry32 fails; Scan must record the failure as an error and
                // still read the other pairs.
                if (hive == RegistryHive.CurrentUser && view == RegistryView.Registry32) { throw new UnauthorizedAccessException("denied"); }
                if (hive != RegistryHive.LocalMachine || view != RegistryView.Registry32) { return new RegisteredApplication[0]; }
                // Scan should drop the null entry, the hidden one and "Other Backup". The two
                // padded duplicates should be trimmed and recorded once, which gives a single
                // line.
                return new[] { null, App("Zebis Managed Backup", "1", hidden: true), App("Other Backup", "2"),
                    App(" Zebis Managed Backup ", "3.0"), App(" Zebis Managed Backup ", "3.0") };
            });
            Assert.Equal(new[] { "Registered Windows app: Zebis Managed Backup 3.0 [test]" }, inventory.Installed);
            // An error line names the hive and view in parentheses and ends with the exception's
            // message.
            Assert.Equal(new[] { "Could not read Windows Installed Apps (CurrentUser / Registry32): denied" }, inventory.Errors);
            Assert.Contains("LocalMachine/Registry64", read);
            // CurrentUser/Registry64 is expected never to be requested.
            Assert.DoesNotContain("CurrentUser/Registry64", read);
            Assert.Empty(inventory.Notes);
            // An error and a found client each rule out installing here; Notes stays empty when
            // either is present.
            Assert.False(inventory.CanInstall);
        }

        [Fact]
        public void OnlyACleanScanWithoutTheClientPermitsInstalling() {
            Inventory clean = Detection.Scan((hive, view) => new RegisteredApplication[0]);
            Assert.True(clean.CanInstall);
            // A clean scan yields one note.
            Assert.Single(clean.Notes);

            // Failing every LocalMachine read finds no client, yet installing must still be
            // refused: an unreadable list counts as unknown, not as absent.
            Inventory failed = Detection.Scan((hive, view) => {
                if (hive == RegistryHive.LocalMachine) { throw new InvalidOperationException("broken hive"); }
                return new RegisteredApplication[0];
            });
            Assert.False(failed.AlreadyInstalled);
            Assert.NotEmpty(failed.Errors);
            Assert.Empty(failed.Notes);
            Assert.False(failed.CanInstall);
        }

        [Fact]
        public void ScanReadsVisibleUninstallEntriesFromTheRegistry() {
            using (new Scratch()) {
                try {
                    Scratch.WriteApp("valrivio-test-visible", "Zebis Managed Backup", "7.1");
                    // An entry flagged SystemComponent = 1 and one carrying a ParentKeyName are
                    // both expected to be skipped. Only 7.1 appears.
                    Scratch.WriteApp("valrivio-test-system", "Zebis Managed Backup", "7.2", "SystemComponent", 1);
                    Scratch.WriteApp("valrivio-test-child", "Zebis Managed Backup", "7.3", "ParentKeyName", "valrivio-test-visible");
                    Inventory inventory = Detection.Scan();
                    Assert.Empty(inventory.Errors);
                    // The visible entry's line names its registry key, here valrivio-test-visible,
                    // as the source.
                    Assert.Contains(inventory.Installed, line => line.Contains("Zebis Managed Backup 7.1") && line.Contains("valrivio-test-visible"));
                    Assert.DoesNotContain(inventory.Installed, line => line.Contains("7.2") || line.Contains("7.3"));
                    Assert.False(inventory.CanInstall);
                } finally {
                    foreach (string key in new[] { "valrivio-test-visible", "valrivio-test-system", "valrivio-test-child" }) { Scratch.RemoveApp(key); }
                }
            }
        }
    }
}
