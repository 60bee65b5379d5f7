/*
 * Runs an installer inside a Windows job object and watches every process it spawns until no
 * non-runtime process is left. RunCore starts the program suspended, puts it in the job and
 * resumes it. It then lists the job's processes on each pass, pausing 300 ms between passes,
 * skipping exited ones and the product's own background processes. It hands the rest to
 * NativeSetupUi.Poll, which looks through their top-level windows for download failure dialogs
 * and, while cancellation is pending, dismisses or closes setup windows. InstallControl is shared
 * between caller and loop: cancel and force requests flow in, and the first reported failure flows
 * out as a VendorSetupException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlroVel {
    internal sealed class InstallControl {
        /// <summary>
        /// Non-zero means set; each flag only moves from 0 to 1.
        /// </summary>
        private int requested, force;
        /// <summary>
        /// Stopwatch timestamp of the first Cancel, or 0 before any cancel.
        /// </summary>
        private long requestedAt;
        private string failure;
        internal bool CancellationRequested { get { return Volatile.Read(ref requested) != 0; } }
        internal bool ForceRequested { get { return Volatile.Read(ref force) != 0; } }
        internal string Failure { get { return Volatile.Read(ref failure); } }
        internal double SecondsWaiting {
            get { long start = Interlocked.Read(ref requestedAt); return start == 0 ? 0 : (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency; }
        }
        /// <summary>
        /// Only the first call records the time, so repeated cancels do not restart SecondsWaiting.
        /// </summary>
        internal void Cancel() { if (Interlocked.CompareExchange(ref requested, 1, 0) == 0) { Interlocked.Exchange(ref requestedAt, Stopwatch.GetTimestamp()); } }
        /// <summary>
        /// Force implies cancel; RunCore terminates the job on its next pass when it sees this
        /// flag.
        /// </summary>
        internal void StopNow() { Cancel(); Interlocked.Exchange(ref force, 1); }
        /// <summary>
        /// Only the first failure text is kept; later reports still request cancellation.
        /// </summary>
        internal void ReportFailure(string text) { Interlocked.CompareExchange(ref failure, text, null); Cancel(); }
    }

    internal sealed class VendorSetupException : Exception {
        internal VendorSetupException(string message) : base(message) { }
    }

    internal static class NativeSetupUi {
        private delegate bool EnumCallback(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumCallback callback, IntPtr parameter);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumCallback callback, IntPtr parameter);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int process);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder text, int size);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int size);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr size, StringBuilder text, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")] private static extern IntPtr GetDlgItem(IntPtr window, int id);
        private static string Class(IntPtr window) { StringBuilder text = new StringBuilder(256); GetClassName(window, text, text.Capacity); return text.ToString(); }
        private static string Caption(IntPtr window) { StringBuilder text = new StringBuilder(2048); GetWindowText(window, text, text.Capacity); return text.ToString(); }
        /// <summary>
        /// Up to 24 non-empty texts from child controls whose class name contains STATIC are joined
        /// with CRLF; each is read with WM_GETTEXT, and a control that does not answer in time is
        /// skipped.
        /// </summary>
        private static string Body(IntPtr window) {
            List<string> parts = new List<string>();
            EnumChildWindows(window, delegate(IntPtr child, IntPtr unused) {
                if (parts.Count < 24 && Class(child).IndexOf("STATIC", StringComparison.OrdinalIgnoreCase) >= 0) {
                    StringBuilder text = new StringBuilder(2048); IntPtr result;
                    // Client-only and timeout-bounded.
                    if (SendMessageTimeout(child, 0x000D, (IntPtr)text.Capacity, text, 2, 100, out result) != IntPtr.Zero && text.Length > 0) { parts.Add(text.ToString()); }
                }
                // Returning true keeps enumeration going past the cap, so later children are only
                // class-checked.
                return true;
            }, IntPtr.Zero);
            return String.Join("\r\n", parts);
        }
        /// <summary>
        /// Enumerates every top-level window and acts only on those owned by a pid in processes.
        /// When several windows show a download failure, the last one enumerated supplies the
        /// returned text; null means none was seen.
        /// </summary>
        internal static string Poll(HashSet<int> processes, bool cancel) {
            string failure = null;
            EnumWindows(delegate(IntPtr window, IntPtr unused) {
                int process; GetWindowThreadProcessId(window, out process);
                if (!processes.Contains(process)) { return true; }
                string className = Class(window), caption = Caption(window);
                if (className == "#32770" || Regex.IsMatch(caption, "download failed|error", RegexOptions.IgnoreCase)) {
                    string body = Body(window), all = caption + "\r\n" + body;
                    // For example "HTTP error 404" or "Could not download file" matches, while a
                    // caption reading only "Error" gets its body read but matches nothing by
                    // itself; on a match the control with ID 1 is sent a posted BM_CLICK.
                    if (Regex.IsMatch(all, "download failed|HTTP error\\s*\\d+|(?:cannot|could not|unable to) download", RegexOptions.IgnoreCase)) {
                        failure = all.Trim();
                        IntPtr button = GetDlgItem(window, 1); if (button != IntPtr.Zero) { PostMessage(button, 0x00F5, IntPtr.Zero, IntPtr.Zero); }
                    }
                    if (cancel && body.StartsWith("Setup is not complete", StringComparison.OrdinalIgnoreCase)) {
                        // IDYES confirms leaving the unfinished setup.
                        IntPtr yes = GetDlgItem(window, 6); if (yes != IntPtr.Zero) { PostMessage(yes, 0x00F5, IntPtr.Zero, IntPtr.Zero); }
                    }
                }
                // With cancel set, windows whose class starts with T other than TApplication, or
                // with a WinForms window class, get a posted WM_CLOSE; messages are posted, so
                // Poll does not wait on them.
                if (cancel && ((className.StartsWith("T") && className != "TApplication") || className.StartsWith("WindowsForms10.Window"))) { PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero); }
                return true;
            }, IntPtr.Zero);
            return failure;
        }
    }

    internal static class ProcessTree {
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private struct STARTUPINFO {
            public int cb;
            public string reserved, desktop, title;
            public int x, y, xsize, ysize, xchars, ychars, fill;
            public int flags;
            public short show, reserved2;
            public IntPtr reservedPtr, stdin, stdout, stderr;
        }
        private struct PROCESSINFO { public IntPtr process, thread; public int pid, tid; }
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CreateProcess(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd, ref STARTUPINFO si, out PROCESSINFO pi);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern IntPtr CreateJobObject(IntPtr attr, string name);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool QueryInformationJobObject(IntPtr job, int type, IntPtr info, uint size, IntPtr length);
        [DllImport("kernel32.dll")] private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        private static Exception WinError() { return new Win32Exception(Marshal.GetLastWin32Error()); }
        /// <summary>
        /// Names are compared whole after lowercasing. A cmd process counts only when WMI reports a
        /// command line running one of the listed batch scripts; any WMI failure makes it
        /// non-runtime, so it keeps the loop waiting.
        /// </summary>
        private static bool IsRuntime(Process process) {
            string name = process.ProcessName.ToLowerInvariant();
            if (new[] { "bjw", "bschjw", "btray", "cblsx64", "cbls", "systemtray64", "systemtray", "cbx64", "cb", "conhost", "openconsole" }.Contains(name)) { return true; }
            if (name == "cmd") {
                try { using (ManagementObject item = new ManagementObject("Win32_Process.Handle='" + process.Id + "'")) {
                    string command = Convert.ToString(item["CommandLine"]);
                    return Regex.IsMatch(command, @"(?i)(?:RestartSystemTray|SpawnSystemTray|RunCB)\.bat\b|\.acb[\\/]aua[\\/]bin[\\/]spawning\.bat");
                } } catch { return false; }
            }
            return false;
        }
        /// <summary>
        /// The first two overloads use a fresh InstallControl that no one else holds, so they end
        /// only when the process tree exits.
        /// </summary>
        internal static int Run(string exe, string arguments) { return RunCore(exe, arguments, new InstallControl(), null); }
        internal static int Run(string exe, string arguments, Action<string> observe) { return RunCore(exe, arguments, new InstallControl(), observe); }
        internal static int RunControlled(string exe, string arguments, InstallControl control) { return RunCore(exe, arguments, control, null); }
        /// <summary>
        /// Returns the root exit code, or 1602 when cancelled before start, force-terminated, or
        /// when the root exits with 2 or 5. Throws on Win32 failures, on an unconfirmed exit and on
        /// a reported setup failure.
        /// </summary>
        private static int RunCore(string exe, string arguments, InstallControl control, Action<string> observe) {
            if (control.CancellationRequested) { return 1602; }  // Typed cancellation before the vendor is touched.
            // The job is unnamed and created per call; the finally block closes it.
            IntPtr job = CreateJobObject(IntPtr.Zero, null); if (job == IntPtr.Zero) { throw WinError(); }
            PROCESSINFO info = new PROCESSINFO(); bool resumed = false, killedByUs = false;
            HashSet<int> reported = new HashSet<int>();
            try {
                // Flag 1 makes the show field take effect, and show 0 keeps the window hidden.
                STARTUPINFO si = new STARTUPINFO(); si.cb = Marshal.SizeOf(si); si.flags = 1; si.show = 0;
                // Suspended until it is in the job, then CREATE_NO_WINDOW with hidden STARTUPINFO.
                if (!CreateProcess(exe, new StringBuilder("\"" + exe + "\" " + arguments), IntPtr.Zero, IntPtr.Zero,
                    false, 0x08000004, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out info)) { throw WinError(); }
                // Assigning before resuming keeps every child inside the job; on failure the
                // suspended process is killed so it is not left behind.
                if (!AssignProcessToJobObject(job, info.process)) { Exception error = WinError(); TerminateProcess(info.process, 1); throw error; }
                if (ResumeThread(info.thread) == uint.MaxValue) { Exception error = WinError(); TerminateProcess(info.process, 1); throw error; }
                // From here the finally block no longer terminates the root.
                resumed = true;
                while (true) {
                    // A 64 KB buffer for the job's process id list is allocated and freed on every
                    // pass.
                    IntPtr block = Marshal.AllocHGlobal(65536); bool active = false; HashSet<int> visible = new HashSet<int>();
                    try {
                        // Class 3 returns the basic process id list: the count of listed ids at
                        // offset 4, then the ids from offset 8.
                        if (!QueryInformationJobObject(job, 3, block, 65536, IntPtr.Zero)) { throw WinError(); }
                        int count = Marshal.ReadInt32(block, 4);
                        for (int index = 0; index < count; index++) {
                            // Ids are pointer-sized, so the stride follows IntPtr.Size and works
                            // in 32- and 64-bit processes.
                            int pid = (int)(long)Marshal.ReadIntPtr(block, 8 + index * IntPtr.Size);
                            try {
                                using (Process process = Process.GetProcessById(pid)) {
                                    // If only exited processes remain, active stays false and the
                                    // loop ends.
                                    if (process.HasExited) { continue; }
                                    // The root installer is never treated as runtime, even if its
                                    // name would match.
                                    bool runtime = pid != info.pid && IsRuntime(process);
                                    // Each pid is reported only once across iterations.
                                    if (observe != null && reported.Add(pid)) { string path; try { path = process.MainModule.FileName; } catch (Win32Exception) { path = "(unreadable)"; } observe("PID=" + pid + " root=" + info.pid + " name=" + process.ProcessName + " runtime=" + runtime + " path=" + path); }
                                    // Runtime processes neither keep the loop alive nor have their
                                    // windows polled.
                                    if (runtime) { continue; }
                                    visible.Add(pid); active = true;
                                }
                            } catch (ArgumentException) { } catch (InvalidOperationException) { } catch (Win32Exception) { }
                        }
                    } finally { Marshal.FreeHGlobal(block); }
                    string failure = NativeSetupUi.Poll(visible, control.CancellationRequested);
                    if (failure != null) { control.ReportFailure(failure); }
                    // Force terminates the whole job once with exit code 1602; later passes still
                    // run until a listing shows nothing alive.
                    if (control.ForceRequested && active && !killedByUs) { if (!TerminateJobObject(job, 1602)) { throw WinError(); } killedByUs = true; }
                    // There is no overall timeout; the loop ends only when a pass finds no live
                    // non-runtime process.
                    if (!active) { break; }
                    Thread.Sleep(300);
                }
                uint result;
                // 259 is STILL_ACTIVE, so a root still running or an unreadable code is reported
                // as unconfirmed.
                if (!GetExitCodeProcess(info.process, out result) || result == 259) { throw new IOException("Could not confirm the installer finished."); }
                // A reported download failure overrides the exit code, even an exit of 0.
                if (control.Failure != null) { throw new VendorSetupException(control.Failure); }
                // Example: exit 5 gives 1602, exit 0 gives 0, and exit 3010 passes through
                // unchanged.
                return killedByUs || result == 2 || result == 5 ? 1602 : (int)result;
            } finally {
                // Without a resume the root is still suspended, so it is killed before its handles
                // close.
                if (!resumed && info.process != IntPtr.Zero) { TerminateProcess(info.process, 1); }
                if (info.thread != IntPtr.Zero) { CloseHandle(info.thread); }
                if (info.process != IntPtr.Zero) { CloseHandle(info.process); }
                // No kill-on-close limit is set on the job, so closing this handle leaves any
                // remaining processes running.
                CloseHandle(job);
            }
        }
    }
}
