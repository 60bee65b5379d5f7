/*
 * Runs a WinForms setup window that, outside preview mode, starts an install sequence once it is
 * shown. The sequence scans the machine, extracts the payload under a data root, scans again, runs
 * the executor with a shared InstallControl, then scans once more to confirm. All four steps and
 * the confirmation prompt are injected delegates, so tests can replace them along with the root
 * folder. Stop requests from the button or the close box pass through RequestStop into
 * InstallControl, while a timer polls that object to refresh the text. Every install path ends in
 * Finish, which records the exit code, clears the busy state and turns the button into Close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlroVel
{
    internal sealed class InstallerWindow : Form
    {
        private readonly Label heading = new Label();
        private readonly Label detail = new Label();
        private readonly Label stage = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly BrandButton action = new BrandButton();
        private readonly LinkLabel logLink = new LinkLabel();
        /// <summary>
        /// When true, the install never starts and the button reads Close from the beginning.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// Set from the start of BeginInstall until Finish; while set, closing the window becomes a
        /// stop request instead.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Starts at 1, so a window closed before Finish, such as in preview, reports failure;
        /// Finish overwrites it with 0, 1, 1602 or 3010.
        /// </summary>
        private int result = 1;
        readonly Func<Inventory> scan;
        readonly Func<string,string> extract;
        /// <summary>
        /// Receives the extracted file path, the payload arguments and the shared control, and
        /// returns the installer's exit code.
        /// </summary>
        readonly Func<string,string,InstallControl,int> run;
        /// <summary>
        /// Shared between the UI thread and the executor running on a pool thread; the UI writes
        /// requests into it and reads Failure and SecondsWaiting back.
        /// </summary>
        readonly InstallControl control = new InstallControl();
        /// <summary>
        /// Returns true only when the user agrees; the default prompt makes No the default button.
        /// </summary>
        readonly Func<string,bool> confirm;
        /// <summary>
        /// Polls every 400 ms while busy, so Failure and SecondsWaiting changes made by the
        /// executor reach the screen without user input.
        /// </summary>
        readonly Timer cancelTimer = new Timer{Interval=400};
        /// <summary>
        /// Holds the last failure text shown, so repeated ticks do not log or redraw the same
        /// failure again.
        /// </summary>
        string shownFailure;
        readonly string testRoot;
        /// <summary>
        /// Stays null until BeginInstall builds the root folder, so Log does nothing before then,
        /// and nothing at all in preview.
        /// </summary>
        string logPath;

        /// <summary>
        /// Wires the production scanner, extractor and executor, with no test root and the default
        /// message-box confirmation.
        /// </summary>
        internal InstallerWindow(bool previewMode) : this(previewMode,Detection.Scan,Payload.Write,ProcessTree.RunControlled,null,null) { }
        internal InstallerWindow(bool previewMode,Func<Inventory> scanner,Func<string,string> extractor,Func<string,string,InstallControl,int> executor,string testingRoot,Func<string,bool> confirmation)
        {
            scan=scanner;extract=extractor;run=executor;testRoot=testingRoot;
            confirm=confirmation??(message=>MessageBox.Show(this,message,"Brisaria Managed Backup",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes);
            preview=previewMode;
            Text="Brisaria Managed Backup | Setup";
            ClientSize=new Size(700,450);
            FormBorderStyle=FormBorderStyle.FixedSingle;
            MaximizeBox=false;
            StartPosition=FormStartPosition.CenterScreen;
            BackColor=Color.White;
            Font=new Font("Segoe UI",10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            using(var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupIcon")) Icon=new Icon(icon);
            var top=new PictureBox{Location=new Point(0,0),Size=new Size(700,86),SizeMode=PictureBoxSizeMode.StretchImage };
            top.Image=Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("Banner"));
            Controls.Add(top);
            heading.SetBounds(32,116,636,40);heading.Font=new Font("Segoe UI Semibold",21f);heading.ForeColor=Color.FromArgb(4,33,71);
            Controls.Add(heading);
            detail.SetBounds(34,171,630,96);detail.ForeColor=Color.FromArgb(76,87,103);Controls.Add(detail);
            stage.SetBounds(34,282,630,25);stage.Font=new Font("Segoe UI Semibold",10f);stage.ForeColor=heading.ForeColor;Controls.Add(stage);
            progress.SetBounds(34,316,632,7);progress.Style=ProgressBarStyle.Marquee;Controls.Add(progress);
            var footer=new Panel{Bounds=new Rectangle(0,354,700,96),BackColor=Color.FromArgb(246,248,251)};Controls.Add(footer);
            var logo=new PictureBox{Bounds=new Rectangle(22,16,162,58),SizeMode=PictureBoxSizeMode.Zoom,BackColor=footer.BackColor};
            logo.Image=Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo"));footer.Controls.Add(logo);
            // One button serves as Close in preview, Cancel during the install, and Close after
            // Finish; every click goes through RequestStop, which closes only when not busy.
            action.SetBounds(538,24,128,40);action.Text=preview?"Close":"Cancel";action.FlatStyle=FlatStyle.Flat;action.FlatAppearance.BorderSize=0;
            action.BackColor=heading.ForeColor;action.ForeColor=Color.White;action.Click+=(s,e)=>RequestStop();footer.Controls.Add(action);
            // The link stays hidden until a log path exists, and Notepad opens only if the log
            // file is actually present.
            logLink.SetBounds(204,36,240,26);logLink.Text="Open setup log";logLink.LinkColor=heading.ForeColor;logLink.BackColor=footer.BackColor;logLink.Visible=false;logLink.LinkClicked+=(s,e)=>{if(logPath!=null&&File.Exists(logPath))Process.Start(new ProcessStartInfo("notepad.exe",'"'+logPath+'"'){UseShellExecute=true});};footer.Controls.Add(logLink);
            SetText("Preparing your backup","We’ll check this computer before installing Brisaria Managed Backup.","Checking for an existing installation");
            cancelTimer.Tick+=(s,e)=>UpdateCancellation();
            // Closing while busy is refused and turned into a stop request, so the window cannot
            // disappear while the installer runs.
            FormClosing+=(sender,e)=>{if(busy){e.Cancel=true;RequestStop();}};
            // The install begins on the first Shown event, and never in preview mode.
            Shown+=async(s,e)=>{if(!preview)await BeginInstall();};
        }
        /// <summary>
        /// Escalates in stages: when not busy it closes; the first request asks and then calls
        /// Cancel; later requests ask about StopNow only after 10 seconds of waiting; once force is
        /// requested, further clicks are ignored. It ends by refreshing the display at once instead
        /// of waiting for the next tick.
        /// </summary>
        void RequestStop()
        {
            if(!busy){Close();return;}
            if(control.ForceRequested)return;
            if(control.CancellationRequested)
            {
                // For example, a second click after 4 seconds of waiting only refreshes the text,
                // while one after 12 seconds asks whether to force the stop.
                if(control.SecondsWaiting>=10&&confirm("The installer has not stopped. Stop it now?\r\n\r\nStopping now can leave an incomplete installation that needs attention from Brisaria."))
                {
                    Log("User approved force stopping this setup process tree.");
                    control.StopNow();
                }
            }
            else if(confirm("Cancel ValriVio?\r\n\r\nIf installation has begun, some files may remain."))
            {
                Log("User requested cancellation.");
                control.Cancel();
            }
            UpdateCancellation();
        }
        /// <summary>
        /// Prefers the first "HTTP error" line anywhere in the text, otherwise the first non-empty
        /// line, cut to 220 characters. Text with no non-empty line gives the generic download
        /// message. For example, "Step 2\r\nHTTP error 404 Not Found" yields "HTTP error 404 Not
        /// Found".
        /// </summary>
        static string ShortFailure(string text)
        {
            var httpError = System.Text.RegularExpressions.Regex.Match(text,"HTTP error[^\\r\\n]+",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var message = httpError.Success ? httpError.Value : text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return message==null?"The backup installer could not download its files.":message.Substring(0,Math.Min(220,message.Length));
        }
        /// <summary>
        /// Does nothing until cancellation is requested. A new failure is logged and shown once,
        /// with the bar frozen at zero; a repeated failure leaves that text in place. Without a
        /// failure it shows the waiting text. The button stays disabled as "Stopping..." until 10
        /// seconds have passed, then becomes "Stop now" until force is requested.
        /// </summary>
        void UpdateCancellation()
        {
            if(!busy||!control.CancellationRequested)return;
            if(control.Failure!=null&&shownFailure!=control.Failure)
            {
                shownFailure=control.Failure;
                Log(control.Failure);
                SetText("Download failed",ShortFailure(control.Failure)+"\r\n\r\nSetup is stopping. Open the setup log for details.","Download error · Stopping setup");
                progress.Style=ProgressBarStyle.Continuous;progress.Value=0;
            }
            else if(control.Failure==null)SetText("Cancelling setup","Waiting for the installer to stop.\r\n\r\nIf it does not respond, Stop now will become available.","Cancellation requested");
            bool forceAvailable=control.SecondsWaiting>=10&&!control.ForceRequested;
            action.Text=forceAvailable?"Stop now":"Stopping...";action.Enabled=forceAvailable;
            if(forceAvailable)stage.Text="The installer has not stopped · Stop now is available";
        }
        /// <summary>
        /// Called only before the executor runs, so the resulting catch can report that no
        /// installer was started.
        /// </summary>
        void CheckCancellation(){if(control.CancellationRequested)throw new OperationCanceledException();}

        void SetText(string title,string body,string status){heading.Text=title;detail.Text=body;stage.Text=status;}

        /// <summary>
        /// Only codes 0 and 3010 fill the progress bar. Only code 0 closes the window
        /// automatically, after 7 seconds; 3010 and all failures keep it open until the user closes
        /// it.
        /// </summary>
        void Finish(int code,string title,string body,string status)
        {
            result = code;
            busy = false;
            cancelTimer.Stop();
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = code==0 || code==3010 ? 100 : 0;
            SetText(title,body,status);
            action.Text="Close";
            action.Enabled=true;
            Log(title+": "+body);
            if(code==0)
            {
                var timer = new Timer{Interval=7000};
                timer.Tick+=(s,e)=>{timer.Stop();timer.Dispose();Close();};
                timer.Start();
            }
        }

        /// <summary>
        /// Appends each line with a sortable local timestamp and swallows any I/O error, so logging
        /// never interrupts setup.
        /// </summary>
        void Log(string message){try{if(logPath!=null)File.AppendAllText(logPath,DateTime.Now.ToString("s") + " " + message + Environment.NewLine);}catch(Exception){}}

        async Task BeginInstall()
        {
            busy=true;
            cancelTimer.Start();
            string extracted=null;
            try
            {
                var root=testRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Brisaria\\Managed Backup Setup");
                Directory.CreateDirectory(root);
                // The file name combines the local time to the second with the process id, so runs
                // started in the same second still get separate logs.
                logPath=Path.Combine(root,"Setup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Process.GetCurrentProcess().Id+".log");
                logLink.Visible=true;
                Log("ValriVio " + Assembly.GetExecutingAssembly().GetName().Version + " started. Payload SHA256=" + Payload.Hash);
                // The scan runs off the UI thread, and the await resumes on the UI thread, so the
                // later SetText calls can touch the controls.
                var inventory = await Task.Run(scan);
                Log(inventory.Detail);
                CheckCancellation();
                if(inventory.AlreadyInstalled)
                    Finish(0,"Already installed","Brisaria Managed Backup is already installed on this computer.\r\n\r\nSetup will close automatically in a few seconds.","Success · No installation was needed");
                else if(!inventory.CanInstall)
                    Finish(1,"Installation paused","Setup could not read the Windows Installed Apps list.\r\n\r\nOpen the setup log for details, or contact Brisaria for help.","No installer was started");
                else
                {
                    SetText("Preparing your backup","Please keep this window open. Setup needs an internet connection to download the backup client.","Verifying the installation package");
                    // The returned path is kept in extracted so the finally block can delete the
                    // file and its folder.
                    extracted = await Task.Run(()=>extract(root));
                    CheckCancellation();
                    // Scans again after extraction, because an installation may have appeared
                    // meanwhile; an unreadable list here is treated as an error rather than a
                    // pause.
                    inventory = await Task.Run(scan);
                    Log("Pre-launch check: " + inventory.Detail);
                    CheckCancellation();
                    if(inventory.AlreadyInstalled)
                        Finish(0,"Already installed","Brisaria Managed Backup is already installed on this computer.","Success · No installation was needed");
                    else if(!inventory.CanInstall)
                        throw new InvalidOperationException("The Windows Installed Apps list could not be read before launch. No installer was started.");
                    else
                    {
                        SetText("Installing your backup","Brisaria Managed Backup is downloading and installing.\r\n\r\nPlease keep this window open until setup is complete.","Downloading and installing · This may take several minutes");
                        Log("Launching embedded installer with " + Payload.Arguments);
                        var code = await Task.Run(()=>run(extracted,Payload.Arguments,control));
                        Log("Vendor exit code: "+code);
                        // A failure recorded by the executor takes precedence over whatever exit
                        // code it returned.
                        if(control.Failure!=null)throw new VendorSetupException(control.Failure);
                        // Counts as cancelled on code 1602, a forced stop, or a cancellation with
                        // a code other than 0 or 3010. A cancellation that still returned 0 or
                        // 3010 goes on to verification.
                        if(code==1602||control.ForceRequested||(control.CancellationRequested&&code!=0&&code!=3010))Finish(1602,"Setup cancelled","Setup was stopped. If installation had already begun, some files may remain.\r\n\r\nContact Brisaria if setup needs attention before trying again.","Cancelled · Installation was not confirmed");
                        else
                        {
                        // The outcome rests on this scan. Registered with 0 or 1 gives 0;
                        // registered with 3010 gives 3010; registered with any other code is an
                        // error; not registered after a cancellation gives 1602; not registered
                        // otherwise is an error.
                        var after = await Task.Run(scan);
                        Log("Post-install check: " + after.Detail);
                        if(!after.AlreadyInstalled&&control.CancellationRequested)Finish(1602,"Setup cancelled","Setup was cancelled. Contact Brisaria if setup needs attention before trying again.","Cancelled · Installation was not confirmed");
                        else if(!after.AlreadyInstalled&&code!=0&&code!=3010)throw new InvalidOperationException("The backup installer returned error "+code+" and the backup app was not found in Windows Installed Apps. No automatic retry was attempted.");
                        else if(!after.AlreadyInstalled)throw new InvalidOperationException("The installer finished, but the backup app was not found in Windows Installed Apps. Contact Brisaria before running setup again.");
                        else if(code!=0&&code!=3010&&code!=1)throw new InvalidOperationException("The backup installer returned error "+code+". The backup app is registered, but setup needs review. No automatic retry was attempted.");
                        else
                        {
                            if(code==1)Log("SUCCESS: Backup app registered in Windows Installed Apps despite vendor bootstrapper exit code 1. Wrapper returns success (0).");
                            Finish(code==3010?3010:0,"Installation complete","Brisaria Managed Backup is installed.\r\n\r\n"+(code==3010?"Restart this computer to finish setup.":"Open the backup client to finish your account setup."),code==3010?"Success · Restart required":"Success · Your backup client is ready");
                        }
                        }
                    }
                }
            }
            catch(OperationCanceledException){Finish(1602,"Setup cancelled","Setup was cancelled before installation started.","Cancelled · No installer was started");}
            catch(VendorSetupException exception){Log(exception.ToString());Finish(1,"Download failed",ShortFailure(exception.Message)+"\r\n\r\nOpen the setup log for details, or contact Brisaria for help.","Download failed · Installation was not confirmed");}
            catch(Exception exception){Log(exception.ToString());Finish(1,"Setup needs attention",exception.Message+"\r\n\r\nOpen the setup log for details, or contact Brisaria for help.","Setup stopped · No automatic retry");}
            finally{if(extracted!=null){try{File.Delete(extracted);Directory.Delete(Path.GetDirectoryName(extracted),false);}catch(Exception cleanup){Log("Payload cleanup: " + cleanup.Message);}}}
        }

        /// <summary>
        /// The exit code for the caller; it stays 1 until Finish runs.
        /// </summary>
        internal int Result { get { return result; } }
        internal bool IsBusy { get { return busy; } }
        internal BrandButton ActionButton { get { return action; } }
        /// <summary>
        /// The polling timer is disposed with the form; the one-shot close timer disposes itself
        /// inside its own tick handler.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)cancelTimer.Dispose();base.Dispose(disposing);}
    }
}
