/*
 * Drives a shown InstallerWindow through whole setup runs. The scan, runner and question-answerer
 * are swapped per test. Each test waits until IsBusy is false and then checks the heading text,
 * Result, what is left under the Scratch root (payload folders, the Setup log) and whether an
 * installer ran. Result codes traced here are 0 and 3010 for success, 1 for failure or pause, and
 * 1602 for cancel or stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlroVel.Tests {
    /// <summary>
    /// The window past the integrity check: each test begins behind it, with an extractor that writes the embedded
    /// installer stand-in as Payload.Write does but does not verify it.
    /// </summary>
    public class InstallTests {
        /// <summary>
        /// This answers every confirmation with yes, so a Cancel or Stop click goes ahead instead
        /// of hitting NeverAsked, which throws.
        /// </summary>
        static readonly Func<string, bool> Yes = message => true;

        [Fact]
        public void InstallsTheClientAndCleansUpThePayload() {
            Scratch.WithStandInSeconds("0", () => {
                using (Scratch scratch = new Scratch())
                using (ShownWindow window = ShownWindow.Install(scratch)) {
                    window.Until(() => !window.Form.IsBusy, 60);
                    Assert.Contains("Installation complete", window.Texts);
                    Assert.Equal(0, window.On(() => window.Form.Result));
                    // After a successful install the extracted payload folder is deleted. The log
                    // keeps the vendor's exit code.
                    Assert.Empty(scratch.Payloads);
                    Assert.Contains("Vendor exit code: 0", File.ReadAllText(Assert.Single(scratch.Logs)));
                }
            });
        }

        [Fact]
        public void AnInstalledClientEndsSetupBeforeExtracting() {
            using (Scratch scratch = new Scratch()) {
                // The client is registered before the window starts, so setup must report it and
                // stop with Result 0 without extracting anything.
                Scratch.WriteApp(Scratch.StandInKey, "Zebis Managed Backup", "2.0");
                using (ShownWindow window = ShownWindow.Install(scratch)) {
                    window.Until(() => !window.Form.IsBusy, 30);
                    Assert.Contains("Already installed", window.Texts);
                    Assert.Equal(0, window.On(() => window.Form.Result));
                    Assert.Empty(scratch.Payloads);
                }
            }
        }

        [Fact]
        public void AnUnreadableAppListPausesSetup() {
            Inventory unreadable = new Inventory();
            // An inventory holding only an error, with no client found, must pause setup (Result
            // 1) before extraction and before the runner is called.
            unreadable.Errors.Add("Could not read Windows Installed Apps (LocalMachine / Registry64): denied");
            bool ran = false;
            using (Scratch scratch = new Scratch())
            using (ShownWindow window = ShownWindow.Install(scratch, scan: () => unreadable, run: (exe, arguments, control) => { ran = true; return 0; })) {
                window.Until(() => !window.Form.IsBusy, 30);
                Assert.Contains("Installation paused", window.Texts);
                Assert.Equal(1, window.On(() => window.Form.Result));
                Assert.Empty(scratch.Payloads);
                Assert.False(ran);
            }
        }

        [Fact]
        public void CancelBeforeLaunchStartsNoInstaller() {
            // The scan blocks on release after signalling scanning, so the click lands while setup
            // is still scanning. The cancel then takes effect before launch.
            ManualResetEventSlim scanning = new ManualResetEventSlim(), release = new ManualResetEventSlim();
            bool ran = false;
            using (Scratch scratch = new Scratch())
            using (ShownWindow window = ShownWindow.Install(scratch, scan: () => { scanning.Set(); release.Wait(); return Detection.Scan(); },
                                              run: (exe, arguments, control) => { ran = true; return ProcessTree.RunControlled(exe, arguments, control); }, confirm: Yes)) {
                Assert.True(scanning.Wait(TimeSpan.FromSeconds(30)));
                window.Click();
                release.Set();
                window.Until(() => !window.Form.IsBusy, 30);
                Assert.Contains("Setup cancelled", window.Texts);
                // 1602 is the cancelled result; ran stays false because the runner was never
                // reached.
                Assert.Equal(1602, window.On(() => window.Form.Result));
                Assert.False(ran);
            }
        }

        [Fact]
        public void ForceStopEndsTheInstallerAfterTenSeconds() {
            Scratch.WithStandInSeconds("120", () => {
                using (Scratch scratch = new Scratch())
                using (ShownWindow window = ShownWindow.Install(scratch, confirm: Yes)) {
                    // Running counts processes whose command line names the Scratch root, which is
                    // where the payload is extracted. Waiting for one means the installer has
                    // really started.
                    window.Until(() => window.Form.IsBusy && scratch.Running.Length > 0, 60);
                    window.Click();
                    // The first click asks to stop: the button turns to a disabled "Stopping...".
                    // Within 20 seconds it must offer an enabled "Stop now".
                    Assert.Equal("Stopping...", window.On(() => window.Form.ActionButton.Text));
                    Assert.False(window.On(() => window.Form.ActionButton.Enabled));
                    window.Until(() => window.Form.ActionButton.Text == "Stop now" && window.Form.ActionButton.Enabled, 20);
                    window.Click();
                    window.Until(() => !window.Form.IsBusy, 20);
                    Assert.Equal(1602, window.On(() => window.Form.Result));
                    Assert.Empty(scratch.Running);
                    // The forced stop must leave no process running and no client registered.
                    Assert.False(Detection.Scan().AlreadyInstalled);
                }
            });
        }

        /// <summary>
        /// Rows trace the outcome. Code 0 with a reported failure and no registration gives
        /// "Download failed" and 1. Code 3010 with registration gives complete and 3010. Code 1
        /// with registration still gives complete and 0, because the registration outweighs the
        /// exit code. Code 5 with no registration gives "needs attention" and 1.
        /// </summary>
        [Theory]
        [InlineData(0, false, true, 1, "Download failed")]
        [InlineData(3010, true, false, 3010, "Installation complete")]
        [InlineData(1, true, false, 0, "Installation complete")]
        [InlineData(5, false, false, 1, "Setup needs attention")]
        public void TheOutcomeFollowsTheReportTheAppListAndTheExitCode(int code, bool register, bool failure, int result, string heading) {
            using (Scratch scratch = new Scratch())
            using (ShownWindow window = ShownWindow.Install(scratch, run: (exe, arguments, control) => {
                if (register) { Scratch.WriteApp(Scratch.StandInKey, "Zebis Managed Backup", "2.0"); }
                // The report has two CRLF-separated lines. The window is expected to show the
                // second line and not the first.
                if (failure) { control.ReportFailure("Setup could not download its files\r\nHTTP error 404: Not Found"); }
                return code;
            })) {
                window.Until(() => !window.Form.IsBusy, 30);
                Assert.Contains(heading, window.Texts);
                Assert.Equal(result, window.On(() => window.Form.Result));
                if (failure) {
                    Assert.Contains("HTTP error 404: Not Found", window.Texts);
                    Assert.DoesNotContain("Setup could not download", window.Texts);
                }
                // After a restart-needed result the window must still be open 9 seconds later
                // rather than closing itself.
                if (result == 3010) { Assert.False(window.WaitClosed(9), "the window closed itself after a restart-needed install"); }
            }
        }
    }
}
