/*
 * Extracts the installer embedded as a resource into a new directory whose access list grants only
 * administrators and the local system, then checks the written file's SHA-256 against the pinned
 * hash. Write returns the path only when that check passes and throws otherwise.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace AlroVel {
    internal static class Payload {
        internal const string Name = "acb-win-50015-backup.example-https-0O.exe";
        // Pinned because the embedded resource, not network content, is installed.
        internal const string Hash = "5A1ECB947435917E59C37F812BA9F2A6A0491ADA1B7A56E78ACDDF3BC01F975C";
        internal const string Arguments = "/verysilent /LANG=en /TASKS=\"EveryOne\"";

        internal static void Verify(Stream stream) {
            using (SHA256 sha = SHA256.Create()) {
                // The digest is rendered as uppercase hex with the dashes removed, so Hash must be
                // kept in that exact form.
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != Hash) {
                    throw new InvalidDataException("The embedded installer failed its integrity check.");
                }
            }
        }

        internal static string Write(string root) {
            // A random directory name gives each run its own location.
            string directory = Path.Combine(root, "Payload-" + Guid.NewGuid().ToString("N"));
            DirectorySecurity security = new DirectorySecurity();
            // Control the ACL before the payload is created. This avoids the race
            // of creating a writable directory and tightening it afterwards.
            security.SetAccessRuleProtection(true, false);
            foreach (WellKnownSidType sid in new[] {
                WellKnownSidType.BuiltinAdministratorsSid,
                WellKnownSidType.LocalSystemSid
            }) {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            Directory.CreateDirectory(directory, security);
            string path = Path.Combine(directory, Name);
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("VendorInstaller"))
            using (Stream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                source.CopyTo(target);
            }
            // The check reads back the file on disk, not the resource stream, so the bytes
            // verified are the bytes later run.
            using (FileStream stream = File.OpenRead(path)) {
                Verify(stream);
            }
            return path;
        }
    }
}
