/*
 * Runs the scheduled import of sales files. Run builds one IEReplicateur for the whole run, with
 * its log writer and profile. For each sales file type in the configuration, it asks _Fichiers for
 * the matching files and passes each one to a new IVente importer. _Fichiers either lists the
 * local folder URL.Path or downloads the matching files over FTP into a temporary folder, which
 * Run deletes at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;

using TemplateObjet;
using RepGestionBase;
using norroZo.Utilitaire;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepGestionBase.Utilitaire;
using mellaNia.Common;

namespace mellaNia.TacheCron
{
    /// <summary>
    /// Importation planifiée des fichiers du référencier No_Param_Referencier : les fichiers des ventes (types de
    /// fichier des lignes TImp.Vente de TypeFileImport, quand TypeImportations comprend les ventes) sont pris dans le
    /// dossier URL.Path, ou par FTP quand l'URL donne un hôte, puis importés (IVente) ; le journal est écrit.
    /// </summary>
    public class TacheCronImportation : CronTacheWithArgs<CronArgsImportation>
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            mellaNia.Utilitaire.IEReplicateur IEReplicateur = new mellaNia.Utilitaire.IEReplicateur(ctx.ProgressTraitment, ctx.SqlConnection, ctx.RepEnvironment, _Configuration.No_Param_Referencier);
            IEReplicateur.LogWriter = new LogWriter(LoadPack.StringFormat("Importation automatique"), TypeLogApplicatif.TacheCron, ctx.Pool.BaseSchema);
            IEReplicateur.No_Profil = NoProfil;
            string Dossier = ctx.Daemon.GetNewTmpFilename();
            try
            {
                // TypeImportations is a flag set, hence the bitwise test. An empty TypeFile means
                // every file (mask "*").
                if ((_Configuration.TypeImportations & TImp.Vente) != 0)
                    foreach (CronArgsImportation.ImportFile Type in _Configuration.TypeFileImport)
                        if (Type.TImp == TImp.Vente)
                            foreach (string Fichier in _Fichiers(ctx, Dossier, Type.TypeFile == "" ? "*" : Type.TypeFile))
                                new mellaNia.Importateur.IVente(IEReplicateur, ctx.UserParam, IEReplicateur.OptionImp, _Configuration.No_Param_Referencier, _Configuration.ForceMaj,
                                    _Configuration.No_Sous_Famille, _Configuration.UpdateExistant, _Configuration.No_Vendeur, _Configuration.ForcerMonnaies,
                                    _Configuration.No_Monnaies, _Configuration.SansModifStock).Importation(ctx.ProgressTraitment, Fichier);
            }
            catch (Exception ex)
            {
                // Line errors are caught inside Importation, so an exception reaching here comes
                // from a whole file or from FTP. It ends the loop, and the remaining files are
                // skipped.
                IEReplicateur.WriteException(ex);
            }
            finally
            {
                // The log is written and the folder removed even after an exception. The folder
                // only exists when FTP was used.
                IEReplicateur.WriteLog(ctx.ProgressTraitment);
                if (Directory.Exists(Dossier))
                    IOPlus.DeleteDossier(Dossier);
            }

            // Failure follows the worst level reached in the log, so errors logged without an
            // exception also fail the task.
            if (IEReplicateur.LogWriter.NiveauErreur >= Typeligne.Erreur)
                OutArgs.IsError = true;
        }

        /// <summary>
        /// Les fichiers répondant au masque : ceux du dossier URL.Path, ou, l'URL donnant un hôte, ceux du serveur FTP
        /// téléchargés dans Dossier.
        /// </summary>
        private List<string> _Fichiers(ContexteReplicateur ctx, string Dossier, string Masque)
        {
            List<string> Fichiers = new List<string>();
            // No host in the URL means the files are read from a local or shared folder path.
            if (string.IsNullOrEmpty(_Configuration.URL.Host))
            {
                Fichiers.AddRange(Directory.GetFiles(_Configuration.URL.Path, Masque));
                // Directory.GetFiles promises no order, so sorting by ordinal name makes the
                // import order repeatable.
                Fichiers.Sort(StringComparer.Ordinal);
                return Fichiers;
            }
            // The temporary folder is created only when files must be downloaded.
            Directory.CreateDirectory(Dossier);
            FtpClient ftpClient = new FtpClient(ctx.Daemon.Config.Proxy);
            ftpClient.URL = _Configuration.URL;
            ftpClient.Login(ctx.ProgressTraitment);
            try
            {
                // Files are imported in the order the server lists them, unsorted, unlike local
                // files.
                foreach (string Nom in ftpClient.GetFileList(ctx.ProgressTraitment, Masque))
                {
                    ftpClient.Download(ctx.ProgressTraitment, Nom, Path.Combine(Dossier, Nom));
                    Fichiers.Add(Path.Combine(Dossier, Nom));
                }
            }
            finally
            {
                // The connection is closed even if a download fails; the exception then reaches
                // Run.
                ftpClient.Close();
            }
            return Fichiers;
        }
    }
}
