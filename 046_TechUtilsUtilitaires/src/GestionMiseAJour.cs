using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TechUtils.Utilitaires
{
    /// <summary>
    /// Mises à jour téléchargées par le service de réplication.
    /// </summary>
    public static class GestionMiseAJour
    {
        /// <summary>
        /// Rend le fichier (ou le dossier) de mise à jour lisible et exécutable par les utilisateurs du poste, qui
        /// lancent l'installation : droit Lecture et exécution des Utilisateurs sous Windows, mode 755 ailleurs.
        /// </summary>
        public static void PrepareACLForUpdate(string Chemin)
        {
            Chemin = Chemin.Replace('\\', Path.DirectorySeparatorChar);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                using (Process Chmod = Process.Start(new ProcessStartInfo("chmod", "-R 755 \"" + Chemin + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    Chmod.WaitForExit();
                    if (Chmod.ExitCode != 0) throw new IOException(LoadResources.LoadPack.StringFormat("Droits non donnés sur «{0}»", Chemin));
                }
                return;
            }
            SecurityIdentifier Utilisateurs = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            if (Directory.Exists(Chemin))
            {
                DirectorySecurity Droits = Directory.GetAccessControl(Chemin);
                Droits.AddAccessRule(new FileSystemAccessRule(Utilisateurs, FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(Chemin, Droits);
            }
            else
            {
                FileSecurity Droits = File.GetAccessControl(Chemin);
                Droits.AddAccessRule(new FileSystemAccessRule(Utilisateurs, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
                File.SetAccessControl(Chemin, Droits);
            }
        }
    }
}
