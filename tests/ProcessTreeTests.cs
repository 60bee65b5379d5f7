/*
 * Tests ProcessTree's waiting, exit-code mapping, cancelling and forced stopping against /bin/sh
 * scripts written into the Scratch root. Processes are counted through Scratch.Running, which
 * matches command lines naming that root. For this reason, copies of /bin/sleep are placed inside
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlroVel.Tests {
    public class ProcessTreeTests {
        [Fact]
        public void RunWaitsForTheWholeTreeAndReportsTwoAndFiveAsCancelled() {
            using (Scratch scratch = new Scratch()) {
                string done = Path.Combine(scratch.Root, "child-done");
                // The root exits with 3 at once, while its background child touches a file one
                // second later. Run must wait for the child and still return the root's 3.
                string root = scratch.Script("root.sh", "(sleep 1; touch \"" + done + "\") &\nexit 3");
                Assert.Equal(3, ProcessTree.Run(root, ""));
                Assert.True(File.Exists(done), "Run returned before the child that outlived the root had ended");
                // Exit codes 2 and 5 are both reported as 1602.
                Assert.Equal(1602, ProcessTree.Run(scratch.Script("two.sh", "exit 2"), ""));
                Assert.Equal(1602, ProcessTree.Run(scratch.Script("five.sh", "exit 5"), ""));
            }
        }

        [Fact]
        public void ACancelledControlStartsNothing() {
            using (Scratch scratch = new Scratch()) {
                string started = Path.Combine(scratch.Root, "started");
                InstallControl control = new InstallControl();
                // The control is cancelled before RunControlled, so it must return 1602 and start
                // no script. The 300 ms sleep gives a wrongly started script time to create the
                // file.
                control.Cancel();
                Assert.Equal(1602, ProcessTree.RunControlled(scratch.Script("root.sh", "touch \"" + started + "\""), "", control));
                Thread.Sleep(300);
                Assert.False(File.Exists(started));
            }
        }

        [Fact]
        public async Task StopNowEndsTheWholeTree() {
            using (Scratch scratch = new Scratch()) {
                File.Copy("/bin/sleep", Path.Combine(scratch.Root, "long-sleep"));
                // This gives three processes under the root: the script, a background sleep copy
                // and a foreground one.
                string root = scratch.Script("root.sh", "\"" + scratch.Root + "/long-sleep\" 300 &\n\"" + scratch.Root + "/long-sleep\" 300");
                InstallControl control = new InstallControl();
                Task<int> run = Task.Run(() => ProcessTree.RunControlled(root, "", control));
                SpinWait.SpinUntil(() => scratch.Running.Length >= 3, TimeSpan.FromSeconds(10));
                Assert.Equal(3, scratch.Running.Length);
                control.StopNow();
                // StopNow must end the run within 10 seconds, with 1602, and kill the whole tree,
                // including the background sleep.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))));
                Assert.Equal(1602, await run);
                Assert.Empty(scratch.Running);
            }
        }

        [Fact]
        public void ALeftRunningRuntimeProcessDoesNotKeepTheLoopWaiting() {
            using (Scratch scratch = new Scratch()) {
                File.Copy("/bin/sleep", Path.Combine(scratch.Root, "btray"));
                // The script leaves a background process named btray and exits 0. RunControlled
                // must return 0 within 30 seconds and leave exactly that process running.
                string root = scratch.Script("root.sh", "\"" + scratch.Root + "/btray\" 300 &\nexit 0");
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(0, ProcessTree.RunControlled(root, "", new InstallControl()));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
                Assert.Single(scratch.Running);
            }
        }

        [Fact]
        public void TheInstallerStandInRegistersTheClient() {
            using (Scratch scratch = new Scratch()) {
                Scratch.WithStandInSeconds("0", () => {
                    string installer = Scratch.ExtractUnverified(scratch.Root);
                    Assert.Equal(0, ProcessTree.RunControlled(installer, Payload.Arguments, new InstallControl()));
                    Assert.Contains(Detection.Scan().Installed, line => line.Contains("Zebis Managed Backup 1.0.0"));
                });
            }
        }
    }
}
