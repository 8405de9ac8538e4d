/*
 * Copies counter files into a new temporary folder, either from FTP when the URL has a host or
 * from a local folder otherwise. It can then zip them into an archive, extracts any compressed
 * files, and calls the subclass's Lecture once for each matching file, with _File and _FileName
 * set first. The fetched names are kept in one dictionary, which drives both the archive and the
 * optional deletion of the originals at their source. The temporary folder is removed only when
 * every step before it has finished without throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RepGestionBase;
using TemplateObjet;
using logger;
using RepCommon;
using RepGestionBase.Replication;
using System.Data;
using NetworkLayer.Utilitaires;
using System.Text.RegularExpressions;
using System.IO;
using melnoZo.GestionCompter;
using ICSharpCode.SharpZipLib.Zip;
using mellaNia.Utilitaire;
using RepGestionSQL;
using NetworkLayer.Comm;
using TemplateObjet.API;
using RepGestionBase.Utilitaire;
using LoadResources;
using Port;

namespace melnoZo
{
    public abstract class ACompterFichier : ACompter
    {

        //Cache :

        /// <summary>
        /// Reader fichier
        /// </summary>
        protected StreamReader _File;

        /// <summary>
        /// Full path of the file being read. It is set just before each Lecture call, so subclasses
        /// can report which file a line came from.
        /// </summary>
        protected string _FileName = "";

        /// <summary>
        /// Static, so it is shared by every instance in the process. It grows by one for each
        /// archive, which gives archives made on the same day different names.
        /// </summary>
        private static int CptArchive = 0;

        /// <summary>
        /// Constructeur de lecteur de fichier de passage
        /// </summary>
        /// <param name="OptionCompter">Les options du compteur</param>
        /// <param name="ProgressTraitment">Le suivi du traitement</param>
        /// <param name="RepEnvironment">L'environement du replicateur</param>
        /// <param name="SqlConnection">La connexion SQL</param>
        public ACompterFichier(OptionCompter OptionCompter, ProgressTraitment ProgressTraitment, RepEnvironment RepEnvironment, IDbConnection SqlConnection)
            : base(OptionCompter, ProgressTraitment, RepEnvironment, SqlConnection)
        {
        }

        public void AddLog(string Info, TypeLogApplicatif TypeLogApplicatif)
        {
        }

        /// <summary>
        /// Mets les fichiers de passage en local
        /// </summary>
        protected override void VaChercher()
        {
            try
            {
                Dictionary<string, string> compterFile = new Dictionary<string,string>();

                //Création du dossier temporaire
                string dossierTemporaire = _RepEnvironment.Daemon.GetNewTmpFilename();
                // If the temporary path already exists, it is deleted and then recreated, so files
                // left from an earlier run are not read again.
                DirectoryInfo dossierInfo = null;
                if (Directory.Exists(dossierTemporaire))
                {
                    dossierInfo = new DirectoryInfo(dossierTemporaire);
                    Message(LoadPack.StringFormat("Suppression des fichiers temporaires dans le dossier {0}", dossierTemporaire));
                    IOPlus.DeleteDossier(dossierTemporaire);
                }
                dossierInfo = Directory.CreateDirectory(dossierTemporaire);
                Message(LoadPack.StringFormat("Création du dossier {0}", dossierTemporaire));

                // A non-empty host selects FTP. Otherwise URL.Path is treated as a local
                // directory.
                if (_OptionCompter.URL.Host != "")
                {
                    FtpClient ftp = new FtpClient(_RepEnvironment.Daemon.Config.Proxy);
                    ftp.URL = _OptionCompter.URL;
                    ftp.Login(_ProgressTraitment);
                    try
                    {
                        // NameFiles holds masks separated by ';'. Each mask is tested against the
                        // whole remote listing.
                        string[] files = _OptionCompter.NameFiles.Split(new char[] { ';' });
                        string[] l = ftp.GetFileList(_ProgressTraitment);
                        foreach (string file in files)
                        {
                            Regex regexmask = new Regex(("^" + file + "$").Replace("?", "(.)").Replace("*", "(.*)"));
                            foreach (string item in l)
                            {
                                // FTP names are matched case-sensitively, exactly as listed. The
                                // dictionary check means a file matched by two masks is downloaded
                                // only once.
                                if (regexmask.IsMatch(item) && !compterFile.ContainsKey(item))
                                {
                                    // For FTP, the key is the remote name and the value stays
                                    // empty. Later steps use the key both as the local file name
                                    // and as the remote name to delete.
                                    compterFile.Add(item, "");
                                    Message(LoadPack.StringFormat("Téléchargement du fichier : {0}", item));
                                    ftp.Download(_ProgressTraitment, item, dossierTemporaire.TrimEnd(new char[]{Path.DirectorySeparatorChar}) + Path.DirectorySeparatorChar + item);
                                }
                            }
                        }
                    }
                    finally
                    {
                        ftp.Close();
                    }
                }
                else
                {
                    // This changes the shared options in place: '/' becomes the platform separator
                    // and the trailing separator is trimmed.
                    _OptionCompter.URL.Path = _OptionCompter.URL.Path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(new char[]{Path.DirectorySeparatorChar});
                    string[] files = _OptionCompter.NameFiles.Split(new char[] {';'});
                    FileInfo[] l = new DirectoryInfo(_OptionCompter.URL.Path).GetFiles();
                    foreach (string file in files)
                    {
                        // Local matching lowercases both the mask and the file names, so case is
                        // ignored. The key is the lowercased name and the value keeps the original
                        // name for deletion.
                        Regex regexmask = new Regex(("^" + file.ToLower() + "$").Replace("?", "(.)").Replace("*", "(.*)"));
                        foreach (FileInfo item in l)
                        {
                            if (regexmask.IsMatch(item.Name.ToLower()) && !compterFile.ContainsKey(item.Name.ToLower()))
                            {
                                compterFile.Add(item.Name.ToLower(), item.Name);
                                Message(LoadPack.StringFormat("Copie du fichier : {0}", item));
                                // The copy gets the lowercased name, so the archive and the later
                                // steps, which use the key, find it. An existing copy is
                                // overwritten.
                                item.CopyTo(dossierTemporaire.TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar + item.Name.ToLower(), true);
                            }
                        }
                    }
                }

                //Archive des fichiers
                if (_OptionCompter.Archive)
                {
                    string cheminArchive = "";
                    // With no archive path set, the folder is "Archive-" plus the licence name
                    // under the local application data folder.
                    if (_OptionCompter.CheminArchive != "")
                    {
                        cheminArchive = _OptionCompter.CheminArchive.Replace('/', Path.DirectorySeparatorChar);
                    }
                    else
                    {
                        cheminArchive = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar + "Archive-" + _RepEnvironment.Daemon.Licence.Name;
                    }
                    if (!Directory.Exists(cheminArchive))
                    {
                        Directory.CreateDirectory(cheminArchive);
                        Message(LoadPack.StringFormat("Création du dossier {0}", cheminArchive));
                    }
                    // The short date and the counter go into the name, with '/' and ':' turned
                    // into '.' so they are valid in a file name. For example, a date shown as
                    // dd/MM/yyyy becomes dd.MM.yyyy.
                    string nomArchive = cheminArchive.TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar + LoadPack.StringFormat("Archive-{0:d}-{1}.zip", DateTime.Now, CptArchive++).Replace('/', '.').Replace(':', '.');
                    Message(LoadPack.StringFormat("Création de l'archive : {0}", nomArchive));
                    using (FileStream archive = new FileStream(nomArchive, FileMode.Create))
                    {
                        using (ZipSecurizedArchive zip = new ZipSecurizedArchive(archive))
                        {
                            zip.Password = null;

                            // The archive is built before decompression, so it holds the files as
                            // they were fetched, each stored under its dictionary key.
                            foreach (string item in compterFile.Keys)
                            {
                                zip.AddFile(dossierTemporaire.TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar + item, item);
                            }
                        }
                    }
                }

                //Décompression des fichiers compressés
                List<string> filesDecompresser;
                filesDecompresser = new List<string>();
                // Extraction happens before filtering, so files taken out of compressed ones also
                // become candidates for Lecture. The list starts empty and is used here only for
                // logging.
                mellaNia.Utilitaire.Extracteur.DecompressionLocal(dossierTemporaire, compterFile, filesDecompresser);
                foreach (string item in filesDecompresser)
                {
                    Message(LoadPack.StringFormat("Extraction de {0}", item));
                }

                //Recherche correspondance type de fichiers
                FileSystemInfo[] files2 = dossierInfo.GetFileSystemInfos();
                // An empty filter is replaced with "*", which matches every name after
                // translation. This also changes the shared options.
                if (_OptionCompter.TypeFichier == "")
                {
                    _OptionCompter.TypeFichier = "*";
                }
                // Wildcards are turned into a regex: "?" becomes "(.)" and "*" becomes "(.*)". For
                // example, "pas?.csv" gives "^pas(.).csv$". Names are compared in lower case.
                Regex regex = new Regex(("^" + _OptionCompter.TypeFichier.ToLower() + "$").Replace("?", "(.)").Replace("*", "(.*)"));
                foreach (FileSystemInfo file in files2)
                {
                    // Only entries directly in the temporary folder are checked, and directories
                    // are skipped.
                    if ((file.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                    {
                        if (regex.IsMatch(file.Name.ToLower()))
                        {
                            //On lit le fichier
                            _FileName = file.FullName;
                            // Each file is read as ASCII and closed in the finally block even if
                            // Lecture throws. An exception from Lecture still stops the loop and
                            // leaves this method.
                            _File = new StreamReader(file.FullName, System.Text.Encoding.ASCII);
                            try
                            {
                                Lecture();
                            }
                            finally
                            {
                                _File.Close();
                            }
                        }
                    }
                }

                //Supprimer les fichiers d'origine
                if (_OptionCompter.DeleteServeur)
                {
                    // This is reached only after every file has been read. If an earlier step
                    // throws, the originals stay at the source.
                    if (_OptionCompter.URL.Host != "")
                    {
                        // A new FTP session is opened because the download session was closed.
                        // Each dictionary key is the remote name as it was listed.
                        FtpClient ftp = new FtpClient(_RepEnvironment.Daemon.Config.Proxy);
                        ftp.URL = _OptionCompter.URL;
                        ftp.Login(_ProgressTraitment);
                        try
                        {
                            foreach (string item in compterFile.Keys)
                            {
                                ftp.DeleteRemoteFile(_ProgressTraitment, item);
                            }
                        }
                        finally
                        {
                            ftp.Close();
                        }
                    }
                    else
                    {
                        _OptionCompter.URL.Path = _OptionCompter.URL.Path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(new char[] { Path.DirectorySeparatorChar });
                        foreach (string item in compterFile.Keys)
                        {
                            // La suppression prend le nom d'origine gardé en valeur (la clé est en minuscules).
                            File.Delete(_OptionCompter.URL.Path.TrimEnd(new char[] {Path.DirectorySeparatorChar}) + Path.DirectorySeparatorChar + compterFile[item]);
                        }
                    }
                }
                // This is reached only on success. After an exception the temporary folder is left
                // in place, and it is cleared when the same path is reused.
                IOPlus.DeleteDossier(dossierInfo);
            }
            finally
            {
            }
        }
    }
}
