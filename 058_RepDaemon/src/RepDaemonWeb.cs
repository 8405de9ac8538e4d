using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using TemplateObjet;

namespace RepDaemon
{
    /// <summary>
    /// Le côté HTTP du service, sur son port de réplication : les connexions qui commencent par une requête HTTP
    /// vont au serveur HTTP embarqué. « /core/api/ » sert RepStream (WebApi, DownloadFile, UploadFile,
    /// DeleteFile) sur la zone d'échange du service, « /ijournaux » ses journaux ; hors ACL.SSL, il faut la session
    /// web donnée à la connexion (userinfos : WebSessionId).
    /// </summary>
    public partial class RepDaemon
    {
        private readonly HttpServer _Http = new HttpServer();
        private readonly VirtualSessionsManager<VirtualSession> _WebSessions = new VirtualSessionsManager<VirtualSession>();

        private void InitWeb()
        {
            _Http.Logs = Logs;
            _Http.SessionsManager = _WebSessions;
            _Http.Map("/core/api/ACL.SSL", delegate (HttpRequest Request, HttpResponse Response) { }); // Aucune écoute sécurisée : pas de redirection
            _Http.Map("/core/api/Files.GetTmpFilename", Fichiers(delegate (HttpRequest Request, HttpResponse Response)
            {
                Response.Write(Guid.NewGuid().ToString("N") + ".tmp");
            }));
            _Http.Map("/core/api/Files.FileSize", Fichiers(delegate (HttpRequest Request, HttpResponse Response)
            {
                string F = FichierZone(Request);
                if (File.Exists(F)) Response.Write(new FileInfo(F).Length.ToString());
                else if (Request.QueryString["zeroIfNotFound"] == "true") Response.Write("0");
                else Response.StatusCode = 404;
            }));
            _Http.Map("/core/api/Files.Upload", Fichiers(Upload));
            _Http.Map("/core/api/Files.Download", Fichiers(Download));
            _Http.Map("/core/api/Files.Delete", Fichiers(delegate (HttpRequest Request, HttpResponse Response)
            {
                string F = FichierZone(Request);
                if (!File.Exists(F)) Response.StatusCode = 404;
                else File.Delete(F);
            }));
            _Http.Map("/ijournaux", Fichiers(Journal));
        }

        /// <summary>
        /// « /ijournaux?journalid=… » (ou processid=…) : les lignes de ce journal (ou de ce processus) dans le journal du
        /// service, les siennes et celles que les postes lui recopient (ULog.ReadJournal), en page HTML : date, niveau, message.
        /// </summary>
        private void Journal(HttpRequest Request, HttpResponse Response)
        {
            string Id = Request.QueryString["journalid"] ?? Request.QueryString["processid"] ?? "";
            StringBuilder Page = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>");
            Page.Append(WebUtility.HtmlEncode(LoadResources.LoadPack.Translate("Journaux d'application"))).Append("</title></head><body><table>");
            foreach (string Ligne in logger.ULog.ReadJournal(logger.ULog.AppLog.NomFichier, Id))
            {
                string[] Champs = Ligne.Split(new char[] { '\t' }, 5);
                if (Champs.Length < 5) continue;
                Page.AppendFormat("<tr class=\"{0}\"><td>{1}</td><td>{0}</td><td>{2}</td></tr>", WebUtility.HtmlEncode(Champs[1]), WebUtility.HtmlEncode(Champs[0]), WebUtility.HtmlEncode(Champs[4]));
            }
            Response.ContentType = "text/html; charset=utf-8";
            Response.Write(Page.Append("</table></body></html>").ToString());
        }

        /// <summary>
        /// Une connexion dont le premier octet arrive dans la seconde et ressemble au début d'une requête HTTP
        /// (une lettre majuscule ; une trame du lien commence par sa longueur, octet de poids fort nul).
        /// </summary>
        protected override bool AcceptOther(TcpClient Tcp)
        {
            byte[] Premier = new byte[1];
            try
            {
                if (!Tcp.Client.Poll(1000000, SelectMode.SelectRead) || Tcp.Client.Receive(Premier, 1, SocketFlags.Peek) != 1) return false;
            }
            catch (SocketException)
            {
                return false;
            }
            if (Premier[0] < 'A' || Premier[0] > 'Z') return false;
            IPEndPoint Local = (IPEndPoint)Tcp.Client.LocalEndPoint;
            _Http.Serve(Tcp, new ListenAddressDirective(Local.Address, Local.Port, false));
            return true;
        }

