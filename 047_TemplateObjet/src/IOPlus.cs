using System.IO;

namespace TemplateObjet
{
    public static class IOPlus
    {
        /// <summary>Supprime le dossier et tout son contenu, fichiers en lecture seule compris ; un dossier absent est ignoré.</summary>
        public static void DeleteDossier(string Dossier)
        {
            if (!Directory.Exists(Dossier)) return;
            foreach (string f in Directory.GetFiles(Dossier, "*", SearchOption.AllDirectories))
                File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(Dossier, true);
        }

        /// <summary>Supprime le dossier et tout son contenu (DeleteDossier(string))</summary>
        public static void DeleteDossier(DirectoryInfo Dossier)
        {
            DeleteDossier(Dossier.FullName);
        }
    }
}
