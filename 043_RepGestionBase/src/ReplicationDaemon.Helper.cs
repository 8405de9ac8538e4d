using logger;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>Sessions destinataires d'une notification du service</summary>
    public enum SessionType
    {
        Toutes = 0,
        /// <summary>Sessions des administrateurs</summary>
        Admin = 1
    }

    public partial class ReplicationDaemon
    {
        /// <summary>Diffuse une notification (nom, message) aux sessions du type donné</summary>
        public delegate void NoticeDiffuseur(string Tag, string Message, SessionType Sessions);

        /// <summary>Journal du service</summary>
        public ULog Logs = ULog.AppLog.CreateLogOperation("Service de réplication");
        /// <summary>Diffusion vers les sessions réseau, posée par le service qui les tient (aucune sans lui)</summary>
        public NoticeDiffuseur Diffuseur;

        private ProgressTraitment _GeneralTraitment;

        /// <summary>
        /// Traitement général du service : celui des travaux de fond qui durent autant que lui (écoutes des sites),
        /// annulé à son arrêt (StopGeneralTraitment).
        /// </summary>
        public ProgressTraitment GetGeneralTraitment()
        {
            lock (this) return _GeneralTraitment ?? (_GeneralTraitment = new ProgressTraitment(Logs, "Service de réplication"));
        }

        /// <summary>Annule le traitement général : les travaux de fond s'arrêtent ; le suivant repart à neuf</summary>
        public void StopGeneralTraitment()
        {
            ProgressTraitment t;
            lock (this) { t = _GeneralTraitment; _GeneralTraitment = null; }
            if (t != null) t.UserCancel();
        }

        /// <summary>Notifie les sessions du type donné, s'il y a un service réseau pour le faire</summary>
        public void OptionalBroadCast(ProgressTraitment Traitment, string Tag, string Message, SessionType Sessions)
        {
            NoticeDiffuseur d = Diffuseur;
            if (d == null) return;
            Traitment.CancelCheck();
            d(Tag, Message, Sessions);
        }
    }
}
