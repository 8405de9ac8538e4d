/*
 * Downloads a chosen release into the zone's updates folder, prepares its access rights, then
 * stops and starts the local service. OnUserInterfaceLaunch allows this only on the master service
 * with a licence loaded, and hands the licence to the version chooser form.
 * OnUserInterfaceLaunched stores the chosen version, which Run uses both in the download query and
 * in the folder path.
 */
using System;
using System.Windows.Forms;

using TemplateObjet;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepClient;
using RepCommon;
using RepGestionBase;
using RepDaemon.Utilitaires;

namespace TechUtils.Utilitaires
{
    public class ReleaseInstall : IUtilitaires
    {

        /// <summary>
        /// Empty until OnUserInterfaceLaunched copies the form's choice; Run relies on that call
        /// having happened first.
        /// </summary>
        private string _ReleaseToInstall = "";

        public override string ToString()
        {
            return "Installation de versions Polaris";
        }
        public override Form OnUserInterfaceLaunch()
        {
            if (!Configuration.IsMasterRep)
            {
                throw new Exception("Cet utilitaire ne concerne que le service TLR. Vous semblez souhaiter l'utiliser sur un service secondaire ?!");
            }
			if(Licence == null)
			{
                throw new Exception("Cet utilitaire à besoin de la licence pour fonctionner !");
			}

            return new InterfaceUtiltaires.ReleaseChooser(Licence);
        }
        public override string OnUserInterfaceLaunched(Form InterfaceUtilisateur)
        {
            InterfaceUtiltaires.ReleaseChooser f = (InterfaceUtiltaires.ReleaseChooser)InterfaceUtilisateur;
            _ReleaseToInstall = f.ChoosenVersion;
            return base.OnUserInterfaceLaunched(InterfaceUtilisateur);
        }

        public override void Run(ProgressTraitment Traitment)
        {
            Log("Téléchargement de la version en cours", LogType.Infos);

            HttpClient client = new HttpClient();
            Traitment.Stats.AddStep(new ProgressStep("Téléchargement de la version en cours", "Téléchargement de la version en cours", true));
            // The handler is attached only around the download so its progress percentages are
            // logged; removing it with a new delegate works because delegates to the same method
            // on the same object compare equal.
            Traitment.Stats.ChangeGeneralProgression += new ProgressStats.ChangeGeneralProgressionEventHandler(Stats_ChangeGeneralProgression);
            client.Download(Traitment, "https://files.example/download.php?v=" + _ReleaseToInstall, Configuration.ZonePath + "updates", true, 10);

			// The downloaded version is expected under updates\ followed by the version name,
			// built with a Windows separator.
			GestionMiseAJour.PrepareACLForUpdate(Configuration.ZonePath + "updates\\"+ _ReleaseToInstall);

            Traitment.Stats.ChangeGeneralProgression -= new ProgressStats.ChangeGeneralProgressionEventHandler(Stats_ChangeGeneralProgression);
            Log("Téléchargement OK", LogType.Infos);

            string servicename = ServiceUtils.GetRepService();

            Log("Arrêt du service", LogType.Infos);

            ServiceUtils.StopService(servicename);

            Log("Redémarrage du service", LogType.Infos);

            // Stopping and then starting the same service name restarts it after the download.
            ServiceUtils.StartService(servicename);

        }

        void Stats_ChangeGeneralProgression(ProgressStats Stats, int Percent)
        {
            Log("Téléchargement accompli à "+Percent.ToString() + "%", LogType.Infos);
        }
    }
}
