using System;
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
    /// An InstallerWindow shown on a thread of its own with its own message loop, read and driven through Invoke.
    /// </summary>
    internal sealed class ShownWindow : IDisposable {
        internal InstallerWindow Form;
        readonly ManualResetEventSlim shown = new ManualResetEventSlim(), closed = new ManualResetEventSlim();

        internal ShownWindow(Func<InstallerWindow> create) {
            Thread thread = new Thread(() => {
                Form = create();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
                closed.Set();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "the window was not shown");
        }

        internal T On<T>(Func<T> read) { return (T)Form.Invoke(read); }
        internal bool Closed { get { return closed.IsSet; } }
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

        internal string[] Logs { get { return Directory.GetFiles(Root, "Setup-*.log"); } }
        internal string[] Payloads { get { return Directory.GetDirectories(Root, "Payload-*"); } }

        public void Dispose() {
            RemoveApp(StandInKey);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
