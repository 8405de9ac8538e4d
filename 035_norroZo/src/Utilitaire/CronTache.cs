using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using LoadResources;
using NetworkLayer.Utilitaires;
using norroZo.IMail;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionBase.Utilitaire.IMessage;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Tâche automatisée exécutée par le service de réplication : Execute lance Run dans un contexte du service,
    /// écrit son journal applicatif (sauf DontCreateAutoLog) et envoie le compte rendu aux destinataires quand la
    /// tâche échoue, quand son journal atteint LogSendTrigger, ou toujours avec SendMailReport.
    /// </summary>
    public abstract class CronTache
    {
        /// <summary>
        /// Résultat d'une exécution : en erreur ou non, message et pièces jointes du compte rendu.
        /// </summary>
        public class CronTacheRunOutArgs
        {
            public bool IsError;
            public string Message = "";
            public List<UMessageAttachment> Attachments = new List<UMessageAttachment>();
        }

        /// <summary>
        /// Avancement de l'envoi d'un fichier (SendFiles)
        /// </summary>
        public class UploadProgressEventArgs : EventArgs
        {
            public string FileName = "";
            public float PercentProgress;
        }

        public delegate void UploadProgressEventHandler(CronTache Tache, UploadProgressEventArgs Args);

        public event UploadProgressEventHandler UploadProgress;

        /// <summary>Le profil pour lequel la tâche est planifiée</summary>
        public string NoProfil = "";
        /// <summary>Date de la dernière exécution réussie (MinValue s'il n'y en a pas eu)</summary>
        public DateTime LastExecution = DateTime.MinValue;
        public CronTabOptions Flags = CronTabOptions.None;

        /// <summary>Nom du journal de la tâche</summary>
        public virtual string LogName { get { return GetType().Name; } }
        /// <summary>La tâche écrit dans le journal du contexte (ctx.Logs), repris dans son journal applicatif</summary>
        public virtual bool ModernLog { get { return false; } }
        /// <summary>Niveau (Typeligne) du journal à partir duquel le compte rendu est envoyé</summary>
        public virtual int LogSendTrigger { get { return (int)Typeligne.Erreur; } }

        /// <summary>La tâche elle-même, vue comme tâche de base</summary>
        protected CronTache CronTacheBase { get { return this; } }

        protected abstract void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs);

        /// <summary>
        /// Lit le paramétrage XML de la tâche
        /// </summary>
        protected virtual void LoadConfiguration(string Configuration) { }

        /// <summary>
        /// Exécute la tâche : une exception de Run la met en erreur avec son texte. Le compte rendu part vers
        /// Destinataires (adresses séparées par « ; » ou « , »).
        /// </summary>
        public CronTacheRunOutArgs Execute(ContexteReplicateur ctx, string Configuration, string Destinataires)
        {
            CronTacheRunOutArgs OutArgs = new CronTacheRunOutArgs();
            try
            {
                LoadConfiguration(Configuration);
                Run(ctx, OutArgs);
            }
            catch (Exception ex)
            {
                OutArgs.IsError = true;
                OutArgs.Message = (OutArgs.Message ?? "") + (string.IsNullOrEmpty(OutArgs.Message) ? "" : "\n") + ex.ToString();
            }
            LogWriter Log = new LogWriter(LoadPack.StringFormat("Tâche automatisée {0}", LogName), TypeLogApplicatif.TacheCron, ctx.Pool.BaseSchema);
            if (ModernLog)
                foreach (logger.ULog.Entry Entree in ctx.Logs.Entries)
                    Log.Add(Entree.Message, Entree.Niveau == logger.ULog.Niveau.Error ? Typeligne.Erreur : Entree.Niveau == logger.ULog.Niveau.Warning ? Typeligne.Warning : Typeligne.Information);
            if (!string.IsNullOrEmpty(OutArgs.Message)) Log.Add(OutArgs.Message, OutArgs.IsError ? Typeligne.Erreur : Typeligne.Information);
            else if (OutArgs.IsError) Log.Add(LoadPack.Translate("La tâche s'est terminée en erreur"), Typeligne.Erreur);
            if ((Flags & CronTabOptions.DontCreateAutoLog) == 0)
                ctx.SendToReplicateur(Log.InstructionsWrite());
            if (OutArgs.IsError || (Flags & CronTabOptions.SendMailReport) != 0 || (int)Log.NiveauErreur >= LogSendTrigger)
            {
                string Sujet = LoadPack.StringFormat(OutArgs.IsError ? "Tâche automatisée {0} en erreur" : "Tâche automatisée {0} terminée", LogName);
                _Envoyer(Destinataires, "", Sujet, Log.GenerationHtml(ctx.UserParam, true), OutArgs.Attachments);
            }
            if (!OutArgs.IsError) LastExecution = DateTime.Now;
            return OutArgs;
        }

        private static string[] _Adresses(string Adresses)
        {
            return (Adresses ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Envoie un courriel HTML par le serveur de courriel du service (UMessageMAIL.Server), de Expediteur
        /// (vide : celui du service).
        /// </summary>
        private static void _Envoyer(string Destinataires, string Expediteur, string Sujet, string Html, List<UMessageAttachment> Pieces)
        {
            string[] Adresses = _Adresses(Destinataires);
            if (Adresses.Length == 0) return;
            VNWURL Serveur = UMessageMAIL.Server;
            if (Serveur == null || string.IsNullOrEmpty(Serveur.Host) || (string.IsNullOrEmpty(UMessageMAIL.From) && string.IsNullOrEmpty(Expediteur)))
                throw new InvalidOperationException(LoadPack.Translate("Aucun serveur de courriel n'est configuré sur le service !"));
            using (SmtpClient Client = new SmtpClient(Serveur.Host, Serveur.Port > 0 ? Serveur.Port : 25))
            using (MailMessage Mail = new MailMessage())
            {
                Client.EnableSsl = Serveur.Protocol.ToLower() == "smtps";
                if (Serveur.User != "") Client.Credentials = new NetworkCredential(Serveur.User, Serveur.Password);
                Mail.From = new MailAddress(string.IsNullOrEmpty(Expediteur) ? UMessageMAIL.From : Expediteur);
                foreach (string Adresse in Adresses) Mail.To.Add(Adresse.Trim());
                Mail.Subject = Sujet;
                Mail.Body = Html;
                Mail.IsBodyHtml = true;
                foreach (UMessageAttachment Piece in Pieces) Mail.Attachments.Add(Piece.ToMailAttachment());
                Client.Send(Mail);
            }
        }

        private void _Progression(string Nom, float Pourcentage)
        {
            if (UploadProgress != null) UploadProgress(this, new UploadProgressEventArgs { FileName = Nom, PercentProgress = Pourcentage });
        }

        /// <summary>
        /// Remet les fichiers produits (Fichiers, sous les noms Noms) : déposés à URL (ftp : sur le serveur, sinon
        /// dans le dossier URL.Path) quand elle est renseignée, et joints au courriel Sujet / Html envoyé aux
        /// adresses EmailAddress. Compresser les réunit dans une seule archive zip ; AvertirProfil laisse en plus
        /// le message au profil NoProfil (messagerie interne).
        /// </summary>
        protected void SendFiles(ContexteReplicateur ctx, VNWURL URL, string EmailAddress, string NoProfil, string Expediteur, string Sujet, string Html,
                                 string[] Fichiers, string[] Noms, bool Compresser, bool AvertirProfil)
        {
            string Archive = null;
            try
            {
                if (Compresser && Fichiers.Length > 0)
                {
                    Archive = ctx.Daemon.GetNewTmpFilename();
                    using (FileStream Flux = File.Create(Archive))
                    using (ZipSecurizedArchive Zip = new ZipSecurizedArchive(Flux))
                        for (int i = 0; i < Fichiers.Length; i++) Zip.AddFile(Fichiers[i], Noms[i]);
                    Fichiers = new string[] { Archive };
                    Noms = new string[] { Path.GetFileNameWithoutExtension(Noms[0]) + ".zip" };
                }
                if (URL != null && (URL.Host != "" || URL.Path != ""))
                {
                    if (URL.Host != "")
                    {
                        FtpClient Ftp = new FtpClient(ctx.Daemon.Config.Proxy);
                        Ftp.URL = URL;
                        Ftp.Login(ctx.ProgressTraitment);
                        try
                        {
                            for (int i = 0; i < Fichiers.Length; i++)
                            {
                                _Progression(Noms[i], 100f * i / Fichiers.Length);
                                Ftp.Upload(ctx.ProgressTraitment, Fichiers[i], Noms[i]);
                            }
                        }
                        finally
                        {
                            Ftp.Close();
                        }
                    }
                    else
                    {
                        string Dossier = URL.Path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                        Directory.CreateDirectory(Dossier);
                        for (int i = 0; i < Fichiers.Length; i++)
                        {
                            _Progression(Noms[i], 100f * i / Fichiers.Length);
                            File.Copy(Fichiers[i], Path.Combine(Dossier, Noms[i]), true);
                        }
                    }
                    _Progression("", 100f);
                }
                List<UMessageAttachment> Pieces = new List<UMessageAttachment>();
                for (int i = 0; i < Fichiers.Length; i++) Pieces.Add(UMessageAttachment.CreateFromFile(Fichiers[i], Noms[i], null, false));
                _Envoyer(EmailAddress, Expediteur, Sujet, Html, Pieces);
                if (AvertirProfil && !string.IsNullOrEmpty(NoProfil))
                {
                    UMessage Message = new UMessage { Subject = Sujet, BigBody = Html };
                    Message.AddRecipient("imsg:" + NoProfil);
                    ctx.EnqueueWork(Message);
                }
            }
            finally
            {
                if (Archive != null) File.Delete(Archive);
            }
        }
    }
}
