/*
 * Lets an operator on a secondary service fetch the certificate of its supervising (master)
 * service and add it to the local list of allowed server certificates. OnUserInterfaceLaunch
 * refuses to run on the master or when no master address is configured, then shows the form.
 * OnUserInterfaceLaunched copies the form's choice into ChangeCertif, which Run reads. Run tries
 * each master address, asks it for "serverinfos", decodes the certificate from the answer and
 * passes it to AuthorizeCertificat, which appends it to server-keys.xml under the licence path.
 */
using System;
using System.Windows.Forms;

using TemplateObjet;
using LoadResources;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using RepClient;
using RepCommon;
using RepGestionBase;
using RepDaemon.Utilitaires;
using RepClient.RepMessaging;

namespace TechUtils.Utilitaires
{
    public class ChangementSuperviseur : IUtilitaires
    {
        /// <summary>
        /// Set from the form in OnUserInterfaceLaunched; when false, Run only logs the final
        /// message.
        /// </summary>
        private bool ChangeCertif;

        public override string ToString()
        {
            return "Changement du service superviseur...";
        }
        public override Form OnUserInterfaceLaunch()
        {
            // Run needs at least one master address to contact, so an empty MasterAddresses is
            // refused along with the master itself.
            if (Configuration.IsMasterRep || (Configuration.MasterAddresses == string.Empty))
            {
                throw new Exception("Cet utilitaire ne concerne que les services secondaires. Vous semblez souhaiter l'utiliser sur un service TLR !");
            }

            return new InterfaceUtiltaires.InterfaceChangementSuperviseur();
        }
        public override string OnUserInterfaceLaunched(Form InterfaceUtilisateur)
        {
            InterfaceUtiltaires.InterfaceChangementSuperviseur f = (InterfaceUtiltaires.InterfaceChangementSuperviseur)InterfaceUtilisateur;

            ChangeCertif = f.ChangeCertificat;

            return base.OnUserInterfaceLaunched(InterfaceUtilisateur);
        }
        /// <summary>
        /// Loads the existing list if server-keys.xml exists, otherwise starts from an empty list,
        /// adds the certificate, then rewrites the whole file. Any failure is rethrown as one
        /// exception that carries only the inner message.
        /// </summary>
        protected void AuthorizeCertificat(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            try
            {

                string certspath = Configuration.LicencePath + System.IO.Path.DirectorySeparatorChar + "server-keys.xml";
                RepServerCerts allowedCerts = null;
                if (System.IO.File.Exists(certspath))
                {
                    using (System.IO.Stream instr = System.IO.File.Open(certspath, System.IO.FileMode.Open))
                    {
                        allowedCerts = RepServerCerts.LoadFromXML(instr);
                        instr.Flush();
                    }
                }
                else
                {
                    allowedCerts = new RepServerCerts();
                }
                allowedCerts.Add(certificate);
                // FileMode.Create truncates the file, so the saved XML fully replaces the old
                // content; the read stream is already closed by this point.
                using (System.IO.Stream instr = System.IO.File.Open(certspath, System.IO.FileMode.Create))
                {
                    allowedCerts.SaveAsXML(instr);
                    instr.Flush();
                }

            }
            catch (Exception e)
            {
                throw new Exception(string.Format(LoadPack.String("Erreur durant l'autorisation du service superviseur : {0}"), e.Message));
            }
        }

        public override void Run(ProgressTraitment Traitment)
        {
            if (ChangeCertif)
            {
                Log("Obtention du nouveau certificat...", LogType.Titre);
                try
                {
                    RepStream client = new RepStream();
                    System.Security.Cryptography.X509Certificates.X509Certificate2 polarisCert = null;
                    try
                    {
                        OpenConfig oc = new OpenConfig();
                        // Certificate checking is turned off for this connection, since the
                        // server's certificate is what is being fetched and may not yet be
                        // allowed.
                        oc.ignore_certificate = true;
                        // Addresses are tried in order; the first one that answers with a
                        // decodable certificate ends the loop through break, and any exception
                        // from an address is swallowed so the next one is tried.
                        foreach (VNWURL url in Configuration.GetMasterAddressesList())
                        {
                            try
                            {
                                Log("Connexion au service superviseur...", LogType.Step);
                                client.Open(Traitment, url.Host, String.Empty, String.Empty, oc, url.Port);
                                Log("Rappatriement des informations du service..", LogType.Step);
                                RepMessage answer = client.Send(Traitment, VNWPacket.BuildQuery("serverinfos"));
                                if (answer.AnswerCode != RepAnswerCode.RepGenericSucceed)
                                    throw new RepException(answer);
                                RepServerInfos serverinfos = SerializableXml<RepServerInfos>.LoadFromXML(answer.StringDatas[0]);
                                Log("Certificat trouvé, décompression...", LogType.Infos);
                                // PEMCertificate is read as base64 of the certificate bytes.
                                polarisCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(serverinfos.PEMCertificate));
                                break;
                            }
                            catch
                            { }
                        }
                    }
                    finally
                    {
                        Log("Fermeture connexion service...", LogType.Step);
                        // The single client is closed once, after the loop, whichever address
                        // answered.
                        client.Close();
                    }
                    Log("Empreinte: " + polarisCert.Thumbprint, LogType.Infos);
                    Log("Sauvegarde...", LogType.Step);
                    AuthorizeCertificat(polarisCert);
                    Log("Obtention terminée !", LogType.Titre);
                }
                catch (Exception e)
                {
                    // Any error in fetching or saving lands here and is only logged, so Run still
                    // ends with the completion message.
                    Log("Erreur : " + e.Message, LogType.Infos);
                }
            }

            Log("Changement(s) terminé(s) !", LogType.Titre);
        }
    }
}
