using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Windows, the registry and the installer stand-in are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlroVel.Tests {
    /// <summary>
    /// An InstallerWindow run by Application.Run, as Program runs it, and read and driven through Invoke. All windows
    /// run one after another on one thread: Mono's WindowsFormsSynchronizationContext posts every await's
    /// continuation to the thread that first used it.
    /// </summary>
    internal sealed class ShownWindow : IDisposable {
        static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();
        static ShownWindow() {
            Thread thread = new Thread(() => { foreach (Action run in windows.GetConsumingEnumerable()) { run(); } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        internal static readonly Func<string, bool> NeverAsked = message => { throw new InvalidOperationException("unexpected question: " + message); };

        /// <summary>
        /// An install window as Program starts it, with a temporary root; by default it extracts behind the integrity
        /// check (Scratch.ExtractUnverified) and asks nothing.
        /// </summary>
        internal static ShownWindow Install(Scratch scratch, Func<Inventory> scan = null, Func<string, string> extract = null,
                                            Func<string, string, InstallControl, int> run = null, Func<string, bool> confirm = null) {
            return new ShownWindow(() => new InstallerWindow(false, scan ?? Detection.Scan, extract ?? Scratch.ExtractUnverified,
                run ?? ProcessTree.RunControlled, scratch.Root, confirm ?? NeverAsked));
        }

        /// <summary>Runs the action on the windows' thread, after the windows before it.</summary>
        internal static void Post(Action action) { windows.Add(action); }

        internal InstallerWindow Form;
        readonly ManualResetEventSlim shown = new ManualResetEventSlim(), closed = new ManualResetEventSlim();
        Exception failure;

        internal ShownWindow(Func<InstallerWindow> create) {
            windows.Add(() => {
                try {
                    Form = create();
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                } catch (Exception error) { failure = error; }
                closed.Set();
            });
            WaitHandle.WaitAny(new[] { shown.WaitHandle, closed.WaitHandle }, TimeSpan.FromSeconds(30));
            Assert.True(shown.IsSet, "the window was not shown: " + failure);
        }

        internal T On<T>(Func<T> read) { return (T)Form.Invoke(read); }
        internal bool WaitClosed(int seconds) { return closed.Wait(TimeSpan.FromSeconds(seconds)); }
        internal void Click() { On(() => { Form.ActionButton.PerformClick(); return true; }); }
        internal string Texts {
            get { return On(() => string.Join("\n", Descendants(Form).Select(control => control.Text))); }
        }
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent) {
            foreach (Control child in parent.Controls) {
                yield return child;
                foreach (Control inner in Descendants(child)) { yield return inner; }
            }
        }

        /// <summary>Waits, up to the given seconds, until the condition read on the window's thread holds.</summary>
        internal void Until(Func<bool> condition, int seconds) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!On(condition)) {
                Assert.True(DateTime.UtcNow < deadline, "timed out; the window shows:\n" + Texts);
                Thread.Sleep(100);
            }
        }

        /// <summary>Closes a finished window without waiting out its auto-close.</summary>
        public void Dispose() {
            if (!closed.IsSet) {
                try { On(() => { Form.Close(); return true; }); } catch (Exception) { }
                closed.Wait(TimeSpan.FromSeconds(10));
            }
        }
    }

    /// <summary>
    /// A temporary folder, and the Installed Apps entries a test writes, removed when the test ends. The test run
    /// points Mono's registry at a folder of its own (see README), so nothing here touches the machine's.
    /// </summary>
    internal sealed class Scratch : IDisposable {
        internal const string AppList = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        internal const string StandInKey = "zebismanagedbackupstandin";
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "valrivio-test-" + Guid.NewGuid().ToString("N"));

        internal Scratch() { Directory.CreateDirectory(Root); RemoveApp(StandInKey); }

        internal static void WriteApp(string key, string name, string version, string valueName = null, object value = null) {
            using (RegistryKey app = Registry.LocalMachine.CreateSubKey(AppList + "\\" + key)) {
                app.SetValue("DisplayName", name);
                app.SetValue("DisplayVersion", version);
                if (valueName != null) { app.SetValue(valueName, value); }
            }
        }

        internal static void RemoveApp(string key) {
            using (RegistryKey apps = Registry.LocalMachine.OpenSubKey(AppList, true)) {
                if (apps != null) { apps.DeleteSubKeyTree(key, false); }
            }
        }

        /// <summary>
        /// Writes the embedded VendorInstaller resource into a new Payload-* folder as Payload.Write does, without
        /// verifying it: tests of what lies past the integrity check begin here, behind it.
        /// </summary>
        internal static string ExtractUnverified(string root) {
            string directory = Path.Combine(root, "Payload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, Payload.Name);
            using (Stream source = typeof(Payload).Assembly.GetManifestResourceStream("VendorInstaller"))
            using (Stream target = File.Create(path)) { source.CopyTo(target); }
            return path;
        }

        /// <summary>Runs the action with the installer stand-in's download taking the given seconds.</summary>
        internal static void WithStandInSeconds(string seconds, Action action) {
            Environment.SetEnvironmentVariable("VENDOR_STANDIN_SECONDS", seconds);
            try { action(); } finally { Environment.SetEnvironmentVariable("VENDOR_STANDIN_SECONDS", null); }
        }

        /// <summary>Writes an executable /bin/sh script into the folder.</summary>
        internal string Script(string name, string body) {
            string path = Path.Combine(Root, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            using (System.Diagnostics.Process chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"")) { chmod.WaitForExit(); }
            return path;
        }

        /// <summary>The running processes whose command line names this folder (a zombie's is empty).</summary>
        internal int[] Running {
            get {
                return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit))
                    .Where(pid => { try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains(Root); } catch (Exception) { return false; } })
                    .Select(int.Parse).ToArray();
            }
        }

        internal string[] Logs { get { return Directory.GetFiles(Root, "Setup-*.log"); } }
        internal string[] Payloads { get { return Directory.GetDirectories(Root, "Payload-*"); } }

        public void Dispose() {
            foreach (int pid in Running) { try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch (Exception) { } }
            RemoveApp(StandInKey);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
