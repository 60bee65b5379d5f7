/*
 * Entry point of a setup program: it rejects arguments unless --preview is among them, lets only
 * one instance run per machine through a named global mutex, shows InstallerWindow, and returns
 * the window's Result as the exit code.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Linq;

namespace AlroVel
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool isPreview = args.Contains("--preview");
            // An argument list without --preview exits with 1, while extra arguments next to
            // --preview are accepted.
            if (args.Length > 0 && !isPreview)
            {
                MessageBox.Show("Only --preview is supported. Preview never runs the installer.", "Brisaria Managed Backup");
                return 1;
            }
            bool created;
            using (Mutex mutex = new Mutex(true, @"Global\Brisaria.ManagedBackup.Setup", out created))
            {
                // created is false when another process already holds the mutex, so this instance
                // exits with 1618 and shows no window.
                if (!created)
                {
                    MessageBox.Show("ValriVio is already running.", "Brisaria Managed Backup");
                    return 1618;
                }
                try
                {
                    using (var form = new InstallerWindow(isPreview))
                    {
                        Application.Run(form);
                        return form.Result;
                    }
                }
                finally
                {
                    // Releasing in finally gives up the ownership taken at construction, even if
                    // the window throws.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
