using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

using IOLicence;
using LoadResources;
using logger;
using norroZo.IMail;
using norroZo.Utilitaire;
using PlugIns;
using RepCommon;
using RepDaemon.Utilitaires;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using RepClient;
using RepClient.RepMessaging;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace RepDaemon
{
    /// <summary>
    /// Le service de réplication (« le réplicateur ») : toute écriture passe par lui. Il écoute à l'adresse et
    /// au port de sa configuration, identifie ses utilisateurs, applique les lots d'instructions en base
    /// (dans une transaction) et exécute les tâches planifiées des plug-ins.
    /// </summary>
    public partial class RepDaemon : VNWDaemon
    {
        /// <summary>Répertoire des fichiers de configuration (finit par un séparateur)</summary>
        public static string _ConfPath = AppDomain.CurrentDomain.BaseDirectory;
        public static RepClient.Utilitaires.UpdateParams.ExecutingMethod _ExecutingMethod;

        public readonly string ConfigurationFile;
        public readonly RepConfig Config;
        public readonly ReplicationDaemon Daemon;
        /// <summary>Texte de la licence tenue par le service</summary>
        public readonly string LicenceString;
        public readonly ULog Logs = ULog.AppLog.CreateLogOperation("Réplication");
        /// <summary>Les tâches planifiées et leur fichier (repdcron.xml à côté de la configuration)</summary>
        public readonly TachesPlanifiees Taches;
        public readonly string FichierTaches;

        /// <summary>Version du protocole servie (celle des clients RepStream)</summary>
        public const int ProtocolVersion = 3;

        private static readonly XmlSerializer _NoReturnsXml = new XmlSerializer(typeof(NoReturns));

        /// <summary>
        /// Sans licence, le service tient une licence vide et échue : aucune option, aucun magasin.
        /// </summary>
        private const string AucuneLicence = "<licence id=\"-\" magasins=\"0\" expire=\"0001-01-01\"/>";

        public RepDaemon(string ConfigurationFile, RepConfig Config)
        {
            this.ConfigurationFile = ConfigurationFile;
            this.Config = Config;
            string Dossier = Path.GetDirectoryName(Path.GetFullPath(ConfigurationFile)); // Les chemins relatifs partent du fichier
            ListenAddress = string.IsNullOrEmpty(Config.ListenAddress) ? IPAddress.Any : IPAddress.Parse(Config.ListenAddress);
            ListenPort = Config.ListenPort;
            if (!string.IsNullOrEmpty(Config.CertificateFile))
                Certificate = new X509Certificate2(Path.Combine(Dossier, Config.CertificateFile), "", X509KeyStorageFlags.Exportable);
            Daemon = new ReplicationDaemon(new SqlConnectionsPool(Config.SQLServerURL));
            Daemon.Config.ZonePath = string.IsNullOrEmpty(Config.ZonePath) ? Path.Combine(TmpPath, "zone") : Path.Combine(Dossier, Config.ZonePath);
            Daemon.Config.TmpPath = TmpPath;
            norroZo.IMail.UMessageMAIL.Server = Config.MailServerURL;
            norroZo.IMail.UMessageMAIL.From = Config.MailFrom;
            norroZo.IMail.UMessageSMS.Gateway = Config.SmsGatewayURL;
            Daemon.IsTLR = Config.IsMasterRep;
            Daemon.Diffuseur = Diffuser;
            LicenceString = DemanderLicence();
            Daemon.Licence = IOLicence.IOLicence.CreateLicenceFromString(LicenceString);
            FichierTaches = Path.Combine(Dossier, "repdcron.xml");
            Taches = TachesPlanifiees.Charger(FichierTaches);
            InitWeb();
        }

        /// <summary>
        /// Demande la licence du service à son serveur de licences (LicenceServerURL), pour ce poste et ce NUR ;
        /// rend le texte reçu, ou l'absence de licence quand il refuse ou ne répond pas.
        /// </summary>
        private string DemanderLicence()
        {
            if (string.IsNullOrEmpty(Config.LicenceServerURL)) return AucuneLicence;
            try
            {
                using (WebClient WC = new WebClient())
                {
                    WC.QueryString["computer"] = IOLicenceKeeper.GetComputerID();
                    WC.QueryString["nur"] = Config.NUR.ToString();
                    string Texte = WC.DownloadString(Config.LicenceServerURL);
                    IOLicence.IOLicence.CreateLicenceFromString(Texte);
                    return Texte;
                }
            }
            catch (Exception Except)
            {
                Logs.Warning(Except, "Aucune licence délivrée par {0}", Config.LicenceServerURL);
                return AucuneLicence;
            }
        }

        #region Démarrage / arrêt
        public override bool Start()
        {
            try
            {
                Directory.CreateDirectory(Daemon.Config.ZonePath);
                AppliquerSchema();
                PluginManager Plugins = PluginManager.DefaultManager; // Initialise les plug-ins (gestionnaires de remise des messages...) avant les travaux
                _Travaux = new Timer(delegate (object Etat) { ExecuterTravaux(); }, null, 1000, 1000);
            }
            catch (Exception Except)
            {
                LastStartError = Except;
                Logs.Error(Except, "Démarrage du service de réplication");
                return false;
            }
            if (!base.Start())
            {
                Logs.Error(LastStartError, "Écoute sur {0}:{1}", ListenAddress, ListenPort);
                ArreterTravaux();
                return false;
            }
            if (Daemon.IsTLR) _SitesIPS = sydaZo.IPSIO.ipsSite.StartSites(Daemon); // Sites iCatalog : le service principal les écoute
            Logs.Info("Service de réplication à l'écoute sur {0}:{1}", ListenAddress, LocalPort);
            return true;
        }

        public override void Stop()
        {
            ArreterTravaux();
            Daemon.StopGeneralTraitment();
            sydaZo.IPSIO.ipsSite.StopSites(_SitesIPS);
            base.Stop();
            _Http.Stop();
            Logs.Info("Service de réplication arrêté");
        }

        /// <summary>
        /// Applique le schéma de la base (magasin.sql, ressource de la bibliothèque) : il peut l'être à chaque démarrage.
        /// </summary>
        public void AppliquerSchema()
        {
            string Sql;
            using (Stream S = typeof(RepDaemon).Assembly.GetManifestResourceStream("magasin.sql"))
            using (StreamReader R = new StreamReader(S, Encoding.UTF8))
                Sql = R.ReadToEnd();
            IDbConnection Connexion = Daemon.SqlPool.GetConnection(null);
            try
            {
                using (IDbCommand Cmd = Connexion.CreateCommand())
                {
                    Cmd.CommandText = Sql;
                    Cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                Daemon.SqlPool.Delock(Connexion);
            }
        }
        #endregion

        #region Travaux en file
        /// <summary>Délai avant un nouvel essai d'un travail en échec, et nombre d'essais</summary>
        public static TimeSpan DelaiNouvelEssai = TimeSpan.FromMinutes(5);
        public const int EssaisMax = 10;

        private Timer _Travaux;
        private int _TravauxEnCours;

        static RepDaemon()
        {
            SerializableXml<RepQueuedWork>.AddInheritance(typeof(UMessage));
        }

        private void ArreterTravaux()
        {
            Timer T = _Travaux;
            _Travaux = null;
            if (T != null) T.Dispose();
        }

        /// <summary>
        /// Exécute les travaux en file dont la date est venue (un passage à la fois). Un message remis en partie
        /// est remis en file pour ses destinataires en échec, jusqu'à EssaisMax essais.
        /// </summary>
        public void ExecuterTravaux()
        {
            if (Interlocked.Exchange(ref _TravauxEnCours, 1) == 1) return;
            try
            {
                ExecuterTachesDues(DateTime.Now);
                foreach (RepQueuedWork Travail in Daemon.DequeueWorks(DateTime.Now))
                {
                    UMessage Message = Travail as UMessage;
                    if (Message == null)
                    {
                        Logs.Error("Travail en file non pris en charge : {0}", Travail.GetType().Name);
                        continue;
                    }
                    List<string> Echecs = null;
                    Executer("Message « " + Message.Subject + " »", delegate (ContexteReplicateur Ctx) { Echecs = Message.Process(Ctx); });
                    if (Echecs != null && Echecs.Count == 0) continue;
                    if (Echecs != null) Message.Recipients = Echecs;
                    if (++Message.Tries < EssaisMax)
                    {
                        Message.ExecutionDate = DateTime.Now + DelaiNouvelEssai;
                        Daemon.EnqueueWork(Message);
                    }
                }
            }
            catch (Exception Except)
            {
                Logs.Error(Except, "Travaux du service");
            }
            finally
            {
                _TravauxEnCours = 0;
            }
        }

        /// <summary>
        /// Lance les tâches planifiées dont l'heure est venue et que la licence du service couvre
        /// </summary>
        private void ExecuterTachesDues(DateTime Maintenant)
        {
            List<TachePlanifiee> Dues;
            lock (Taches) Dues = Taches.Taches.FindAll(t => t.EstDue(Maintenant));
            if (Dues.Count == 0) return;
            PluginEntry[] Couvertes = PluginManager.DefaultManager.GetEntriesByType(typeof(PluginCronTache), Daemon.Licence);
            foreach (TachePlanifiee Tache in Dues)
            {
                lock (Taches) Tache.Replanifier(Maintenant);
                PluginCronTache Entree = (PluginCronTache)Array.Find(Couvertes, e => e.Title == Tache.Nom);
                if (Entree == null) Logs.Warning("Tâche «{0}» non couverte par la licence du service", Tache.Nom);
                else ExecuterTache(Entree, Tache);
            }
        }

        /// <summary>
        /// Exécute la tâche d'un plug-in avec ses arguments enregistrés, dans un contexte du service (le contrôle
        /// de licence et de droits est fait par qui la lance) ; prévient les clients du début et de la fin
        /// (MSGCRON, MSGCRONEND), garde la date et le résultat. Rend vrai si la tâche a réussi.
        /// </summary>
        public bool ExecuterTache(PluginCronTache Entree, TachePlanifiee Tache)
        {
            Broadcast("MSGCRON", Entree.Title);
            CronTache.CronTacheRunOutArgs Resultat = null;
            Executer(LoadPack.StringFormat("Tâche automatisée {0}", Entree.Title), delegate (ContexteReplicateur Ctx)
            {
                CronTache Instance = (CronTache)Entree.Launch(null);
                Instance.NoProfil = Tache.NoProfil.ToString();
                Instance.LastExecution = Tache.DerniereExecution;
                Resultat = Instance.Execute(Ctx, Tache.Args, Tache.Destinataires);
                Tache.DerniereExecution = Instance.LastExecution;
            });
            lock (Taches)
            {
                Tache.DernierResultat = Resultat == null ? "Erreur" : Resultat.Message;
                if (Taches.Trouver(Tache.Nom) == Tache) Taches.SaveToXmlFile(FichierTaches);
            }
            Broadcast("MSGCRONEND", Entree.Title);
            return Resultat != null && !Resultat.IsError;
        }

        /// <summary>
        /// Exécute un traitement du service dans un contexte du réplicateur, sur une connexion prise au pool ;
        /// une erreur est journalisée. Rend faux en cas d'erreur.
        /// </summary>
        public bool Executer(string Titre, Action<ContexteReplicateur> Traitement)
        {
            ProgressTraitment Traitment = new ProgressTraitment(Logs, Titre);
            IDbConnection Connexion = null;
            try
            {
                Connexion = Daemon.SqlPool.GetConnection(Traitment);
                Traitement(new ContexteReplicateur(Traitment, Environnement(null), Connexion));
                return true;
            }
            catch (Exception Except)
            {
                Logs.Error(Except, "{0}", Titre);
                return false;
            }
            finally
            {
                Daemon.SqlPool.Delock(Connexion);
            }
        }
        #endregion

        #region Connexions
        protected override void OnConnect(VNWSession Session)
        {
            Session.Tag = new RepSession();
        }

        protected override void OnDisconnect(VNWSession Session)
        {
            RepSession S = Session.Tag as RepSession;
            if (S == null) return;
            S.AnnulerTransactions(Daemon.SqlPool);
            FermerSessionWeb(S);
        }
        #endregion

        #region Requêtes
        private static VNWPacket[] Reponse(RepProtocol Code, string Data)
        {
            return new VNWPacket[] { VNWPacket.BuildAnswer((int)Code, Data) };
        }

        /// <summary>
        /// Des paquets de données suivis du code OK
        /// </summary>
        private static VNWPacket[] Donnees(params string[] Datas)
        {
            VNWPacket[] R = new VNWPacket[Datas.Length + 1];
            for (int i = 0; i < Datas.Length; i++) R[i] = VNWPacket.BuildAnswer((int)RepProtocol.AnswerData, Datas[i]);
            R[Datas.Length] = VNWPacket.BuildAnswer((int)RepProtocol.OK, "");
            return R;
        }

        protected override VNWPacket[] OnQuery(VNWSession Session, VNWPacket Query)
        {
            RepSession S = (RepSession)Session.Tag;
            string Data = Query.Data ?? "";
            switch (Query.Query.ToLower())
            {
                case "hello":
                    return Donnees("allowed protocol: " + ProtocolVersion);
                case "options":
                    foreach (string Option in Data.Split(','))
                    {
                        string[] NV = Option.Split('=');
                        VNWCapabilities.PacketOptions Flag;
                        if (NV.Length != 2 || !Enum.TryParse(NV[0].Trim(), out Flag))
                            return Reponse(RepProtocol.SyntaxError, "Option inconnue : " + Option);
                        if (NV[1].Trim() == "1") Session.EndPointCaps.ProtocolFlags |= Flag;
                        else Session.EndPointCaps.ProtocolFlags &= ~Flag;
                    }
                    return Reponse(RepProtocol.OK, "");
                case "serverinfos":
                    return Donnees(ServerInfos().ToXml());
                case "checkkey":
                    if (Certificate == null || !Certificate.HasPrivateKey)
                        return Reponse(RepProtocol.AccessDenied, "Aucune clef privée sur ce service");
                    return Donnees(VNWAuthChallengeResponse.SolveChallenge(Certificate.GetRSAPrivateKey(), Data));
                case "user":
                    return User(S, Data);
                case "register":
                    return Register(S, Data);
                case "pass":
                    return Pass(S, Data);
                case "abort": // Nous n'envoyons aucune chaîne d'annulation : rien à annuler
                    return Reponse(RepProtocol.OK, "");
                case "bye":
                case "deskey":
                    return base.OnQuery(Session, Query);
            }
            if (S.Utilisateur == null)
                return Reponse(RepProtocol.AccessDenied, "Utilisateur non identifié");
            if ((Session.EndPointCaps.ProtocolFlags & VNWCapabilities.PacketOptions.SUPPORT_ANNOUNCE) != 0)
                Session.SendMsg(VNWPacket.BuildAnswer((int)RepProtocol.Ack, "")); // Le client attendra la réponse sans limite
            switch (Query.Query.ToLower())
            {
                case "userinfos":
                    return Donnees(UserInfos(S).ToXml());
                case "transaction":
                    return Reponse(RepProtocol.OK, S.OuvrirTransaction(Daemon.SqlPool));
                case "job":
                    return Job(S, Data);
                case "commit":
                    return Commit(S, Data.Trim());
                case "enqueue":
                    try
                    {
                        Daemon.EnqueueWork(SerializableXml<RepQueuedWork>.LoadFromXMLWithError(Data));
                    }
                    catch (Exception Except)
                    {
                        return Reponse(RepProtocol.SyntaxError, Except.Message);
                    }
                    return Reponse(RepProtocol.OK, "");
                case "logs": // Journaux d'un poste, repris dans celui du service sous leur journal et leur processus
                    foreach (string Ligne in Data.Split('\n'))
                        if (Ligne != "") Logs.Recopier(Ligne, string.Format("[{0} {1}] ", S.Login, S.Poste));
                    return Reponse(RepProtocol.OK, "");
                case "cron":
                    return Cron(S, Data.Trim());
                case "util":
                    return Utilitaire(S, Data.Trim());
                case "cmd":
                    return Commande(S, Data.Trim());
                case "ctrlcopy":
                    return CopiePJ(Data.Trim());
                case "rollback":
                    if (!S.Fermer(Data.Trim(), false, Daemon.SqlPool))
                        return Reponse(RepProtocol.SyntaxError, "Transaction inconnue : " + Data);
                    return Reponse(RepProtocol.OK, "");
            }
            return base.OnQuery(Session, Query);
        }

        public RepServerInfos ServerInfos()
        {
            RepServerInfos Infos = new RepServerInfos();
            Infos.HostName = Dns.GetHostName();
            Infos.ListenPort = LocalPort;
            Infos.NUR = Config.NUR;
            Infos.NoReplicateur = Config.NUR;
            Infos.NoMagasin = Config.NoMagasin;
            Infos.IsMasterRep = Daemon.IsTLR;
            Infos.IsolatedMode = Daemon.IsIsolated;
            Infos.ProductRevision = LoadPack.ProductVersion.ToString();
            Infos.PEMCertificate = Certificate == null ? "" : Convert.ToBase64String(Certificate.RawData, Base64FormattingOptions.InsertLineBreaks);
            Infos.IsSureNetwork = IPAddress.IsLoopback(ListenAddress);
            Infos.LicenceString = LicenceString;
            return Infos;
        }

        /// <summary>
        /// « user login *poste* » : rend le défi du mot de passe, que l'utilisateur soit connu ou non.
        /// </summary>
        private VNWPacket[] User(RepSession S, string Data)
        {
            Match M = Regex.Match(Data, @"^(?<login>\S+)\s*(\*(?<poste>[^*]*)\*)?");
            if (!M.Success)
                return Reponse(RepProtocol.SyntaxError, "Syntaxe : user login *poste*");
            S.Utilisateur = null;
            FermerSessionWeb(S);
            S.Login = M.Groups["login"].Value;
            S.Poste = M.Groups["poste"].Value;
            S.Defi = VNWAuthChallengeResponse.NewRandom(24);
            return Donnees("<" + S.Defi + ">");
        }

        /// <summary>
        /// « register n° [force] » : la caisse que le poste demande, portée par son jeton une fois identifié.
        /// </summary>
        private VNWPacket[] Register(RepSession S, string Data)
        {
            string[] A = Data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            short Caisse;
            if (A.Length < 1 || !short.TryParse(A[0], out Caisse) || Caisse <= 0)
                return Reponse(RepProtocol.SyntaxError, "Syntaxe : register n° [force]");
            S.Caisse = Caisse;
            return Reponse(RepProtocol.OK, "");
        }

        /// <summary>
        /// « pass [with_enable_urgency_mode] challenge réponse » ou « pass maintenance-access mot-de-passe »
        /// </summary>
        private VNWPacket[] Pass(RepSession S, string Data)
        {
            string Defi = S.Defi;
            S.Defi = null; // Un défi ne sert qu'une fois
            RepConfig.Utilisateur U = Array.Find(Config.Users ?? new RepConfig.Utilisateur[0], u => u.Login == S.Login);
            bool Accepte = false;
            if (U != null && !string.IsNullOrEmpty(U.PasswordMD5))
            {
                string Empreinte = U.PasswordMD5.Trim().ToLowerInvariant();
                Match M = Regex.Match(Data, @"^(with_enable_urgency_mode\s+)?challenge\s+(?<r>\S+)$");
                if (M.Success)
                    Accepte = Defi != null && M.Groups["r"].Value == VNWAuthChallengeResponse.GetResponse("_" + Empreinte, Defi);
                else if (Data.StartsWith("maintenance-access "))
                    Accepte = U.ProfilToken == TokenKind.Administrator && Md5Hash.HexaHash(Encoding.UTF8.GetBytes(Data.Substring("maintenance-access ".Length))) == Empreinte;
            }
            if (!Accepte)
            {
                Logs.Warning("Connexion refusée pour «{0}» (poste {1})", S.Login, S.Poste);
                return Reponse(RepProtocol.AccessDenied, "Utilisateur ou mot de passe incorrect");
            }
            S.Utilisateur = U;
            S.Rights = Rights.FromString(U.Rights, false);
            S.Token = new Token { Kind = S.Caisse > 0 ? TokenKind.CAISSE : U.ProfilToken, NoMagasin = Config.NoMagasin, CodeCaisse = S.Caisse };
            return Reponse(RepProtocol.OK, "");
        }

        public RepConnectedUser UserInfos(RepSession S)
        {
            RepConnectedUser U = new RepConnectedUser();
            U.Login = S.Utilisateur.Login;
            U.No_Profil = S.Utilisateur.No_Profil;
            U.ProfilToken = S.Utilisateur.ProfilToken;
            U.BaseParams = (string.IsNullOrEmpty(Config.SQLServerROURL.Host) ? Config.SQLServerURL : Config.SQLServerROURL).ToString();
            U.Rights = S.Utilisateur.Rights;
            U.UsedToken = S.Token.ToXml();
            U.macHash = S.Poste;
            U.WebSessionId = OuvrirSessionWeb(S);
            return U;
        }

        /// <summary>
        /// Environnement d'un travail fait pour l'utilisateur de la session (sans session : le service, sans droits)
        /// </summary>
        public RepEnvironment Environnement(RepSession S)
        {
            ParamsValues Params = new ParamsValues { No_Magasin = Config.NoMagasin, Licence = Daemon.Licence };
            LireParametres(Params);
            if (S != null)
            {
                Params.Username = S.Login;
                Params.No_Profil = S.Utilisateur.No_Profil.ToString();
            }
            RepEnvironment Env = new RepEnvironment(Daemon, Params, Config.NoMagasin);
            Env.NUR = Config.NUR;
            if (S != null) Env.Rights = S.Rights;
            return Env;
        }

        /// <summary>
        /// Les paramètres gardés en base que lisent les travaux du service : ceux de la base (params_base), puis ceux
        /// du magasin du service (params_magasin), qui les remplacent.
        /// </summary>
        private void LireParametres(ParamsValues Params)
        {
            long NoMagasin;
            SQLDirectReader.Lire(Daemon.SqlPool, null, "SELECT 0 AS ordre, params_key, params_value FROM params_base UNION ALL " +
                "SELECT 1, params_key, params_value FROM params_magasin WHERE no_magasin = @p0 ORDER BY ordre",
                R => { if (!R.IsDBNull(1)) Params.SetValue(R.GetString(1), R.IsDBNull(2) ? null : R.GetString(2)); },
                long.TryParse(Config.NoMagasin, out NoMagasin) ? NoMagasin : -1L);
        }

        public static string NoReturnsXml(NoReturns Retours)
        {
            using (StringWriter W = new StringWriter())
            {
                _NoReturnsXml.Serialize(W, Retours ?? new NoReturns());
                return W.ToString();
            }
        }

        /// <summary>
        /// Un lot d'instructions : appliqué dans la transaction nommée, ou seul dans la sienne. En échec, la
        /// transaction est annulée et l'erreur rendue.
        /// </summary>
        private VNWPacket[] Job(RepSession S, string Data)
        {
            string Nom;
            RepJob Travail;
            try
            {
                Travail = RepJobSerialiseur.Lire(Data, out Nom);
            }
            catch (Exception Except)
            {
                return Reponse(RepProtocol.SyntaxError, Except.Message);
            }
            RepSession.TransactionOuverte T = null;
            if (Nom != "" && !S.Transactions.TryGetValue(Nom, out T))
                return Reponse(RepProtocol.SyntaxError, "Transaction inconnue : " + Nom);
            ProgressTraitment Traitment = new ProgressTraitment(Logs, "Lot d'instructions");
            try
            {
                NoReturns Retours = Travail.Operation.TraitementOperation(Traitment, Environnement(S), T == null ? null : T.Connexion);
                if (T != null) T.Retours.Add(Retours);
                return Reponse(RepProtocol.OK, NoReturnsXml(Retours));
            }
            catch (Exception Except)
            {
                if (T != null) S.Fermer(Nom, false, Daemon.SqlPool);
                Logs.Error(Except, "Lot d'instructions rejeté");
                return Reponse(RepProtocol.InternalError, Except.Message);
            }
        }

        /// <summary>
        /// Les tâches des plug-ins couverts par la licence du service et permises à l'utilisateur
        /// </summary>
        public PluginCronTache[] TachesPermises(Rights Droits)
        {
            return Array.ConvertAll(PluginManager.DefaultManager.GetEntriesByType(typeof(PluginCronTache), Daemon.Licence, Droits), e => (PluginCronTache)e);
        }

        /// <summary>
        /// « CRON LIST » : les tâches permises (titres) ; « CRON GET » : les tâches enregistrées (XML) ;
        /// « CRON SAVE xml » : enregistre une tâche permise, ses arguments et son horaire ; « CRON RUN titre » : la
        /// lance tout de suite, avec ses arguments enregistrés.
        /// </summary>
        private VNWPacket[] Cron(RepSession S, string Data)
        {
            int Sp = Data.IndexOf(' ');
            string Verbe = (Sp < 0 ? Data : Data.Substring(0, Sp)).ToUpper(), Arg = Sp < 0 ? "" : Data.Substring(Sp + 1).Trim();
            switch (Verbe)
            {
                case "LIST":
                    return Donnees(Array.ConvertAll(TachesPermises(S.Rights), e => e.Title));
                case "GET":
                    lock (Taches) return Donnees(Taches.ToXml());
                case "SAVE":
                    TachePlanifiee Tache;
                    try
                    {
                        Tache = TachePlanifiee.LoadFromXMLWithError(Arg);
                    }
                    catch (Exception Except)
                    {
                        return Reponse(RepProtocol.SyntaxError, Except.Message);
                    }
                    if (Array.Find(TachesPermises(S.Rights), e => e.Title == Tache.Nom) == null)
                        return Reponse(RepProtocol.AccessDenied, "Tâche non permise : " + Tache.Nom);
                    Tache.Replanifier(DateTime.Now);
                    lock (Taches)
                    {
                        Taches.Enregistrer(Tache);
                        Taches.SaveToXmlFile(FichierTaches);
                    }
                    return Reponse(RepProtocol.OK, "");
                case "RUN":
                    PluginCronTache Entree = Array.Find(TachesPermises(S.Rights), e => e.Title == Arg);
                    if (Entree == null)
                        return Reponse(RepProtocol.AccessDenied, "Tâche non permise : " + Arg);
                    TachePlanifiee Enregistree;
                    lock (Taches) Enregistree = Taches.Trouver(Arg);
                    if (!ExecuterTache(Entree, Enregistree ?? new TachePlanifiee { Nom = Arg, NoProfil = S.Utilisateur.No_Profil }))
                        return Reponse(RepProtocol.InternalError, LoadPack.StringFormat("La tâche «{0}» s'est terminée en erreur", Arg));
                    return Reponse(RepProtocol.OK, "");
            }
            return Reponse(RepProtocol.SyntaxError, "Syntaxe : CRON LIST|GET|SAVE xml|RUN titre");
        }

        /// <summary>
        /// Les utilitaires techniques (IUtilitaires) du programme qui se lancent sans fenêtre de choix
        /// </summary>
        public static Type[] Utilitaires()
        {
            return Array.FindAll(Types(typeof(IUtilitaires)), T => T.GetMethod("OnUserInterfaceLaunch").DeclaringType == typeof(IUtilitaires));
        }

        /// <summary>
        /// Les classes concrètes des assemblages chargés qui dérivent de Base, avec un constructeur sans argument
        /// </summary>
        public static Type[] Types(Type Base)
        {
            List<Type> Trouves = new List<Type>();
            foreach (System.Reflection.Assembly A in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] Tous;
                try { Tous = A.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException Except) { Tous = Except.Types; }
                foreach (Type T in Tous)
                    if (T != null && T.IsClass && !T.IsAbstract && Base.IsAssignableFrom(T) && T.GetConstructor(Type.EmptyTypes) != null)
                        Trouves.Add(T);
            }
            return Trouves.ToArray();
        }

        /// <summary>
        /// « CMD type arguments » : une commande d'extension (ICmdPlugin) ou une mise à jour particulière (MAJGeneric,
        /// qui reçoit ses arguments en une chaîne), par le nom complet de son type, pour un utilisateur qui a les
        /// droits qu'elle demande ; elle rend les numéros créés. La commande est exécutée dans une transaction, la mise
        /// à jour ouvre les siennes.
        /// </summary>
        private VNWPacket[] Commande(RepSession S, string Data)
        {
            string[] A = Data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Type Type = A.Length == 0 ? null : Array.Find(Types(typeof(ICmdPlugin)), T => T.FullName == A[0]) ?? Array.Find(Types(typeof(MAJGeneric)), T => T.FullName == A[0]);
            if (Type == null)
                return Reponse(RepProtocol.SyntaxError, "Commande inconnue : " + Data);
            ICmdPlugin Cmd = Activator.CreateInstance(Type) as ICmdPlugin;
            MAJGeneric Maj = Cmd == null ? (MAJGeneric)Activator.CreateInstance(Type) : null;
            string Nom = Cmd != null ? Cmd.GetTraitmentName() : Maj.GetTraitmentName();
            if (Cmd != null ? !S.Rights[Cmd.NeedRights()] : !Array.TrueForAll(Maj.NeedRights(), d => S.Rights[d]))
                return Reponse(RepProtocol.AccessDenied, LoadPack.StringFormat("Droits insuffisants pour «{0}»", Nom));
            ProgressTraitment Traitment = new ProgressTraitment(Logs, Nom);
            IDbConnection Connexion = null;
            try
            {
                Connexion = Daemon.SqlPool.GetConnection(Traitment);
                string[] Arguments = new string[A.Length - 1];
                Array.Copy(A, 1, Arguments, 0, Arguments.Length);
                if (Maj != null) // La mise à jour ouvre elle-même ses transactions
                {
                    Maj.InitTraitment(Traitment, Environnement(S), Connexion, LoadPack.CurrentCulture, string.Join(" ", Arguments));
                    return Reponse(RepProtocol.OK, NoReturnsXml(Maj.Execute()));
                }
                using (IDbTransaction Transaction = Connexion.BeginTransaction())
                {
                    NoReturns Retours = Cmd.Run(Traitment, Environnement(S), Connexion, LoadPack.CurrentCulture, Arguments);
                    Transaction.Commit();
                    return Reponse(RepProtocol.OK, NoReturnsXml(Retours));
                }
            }
            catch (Exception Except)
            {
                Logs.Error(Except, "{0}", Nom);
                return Reponse(RepProtocol.InternalError, Except.Message);
            }
            finally
            {
                Daemon.SqlPool.Delock(Connexion);
            }
        }

        /// <summary>
        /// « UTIL » : la liste des utilitaires (libellés) ; « UTIL libellé » : le lance, pour un administrateur.
        /// </summary>
        private VNWPacket[] Utilitaire(RepSession S, string Libelle)
        {
            List<string> Libelles = new List<string>();
            foreach (Type T in Utilitaires())
            {
                IUtilitaires U = (IUtilitaires)Activator.CreateInstance(T);
                if (Libelle == "")
                {
                    Libelles.Add(U.ToString());
                    continue;
                }
                if (U.ToString() != Libelle) continue;
                if (S.Utilisateur.ProfilToken != TokenKind.Administrator)
                    return Reponse(RepProtocol.AccessDenied, "Réservé aux administrateurs");
                try
                {
                    U.Execute(new ProgressTraitment(Logs, Libelle), Config, Daemon.Licence);
                }
                catch (Exception Except)
                {
                    Logs.Error(Except, "{0}", Libelle);
                    return Reponse(RepProtocol.InternalError, Except.Message);
                }
                return Reponse(RepProtocol.OK, "");
            }
            if (Libelle != "")
                return Reponse(RepProtocol.SyntaxError, "Utilitaire inconnu : " + Libelle);
            return Donnees(Libelles.ToArray());
        }

        private VNWPacket[] Commit(RepSession S, string Nom)
        {
            RepSession.TransactionOuverte T;
            if (!S.Transactions.TryGetValue(Nom, out T))
                return Reponse(RepProtocol.SyntaxError, "Transaction inconnue : " + Nom);
            try
            {
                S.Fermer(Nom, true, Daemon.SqlPool);
            }
            catch (Exception Except)
            {
                return Reponse(RepProtocol.InternalError, Except.Message);
            }
            return Reponse(RepProtocol.OK, NoReturnsXml(T.Retours));
        }
        #endregion
    }
}