        /// <summary>
        /// Le traitement, pour une session web ouverte seulement ; un nom de fichier hors de la zone est refusé.
        /// </summary>
        private Mapping.RequestHandler Fichiers(Mapping.RequestHandler Traitement)
        {
            return delegate (HttpRequest Request, HttpResponse Response)
            {
                if (Request.Session == null)
                {
                    Response.StatusCode = 403;
                    return;
                }
                try
                {
                    Traitement(Request, Response);
                }
                catch (UnauthorizedAccessException)
                {
                    Response.StatusCode = 403;
                }
            };
        }

        /// <summary>
        /// Le fichier de la zone d'échange nommé par « file »
        /// </summary>
        private string FichierZone(HttpRequest Request)
        {
            string Zone = Path.GetFullPath(Daemon.Config.ZonePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string Nom = Request.QueryString["file"] ?? "";
            string F = Path.GetFullPath(Path.Combine(Zone, Nom.Replace('\\', '/').TrimStart('/')));
            if (Nom == "" || !F.StartsWith(Zone, StringComparison.Ordinal))
                throw new UnauthorizedAccessException(Nom);
            return F;
        }

        /// <summary>
        /// Reçoit le corps à partir de startAt (le fichier est coupé là) ; rend l'empreinte MD5 du fichier reçu.
        /// </summary>
        private void Upload(HttpRequest Request, HttpResponse Response)
        {
            string F = FichierZone(Request);
            long Debut;
            long.TryParse(Request.QueryString["startAt"], out Debut);
            Directory.CreateDirectory(Path.GetDirectoryName(F));
            using (FileStream Sortie = new FileStream(F, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                if (Debut > Sortie.Length)
                {
                    Response.StatusCode = 416;
                    return;
                }
                Sortie.SetLength(Debut);
                Sortie.Seek(Debut, SeekOrigin.Begin);
                Request.InputStream.CopyTo(Sortie);
                Sortie.Seek(0, SeekOrigin.Begin);
                Response.Write(Md5Hash.FormatHash(Md5Hash.Hash(Sortie)));
            }
        }

        /// <summary>
        /// Le fichier, ou sa fin à partir de « Range: bytes=n- » (réponse 206)
        /// </summary>
        private void Download(HttpRequest Request, HttpResponse Response)
        {
            string F = FichierZone(Request);
            if (!File.Exists(F))
            {
                Response.StatusCode = 404;
                return;
            }
            FileStream Contenu = File.OpenRead(F);
            Match Plage = Regex.Match(Request.Headers["Range"] ?? "", @"^bytes=(\d+)-$");
            if (Plage.Success)
            {
                long Debut = long.Parse(Plage.Groups[1].Value);
                Response.StatusCode = 206;
                Response.Headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", Debut, Contenu.Length - 1, Contenu.Length);
                Contenu.Seek(Math.Min(Debut, Contenu.Length), SeekOrigin.Begin);
            }
            Response.ContentType = "application/octet-stream";
            Response.Headers["Content-Disposition"] = "attachment; filename*=UTF-8''" + Uri.EscapeDataString(Path.GetFileName(F));
            Response.OutputStream = Contenu;
        }

        /// <summary>
        /// Ouvre la session web d'un utilisateur identifié ; rend son identifiant.
        /// </summary>
        private string OuvrirSessionWeb(RepSession S)
        {
            if (S.SessionWeb == null)
            {
                S.SessionWeb = new VirtualSession();
                S.SessionWeb.UnifiedId = S.Login;
                _WebSessions.RegisterSession(S.SessionWeb);
            }
            return S.SessionWeb.ID;
        }

        private void FermerSessionWeb(RepSession S)
        {
            if (S.SessionWeb != null) _WebSessions.DestroySession(S.SessionWeb);
            S.SessionWeb = null;
        }
    }
}
