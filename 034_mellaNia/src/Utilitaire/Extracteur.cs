using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace mellaNia.Utilitaire
{
    /// <summary>
    /// Outils des importations : ici, le dépliage des archives reçues.
    /// </summary>
    public partial class Extracteur
    {
        /// <summary>
        /// Déplie dans Dossier chaque archive zip de Fichiers (noms de fichiers de Dossier), puis la supprime ;
        /// les noms des fichiers sortis sont ajoutés à Decompresses quand il est donné. Les autres fichiers restent tels quels.
        /// </summary>
        public static void DecompressionLocal(string Dossier, Dictionary<string, string> Fichiers, List<string> Decompresses)
        {
            foreach (string Nom in new List<string>(Fichiers.Keys))
            {
                string Chemin = Path.Combine(Dossier, Nom);
                if (!EstUneArchive(Chemin))
                    continue;
                using (ZipFile Zip = new ZipFile(Chemin))
                {
                    foreach (ZipEntry Entree in Zip)
                    {
                        if (!Entree.IsFile)
                            continue;
                        string Sortie = Path.GetFileName(Entree.Name);
                        using (Stream Source = Zip.GetInputStream(Entree))
                        using (FileStream Cible = File.Create(Path.Combine(Dossier, Sortie)))
                            Source.CopyTo(Cible);
                        if (Decompresses != null)
                            Decompresses.Add(Sortie);
                    }
                }
                File.Delete(Chemin);
            }
        }

        /// <summary>
        /// Vrai pour un fichier qui commence par l'en-tête d'une archive zip (PK\x03\x04).
        /// </summary>
        private static bool EstUneArchive(string Chemin)
        {
            if (!File.Exists(Chemin))
                return false;
            byte[] Entete = new byte[4];
            using (FileStream F = File.OpenRead(Chemin))
                if (F.Read(Entete, 0, 4) < 4)
                    return false;
            return Entete[0] == 0x50 && Entete[1] == 0x4B && Entete[2] == 3 && Entete[3] == 4;
        }
    }
}
