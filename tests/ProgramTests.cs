/*
 * Calls Program.Main through reflection on the shared windows thread. A timer there closes the
 * message box Main shows and records its caption. Refused starts return their exit codes: 1 for an
 * unknown argument, 1618 when another setup holds the setup mutex.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

namespace AlroVel.Tests {
    public class ProgramTests {
        /// <summary>
        /// Runs Program.Main on the windows' thread, with a timer there that closes the message box Main shows; returns
        /// the exit code.
        /// </summary>
        static int MainAnsweringItsMessage(params string[] args) {
            // Main is non-public and static, so it is found by reflection on the assembly that
            // holds InstallerWindow.
            MethodInfo main = typeof(InstallerWindow).Assembly.GetType("AlroVel.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            int code = -1;
            string caption = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            ShownWindow.Post(() => {
                using (Timer answer = new Timer { Interval = 100 }) {
                    answer.Tick += (s, e) => {
                        // The message box is taken to be any open form that is not an
                        // InstallerWindow. The timer stops after closing the first one.
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is InstallerWindow));
                        if (box != null) { caption = box.Text; answer.Stop(); box.Close(); }
                    };
                    answer.Start();
                    // Invoke blocks while Main waits on its message box. The timer's ticks still
                    // run because both are on this thread.
                    code = (int)main.Invoke(null, new object[] { args });
                }
                done.Set();
            });
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "Main did not return");
            // Every refusal must have shown a box with this caption.
            Assert.Equal("Brisaria Managed Backup", caption);
            return code;
        }

        [Fact]
        public void AnyArgumentButPreviewIsRefused() {
            Assert.Equal(1, MainAnsweringItsMessage("--anything"));
        }

        [Fact]
        public void ASecondSetupWhileOneRunsIsRefused() {
            // Holding the named mutex first makes Main see a setup already running. It is released
            // in finally so later tests are not refused.
            using (Mutex running = new Mutex(true, @"Global\Brisaria.ManagedBackup.Setup")) {
                try { Assert.Equal(1618, MainAnsweringItsMessage()); } finally { running.ReleaseMutex(); }
            }
        }
    }
}
