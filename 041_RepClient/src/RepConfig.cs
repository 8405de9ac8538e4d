using System;
using System.Collections.Generic;
using NetworkLayer.Utilitaires;

namespace RepClient
{
    /// <summary>
    /// Configuration d'un service de réplication : son port d'écoute, ses accès à la base
    /// (lecture-écriture, lecture seule) et le répertoire des outils de sauvegarde de la base.
    /// </summary>
    public class RepConfig
    {
        /// <summary>
        /// Un utilisateur admis par le service : son mot de passe n'est gardé que par son empreinte MD5
        /// (hexadécimale), la clef du défi de connexion.
        /// </summary>
        public class Utilisateur
        {
            public string Login = "";
            public string PasswordMD5 = "";
            public int No_Profil = 0;
            public TokenKind ProfilToken = TokenKind.None;
            /// <summary>Droits au format texte de IOLicence.Rights</summary>
            public string Rights = "";
        }

        /// <summary>Seule la première entrée active du fichier est démarrée.</summary>
        public bool Active = true;
        /// <summary>Adresse d'écoute ("" : toutes)</summary>
        public string ListenAddress = "";
        public short ListenPort = 3000;
        public VNWURL SQLServerURL = new VNWURL();
        public VNWURL SQLServerROURL = new VNWURL();
        /// <summary>Répertoire bin du serveur PostgreSQL (pg_dump, psql...), finissant par un séparateur.</summary>
        public string BddSaveUtilities = "";
        /// <summary>Certificat du service avec sa clef privée (PKCS#12, sans mot de passe)</summary>
        public string CertificateFile = "";
        /// <summary>Zone d'échange des fichiers du service</summary>
        public string ZonePath = "";
        /// <summary>Répertoire des fichiers de licence du service (server-keys.xml)</summary>
        public string LicencePath = "";
        /// <summary>Serveur de licences que le service interroge au démarrage ("" : aucun)</summary>
        public string LicenceServerURL = "";
        /// <summary>Serveur de courriel du service (smtp://utilisateur:motdepasse@hôte:port, smtps pour TLS) et expéditeur de ses messages</summary>
        public VNWURL MailServerURL = new VNWURL();
        public string MailFrom = "";
        /// <summary>Passerelle HTTP des SMS du service</summary>
        public VNWURL SmsGatewayURL = new VNWURL();
        public string NoMagasin = "";
        public int NUR = 0;
        public Utilisateur[] Users = new Utilisateur[0];
        /// <summary>Service maître (tête de réseau) ; faux pour un service secondaire</summary>
        public bool IsMasterRep = true;
        /// <summary>Adresses des services maîtres d'un service secondaire ("hôte[:port]", séparées par « ; »)</summary>
        public string MasterAddresses = "";

        public VNWURL[] GetMasterAddressesList()
        {
            List<VNWURL> Adresses = new List<VNWURL>();
            foreach (string H in MasterAddresses.Split(new char[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                VNWURL U = VNWURL.FromString(H.Contains("://") ? H : "vnw://" + H);
                if (U.Port == 0) U.Port = (ushort)RepStream.DefaultPort;
                Adresses.Add(U);
            }
            return Adresses.ToArray();
        }
    }
}
