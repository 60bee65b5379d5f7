// Stand-in for the vendor's installer of the backup client, which can't be had here. It is embedded as
// the VendorInstaller resource in its place. Started as "<path>" /verysilent /LANG=en /TASKS="EveryOne",
// it waits VENDOR_STANDIN_SECONDS seconds (2 when unset), standing for the client's download from a
// backup server, then registers the client in Windows Installed Apps and exits 0, or 1 when it can't.
using System;
using System.Threading;
using Microsoft.Win32;

static class VendorInstaller {
    static int Main(string[] args) {
        int seconds;
        if (!int.TryParse(Environment.GetEnvironmentVariable("VENDOR_STANDIN_SECONDS"), out seconds)) { seconds = 2; }
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        try {
            using (RegistryKey app = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZebisManagedBackupStandIn")) {
                app.SetValue("DisplayName", "Zebis Managed Backup");
                app.SetValue("DisplayVersion", "1.0.0");
            }
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine("Could not register the backup client: " + error.Message);
            return 1;
        }
    }
}
