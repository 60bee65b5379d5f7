/*
 * Tests InstallerWindow's start with the real Payload.Write, and its preview mode.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AlroVel.Tests {
    public class WindowTests {
        [Fact]
        public void AStartStopsAtTheIntegrityCheckOfTheEmbeddedInstaller() {
            using (Scratch scratch = new Scratch())
            using (ShownWindow window = ShownWindow.Install(scratch, extract: Payload.Write)) {
                window.Until(() => !window.Form.IsBusy, 60);
                Assert.Equal(1, window.On(() => window.Form.Result));
                Assert.Contains("Setup needs attention", window.Texts);
                Assert.Contains("The embedded installer failed its integrity check.", window.Texts);
                // After this failure the payload folder and file are left in place, unlike after a
                // successful install.
                string payload = Assert.Single(scratch.Payloads);
                Assert.True(File.Exists(Path.Combine(payload, Payload.Name)));
                string log = File.ReadAllText(Assert.Single(scratch.Logs));
                // The log records the start line and the exception type with its message.
                Assert.Contains("ValriVio 1.0.0.0 started.", log);
                Assert.Contains("InvalidDataException: The embedded installer failed its integrity check.", log);
            }
        }

        [Fact]
        public void PreviewTouchesNothingAndCloseClosesWithResultOne() {
            // Each dependency throws, so any scan, extraction or run in preview fails the test.
            // The root is passed as null.
            Func<Inventory> scan = () => { throw new InvalidOperationException("preview scanned"); };
            Func<string, string> extract = root => { throw new InvalidOperationException("preview extracted"); };
            Func<string, string, InstallControl, int> run = (exe, arguments, control) => { throw new InvalidOperationException("preview ran"); };
            using (ShownWindow window = new ShownWindow(() => new InstallerWindow(true, scan, extract, run, null, ShownWindow.NeverAsked))) {
                // In preview the button reads "Close". Clicking it must close the window within 10
                // seconds with Result 1.
                Assert.Equal("Close", window.On(() => window.Form.ActionButton.Text));
                window.Click();
                Assert.True(window.WaitClosed(10));
                Assert.Equal(1, window.Form.Result);
            }
        }
    }
}
