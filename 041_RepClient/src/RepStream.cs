/*
 * Client side of a replication service link. Each instance owns a private VNWClient packet
 * connection and, for services of major version 5 or later, an HTTP API base address. Open
 * connects, negotiates the protocol, checks the service certificate and a key challenge, then may
 * call Connect, which exchanges a DES key, answers a password challenge and loads the user's
 * database parameters. Send holds _LinkAccessSyncObj across each write-and-wait cycle so
 * concurrent requests never interleave, and WaitMessage assembles multi-packet answers. Notices
 * pushed by the service are routed by handlers registered in the constructor into link state and
 * events, and Disconnect clears the session state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;

using System.IO; // Pour l'accès aux ressources locales

using NetworkLayer;
using NetworkLayer.Comm;
using NetworkLayer.Stats;
using NetworkLayer.Utilitaires;

using RepClient.Constantes;
using RepClient.RepMessaging;
using RepCommon;
using TemplateObjet;
using IOLicence;
using logger;
using LoadResources;

namespace RepClient
{
    /// <summary>
    /// Classe d'accès aux services de réplications pour les clients Windows et TSE Polaris
    /// </summary>
    public sealed class RepStream
    {
        #region Definitions
        /// <summary>
        /// Port used when Open receives a port of zero or less, or when a multi-host open resolves
        /// to a non-positive port. It is static and not readonly, so changing it affects every
        /// instance created afterwards, since _rep_port is initialised from it.
        /// </summary>
        public static short DefaultPort = 3000;

        /// <summary>
        /// Carried in UpdateNeededEventArgs. Connect only raises ReplicateurGenerationPlusRecente,
        /// when the service's ProductRevision compares greater than the local product version.
        /// </summary>
        public enum UpdateReason
        {
            ReplicateurPatchPlusRecent,
            ReplicateurGenerationPlusRecente
        }
        /// <summary>
        /// Passed to UpdateNeeded handlers with the login name and clear-text password, and with
        /// the progress tracker of the running Connect, so a handler can work under the same
        /// cancellation and progress reporting.
        /// </summary>
        public class UpdateNeededEventArgs
        {
            public ProgressTraitment Traitment;
            public UpdateReason Reason;
            public string User = "";
            public string Password = "";
            internal UpdateNeededEventArgs(ProgressTraitment Traitment,UpdateReason Reason, string User, string Password) { this.Traitment = Traitment; this.Reason = Reason; this.User = User; this.Password = Password; }
        }

        /// <summary>
        /// Filled by OnProgressMessageNotification from an IN_PROGRESS notice whose body has the
        /// form text,percent.
        /// </summary>
        public class ProgressMessageNotificationEventArgs : EventArgs
        {
            public int Progression = 0;
            public string Message = "";
        }

        /// <summary>
        /// Wraps a message broadcast by the service. The displayed text is computed on each read of
        /// Message from TypeMessage, so a typed message ignores FreeMessage and a free message
        /// ignores the Description attributes.
        /// </summary>
        public class MessageNotificationEventArgs : EventArgs
        {
            public enum TypedMessages
            {
                /// <summary>
                /// Le champ « Message » est libre
                /// </summary>
                FreeMsg,
                /// <summary>
                /// The Description texts below are what Message returns for each typed value. Texts
                /// holding {0} are formatted with a date, so only Resync and PlanifedClose carry a
                /// placeholder.
                /// </summary>
                [System.ComponentModel.Description("Le service de réplication auquel vous êtes connecté va s'éteindre d'ici quelques secondes. Vous serez déconnecté!")]
                Close,
                [System.ComponentModel.Description("Votre service de réplication va installer une mise à jour. Vous allez être déconnecté !")]
                UpdateFound,
                [System.ComponentModel.Description("Sauvegarde de la base de données en cours : de légères perturbations peuvent apparaître !")]
                BuildSave,
                [System.ComponentModel.Description("Sauvegarde de la base de données terminée : le service est de nouveau pleinement opérationnel !")]
                SaveBuilt,
                [System.ComponentModel.Description("Attention ! Restauration de la base de données imminente !")]
                BddGrab,
                [System.ComponentModel.Description("Attention ! La restauration de la base de données s'est mal terminée, risque d'erreur fatale !")]
                BddRestoreError,
                [System.ComponentModel.Description("La base de données est prête à être restaurée, vous allez être déconnecté !")]
                BddUnpack,
                [System.ComponentModel.Description("Une resynchronisation générale a planifiée pour le {0}, vous allez être déconnecté !")]
                Resync,
                [System.ComponentModel.Description("L'arrêt du service a été planifié pour le {0}, vous serez déconnecté à cette date.")]
                PlanifedClose
            }
            public TypedMessages TypeMessage = TypedMessages.FreeMsg;
            /// <summary>
            /// Delay in seconds taken from PLANIFIED_CLOSE or PLANIFIED_RESYNC notices; it stays
            /// zero for the other kinds.
            /// </summary>
            public int Seconds;
            public string Message
            {
                get
                {
                    switch (TypeMessage)
                    {
                    case TypedMessages.PlanifedClose:
                    case TypedMessages.Resync:
                        // The date is rebuilt from the current clock on every read, so a later
                        // read shows a later date: with Seconds = 3600, a read at 10:00 shows
                        // 11:00 and a read at 10:30 shows 11:30.
                        return string.Format(TemplateObjet.EnumDescription.ReturnDescription(TypeMessage), (DateTime.Now).AddSeconds(Seconds));
                    case TypedMessages.FreeMsg:
                        return FreeMessage;
                    default:
                        return EnumDescription.ReturnDescription(TypeMessage);
                    }
                }
            }
            public string FreeMessage = "";
            /// <summary>
            /// The constructors are internal, so only the notice handler builds these. The
            /// free-text overload forces FreeMsg so that Message returns the given text unchanged.
            /// </summary>
            internal MessageNotificationEventArgs(string FreeMsg) { this.FreeMessage = FreeMsg; this.TypeMessage = TypedMessages.FreeMsg; }
            internal MessageNotificationEventArgs(TypedMessages TypeMessage) { this.TypeMessage = TypeMessage; }
            internal MessageNotificationEventArgs(TypedMessages TypeMessage, int Seconds) { this.TypeMessage = TypeMessage; this.Seconds = Seconds; }
        }

        public class UserParamsChangedEventArgs : EventArgs
        {
            public UserParamsChangedEventArgs() { }
        }

        public class DefinitionsChangedEventArgs : EventArgs
        {
            public DefinitionsChangedEventArgs() { }
        }

        /// <summary>
        /// Evenement pour approuver le certificat du réplicateur
        /// </summary>
        public delegate void CertificateApproveEventHandler(RepStream Source, X509Certificate2 Certificate, OpenConfig Config, ref Boolean Approved);
        public delegate void ReplicateurStatusInfoChangeEventHandler(RepStream Source, RepState NewInformationPacket);
        #endregion

       #region Propriétés RepStream
       /// Le client supporte le protocole de réplication à partir de cette version :
        public const int ClientSupportedProtocolVersion = 3;

        /// Délai de check des annulation en mode attente de réponse (pour les caches notamment...)
        private const int _CancelCheckThreesold = 3000;

        public const string BackupExtention = ".polaris.sav";
        public const string URL_SERVICE_SERVER = "service.network.example";
        public const string URL_FILE_SERVER = "files.network.example";
        public const string URL_RELEASES = "http://files.network.example/releases.php";
        public const string URL_RELEASES_DDOWNLOAD = "http://files.network.example/download.php";
        public const string URL_NEXT_RELEASES = "https://files.network.example/next.php";
        public const string URL_CHECK_RELEASES = "https://files.network.example/check.php";
        public const string URL_SGBDM = "http://files.network.example/sgbdm.php";
        public const string URL_LICENCE_VALIDATION = "https://service.network.example/licence-validation/";
        public const string URL_CHANGELOG = "https://service.network.example/licence-validation/changelog.php";

        public int ShouldSuspendIdleCheckCounter = 0;

        /// <summary>
        /// Set at construction and reset to the current time only when Open completes all its
        /// phases, so before any successful open it holds the creation time of the object.
        /// </summary>
        private DateTime _ConnectionDate = DateTime.Now;
        /// <summary>
        /// Milliseconds WaitMessage allows before the service acknowledges a request. The value -1
        /// means no limit, and the default is 20000.
        /// </summary>
        private int _DefaultWaitResponseTimeOut = 20000;

        private string _rep_host = "localhost";
        private int _rep_port = RepStream.DefaultPort;
        
        /// <summary>
        /// The one packet connection, reused across every Open/Disconnect cycle. The notice
        /// interceptors and the Closed handler are attached once in the constructor, which is why
        /// this field is never replaced.
        /// </summary>
        private readonly VNWClient _RepLink = new VNWClient(); // Strictement privée !!!

        /// <summary>
        /// Keeps the last successfully authenticated user after Disconnect clears _CurrentUser. It
        /// starts as an empty user rather than null.
        /// </summary>
        private RepConnectedUser _LastAuthentificatedUser = new RepConnectedUser(); // Le dernier utilisateur identifié

        /// <summary>
        /// Created by StartReplicateLogs, and disposed and cleared by Disconnect or disposed at the
        /// end of a successful Connect.
        /// </summary>
        private LogsReplicator _LogsReplication;

        /// <summary>
        /// When true, Connect skips the product version comparison, so neither the older-service
        /// error nor UpdateNeeded is raised.
        /// </summary>
        public bool IgnoreVersions = false; // Pour la compatibilité avec les anciennes bibliothèques
        /// <summary>
        /// If non-empty and the file exists, Connect sends DSK: followed by the file's whole text
        /// as the client identifier instead of the computer ID.
        /// </summary>
        public string OverrideIdFilename = "";
        /// <summary>
        /// Filled from the reconnect_last_err and reconnect_date entries of the hello answer. Open
        /// resets both first, so the initial empty text and sentinel date mean the service reported
        /// nothing.
        /// </summary>
        public string RepSupLastConnectError = "";
        public DateTime RepSupLastDateReconnect = new DateTime(2000,1,1);

        /// <summary>
        /// Monitor held by Open, Connect and Send, entered through CancelableEnterMonitor and
        /// released with Monitor.Exit in finally. Open and Connect call Send while already holding
        /// it, which works because a Monitor can be re-entered by the thread that owns it.
        /// </summary>
        private readonly Object _LinkAccessSyncObj = new Object(); // Pour prendre le lien
        public readonly Object ShouldSuspendIdleCheckMutex = new object();

        /// <summary>
        /// Replaced only when a REPSTAT notice parses to a non-null state, so a malformed notice
        /// keeps the previous snapshot.
        /// </summary>
        private RepState _ServiceState = new RepState(); // Le back-up des informations sur l'état du service.
        #endregion

        #region Propriétés Services
        /// <summary>
        /// Lazy cache of the RSA key from _ServiceCertificate. Open sets it to null whenever a new
        /// certificate is loaded, so ServicePublicKey rebuilds it from the new certificate.
        /// </summary>
        private RSACryptoServiceProvider _serverKeyCache;
        private X509Certificate2 _ServiceCertificate;

        /// <summary>
        /// A flag set: Connected, Authentificated, Changing, Securized and HazardousNetwork are
        /// added with | and removed with &amp; ~, and Disconnect resets it to Disconnected alone.
        /// </summary>
        private RepLinkStatus _linkStatus; // L'état de la connexion
        public RepLinkStatus LinkState
        {
            get
            {
                return _linkStatus;
            }
        }
        /// <summary>
        /// Names the transition under way while the Changing flag is set, and goes back to None
        /// when that transition ends.
        /// </summary>
        private RepLinkChange _linkChanges; // Le changement d'état de la connexion
        public RepLinkChange LinkChanges
        {
            get
            {
                return _linkChanges;
            }
        }

        /// <summary>
        /// La machine hôte associée à ce lien réplication
        /// </summary>
        public string Host
        {
            get
            {
                return _rep_host;
            }
        }
        /// <summary>
        /// Le port associé à ce lien de localisation
        /// </summary>
        public int Port
        {
            get
            {
                return _rep_port;
            }
        }

        /// <summary>
        /// Definit si le lien du service a été rompu par le service lui-même alors que ce n'était pas volontaire.
        /// </summary>
        public bool IsLinkHaveBeenBroken
        {
            get
            {
                // True for any reason other than NotBroken, including the Disconnect value that
                // Connect stores after a successful login.
                if (_BrokeReason == RepBrokeReason.NotBroken)
                    return false;
                else
                    return true;
            }
        }
        
        /// <summary>
        /// Reset to NotBroken at the start of Open and Connect, set to Disconnect after a
        /// successful Connect, set by Close(Reason), and overwritten by KICKED notices. WaitMessage
        /// reads it to choose its error text, and Disconnect leaves it unchanged.
        /// </summary>
        private RepClient.Constantes.RepBrokeReason _BrokeReason;
        /// <summary>
        /// La raison de la fin du lien par le service s'il n'est pas fonctionnel!
        /// </summary>
        public RepClient.Constantes.RepBrokeReason BrokeReason
        {
            get
            {
                return _BrokeReason;
            }
        }

        /// <summary>
        /// Read only at the end of a successful Connect: when true the password is kept
        /// DES-encrypted in _Password, otherwise _Password is cleared.
        /// </summary>
        private bool _StorePassword = false;
        /// <summary>
        /// Definit si le mot de passe est stocké dans le lien de réplication ou non.
        /// Pour la synchronisation !
        /// </summary>
        public bool StorePassword
        {
            get
            {
                return _StorePassword;
            }
            set
            {
                _StorePassword = value;
            }
        }
        /// <summary>
        /// Read by Open when it builds the hello query, which then asks the service to disable
        /// zipping. Changing it on an open link only matters at the next Open.
        /// </summary>
        private bool _DisableZipping = false;
        public bool DisableZipping
        {
            get
            {
                return _DisableZipping;
            }
            set
            {
                _DisableZipping = value;
            }
        }
        /// <summary>
        /// DES-encrypted with the static key and IV; null when no password is kept.
        /// </summary>
        private byte[] _Password = null; // Le password de la connexion
        /// <summary>
        /// Le dernier password connecté ou null
        /// </summary>
        public string LastPassword
        {
            get
            {
                // Decrypts on each read with the same key and IV used in Connect, and returns an
                // empty string rather than null when nothing is stored.
                if (_Password == null)
                    return "";
                else
                    return VNWCryptoService.DESDecryptToString(RepStream.PasswordKey, RepStream.PasswordIV, _Password);
            }
        }
        /// <summary>
        /// Le statistiques de la connexion
        /// </summary>
        public NetworkLayer.Stats.VNWLinkDuplexStats StatsCollector
        {
            get
            {
                return _RepLink.Stats;
            }
            set
            {
                _RepLink.Stats = value;
            }
        }
        public VNWCapabilities ServerCaps
        {
            get
            {
                // The link's live capabilities object. Open and Connect change its protocol
                // version, zipping, network trust and generated key, so readers see the negotiated
                // values.
                return _RepLink.EndPointCaps;
            }
        }
        public RepConnectedUser LastAuthentificatedUser
        {
            get
            {
                return _LastAuthentificatedUser;
            }
        }
        /// <summary>
        /// La clef publique d'identification du service de base de données
        /// </summary>
        public RSACryptoServiceProvider ServicePublicKey
        {
            get
            {
                // Built on the first read after a certificate is loaded. It stays null while no
                // certificate is known, and the as cast also yields null when the certificate key
                // is not an RSACryptoServiceProvider.
                if (_serverKeyCache == null && _ServiceCertificate != null)
                    _serverKeyCache = _ServiceCertificate.PublicKey.Key as RSACryptoServiceProvider;
                return _serverKeyCache;
            }
        }
        /// <summary>
        /// Le certificat publique associé au réplicateur
        /// </summary>
        public X509Certificate2 ServiceCertificate
        {
            get
            {
                return _ServiceCertificate;
            }
        }

        public string ServiceName
        {
            get
            {
                // Prefers the alias, otherwise the host name with the port of this link: host srv1
                // on port 3000 gives srv1:3000. The result is empty when no service is loaded,
                // which is the case after Disconnect.
                if (_CurrentService != null)
                {
                    if (_CurrentService.AliasName != "")
                    {
                        return _CurrentService.AliasName;
                    }
                    return _CurrentService.HostName + ":" + this.Port;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Built by Open from the host name, listen port and NUR of the server infos. Disconnect
        /// does not clear it.
        /// </summary>
        private RepState.IDReplicateur _id_Replicateur;
        public RepState.IDReplicateur ReplicateurID
        {
            get
            {
                return _id_Replicateur;
            }
        }

        /// <summary>
        /// Le temps d'attente de la réponse d'une requête en milisecondes
        /// </summary>
        public int WaitResponseTimeOut
        {
            set
            {
                // Zero or a negative value selects -1, which WaitMessage treats as no limit;
                // setting 0 therefore waits forever rather than failing at once.
                if (value > 0)
                    _DefaultWaitResponseTimeOut = value;
                else
                    _DefaultWaitResponseTimeOut = -1; // Toujours attendre !!
            }
            get
            {
                return _DefaultWaitResponseTimeOut;
            }
        }

        /// <summary>
        /// Le temps de flottement de la connexion (instantanné)
        /// </summary>
        public TimeSpan StalledTime //Flottement du temps actuel
        {
            get
            {
                // WaitMessage reads this value on each timeout and fails the wait once it passes
                // five minutes.
                VNWClient L = _RepLink;
                if (L != null)
                {
                    return L.StalledTime;
                }
                else
                {
                    return new TimeSpan(0);
                }
            }
        }
        /// <summary>
        /// Les informations d'état en cours du service de réplication
        /// </summary>
        public RepState ServiceState
        {
            get
            {
                return _ServiceState;
            }
        }
        /// <summary>
        /// L'adresse et le port de connexion du service de réplication
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get
            {
                VNWClient L = _RepLink;
                if (L != null)
                {
                    return L.RemoteEndPoint;
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// La date à laquelle la connexion à réussi
        /// </summary>
        public DateTime ConnectionDate
        {
            get
            {
                return _ConnectionDate;
            }
        }
        #endregion

        #region Events / Delagates
        /// <summary>
        /// When subscribed, it alone decides approval in Open: the default Verify and host-name
        /// check are skipped, and a handler must set Approved to true or Open fails.
        /// </summary>
        public event RepStream.CertificateApproveEventHandler CertificateApprove;

        public event RepClientEventHandler LinkStatusChange;
        public event RepClientEventHandler ServiceStateChange;
        public event RepClientLoginEventHandler AfterLogin;
        public event RepClientConnectEventHandler AfterConnect;
        public event RepClientEventHandler BeforeDisconnect;
        public event RepClientEventHandler RightsChanged;
        public event RepClientEventHandler IsolationModeChanged;

        public event NetworkNoticeHandler BroadCastNoticeReceived
        {
            add
            {
                // Subscriptions are stored on the link itself rather than on this object, so
                // handlers are invoked by the link.
                if (_RepLink != null)
                    _RepLink.BroadCastNoticeReceived += value;
            }
            remove
            {
                if (_RepLink != null)
                    _RepLink.BroadCastNoticeReceived -= value;
            }
        }

        public delegate void UpdateNeededEventHandler(RepStream Replicateur, UpdateNeededEventArgs Args);
        public event UpdateNeededEventHandler UpdateNeeded;

        public delegate void ProgressMessageNotificationEventHandler(RepStream Source, ProgressMessageNotificationEventArgs Args);
        public event ProgressMessageNotificationEventHandler ProgressMessageNotification;
        /// <summary>
        /// Splits at the last comma so the text may itself contain commas: Copying a, b,45 gives
        /// Message "Copying a, b" and Progression 45. A body without a comma is dropped, and a
        /// non-numeric tail makes Convert.ToInt32 throw inside the notice handler.
        /// </summary>
        private bool OnProgressMessageNotification(VNWClient Source, string Notice, string NoticeMsg)
        {
            if (ProgressMessageNotification != null)
            {
                ProgressMessageNotificationEventArgs Args = new ProgressMessageNotificationEventArgs();
                int LastComa = NoticeMsg.LastIndexOf(',');
                if (LastComa < 0) // Pas de message ?
                    return false;
                Args.Message = NoticeMsg.Substring(0, LastComa);
                LastComa++;
                Args.Progression = Convert.ToInt32(NoticeMsg.Substring(LastComa, NoticeMsg.Length - LastComa));
                if (ProgressMessageNotification != null) ProgressMessageNotification(this, Args);
            }
            return false;
        }

        public delegate void MessageNotificationEventHandler(RepStream Source, MessageNotificationEventArgs Args);
        public event MessageNotificationEventHandler MessageNotification;
        /// <summary>
        /// Shared by the MSG, FREEMSG, MSGCRON, MSGCRONEND, PLANIFIED_CLOSE and PLANIFIED_RESYNC
        /// interceptors, and the notice head chooses how the body is read. An MSG body outside the
        /// known list leaves Args null, so no event is raised.
        /// </summary>
        private bool OnMessageNotification(VNWClient Source, string NoticeHead, string NoticeMsg)
        {
            if (this.MessageNotification != null)
            {
                MessageNotificationEventArgs Args = null;
                switch (NoticeHead.ToUpper()) // Message "Libre" pour la boîte de dialogue
                {
                    case "FREEMSG":
                        Args = new MessageNotificationEventArgs(NoticeMsg);
                        break;
                    case "MSG":
                        // MSG bodies are matched without regard to case by upper-casing them, and
                        // each maps to the enum value whose Description supplies the text.
                        switch (NoticeMsg.ToUpper())
                        {
                            case "CLOSE":
                                Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.Close);
                                break;
                            case "UPDATEFOUND":
                                Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.UpdateFound);
                                break;
                            case "BUILDSAVE":
                                Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.BuildSave);
                                break;
                            case "SAVEBUILT":
                                Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.SaveBuilt);
                                break;
                            case "BDDGRAB":
                                Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.BddGrab);
                                break;
                            case "BDDRESTORE_ERROR":
                                Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.BddRestoreError);
                                break;
                            case "BDDUNPACK":
                                Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.BddUnpack);
                                break;
                        }
                        break;
                    case "MSGCRON":
                        // Cron notices carry the task name, which is inserted into a translated
                        // free message.
                        Args = new MessageNotificationEventArgs(LoadPack.StringFormat("La tâche «{0}» vient de démarrer sur le service !", NoticeMsg));
                        break;
                    case "MSGCRONEND":
                        Args = new MessageNotificationEventArgs(LoadPack.StringFormat("La tâche «{0}» vient de se terminer sur le service !", NoticeMsg));
                        break;
                    case "PLANIFIED_CLOSE":
                        // The body is the number of seconds until the planned close or resync; a
                        // non-numeric body makes Convert.ToInt32 throw.
                        Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.PlanifedClose, Convert.ToInt32(NoticeMsg));
                        break;
                    case "PLANIFIED_RESYNC":
                        Args = new MessageNotificationEventArgs(MessageNotificationEventArgs.TypedMessages.Resync, Convert.ToInt32(NoticeMsg));
                        break;
                }
                if (this.MessageNotification != null && Args != null) MessageNotification(this, Args);
            }
            return false;
        }

        public delegate void UserParamsChangedEventHandler(RepStream Source, UserParamsChangedEventArgs Args);
        public event UserParamsChangedEventHandler UserParamsChanged;
        public event RepClientEventHandler BaseChanged;
        /// <summary>
        /// Raised for PARAMS_CHANGED. The arguments carry nothing, so handlers must reload whatever
        /// they need themselves.
        /// </summary>
        private bool OnUserParamsChanged(VNWClient Source, string NoticeHead, string NoticeMsg)
        {
            if (this.UserParamsChanged != null)
            {
                UserParamsChangedEventArgs Args = new UserParamsChangedEventArgs();
                if (UserParamsChanged != null) UserParamsChanged(this, Args);
            }
            return false;
        }
        private bool OnBaseChanged(VNWClient Source, string NoticeHead, string NoticeMsg)
        {
            if (BaseChanged != null)
                BaseChanged(this);
            return false;
        }

        public delegate void DefinitionsChangedEventHandler(RepStream Source, DefinitionsChangedEventArgs Args);
        public event DefinitionsChangedEventHandler DefinitionsChanged;
        /// <summary>
        /// Raised with empty arguments when the definitions notice arrives; like the other
        /// handlers, it returns false.
        /// </summary>
        private bool OnDefinitionsChanged(VNWClient Source, string NoticeHead, string NoticeMsg)
        {
            if (this.DefinitionsChanged != null)
            {
                DefinitionsChangedEventArgs Args = new DefinitionsChangedEventArgs();
                if (DefinitionsChanged != null) DefinitionsChanged(this, Args);
            }
            return false;
        }

        /// <summary>
        /// The notice body is the key passed to the process-wide UCache.GlobalCache for
        /// invalidation. This is the only handler in the class that returns true.
        /// </summary>
        private bool OnCacheCheck(VNWClient Source, string NoticeHead, string NoticeMsg)
        {
            TemplateObjet.UCache.GlobalCache.Invalidate(NoticeMsg);
            return true; // Continue !
        }
        #endregion

        #region Propriétés Profils
        /// <summary>
        /// Parsed from the user's UsedToken in LoadUserInfoThread. It is null when the service sent
        /// no token, and after Disconnect.
        /// </summary>
        private Token _CurrentToken;
        /// <summary>
        /// Le jeton d'identification sous lequel l'utilisateur attache le service
        /// </summary>
        public Token CurrentToken
        {
            get
            {
                return _CurrentToken;
            }
        }
        private RepConnectedUser _CurrentUser;
        /// <summary>
        /// Utilisateur actuellement identifié sur le service de réplication
        /// </summary>
        public RepConnectedUser CurrentUser
        {
            get
            {
                return _CurrentUser;
            }
        }
        private RepServerInfos _CurrentService;
        /// <summary>
        /// Informations d'identification du service connecté
        /// </summary>
        public RepServerInfos CurrentService
        {
            get
            {
                return _CurrentService;
            }
        }
        private IOLicence.IOLicence _CurrentLicence;
        /// <summary>
        /// La licence active sur le service de réplication
        /// </summary>
        public IOLicence.IOLicence CurrentLicence
        {
            get
            {
                return _CurrentLicence;
            }
        }
        /// <summary>
        /// Never null: the constructor and Disconnect install an all-false Rights, while
        /// LoadUserInfoThread and RIGHTS_CHANGED notices replace it.
        /// </summary>
        private IOLicence.Rights _CurrentRights;
        public IOLicence.Rights CurrentRights
        {
            get
            {
                return _CurrentRights;
            }
        }
        #endregion

        #region Methodes
        /// <summary>
        /// Serializes reads and rewrites of the accepted-certificates file between
        /// LookValidatedCertificate and ValidateCertificate, which can be reached from the
        /// process-wide TLS callback on any thread.
        /// </summary>
        private static readonly object _CertificateLookMutex = new object();

        /// <summary>
        /// Sets the file path, using local/server-keys.xml for null or empty input, and appends the
        /// validation callback to the ServicePointManager delegate chain. Each call appends another
        /// copy of the callback.
        /// </summary>
        public static void InstallCertificatesValidation(string KeysPath = null)
        {
            _KeysPath = (KeysPath == null || KeysPath == "") ? "local/server-keys.xml" : KeysPath;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)System.Delegate.Combine(System.Net.ServicePointManager.ServerCertificateValidationCallback, new RemoteCertificateValidationCallback(PolarisCertificateValidationCallback));
        }

        /// <summary>
        /// Only changes the path. Unlike InstallCertificatesValidation, an empty argument is stored
        /// as it is and is not replaced by the default.
        /// </summary>
        public static void ChangeCertificatesValidation(string KeysPath = "")
        {
            _KeysPath = KeysPath;
        }

        private static string _KeysPath = "";
        /// <summary>
        /// When true, LookValidatedCertificate accepts any certificate without reading the file.
        /// </summary>
        public static bool IgnoreClientCertificates = false;
        /// <summary>
        /// Fixed 8-byte key and IV shared by Connect and LastPassword to encrypt and decrypt the
        /// kept password.
        /// </summary>
        private static byte[] PasswordKey = { 1, 2, 3, 4, 5, 6, 7, 8 };
        private static byte[] PasswordIV = { 8, 7, 6, 5, 4, 3, 2, 1 };
        /// <summary>
        /// Accepts any certificate with no policy errors. Otherwise, an unexpired certificate whose
        /// subject contains the domain suffix tested below is accepted only if its public key
        /// string is in the embedded list; an expired or other certificate is looked up in the
        /// local accepted-certificates file. An unexpired in-domain certificate whose key is not
        /// listed is therefore rejected without the file being read.
        /// </summary>
        private static bool PolarisCertificateValidationCallback(Object Sender, X509Certificate Cert, X509Chain Chain, SslPolicyErrors ErrorsPolicy)
        {
            if (ErrorsPolicy == SslPolicyErrors.None)
                return true;
            // The expiration string is parsed with DateTime.Parse, which follows the current
            // culture of the thread.
            if ((DateTime.Parse(Cert.GetExpirationDateString()) > DateTime.Now) && Cert.Subject.Contains(".network.example"))
            { // Pour notre réseau, plus simple...
                foreach (string C in new string[] {
                        "308189028181009AA7D0492CC6EE0118992B27635CA4BA909AD4D4BC560C736CDF2728FF4BFCD975810759E27BCC82E67B3B8473015EDF17875DA45E5168CA0A5E42A96C337EFD99165B2608C7F98C6FF836881151AC252F4A2E32124C852F25399D0C0C269F78908D3309220DDB680DF7CF52DC0DC60684DF8A9A443EF3573B452067C2E8F8CD0203010001"
                }) // Les certificats actifs sur notre réseau
                {
                    // The comparison is on the hexadecimal public key string and is exact.
                    if (C == Cert.GetPublicKeyString())
                        return true;
                }
            }
            else
            { // Certificat non standard ou expiré : on regarde la liste des certificats validés...
                // The file lookup needs an X509Certificate2; a certificate that is not one goes on
                // to the final rejection.
                X509Certificate2 Cert2 = Cert as X509Certificate2; // En .NET 4 il n'y-a plus besoin
                if (Cert2 != null)
                {
                    if (RepStream.LookValidatedCertificate(Cert2))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the whole file on every call. A missing file, an unreadable file (logged as a
        /// warning) or a certificate not in the list all return false.
        /// </summary>
        public static bool LookValidatedCertificate(X509Certificate2 Certificate) // Regarde dans le fichier "local/server-keys.xml"
        {
            if (IgnoreClientCertificates)
                return true; // Mode test pour un troisième parti
            lock (_CertificateLookMutex)
            {
                string CertFile = _KeysPath;
                if (File.Exists(CertFile))
                {
                    try
                    {
                        using (StreamReader SR = new StreamReader(CertFile))
                        {
                            RepServerCerts Certs = RepServerCerts.LoadFromXML(SR);
                            if (Certs.Contains(Certificate))
                                return true;
                        }
                    }
                    catch(Exception Except)
                    {
                        ULog.ThreadLog.Warning(Except, "Erreur à la lecture du fichier de certificats autorisés !");
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A read-modify-write under the mutex: it loads the current list, or starts an empty one
        /// if the file is missing or unreadable, adds the certificate and rewrites the whole file.
        /// A warning is logged only when the file exists but could not be read.
        /// </summary>
        public static void ValidateCertificate(X509Certificate2 Certificate) // Ajoute le certificat dans le fichier là
        {
            lock (_CertificateLookMutex)
            {
                string CertFile = _KeysPath;
                RepServerCerts Certs = null;
                try
                {
                    using (StreamReader SR = new StreamReader(CertFile))
                    {
                        Certs = RepServerCerts.LoadFromXML(SR);
                    }
                }
                catch (Exception Except)
                {
                    if (File.Exists(CertFile))
                    {
                        ULog.ThreadLog.Warning(Except, "Erreur à la lecture du fichier de certificats autorisés !");
                    }
                }
                if (Certs == null)
                    Certs = new RepServerCerts();
                Certs.Add(Certificate);
                using (StreamWriter SW = new StreamWriter(CertFile, false))
                {
                    Certs.SaveAsXML(SW);
                }
            }
        }

        /// <summary>
        /// Ajoute un callback pour intercepter une notification sur ce lien TCP/IP. <para />
        /// Attention à ne pas modifier les données du lien depuis un thread de notification !
        /// </summary>
        /// <param name="NoticeHead"></param>
        /// <param name="Callback"></param>
        public void InterceptNotice(string NoticeHead, NetworkNoticeHandler Callback)
        {
            _RepLink.InterceptNotice(NoticeHead, Callback);
        }
        /// <summary>
        /// Supprime un callback d'interception d'une notification sur ce lien TCP/IP. <para />
        /// Attention à ne pas modifier les données du lien depuis un thread de notification !
        /// </summary>
        /// <param name="NoticeHead"></param>
        /// <param name="Callback"></param>
        public void StopInterceptNotice(string NoticeHead, NetworkNoticeHandler Callback)
        {
            _RepLink.StopInterceptNotice(NoticeHead, Callback);
        }
        #region Methodes internes de gestion des services
        /// <summary>
        /// Called from the RELOAD userinfos notice on a separate thread. It runs the load under a
        /// fresh ProgressTraitment, then raises LinkStatusChange so listeners reread CurrentUser
        /// and the rights.
        /// </summary>
        private void LoadUserInfos()
        {
            LoadUserInfoThread(new ProgressTraitment(null, null));
            if (LinkStatusChange != null) LinkStatusChange(this);
        }
        /// <summary>
        /// Asks the service for userinfos and parses the returned user XML, then rewrites the
        /// database host when needed. After that it sets the user, rights and token, checks for
        /// cancellation and raises AfterLogin. Connect calls it on the login path and LoadUserInfos
        /// calls it on reload.
        /// </summary>
        private void LoadUserInfoThread(ProgressTraitment LoadingTraitment)
        {
            RepConnectedUser LocalConnectedUser = null;
            RepMessage Answer = null;
            try
            {
                Answer = Send(LoadingTraitment, "userinfos");
                if (Answer.AnswerCode != RepProtocol.OK)
                    throw Answer.GetException();
                LocalConnectedUser = RepConnectedUser.LoadFromXML(Answer.GetContentsStringReader());
                if (LocalConnectedUser == null)
                    throw new Exception(LoadPack.Translate("Le service de réplication n'a renvoyé aucune information de connexion à la base de données !"));
            }
            catch (Exception Except)
            {
                // Any failure in this step, including a non-OK answer or an empty user, is wrapped
                // with the same error code, so callers see one error for the step.
                throw new UEG_Exception(Except, 33554498);
            }
            // On check si les informations de la base de données points sur une machine locale...
            VNWURL ConnMe;
            try
            {
                ConnMe = VNWURL.FromString(LocalConnectedUser.BaseParams);
            }
            catch (Exception Except)
            {
                throw new UEG_Exception(Except, 50331653);
            }
            // A database host given as loopback is replaced by the replication host unless that
            // host is also this machine. A private-network database host is replaced when the
            // replication host is not on a private network. Only the host part of BaseParams is
            // changed.
            if (VNWNetworks.IsLocalHost(ConnMe.Host))
            {
                if (!VNWNetworks.IsLocalMachine(_rep_host))
                {
                    LoadingTraitment.Logs.Debug("Le serveur de bases indiqué est sur la machine locale alors que le service de réplication n'y est pas, on assume que le réplicateur et le serveur de base sont la même machine...");
                    ConnMe.Host = _rep_host;
                    LocalConnectedUser.BaseParams = ConnMe.ToString();
                }
            }
            else if (VNWNetworks.IsLocalNetwork(ConnMe.Host) && (!VNWNetworks.IsLocalNetwork(_rep_host)))
            {
                LoadingTraitment.Logs.Debug("Le serveur de bases indiqué est sur le réseau local alors que le service de réplication n'y est pas, on assume que le réplicateur et le serveur de base sont le même réseau privé...");
                ConnMe.Host = _rep_host;
                LocalConnectedUser.BaseParams = ConnMe.ToString();
            }
            _CurrentUser = LocalConnectedUser;
            _CurrentRights = Rights.FromString(_CurrentUser.Rights, false);
            // The rights parsed from the service string are overridden here, so a logged-in client
            // gets CanModifySqlEnvironment true, while Disconnect and the constructor set it
            // false.
            _CurrentRights[CSTRights.CanModifySqlEnvironment] = true; // Faux dans le string pour le service, mais en fait ici c'est un pro
            if (_CurrentUser.UsedToken != null)
            {
                _CurrentToken = Token.LoadFromXml(_CurrentUser.UsedToken);
            }
            else
            {
                _CurrentToken = null;
            }
            // Checked after the user, rights and token are stored, so a cancellation here leaves
            // them loaded but AfterLogin handlers are not called.
            LoadingTraitment.CancelCheck();
            if (AfterLogin != null)
                AfterLogin(LoadingTraitment, this, LocalConnectedUser);

        }

        /// <summary>
        /// Procède à l'échange de clef DES avec le réplicateur !
        /// </summary>
        /// <param name="Traitment"></param>
        public void ExchangeDESKey(ProgressTraitment Traitment)
        {
            // GenerateKey is called every time, but nothing is sent when the negotiated method is
            // NoCrypt. Otherwise the query body is #(Method) followed by the Base64 of the
            // symmetric key, encrypted with the service RSA public key using PKCS#1 v1.5 padding
            // (fOAEP false), so only the holder of the certificate's private key can read it.
            _RepLink.EndPointCaps.GenerateKey(); // Si l'échange de clef est autorisé !
            if (_RepLink.EndPointCaps.CryptingMethod != VNWCryptingMethod.NoCrypt)
            {
                StringBuilder Message = new StringBuilder();
                Message.Append("#(");
                Message.Append(_RepLink.EndPointCaps.CryptingMethod.ToString());
                Message.Append(") ");
                Message.Append(Convert.ToBase64String(ServicePublicKey.Encrypt(_RepLink.EndPointCaps.CryptProvider.Key, false)));
                RepMessage Answer = Send(Traitment, VNWPacket.BuildQuery("deskey", Message));
                if (Answer.AnswerCode != RepProtocol.OK)
                    throw Answer.GetException();
            }
        }
        #endregion

        #region Constructeur / Destructeur
        /// <summary>
        /// Registers every notice handler once on the private link and hooks Closed so that a close
        /// of the link resets the status. Rights start all-false until a login loads them.
        /// </summary>
        public RepStream()
        {
            _RepLink.InterceptNotice("SECURE_MODE", SecureLineNotice);
            _RepLink.InterceptNotice("RELOAD", this.ReloadCmd);
            _RepLink.InterceptNotice("REPSTAT", OnRepStat);
            _RepLink.InterceptNotice("KICKED", KickNotice);
            _RepLink.InterceptNotice("RIGHTS_CHANGED", ChangedRightsNotice);
            _RepLink.InterceptNotice("ISOLATION_MODE", ChangedIsolationMode);
            _RepLink.InterceptNotice("IN_PROGRESS", OnProgressMessageNotification);
            _RepLink.InterceptNotice("MSG", OnMessageNotification);
            _RepLink.InterceptNotice("FREEMSG", OnMessageNotification);
            _RepLink.InterceptNotice("MSGCRON", OnMessageNotification);
            _RepLink.InterceptNotice("MSGCRONEND", OnMessageNotification);
            _RepLink.InterceptNotice("PLANIFIED_CLOSE", OnMessageNotification);
            _RepLink.InterceptNotice("PLANIFIED_RESYNC", OnMessageNotification);
            _RepLink.InterceptNotice("PARAMS_CHANGED", OnUserParamsChanged);
            _RepLink.InterceptNotice("DEFINTIONS_CHANGED", OnDefinitionsChanged);
            _RepLink.InterceptNotice("INVALIDATE_CACHE", OnCacheCheck);
            _RepLink.InterceptNotice("BASE_CHANGED", OnBaseChanged);
            _RepLink.Closed += new EventHandler(RepLink_Closed);

            _CurrentRights = new Rights(false);
            _CurrentRights[CSTRights.CanModifySqlEnvironment] = false; // Unknown ...
        }

        /// <summary>
        /// Only resets the status and raises LinkStatusChange; user, service and rights stay as
        /// they were until Disconnect runs.
        /// </summary>
        private void RepLink_Closed(object sender, EventArgs e)
        {
            _linkChanges = RepLinkChange.None;
            _linkStatus = RepLinkStatus.Disconnected;
            if (LinkStatusChange != null) LinkStatusChange(this);
        }

        /// <summary>
        /// Runs Close on the finalizer thread, which may raise BeforeDisconnect and
        /// LinkStatusChange there and try to send bye if the link is still connected.
        /// </summary>
        ~RepStream()
        {
            this.Close();
        }

        /// <summary>
        /// Replaced by StartLogsPipeline, and disposed and cleared by Close. QueueLogs and
        /// FlushLogs do nothing while it is null.
        /// </summary>
        private LogsPipeline _LogsPipeline = null;

        /// <summary>
        /// Démarre un pipeline paramétré pour envoyer les logs de la collection concernée
        /// </summary>
        public void StartLogsPipeline()
        {
            // The previous pipeline is disposed before a new one is created, so each instance has
            // at most one live pipeline.
            LogsPipeline LP = this._LogsPipeline;
            if (LP != null)
                LP.Dispose();
            _LogsPipeline = new LogsPipeline(this);
        }
        /// <summary>
        /// Vide le « pipeline » d'envoi des logs
        /// </summary>
        public void FlushLogs()
        {
            LogsPipeline LP = this._LogsPipeline;
            if (LP != null)
                LP.FlushQueueNow();
        }
        /// <summary>
        /// Ajoute un log à la liste des logs en attente.
        /// </summary>
        /// <param name="log"></param>
        public void QueueLogs(string log)
        {
            LogsPipeline LP = this._LogsPipeline;
            if (LP != null)
                LP.QueueLog(log);
        }

        private string _SessionID;
        /// <summary>
        /// Null until InitWebServiceAccess runs during Open for services of major version 5 or
        /// later, and CreateWebClient returns null while it is null. Disconnect does not clear it.
        /// </summary>
        private string _WebServiceURI = null;
        /// <summary>
        /// Builds the base address from the replication host and port, then probes the ACL.SSL API
        /// with redirects turned off, so that any redirect can be read from the headers instead of
        /// being followed.
        /// </summary>
        private void InitWebServiceAccess()
        {
            _WebServiceURI = "http://";
            string F = _rep_host;
            IPAddress IP;
            // An IPv6 literal host must be wrapped in square brackets in a URI, or its colons
            // would be read as the port separator.
            if (IPAddress.TryParse(F, out IP) && IP.AddressFamily == AddressFamily.InterNetworkV6)
            {
                F = "[" + F + "]";
            }
            _WebServiceURI = "http://" + F + ":" + _rep_port;
            // On vérifie si le serveur permet les accès non sécurisés...
            HttpClient WC = new HttpClient();
            WC.BaseAddress = _WebServiceURI;
            WC.AllowAutoRedirect = false;
            WebHeaderCollection Headers = null;
            WC.DownloadString("/core/api/ACL.SSL?onlyIfUnsecure=true");
            Headers = WC.ResponseHeaders;
            // A Location header in the answer moves the base to that scheme, host and port; the
            // path and query of the redirect are dropped.
            string NewLocation = Headers.Get("location");
            if (NewLocation != null)
            {
                Uri tmp = new Uri(NewLocation);
                _WebServiceURI = tmp.Scheme + "://" + tmp.Host + ":" + tmp.Port;
            }
        }
        /// <summary>
        /// The session id comes from RegisterSessionID first, and otherwise from the current user's
        /// non-empty WebSessionId. It is added as sessionId, with &amp; when the path already has a
        /// query: /a?x=1 becomes /a?x=1&amp;sessionId=S.
        /// </summary>
        public Uri CreateURI(string path = "/")
        {
            string SID = _SessionID;
            if (SID == null)
            {
                if (_CurrentUser != null && _CurrentUser.WebSessionId != null && _CurrentUser.WebSessionId != "")
                    SID = _CurrentUser.WebSessionId;
            }
            if (SID != null && SID != "")
            {
                if (path.Contains("?"))
                    return new Uri(_WebServiceURI + path + "&sessionId=" + SID);
                else
                    return new Uri(_WebServiceURI + path + "?sessionId=" + SID);
            }
            return new Uri(_WebServiceURI + path);
        }
        /// <summary>
        /// Returns null before web access is initialised, and callers turn that into a
        /// not-connected error. The session id follows the same order as CreateURI.
        /// </summary>
        public HttpClient CreateWebClient()
        {
            if (_WebServiceURI == null)
                return null;
            HttpClient WC = new HttpClient();
            WC.BaseAddress = _WebServiceURI;
            string SID = _SessionID;
            if (SID == null)
            {
                if (_CurrentUser != null && _CurrentUser.WebSessionId != null && _CurrentUser.WebSessionId != "")
                    SID = _CurrentUser.WebSessionId;
            }
            // Only null falls back to the user's id, so an empty registered id is still set on the
            // client.
            if (SID != null)
                WC.PolarisSessionID = SID;
            return WC;
        }
        /// <summary>
        /// The default null clears the override so the user's WebSessionId applies again;
        /// Disconnect also clears it.
        /// </summary>
        public void RegisterSessionID(string sessionID = null)
        {
            _SessionID = sessionID;
        }
        #endregion

        #region Connections /Déconnections
        /// <summary>
        /// Hooks the application log system to this link. The replicator is disposed by Disconnect
        /// and at the end of a successful Connect.
        /// </summary>
        public void StartReplicateLogs()
        {
            _LogsReplication = new LogsReplicator(ULog.AppLog.LogSystem, this);
        }

        /// <summary>
        /// Sends one options query that lists each requested option as NAME=1 or NAME=0, separated
        /// by commas: enabling SUPPORT_ANNOUNCE alone sends options SUPPORT_ANNOUNCE=1.
        /// SUPPORT_ANNOUNCE raises ArgumentException when the negotiated protocol is below the
        /// client version, and nothing is sent when no option matches.
        /// </summary>
        public void ControlProtocolOption(ProgressTraitment Traitment, VNWCapabilities.PacketOptions Options, bool Enable)
        {
            VNWCapabilities.PacketOptions Flags = _RepLink.EndPointCaps.ProtocolFlags;
            string Msg = "";
            foreach (VNWCapabilities.PacketOptions psn in Enum.GetValues(typeof(VNWCapabilities.PacketOptions)))
            {
                // An enum value is included when all its bits are present in Options, so a
                // combined value defined in the enum is listed along with its single flags.
                if (((Options & psn) == psn) && (psn != VNWCapabilities.PacketOptions.NONE))
                {
                    if (_RepLink.EndPointCaps.ProtocolVersion < RepStream.ClientSupportedProtocolVersion &&
                        psn == VNWCapabilities.PacketOptions.SUPPORT_ANNOUNCE)
                        throw new ArgumentException(LoadPack.StringFormat("L'option «{0}» n'est pas disponible dans la version du protocole utilisé pour ce service de réplication !", psn));
                    Msg += "," + Enum.GetName(typeof(VNWCapabilities.PacketOptions), psn);
                    if (Enable)
                    {
                        Msg += "=1";
                        Flags |= psn;
                    }
                    else
                    {
                        Msg += "=0";
                        Flags &= ~psn;
                    }
                }
            }
            if (Msg != "")
            {
                Send(Traitment, "options " + Msg.Substring(1)); // Enlève la premire virgule !
            }
        }
        public void Open(ProgressTraitment Traitment, string pHost, string pUser, string pPass, OpenConfig OpenConf, int pPort)
        {
            Open(Traitment, pHost, pUser, pPass, OpenConf, pPort, false);
        }
        public VNWURL OpenMultiHosts(ProgressTraitment Traitment, string MultiHosts, string pUser, string pPass, OpenConfig OpenConf)
        {
            return Open(Traitment, MultiHosts, pUser, pPass, OpenConf, 0, true);
        }
        /// <summary>
        /// Runs the connection phases under the link monitor: reset state, socket open, hello
        /// negotiation, server infos and certificate, certificate approval, and key challenge. Then
        /// come web API setup and an optional login. A failure in the phases disconnects, adds host
        /// and port to the exception's Data and rethrows it.
        /// </summary>
        private VNWURL Open(ProgressTraitment Traitment, string pHost, string pUser, string pPass, OpenConfig OpenConf, int pPort, bool MultiHosts)
        {
            VNWURL RetUrl = new VNWURL();
            Traitment.CancelableEnterMonitor(_LinkAccessSyncObj); // On doit rendre la main s'il demande l'annulation si quelqu'un d'autre utiliser déjà la connexion...
            try
            {
                _BrokeReason = RepBrokeReason.NotBroken;
                try
                {
                    Traitment.Stats.ChangeToStep(0, 100);
                    RepSupLastConnectError = "";
                    RepSupLastDateReconnect = new DateTime(2000, 1, 1);
                    _rep_host = pHost;
                    // A port of zero or less means the default port.
                    if (pPort <= 0)
                    {
                        pPort = RepStream.DefaultPort;
                    }
                    _rep_port = pPort;
                    // Reopening a connected stream disconnects first, which clears the previous
                    // session's user, service and rights.
                    if ((_linkStatus & RepLinkStatus.Connected) > 0)
                    {
                        this.Disconnect();
                    }
                    Traitment.CancelCheck();

                    //
                    //Phase 1 : Connexion au service de réplication
                    //
                    _linkStatus = RepLinkStatus.Disconnected;
                    // Before the socket opens, the status is Disconnected plus Changing, with
                    // Connecting as the transition.
                    _linkChanges = RepLinkChange.Connecting;
                    _linkStatus |= RepLinkStatus.Changing;
                    if (LinkStatusChange != null) LinkStatusChange(this);
                    if (MultiHosts)
                    {
                        RetUrl = _RepLink.OpenMultiHosts(pHost);
                        _rep_host = RetUrl.Host;
                        _rep_port = RetUrl.Port;
                        if (_rep_port <= 0) _rep_port = RepStream.DefaultPort;
                    }
                    else
                    {
                        _RepLink.Open(_rep_host, _rep_port);
                        RetUrl.Host = _rep_host;
                        RetUrl.Port = (ushort)_rep_port;
                    }
                    Traitment.CancelCheck();
                    // Progress in step 0 adds 33 after the socket, 33 after the server infos and
                    // 100 after the challenge.
                    Traitment.Stats.CurrentNbMade += 33;
                    {
                        // Premier acte, identifier ce que propose le service en protocolaire
                        RepMessage Answer = null;
                        // The hello body is the client protocol version, followed by
                        // ,zipping="disable" when zipping is turned off: 3 alone, or
                        // 3,zipping="disable".
                        string StrAllowedClientProtocol = RepStream.ClientSupportedProtocolVersion.ToString();
                        if (_DisableZipping)
                            StrAllowedClientProtocol += ",zipping=\"disable\"";
                        Answer = Send(Traitment, VNWPacket.BuildQuery("hello", StrAllowedClientProtocol));
                        if (Answer.AnswerCode != RepProtocol.OK)
                        {
                            switch (Answer.AnswerCode)
                            {
                                // NotInstalled is tolerated only in install mode, where Open
                                // returns right after hello with the link open and the status
                                // still Changing. Otherwise the magic id and previous nur lines
                                // are copied into OpenConf before the error is thrown, so the
                                // caller can read them.
                                case RepProtocol.NotInstalled:
                                    if (!OpenConf.bInstallMode)
                                    {
                                        foreach (VNWPacket fSrv in Answer.PacketDatas)
                                        {
                                            string[] lIdData = fSrv.Data.Split(':');
                                            if (lIdData.Length > 1)
                                            {
                                                switch (lIdData[0].ToLower().Trim())
                                                {
                                                    case "magic id":
                                                        OpenConf.MagicNumber = lIdData[1];
                                                        break;
                                                    case "previous nur":
                                                        // These lines are split on every colon, so a value
                                                        // keeps only its text up to a second colon.
                                                        OpenConf.KnownNUR = Convert.ToInt32(lIdData[1]);
                                                        break;
                                                }
                                            }
                                        }
                                        throw Answer.GetException();
                                    }
                                    break;
                                default:
                                    throw Answer.GetException();
                            }
                            return RetUrl;
                        }
                        // On sait désormais à la compatibilité du protocole... On vérifie aussi s'il y a des mauvaises notifications de dernière connexion rompue :
                        _RepLink.EndPointCaps.ProtocolVersion = RepStream.ClientSupportedProtocolVersion; // Passe en valeur par défaut si non précisé !
                        foreach (VNWPacket fSrv in Answer.PacketDatas)
                        {
                            // Split into at most two parts, so values that contain colons, such as
                            // dates, stay whole.
                            string[] fIdData = fSrv.Data.Split(new char[] { ':' }, 2);
                            if (fIdData.Length > 1)
                            {
                                switch (fIdData[0].ToLower().Trim())
                                {
                                    case "allowed protocol":
                                        int iAP = Convert.ToInt32(fIdData[1].Trim());
                                        if (iAP < RepStream.ClientSupportedProtocolVersion)
                                            _RepLink.EndPointCaps.ProtocolVersion = iAP;
                                        else
                                            _RepLink.EndPointCaps.ProtocolVersion = RepStream.ClientSupportedProtocolVersion;
                                        break;
                                    case "reconnect_date":
                                        // Parsed with the invariant culture so the format does not
                                        // depend on this machine's regional settings.
                                        RepSupLastDateReconnect = Convert.ToDateTime(fIdData[1], CultureInfo.InvariantCulture); // U.S. Version pour ne pas gêner les traitements
                                        break;
                                    case "reconnect_last_err": // Description en base64 Unicode de l'erreur...
                                        // The value is Base64 of UTF-8 text and is decoded back
                                        // into a string.
                                        RepSupLastConnectError = Encoding.UTF8.GetString(Convert.FromBase64String(fIdData[1]));
                                        break;
                                }
                            }
                        }
                        Traitment.CancelCheck();
                        // Announce support is asked for only above version 2, which matches the
                        // check made inside ControlProtocolOption.
                        if (_RepLink.EndPointCaps.ProtocolVersion > 2)
                        {
                            ControlProtocolOption(Traitment, VNWCapabilities.PacketOptions.SUPPORT_ANNOUNCE, true);
                        }
                    }

                    //
                    // Seconde phase, demandé les informations d'identification du service
                    //
                    {
                        RepMessage Answer;
                        // Emergency mode asks for server infos with ignorebdd. A
                        // ServiceBaseFatalError answer gets its own error code, and other failures
                        // rethrow the answer's exception.
                        if (OpenConf.LogInEmergencyMode)
                            Answer = Send(Traitment, VNWPacket.BuildQuery("serverinfos", "ignorebdd"));
                        else
                            Answer = Send(Traitment, VNWPacket.BuildQuery("serverinfos"));
                        if (Answer.AnswerCode != RepProtocol.OK)
                        { // Regarde si on peut utiliser les requêtes annexes pendant son plantage
                            if (Answer.AnswerCode == RepProtocol.ServiceBaseFatalError)
                                throw new UEG_Exception(33554614);
                            throw Answer.GetException();
                        }
                        RepServerInfos Srv = RepServerInfos.LoadFromXML(Answer.GetContentsStringReader());
                        if (Srv == null)
                            throw new Exception(LoadPack.Translate("Impossible de rétribuer les informations du service !"));
                        try
                        {
                            // A missing certificate is an error. Loading a certificate replaces
                            // the previous one and clears the cached RSA key so it is rebuilt from
                            // the new one.
                            if (Srv.PEMCertificate == "" || Srv.PEMCertificate == null)
                                throw new Exception(LoadPack.Translate("Le service de réplication n'a fourni aucun certificat valide !"));
                            _ServiceCertificate = X509Utils.LoadFromPEM(Srv.PEMCertificate);
                            _serverKeyCache = null;
                        }
                        catch (Exception Except)
                        {
                            throw new UEG_Exception(Except, 33554560);
                        }
                        Traitment.CancelCheck();
                        // Zipping is set only when the service declares gzip, and ZipPoint then
                        // becomes the link's SupportZipping value.
                        if (Srv.CompressionLayer.ToLower() == "gzip")
                        {
                            _RepLink.EndPointCaps.SupportZipping = Srv.ZipPoint;
                        }
                        // Network trust is taken from the service's own declaration, and it sets
                        // or clears HazardousNetwork on both the status and the link.
                        if (Srv.IsSureNetwork)
                        {
                            _linkStatus &= ~RepLinkStatus.HazardousNetwork; // On suppose que le réseau est "sûr"
                            _RepLink.EndPointCaps.IsNetworkSure = true;
                        }
                        else
                        {
                            _linkStatus |= RepLinkStatus.HazardousNetwork; // Auto-destruction des logs à la fin !
                            _RepLink.EndPointCaps.IsNetworkSure = false;
                        }
                        // From here the service, licence and replicator id describe the new
                        // connection, and AfterConnect handlers see them.
                        _CurrentService = Srv;
                        _CurrentLicence = IOLicence.IOLicence.CreateLicenceFromString(_CurrentService.LicenceString);
                        _id_Replicateur = new RepState.IDReplicateur(Srv.HostName, Srv.ListenPort, Srv.NUR);
                        if (AfterConnect != null)
                            AfterConnect(Traitment, this, Srv);
                        Traitment.CancelCheck();
                        Traitment.Stats.CurrentNbMade += 33;
                        //
                        // Phase 3 : validation de l'identité du réplicateur...
                        //
                        if (!OpenConf.ignore_certificate && !VNWNetworks.IsLocalHost(_rep_host)) // On entend en local qu'on peut jamais douter de l'identité de l'autre
                        {
                            Boolean Approved = false;
                            try
                            {
                                if (this.CertificateApprove != null) // Geré par une application plus évoluée
                                {
                                    this.CertificateApprove(this, _ServiceCertificate, OpenConf, ref Approved);
                                }
                                else
                                { // On assume à minima la bonne foi du certificat
                                    // Default approval: the certificate must pass Verify, and its
                                    // owner host must equal the replication host without regard to
                                    // case. A mismatch throws with both names, and the catch below
                                    // wraps it.
                                    Approved = _ServiceCertificate.Verify();
                                    if (Approved && (_rep_host.ToLower() != _ServiceCertificate.GetCertOwnerHost().ToLower()))
                                    {
                                        throw new UEG_Exception(33554577, Host.ToLower(), _ServiceCertificate.GetCertOwnerHost().ToLower());
                                    }
                                }                                
                            }
                            catch (Exception Except)
                            {
                                throw new UEG_Exception(Except, 33554496);
                            }
                            // A handler that leaves Approved false, or a failed Verify, rejects
                            // the service.
                            if (!Approved)
                            {
                                throw new UEG_Exception(33554578);
                            }
                        }
                        Traitment.Stats.ChangeToStep(1, 100);
                        //
                        // Phase 4 : identifier le service de réplication
                        //
                        string NativeResponse = "";
                        try
                        {
                            string ClearChallenge = "";
                            VNWAuthChallengeResponse.GenerateChallenge(ServicePublicKey, ref ClearChallenge, ref NativeResponse);
                            Answer = Send(Traitment, VNWPacket.BuildQuery("checkkey", ClearChallenge));
                            if (Answer.AnswerCode != RepProtocol.OK)
                                throw Answer.GetException();
                        }
                        catch (Exception Except)
                        {
                            throw new UEG_Exception(Except, 33554586);
                        }
                        if (Answer.StringDatas[0] != NativeResponse)
                            throw new UEG_Exception(33554497);
                    }
                    Traitment.CancelCheck();
                    Traitment.Stats.CurrentNbMade += 100;

                    // Connected is added and Changing removed only after every phase succeeded,
                    // and ConnectionDate is stamped at this point.
                    _linkChanges = RepLinkChange.None;
                    _linkStatus |= RepLinkStatus.Connected;
                    _linkStatus &= ~RepLinkStatus.Changing;
                    if (LinkStatusChange != null) LinkStatusChange(this);
                    _ConnectionDate = DateTime.Now;
                }
                catch (Exception Except)
                {
                    // Errors from Disconnect are swallowed so that the original exception is the
                    // one the caller receives.
                    try
                    {
                        this.Disconnect();
                    }
                    catch
                    {
                    }
                    Except.Data.Add("host", Host);
                    Except.Data.Add("port", Port);
                    throw;
                }
                // Web setup and login run outside the catch above, so exceptions from them are not
                // tagged with host and port. Version throws if ProductRevision cannot be parsed.
                if (new Version(this.CurrentService.ProductRevision).Major >= 5)
                {
                    // Contacte le service Web !
                    InitWebServiceAccess();
                }
                // An empty user name opens the link without a login, and Connect runs while the
                // monitor is still held.
                if (pUser != "") // Login fourni : on tente une connexion
                {
                    Connect(Traitment, pUser, pPass, OpenConf);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_LinkAccessSyncObj);
            }
            return RetUrl;
        }
        public void Open(ProgressTraitment Traitment, string pHost, int pPort)
        {
            this.Open(Traitment, pHost, "", "", new OpenConfig(), pPort);
        }
        public VNWURL OpenMultiHosts(ProgressTraitment Traitment, string Hosts)
        {
            return this.OpenMultiHosts(Traitment, Hosts, "", "", new OpenConfig());
        }
        /// <summary>
        /// Authenticates on an opened link: DES key exchange, user query with the client id,
        /// password challenge response, optional till registration, pass query, version check and
        /// user info load. Errored is set only on the paths that keep the link, so an exception, a
        /// cancellation or a failed answer leaves it false and the finally disconnects.
        /// </summary>
        public void Connect(ProgressTraitment Traitment, string User, string Password, OpenConfig OpenConf)
        {
            Traitment.CancelableEnterMonitor(_LinkAccessSyncObj); // On doit rendre la main s'il demande l'annulation si quelqu'un d'autre utiliser déjà la connexion...
            try  // Réduit le temps de verrou au minimum nécessaire
            {
                _BrokeReason = RepBrokeReason.NotBroken;
                bool Errored = false;
                try
                {
                    RepMessage Answer = null;
                    //
                    // Première phase : authentification de l'utilisateur de connexion
                    //
                    Traitment.Stats.ChangeToStep(2, 100);
                    _linkChanges = RepLinkChange.Authentificating;
                    _linkStatus |= RepLinkStatus.Changing;
                    if (LinkStatusChange != null) LinkStatusChange(this);
                    Traitment.CancelCheck();

                    Traitment.Stats.CurrentNbMade += 25;
                    ExchangeDESKey(Traitment);
                    Traitment.Stats.CurrentNbMade += 25;
                    
                    // The query is user NAME *ID*, marked CryptData so it travels under the key
                    // exchanged just before.
                    string ClientID = IOLicence.IOLicenceKeeper.GetComputerID();
                    string Filename = OverrideIdFilename;
                    if (Filename != "" && System.IO.File.Exists(Filename))
                    {
                        using(StreamReader SR=new StreamReader(Filename))
                        {
                            ClientID = "DSK:" + SR.ReadToEnd();
                        }
                    }
                    VNWPacket Pkt = VNWPacket.BuildQuery("user", User + " *" + ClientID + "*");
                    Pkt.SetEncryption(VNWCrypting.CryptData);
                    Answer = Send(Traitment, Pkt);
                    if (Answer.AnswerCode != RepProtocol.OK)
                        throw Answer.GetException();
                    Traitment.Stats.CurrentNbMade += 25;                  
                    string Response = "";
                    try
                    {
                        string NativeKey = "";
                        // The password key is _ followed by the hex MD5 of the password's UTF-8
                        // bytes, and it answers the challenge found between angle brackets in the
                        // user answer. The pattern is greedy, so one line yields text from the
                        // first < to the last >; with no match, Response stays empty.
                        NativeKey = "_"+Md5Hash.HexaHash(Encoding.UTF8.GetBytes(Password));
                        Regex ReCh = new Regex("<(?<challenge>.*)>");
                        foreach (Match ResSt in ReCh.Matches(Answer.StringDatas[0]))
                        {
                            Response = VNWAuthChallengeResponse.GetResponse(NativeKey, ResSt.Groups["challenge"].Value);
                        }
                    }
                    catch (Exception Except)
                    {
                        throw new UEG_Exception(Except, 33554495);
                    }
                    //
                    // Seconde phase : login sur la connexion...
                    //
                    {   // Envoi la requête de connexion...
                        // A till number above zero is registered first, with force when requested,
                        // and CaisseAlreadyAffected becomes RepCaisseBindException.
                        if (OpenConf != null && OpenConf.no_caisse > 0) // On demande une caisse particulière le cas échéant
                        {
                            if (OpenConf.force_register)
                                Pkt = VNWPacket.BuildQuery("register", OpenConf.no_caisse.ToString() + " force");
                            else
                                Pkt = VNWPacket.BuildQuery("register", OpenConf.no_caisse.ToString());
                            Pkt.SetEncryption(VNWCrypting.CryptNoCrypt);
                            Answer = Send(Traitment, Pkt);
                            if (Answer.AnswerCode != RepProtocol.OK)
                            {
                                switch (Answer.AnswerCode)
                                {
                                    case RepProtocol.CaisseAlreadyAffected:
                                        throw new RepCaisseBindException();
                                    default:
                                        throw Answer.GetException();
                                }
                            }
                        }
                        Traitment.CancelCheck();
                        // Maintenance mode sends the password itself. Emergency and normal modes
                        // send the challenge response, emergency with a prefix asking the service
                        // to enable urgency mode.
                        if (OpenConf.MaintenanceMode)
                        {
                            Pkt = VNWPacket.BuildQuery("pass", String.Format("maintenance-access {0}", Password));
                        }
                        else if (OpenConf.LogInEmergencyMode)
                        {
                            Pkt = VNWPacket.BuildQuery("pass", String.Format("with_enable_urgency_mode challenge {0}", Response));
                        }
                        else
                        {
                            Pkt = VNWPacket.BuildQuery("pass", String.Format("challenge {0}", Response));
                        }
                        Pkt.SetEncryption(VNWCrypting.CryptData);
                        Answer = Send(Traitment, Pkt);
                        if (Answer.AnswerCode != RepProtocol.OK)
                        {
                            switch (Answer.AnswerCode)
                            {
                                case RepProtocol.NoTokenFree:
                                    throw new UEG_Exception(33554465);
                                case RepProtocol.AccessDenied: //On Check si l'erreur est pour utilisateur non trouvé ou autre raison..
                                    throw new UEG_Exception(33554464);
                                case RepProtocol.BindCaisse: // La caisse est déjà affectée à une autre licence ?
                                    throw new RepCaisseBindException();
                                default:
                                    throw Answer.GetException();
                            }
                        }
                        // In emergency mode Connect stops right after pass: the link stays open,
                        // but there is no version check, no user info and no Authentificated flag,
                        // and the status still carries Changing.
                        if (OpenConf.LogInEmergencyMode)
                        {
                            Errored = true;
                            return;
                        }

                        Traitment.Stats.CurrentNbMade += 25;
                        Traitment.CancelCheck();
                        //
                        // Troisième phase : on check la version du produit...
                        //
                        Traitment.Stats.ChangeToStep(3, 100);
                        if (!this.IgnoreVersions)
                        {
                            // Version.Parse throws on a malformed ProductRevision. An older
                            // service is an error; a newer one raises UpdateNeeded, and the login
                            // continues.
                            Version SrvVersion = Version.Parse(this.CurrentService.ProductRevision);
                            if (SrvVersion.CompareTo(LoadPack.ProductVersion) < 0)
                            {
                                throw new UEG_Exception(33554575, LoadPack.ProductVersion.ToString(), this.CurrentService.ProductRevision);
                            }
                            if (SrvVersion.CompareTo(LoadPack.ProductVersion) > 0) // Prépare pour une éventuelle mise à jour
                            {
                                if (this.UpdateNeeded != null)
                                    this.UpdateNeeded(this, new UpdateNeededEventArgs(Traitment, 
                                    UpdateReason.ReplicateurGenerationPlusRecente, User, Password));
                            }
                        }
                        //
                        // Quatrième phase : on récupère les informations de connexion à la base sur le service
                        //
                        Traitment.Stats.ChangeToStep(4, 100);
                        Traitment.CancelCheck();
                        LoadUserInfoThread(Traitment);
                        Traitment.CancelCheck();
                        _linkChanges = RepLinkChange.None;
                        _linkStatus |= RepLinkStatus.Authentificated;
                        _linkStatus &= ~RepLinkStatus.Changing;
                        if (LinkStatusChange != null) LinkStatusChange(this);
                        Traitment.Stats.CurrentNbMade += 100;
                        // _LastAuthentificatedUser survives Disconnect. The password is kept only
                        // if StorePassword was set before Connect.
                        _LastAuthentificatedUser = _CurrentUser; // On stocke l'utilisateur identifié !
                        if (_StorePassword)
                        {
                            _Password = VNWCryptoService.DESEncrypt(RepStream.PasswordKey, RepStream.PasswordIV, Password); // On garde en mémoire le password...
                        }
                        else
                            _Password = null;
                        Traitment.CancelCheck();
                        // Stores Disconnect as the reason, so IsLinkHaveBeenBroken is true from
                        // now on while WaitMessage still uses its generic text for later I/O
                        // failures.
                        _BrokeReason = RepBrokeReason.Disconnect;
                        Errored = true;
                        // The log replicator running at this point is disposed once the login
                        // completes.
                        if (this._LogsReplication != null)
                            this._LogsReplication.Dispose();
                    }
                }
                finally
                {
                    // On every path that leaves Errored false, the whole link is dropped, not just
                    // the login.
                    if (!Errored)
                    {
                        this.Disconnect();
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_LinkAccessSyncObj);
            }
        }
        #endregion

        /// <summary>
        /// The optional date replaces the work's own date only when it is not default(DateTime). A
        /// non-OK answer is rethrown as a plain Exception carrying the service's error text.
        /// </summary>
        public void EnqueueWork(ProgressTraitment QueueTraitment, RepQueuedWork Work, DateTime executionDate=default(DateTime))
        {
            if (executionDate != default(DateTime)) Work.ExecutionDate = executionDate;
            VNWPacket Pkt = VNWPacket.BuildQuery("ENQUEUE", Work.ToXml());
            RepMessage Answer = this.Send(QueueTraitment, Pkt);
            if (Answer.AnswerCode != RepProtocol.OK)
            {
                throw new Exception(Answer.StrErr);
            }
        }
        /// <summary>
        /// Writes one query and blocks in WaitMessage under the monitor. A null answer disconnects,
        /// NoSqlLink and OperationCanceled become exceptions, and every other code, errors
        /// included, is returned for the caller to check.
        /// </summary>
        public RepMessage Send(ProgressTraitment SendTraitment, VNWPacket Query)
        {
            // Calls from the link's listen thread, such as a notice handler, are refused; this is
            // why ReloadCmd starts a new thread before sending.
            if (System.Threading.Thread.CurrentThread == this._RepLink.ListenThread)
                throw new UEG_Exception(33554555);
            RepMessage ReturnMessage = null;
            SendTraitment.CancelableEnterMonitor(_LinkAccessSyncObj); // On doit rendre la main s'il demande l'annulation si quelqu'un a déjà utilisé le lien avant...
            try
            {
                // A link that is not connected fails with a plain IOException before anything is
                // sent.
                if (!_RepLink.IsConnected)
                {
                    throw new IOException();
                }
                _RepLink.SendMsg(Query);
                ReturnMessage = WaitMessage(SendTraitment);
                if (ReturnMessage == null) // Si le réplicateur n'a pas respecté les consignes du protocole
                {
                    Disconnect();
                    throw new IOException(LoadPack.Translate("Réponse du service inattendue : message de type «null»"));
                }
                switch (ReturnMessage.AnswerCode)
                {
                    case RepProtocol.NoSqlLink:
                        throw new UEG_Exception(33554589);
                    case RepProtocol.OperationCanceled: // L'opération a été annulée !
                        throw new CancelException(false);
                    default:
                        return ReturnMessage;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_LinkAccessSyncObj);
            }
        }

        /// <summary>
        /// Plain query sent with no encryption; SendSecurized below builds the same packet marked
        /// CryptQuery.
        /// </summary>
        public RepMessage Send(ProgressTraitment SendTraitment, string Query)
        {
            VNWPacket Pkt = VNWPacket.BuildQuery(Query);
            Pkt.SetEncryption(VNWCrypting.CryptNoCrypt);
            return this.Send(SendTraitment, Pkt);
        }
        public RepMessage SendSecurized(ProgressTraitment SendTraitment, string Query)
        {
            VNWPacket Pkt = VNWPacket.BuildQuery(Query);
            Pkt.SetEncryption(VNWCrypting.CryptQuery);
            return this.Send(SendTraitment, Pkt);
        }

        #region Réception des messages
        /// <summary>
        /// Waits in slices of _CancelCheckThreesold (3000 ms), adding 3000 to Waited on each
        /// timeout. Once the service sends Ack the limit becomes -1 and only the five-minute stall
        /// check remains. With the default 20000 and no Ack, the seventh timeout brings Waited to
        /// 21000 and the TimeoutException is rethrown.
        /// </summary>
        private RepMessage WaitMessage(ProgressTraitment SendTraitment)
        {
            int Waited = 0;
            int TotalWait = _DefaultWaitResponseTimeOut;
            RepMessage ReturnedMessage = null;
            string CancelComment = "";
            List<VNWPacket> ServerPackets = new List<VNWPacket>();
            try
            {
                do
                {
                    VNWPacket Received = null;
                    do
                    {
                        try
                        {
                            Received = _RepLink.WaitNewMsg(_CancelCheckThreesold);
                            // A null packet becomes a generic exception, which is not a
                            // TimeoutException, so it leaves WaitMessage at once.
                            if (Received == null)
                                throw new Exception(); // Pour faire vraiment... Mieux visible !!!
                        }
                        catch (TimeoutException Except) // N'arrive que ci-vraiment trop tard !!
                        {
                            // After a CancelString has arrived, each timeout checks for
                            // cancellation. If the caller cancelled, a separate short connection
                            // sends HELLO, ABORT with that string and BYE so the service can stop
                            // the request, and this link keeps waiting for the final answer. The
                            // string is cleared so the abort is sent only once.
                            if (CancelComment != "") // On a demandé l'annulation !
                            {
                                try
                                {
                                    SendTraitment.CancelCheck();
                                }
                                catch
                                {// Annulation définitive demandée ! On en demande une nouvelle administrativement correcte sur le service !
                                    try
                                    {
                                        VNWClient TmpClient = new VNWClient();
                                        try
                                        {
                                            TmpClient.Open(this.Host, this.Port);
                                            VNWPacket Pkt = VNWPacket.BuildQuery("HELLO");
                                            TmpClient.SendMsg(Pkt);
                                            Pkt = VNWPacket.BuildQuery("ABORT", CancelComment);
                                            TmpClient.SendMsg(Pkt);
                                            Pkt = VNWPacket.BuildQuery("BYE");
                                            TmpClient.SendMsg(Pkt);
                                            CancelComment = "";
                                            // Reading goes on until WaitNewMsg throws; that
                                            // timeout or any other error is swallowed below, and
                                            // the temporary client is closed in finally.
                                            while (true)
                                            {
                                                TmpClient.WaitNewMsg(2000); // Il n'est pas possible de vérifier si l'annulation aura pu..
                                            }
                                        }
                                        finally
                                        {
                                            TmpClient.Close();
                                        }
                                    }
                                    catch (TimeoutException) { } // On peut attendre, l'info peut partir avant d'avoir pu lancer l'action ou non...
                                    catch { } // Pas d'obstination : une erreur dans cette section ne peut remettre en cause le fondement du protocole !!!
                                }
                            }
                            Waited += _CancelCheckThreesold;
                            // This check runs on every timeout, even with no limit, so a silent
                            // link fails after five minutes.
                            if (_RepLink.StalledTime.TotalMinutes > 5)
                                throw new TimeoutException(LoadPack.Translate("Le lien TCP/IP semble avoir été brisé par une passerelle intermédiaire : le parti connecté ne s'est pas manifesté dans le délai imparti !!"));
                            if ((TotalWait != -1) && (Waited > TotalWait))
                                throw Except;
                        }
                    }
                    while (Received == null);
                    switch (Received.Type)
                    {
                        case VNWTypePacket.Answer:
                            {
                                // Codes above 200 end the message: the stored AnswerData packets
                                // plus this final packet form the RepMessage. Lower codes are
                                // protocol signals: Ack lifts the time limit, CancelString keeps
                                // the abort key, and AnswerData is accumulated; any other code is
                                // ignored.
                                if (Received.iResponse > 200) // Type réponse complexe :
                                {
                                    if (ServerPackets.Count > 0)
                                    {
                                        ServerPackets.Add(Received);
                                        ReturnedMessage = new RepMessage(ServerPackets.ToArray());
                                    }
                                    else
                                        ReturnedMessage = new RepMessage(new VNWPacket[] { Received });
                                    ServerPackets.Clear();
                                }
                                else
                                {
                                    switch ((RepProtocol)Received.iResponse)
                                    {
                                        case RepProtocol.Ack: // On sait maintenant qu'il a reçu la requête !
                                            TotalWait = -1;
                                            break;
                                        case RepProtocol.CancelString: // C'est une chaîne permettant d'annuler la requête avec un autre lien !
                                            CancelComment = Received.Data;
                                            break;
                                        case RepProtocol.AnswerData: // Juste une partie des datas
                                            ServerPackets.Add(Received);
                                            break;
                                    }
                                }
                                break;
                            }
                        // Any packet that is not an answer is treated as a protocol error and
                        // leaves WaitMessage as a plain exception.
                        default:
                            {
                                Received = null;
                                throw new Exception("Type de paquet non attendu!!?");
                            }
                    }
                }
                while (ReturnedMessage == null);
            }
            catch (IOException Except) // Fin de connexion reconnue par les IOError
            {
                // Only IOException is turned into a new error here. Disconnect leaves _BrokeReason
                // untouched, so a reason set by an earlier KICKED notice produces the service's
                // described reason instead of the generic communication error.
                Disconnect();
                ReturnedMessage = null; // Pour faire beau son code maison
                if ((_BrokeReason == RepBrokeReason.Unknown) || (_BrokeReason == RepBrokeReason.NotBroken) || (_BrokeReason == RepBrokeReason.Disconnect))
                {
                    throw new Exception(LoadPack.Translate("Erreur de communication avec le service"), Except);
                }
                else
                {
                    throw new Exception(LoadPack.StringFormat("Le service de réplication a mis fin prématurément à la connexion avec le message suivant : «{0}»", EnumDescription.ReturnDescription(_BrokeReason)));
                }
            }
            return ReturnedMessage;
        }
        #endregion


        /// <summary>
        /// Ferme le lien de réplication en cours
        /// </summary>
        public void Close()
        {
            // Closing without a reason records NotBroken.
            Close(RepBrokeReason.NotBroken);
        }

        /// <summary>
        /// Ferme le lien de réplication avec le service après avoir lancé l'annonce de la destruction du lien.
        /// </summary>
        public void Close(RepBrokeReason Reason)
        {
            // The reason is stored before anything else, so it outlives the Disconnect below.
            // BeforeDisconnect runs only while Connected, and its errors, like those from
            // disposing the log pipeline, are logged and never stop the disconnect.
            this._BrokeReason = Reason;
            try
            {
                if ((_linkStatus & RepLinkStatus.Connected) > 0)
                    if (this.BeforeDisconnect != null)
                        this.BeforeDisconnect(this);
            }
            catch(Exception Except)
            {
                ULog.ThreadLog.Error(Except);
            }
            try
            { // Ne jamais annuler une déconnexion à cause des logs !
                LogsPipeline LP = this._LogsPipeline;
                if (LP != null)
                    LP.Dispose();
                this._LogsPipeline = null;
            }
            catch (Exception Except)
            {
                ULog.ThreadLog.Error(Except);
            }
            Disconnect();
        }

        /// <summary>
        /// Ferme le lien de réplication avec le service
        /// </summary> 
        public void Disconnect()
        {
            // May run on an already closed link: the replicator is disposed when present, bye is
            // sent only while connected with send errors ignored, and the link is closed and the
            // session fields reset each time before LinkStatusChange. _BrokeReason,
            // _WebServiceURI, the certificate and _LastAuthentificatedUser are left as they are.
            LogsReplicator LR = this._LogsReplication;
            if (LR != null)
            {
                LR.Dispose();
                _LogsReplication = null;
            }
            if (_RepLink.IsConnected)
            {
                _linkChanges = RepLinkChange.Disconnecting;
                _linkStatus |= RepLinkStatus.Changing;
                if (LinkStatusChange != null) LinkStatusChange(this);
                try
                { // Comme ça pas d'erreur explicite si disconnection forcée...
                    VNWPacket Pkt = VNWPacket.BuildQuery("bye", "");
                    Pkt.SetEncryption(VNWCrypting.CryptNoCrypt);
                    _RepLink.SendMsg(Pkt);
                }
                catch { }
            }
            _RepLink.Close();
            _SessionID = null;
            _CurrentToken = null;
            _CurrentUser = null;
            _CurrentService = null;
            _CurrentLicence = null;
            _CurrentRights = new Rights(false);
            _CurrentRights[CSTRights.CanModifySqlEnvironment] = false; // Unknown état..
            _linkChanges = RepLinkChange.None;
            _linkStatus = RepLinkStatus.Disconnected;
            if (LinkStatusChange != null) LinkStatusChange(this);
        }
        #endregion

        #region Handlers des notifications services
        /// <summary>
        /// on and off set or clear Securized without regard to case; any other body is ignored and
        /// no event is raised.
        /// </summary>
        private bool SecureLineNotice(VNWClient Source, string Notice, string NoticeMsg)
        {
            switch (NoticeMsg.ToLower())
            {
                case "on":
                    _linkStatus |= RepLinkStatus.Securized;
                    if (LinkStatusChange != null) LinkStatusChange(this);
                    break;
                case "off":
                    _linkStatus &= ~RepLinkStatus.Securized;
                    if (LinkStatusChange != null) LinkStatusChange(this);
                    break;
            }
            return false;
        }
        /// <summary>
        /// ServiceStateChange is raised even when the XML did not parse and the previous state was
        /// kept.
        /// </summary>
        private bool OnRepStat(VNWClient Source, string Notice, string NoticeMsg)
        {
            RepState NewState = RepState.LoadFromXML(NoticeMsg);
            if (NewState != null) _ServiceState = NewState;
            if (ServiceStateChange != null) ServiceStateChange(this);
            return false;
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive and throws on an unknown name. The reason is only
        /// recorded, and the resulting disconnect surfaces through the IOException path of
        /// WaitMessage.
        /// </summary>
        private bool KickNotice(VNWClient Source, string Notice, string NoticeMsg)
        { // Le réplicateur kick le client !!!
            _BrokeReason = (RepBrokeReason)Enum.Parse(typeof(RepBrokeReason), NoticeMsg);
            return false; // On laisse le callback au niveau supérieur : traitement des erreurs !!!!
        }

        /// <summary>
        /// The rights string replaces the whole set, so the CanModifySqlEnvironment override
        /// applied at login is gone until the next user info load.
        /// </summary>
        private bool ChangedRightsNotice(VNWClient Source, string Notice, string NoticeMsg)
        {
            _CurrentRights = Rights.FromString(NoticeMsg, false);
            if (RightsChanged != null) RightsChanged(this);
            return false;
        }

        /// <summary>
        /// The mode is parsed with Convert.ToBoolean and written into the current service record.
        /// The event fires only on a real change, and nothing happens while no service is loaded.
        /// </summary>
        private bool ChangedIsolationMode(VNWClient Source, string Notice, string NoticeMsg)
        {
            var CrtService = _CurrentService;
            if (CrtService != null)
            {
                bool Mode = Convert.ToBoolean(NoticeMsg, CultureInfo.InvariantCulture);
                if (CrtService.IsolatedMode != Mode)
                {
                    CrtService.IsolatedMode = Mode;
                    if (IsolationModeChanged != null) IsolationModeChanged(this);
                }
            }
            return false;
        }
        /// <summary>
        /// Send refuses the notice thread, so the userinfos reload runs on a new thread, and its
        /// errors are only logged.
        /// </summary>
        private bool ReloadCmd(VNWClient Source, string Notice, string NoticeMsg)
        {
            switch (NoticeMsg.ToLower())
            {
                case "userinfos":
                    new Thread(() =>
                    {
                        try
                        {
                            LoadUserInfos();
                        }
                        catch (Exception Except)
                        {
                            ULog.ThreadLog.Error(Except);
                        }
                    }).Start();
                    break;
            }
            return false;
        }

        #endregion

        #region Méthodes utilitaires
        #region Méthodes de diagnostique sur NET Framework
        /// <summary>
        /// Renvoi la version minimum nécessaire pour l'exécution de code dans le framework releases.
        /// </summary>
        /// <returns></returns>
        public static Version NETPlatformMinimumVersion() // Version de base nécessaire pour l'utilisation de Releases
        {
            return new Version(2, 0, 50727, 3600);
        }

        /// <summary>
        /// Petite fonction outil pour trier proprement les versions de produits récupérées dans le registre section NET Framework
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string GetInstallFlag(Microsoft.Win32.RegistryKey key)
        {
            // Returns the Version value only when Install parses as 1, and null otherwise.
            // Convert.ToString turns a missing Install value into an empty string, so TryParse
            // fails instead of throwing.
            int install = 0;
            if (Int32.TryParse(Convert.ToString(key.GetValue("Install")), out install)
                && install == 1)
            {
                return Convert.ToString(key.GetValue("Version"));
            }
            return null;
        }

        /// <summary>
        /// Récupère la liste des packages installés sous forme d'une liste de version à partir de la HKML.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetFrameworkVersions()
        {
            // Scans the NDP registry subkeys whose name starts with v, skipping those whose
            // default value is deprecated. For major 4 and above it reads the Full profile, or the
            // Client profile when Full is absent, and tags the version with the profile. Older
            // versions are read from the version key itself.
            List<string> VList = new List<string>();
            using (Microsoft.Win32.RegistryKey ndpKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            {
                if (ndpKey == null) // Non installé
                    throw new Exception("#1");
                foreach (string KeyName in ndpKey.GetSubKeyNames())
                    if (KeyName.StartsWith("v") && (KeyName.Length > 1)) // Les versions qui nous interressent...
                    {
                        Microsoft.Win32.RegistryKey ndpVersionKey = ndpKey.OpenSubKey(KeyName);
                        if (ndpKey == null) // Non installé
                            throw new Exception("#2");
                        string DeRepr = ndpVersionKey.GetValue("") as string;
                        if (DeRepr == null || DeRepr != "deprecated")
                        {
                            int Major = 0;
                            // The major is the single character after v, so v4 and v4.0 both give
                            // 4.
                            if (Int32.TryParse(KeyName.Substring(1, 1), out Major))
                            {
                                if (Major >= 4)
                                {
                                    using (Microsoft.Win32.RegistryKey fcProfile = ndpVersionKey.OpenSubKey("Full"))
                                    {
                                        if (fcProfile != null)
                                        {
                                            string tmpFVer = GetInstallFlag(fcProfile);
                                            if (tmpFVer != null)
                                                VList.Add(tmpFVer + " Full");
                                        }
                                        else
                                        {
                                            using (Microsoft.Win32.RegistryKey fcClient = ndpVersionKey.OpenSubKey("Client"))
                                            {
                                                if (fcClient != null)
                                                {
                                                    string tmpFVer = GetInstallFlag(fcClient);
                                                    VList.Add(tmpFVer + " Client");
                                                }
                                            }
                                        }
                                    }
                                }
                                else // Avant la V4 je n'ai remarqué aucune autre chose de particulière dans .NET prévalant pour contrôler l'installation comme l'on veut.
                                {
                                    if ((int)ndpVersionKey.GetValue("Install") == 1) // Paquet correctement installé : on le prend en compte !
                                    {
                                        string tmpFVer = GetInstallFlag(ndpVersionKey);
                                        if (tmpFVer != null)
                                            VList.Add(tmpFVer);
                                    }
                                }
                            }
                        }
                    }
            }
            // Sorted with NaturalComparer and then reversed, so the highest version comes first,
            // for instance a 4.x entry before a 3.x entry.
            if(VList.Count>0)
            {
                VList.Sort(NaturalComparer.Comp);
                VList.Reverse();
            }
            return VList;
        }

        /// <summary>
        /// Returns the first entry after the same sort, NONE for an empty list, and ERROR for a
        /// failure. The # code is appended when the failure came from the checks in
        /// GetFrameworkVersions.
        /// </summary>
        public static string GetFrameworkVersion()
        {
            try
            {
                List<string> VList = GetFrameworkVersions();
                if (VList.Count > 0)
                {
                    VList.Sort(NaturalComparer.Comp);
                    VList.Reverse();
                    return VList[0];
                }
                return "NONE";
            }
            catch (Exception Except)
            {
                if (Except.Message[0] == '#') // Erreur depuis l'application : disponible à la communication même si obscure !
                    return "ERROR" + Except.Message;
                return "ERROR";
            }
        }

        /// <summary>
        /// Détecte la présence du package .NET TSE4
        /// </summary>
        /// <returns></returns>
        public static bool CheckNET4Framework()
        {
            // True when an entry's text before the first dot is a number of at least 4 and the
            // entry contains full in any case. An exception gives false.
            List<string> VList = new List<string>();
            try
            {
                VList = GetFrameworkVersions();
                foreach (string V in VList)
                {
                    string[] RVer = V.Split('.');
                    int Major = 0;
                    if(Int32.TryParse(RVer[0], out Major)&& Major>=4)
                    {
                        if (V.ToLower().Contains("full"))
                            return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Vérifie la mémoire disponible et le système d'exploitation selon le type d'application
        /// </summary>
        /// <param name="AppliType"></param>
        public static void CheckPreRequisite(int AppliType)
        {
            // Type 0 checks memory against the client minimum, then the OS. On Windows NT, major 5
            // needs minor 1 with build 2600 or more, or minor 2 with build 3790 or more, and major
            // 6 needs build 6001 or more; other Windows versions throw. Unix passes, and other
            // platforms throw. Type 1 only checks memory against the daemon minimum, and other
            // types check nothing.
            int PhysMemory = SystemInformations.Collect().PhysicalMemory;
            switch (AppliType)
            { 
                case 0:
                    if (PhysMemory < LoadPack.RepClientMinMemory)
                        throw new UEG_Exception(33554585, PhysMemory, LoadPack.RepClientMinMemory);
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    { // Execution de windows
                        switch (Environment.OSVersion.Version.Major)
                        {
                            case 5: // Recherche le bon OS... XP+ (on le juge pas...)
                                switch (Environment.OSVersion.Version.Minor)
                                {
                                    case 1: if (Environment.OSVersion.Version.Build >= 2600) return; break;
                                    case 2: if (Environment.OSVersion.Version.Build >= 3790) return; break;
                                }
                                break;
                            case 6: if (Environment.OSVersion.Version.Build >= 6001) return; break;
                        }
                        throw new UEG_Exception(33554601);
                    }
                    else if (Environment.OSVersion.Platform == PlatformID.Unix)
                    { // Execution sous Linux
                        return;
                    }
                    else
                        throw new UEG_Exception(33554601);
                case 1:
                    if (PhysMemory < LoadPack.RepDaemonMinMemory)
                        throw new UEG_Exception(33554585, PhysMemory, LoadPack.RepDaemonMinMemory);
                    break; 
            }
            return;
        }
        #endregion

        /// <summary>
        /// Copies both fields into locals so that a concurrent Disconnect cannot null them during
        /// the check. True for Telenvente profiles, or for Supervision profiles when the licence
        /// allows at least one concurrent negoce user; false when no user or licence is loaded.
        /// </summary>
        public bool HaveUserNegoceAvailable()
        {
            RepConnectedUser CrtUser = _CurrentUser;
            IOLicence.IOLicence CrtLic = _CurrentLicence;
            if (CrtLic == null || CrtUser == null)
                return false;
            else if (CrtUser.ProfilToken == TokenKind.Telenvente) // Licence télévente
                return true;
            else if (CrtUser.ProfilToken == TokenKind.Supervision && CrtLic.GetValueInt32(IOLicenceOptions.MaxConcurentNegoceUsers, 0) > 0)  // Il y-a des utilisateurs négoces poductifs
                return true;
            return false;
        }

        #region Web API calls
        /// <summary>
        /// Builds /core/api/NAME with each key and value escaped by Uri.EscapeDataString, so a
        /// value x y is sent as x%20y. The whole body is downloaded into memory and returned as a
        /// MemoryStream.
        /// </summary>
        public Stream WebApi(ProgressTraitment apiTraitment, string apiName, NameValueCollection parameters=null)
        {
            HttpClient WC = this.CreateWebClient();
            if (WC == null)
            {
                throw new FileNotFoundException("Non connecté !");
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("/core/api/");
            sb.Append(apiName);
            if (parameters != null && parameters.Count > 0)
            {
                sb.Append("?");
                foreach(string key in parameters)
                {
                    sb.Append("&");
                    sb.Append(Uri.EscapeDataString(key));
                    sb.Append("=");
                    sb.Append(Uri.EscapeDataString((string)parameters[key]));
                }
            }
            byte[] buffer = WC.DownloadData(sb.ToString());
            return new MemoryStream(buffer);
        }
        /// <summary>
        /// The reader disposes the MemoryStream from WebApi when it is done.
        /// </summary>
        public string WebApiString(ProgressTraitment apiTraitment, string apiName, NameValueCollection parameters=null)
        {
            using(StreamReader SR=new StreamReader(this.WebApi(apiTraitment, apiName, parameters)))
            {
                return SR.ReadToEnd();
            }
        }

        /// <summary>
        /// Strips a leading http or https prefix whose host is me, so dir/f.txt under that prefix
        /// becomes dir/f.txt and is served by the replication service. Other values, including
        /// null, pass through unchanged.
        /// </summary>
        private string CompatibilityFilename(string url)
        {
            if (url == null)
                return url;
            string rResult = url;
            // Compatibilité avec les appels Network de l'API pour les synchronisations !
            if (rResult.StartsWith("https://me/"))
            {
                rResult = rResult.Substring("https://me/".Length);
            }
            else if (rResult.StartsWith("http://me/"))
            {
                rResult = rResult.Substring("http://me/".Length);
            }
            return rResult;
        }

        /// <summary>
        /// After the prefix strip, a full http or https address is downloaded directly by the same
        /// client. Anything else is requested through Files.Download with the path as the file
        /// parameter. resume and maxRetries are passed on to Download.
        /// </summary>
        public HttpClient.DownloadedFile DownloadFile(ProgressTraitment downloadTraitment, string serverFilePath, string outPath = null, bool resume = true, int maxRetries = 10)
        {
            HttpClient WC = this.CreateWebClient();
            if (WC == null)
            {
                throw new FileNotFoundException("Non connecté !");
            }
            serverFilePath = CompatibilityFilename(serverFilePath);
            if (serverFilePath.StartsWith("http://") || serverFilePath.StartsWith("https://"))
            {
                // Download non classique hors-réplicateur : connecte sur l'url...
                return WC.Download(downloadTraitment, serverFilePath, outPath, resume, maxRetries);
            }
            return WC.Download(downloadTraitment, "/core/api/Files.Download?file=" + serverFilePath, outPath, resume, maxRetries);
        }
        /// <summary>
        /// Same routing as DownloadFile, but it returns every file the client's DownloadMultiFiles
        /// reports.
        /// </summary>
        public HttpClient.DownloadedFile[] DownloadMultiFiles(ProgressTraitment downloadTraitment, string serverFilePath, string outPath = null, bool resume = true, int maxRetries = 10)
        {
            HttpClient WC = this.CreateWebClient();
            if (WC == null)
            {
                throw new FileNotFoundException("Non connecté !");
            }
            serverFilePath = CompatibilityFilename(serverFilePath);
            if (serverFilePath.StartsWith("http://") || serverFilePath.StartsWith("https://"))
            {
                // Il n'est pas possible de gérer le multi-file avec une URL externe, donc on passe sur la méthode classique...
                return WC.DownloadMultiFiles(downloadTraitment, serverFilePath, outPath, resume, maxRetries);
            }
            return WC.DownloadMultiFiles(downloadTraitment, "/core/api/Files.Download?file=" + serverFilePath, outPath, resume, maxRetries);
        }

        /// <summary>
        /// Opens the file read-only, letting other readers share it, and the using block closes it
        /// whether the upload returns or throws.
        /// </summary>
        public string UploadFile(ProgressTraitment uploadTraitment, string sourceFilename, string serverFilePath = null, bool resume = true, int maxRetries = 10)
        {
            using (Stream SR = File.Open(sourceFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return UploadFile(uploadTraitment, SR, serverFilePath, resume, maxRetries);
            }
        }

        /// <summary>
        /// A null client stays null through the cast, so the not-connected check still applies.
        /// Empty names are refused before any request is made.
        /// </summary>
        public void DeleteFile(ProgressTraitment traitment, string serverFilePath)
        {
            WebClient WC = (WebClient)this.CreateWebClient();
            if (WC == null)
            {
                throw new FileNotFoundException("Non connecté !");
            }
            if (serverFilePath == null || serverFilePath == "")
            {
                throw new FileNotFoundException("Aucun nom de fichier fourni !");
            }
            serverFilePath = CompatibilityFilename(serverFilePath);
            WC.DownloadString(String.Format("/core/api/Files.Delete?file={0}", serverFilePath));
        }

        /// <summary>
        /// Uploads from the stream's current position, not from its start. Without a server path, a
        /// temporary name is first requested from Files.GetTmpFilename. The returned value is the
        /// string WC.Upload gives back.
        /// </summary>
        public string UploadFile(ProgressTraitment uploadTraitment, Stream sourceStream, string serverFilePath = null, bool resume = true, int maxRetries = 10)
        {
            if (sourceStream.CanSeek == false)
                resume = false; // On désactive l'option...
            // Etape 2 : recherche un socket TCP/IP pour passer la transaction
            HttpClient WC = this.CreateWebClient();
            if (WC == null)
            {
                throw new FileNotFoundException("Non connecté !");
            }
            if (serverFilePath == null || serverFilePath == "")
            {
                serverFilePath = WC.DownloadString("/core/api/Files.GetTmpFilename");
            }
            string md5 = null;
            long UploadStartPosition = sourceStream.Position;
            long TotalUploadSize = -1;
            if (sourceStream.CanSeek)
            {
                // TotalUploadSize counts only the bytes from the current position: a 10000-byte
                // stream at position 2000 gives 8000. It is -1 for a stream that cannot seek, and
                // resume is then off.
                TotalUploadSize = sourceStream.Length - UploadStartPosition;
            }
            else
            {
                resume = false; // On désactive la fonction resume en l'absence du seek sur le stream...
            }
            // The post-decrement test allows maxRetries + 1 attempts: with 10, up to 11. When
            // resuming, each attempt asks the remote size and seeks there: if 4096 bytes are
            // already stored, the upload restarts at offset 4096 with startAt=4096 and sends the
            // remaining TotalUploadSize - 4096 bytes.
            while (maxRetries-- >= 0)
            {
                try
                {
                    long RemoteSize = 0;
                    if (resume)
                    {
                        try
                        {
                            // A 404 from the size query counts as zero remote bytes, and TryParse
                            // also leaves zero for an answer it cannot parse.
                            long.TryParse(WC.DownloadString(string.Format("/core/api/Files.FileSize?file={0}&zeroIfNotFound=true", serverFilePath)), out RemoteSize);
                        }
                        catch (WebException Except)
                        {
                            HttpWebResponse HRes = Except.Response as HttpWebResponse;
                            if (HRes == null || HRes.StatusCode != System.Net.HttpStatusCode.NotFound)
                                throw;
                        }
                        sourceStream.Seek(UploadStartPosition + RemoteSize, SeekOrigin.Begin);
                    }
                    else if (sourceStream.CanSeek)
                    {
                        sourceStream.Seek(UploadStartPosition, SeekOrigin.Begin);
                    }
                    md5 = WC.Upload(uploadTraitment, string.Format("/core/api/Files.Upload?file={0}&startAt={1}&expectedSize={2}", serverFilePath, RemoteSize, TotalUploadSize), sourceStream, TotalUploadSize - RemoteSize);
                }
                catch (WebException Except)
                {
                    HttpWebResponse HRes = Except.Response as HttpWebResponse;
                    // NotFound and Forbidden stop at once; other web errors retry until the
                    // attempts run out, and exceptions that are not WebException are not retried.
                    if (HRes != null && (HRes.StatusCode == HttpStatusCode.NotFound || HRes.StatusCode == HttpStatusCode.Forbidden))
                    {
                        throw; // Erreur critique
                    }
                    if (maxRetries < 0)
                        throw;
                    continue;
                }
                break;
            }
            return md5;
        }
        #endregion
    }
}
