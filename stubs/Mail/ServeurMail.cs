// Stand-in : le serveur de courriel (SMTP) du service de réplication (UMessageMAIL.Server), sur 127.0.0.1.
//   mono ServeurMail.exe <port> <dossier>
// EHLO/HELO, AUTH (PLAIN ou LOGIN, tout compte accepté), MAIL FROM, RCPT TO, DATA, RSET, NOOP, QUIT ;
// chaque courriel reçu est gardé tel quel dans <dossier>/<n>.eml (1.eml, 2.eml...). Pas de STARTTLS (smtps).
// Écrit ici : netDumbster 3.1.1 coupe la connexion sous mono dès qu'un courriel a une pièce jointe (il lit son
// ContentId, nul sous mono) et SmtpServer 11.1.0 ne vise que netstandard2.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Mail
{
    public sealed class ServeurMail : IDisposable
    {
        public readonly string Dossier;
        private readonly TcpListener _Ecoute;
        private int _Numero;
        /// <summary>Latin-1 : un octet par caractère, le courriel est gardé octet pour octet</summary>
        private static readonly Encoding _Octets = Encoding.GetEncoding(28591);

        public ServeurMail(int Port, string Dossier)
        {
            this.Dossier = Path.GetFullPath(Dossier);
            Directory.CreateDirectory(this.Dossier);
            _Ecoute = new TcpListener(IPAddress.Loopback, Port);
            _Ecoute.Start();
            new Thread(Boucle) { IsBackground = true }.Start();
        }

        private void Boucle()
        {
            while (true)
            {
                TcpClient Client;
                try { Client = _Ecoute.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Session(Client)) { IsBackground = true }.Start();
            }
        }

        private void Session(TcpClient Client)
        {
            using (Client)
            using (NetworkStream Flux = Client.GetStream())
            {
                StreamReader Lecteur = new StreamReader(Flux, _Octets);
                StreamWriter Ecrivain = new StreamWriter(Flux, _Octets) { NewLine = "\r\n", AutoFlush = true };
                Ecrivain.WriteLine("220 127.0.0.1 SMTP");
                int Destinataires = 0;
                string Ligne;
                try
                {
                    while ((Ligne = Lecteur.ReadLine()) != null)
                    {
                        string Commande = Ligne.Split(' ')[0].ToUpperInvariant();
                        if (Commande == "EHLO") { Ecrivain.WriteLine("250-127.0.0.1"); Ecrivain.WriteLine("250 AUTH PLAIN LOGIN"); }
                        else if (Commande == "HELO" || Commande == "NOOP") Ecrivain.WriteLine("250 OK");
                        else if (Commande == "AUTH")
                        {
                            // LOGIN demande le nom puis le mot de passe (ceux absents de la commande), PLAIN son jeton
                            string[] Mots = Ligne.Split(' ');
                            int Demandes = Mots[1].ToUpperInvariant() == "LOGIN" ? 4 - Mots.Length : Mots.Length == 2 ? 1 : 0;
                            for (int i = 0; i < Demandes; i++)
                            {
                                Ecrivain.WriteLine("334 ");
                                Lecteur.ReadLine();
                            }
                            Ecrivain.WriteLine("235 OK");
                        }
                        else if (Commande == "MAIL" || Commande == "RSET") { Destinataires = 0; Ecrivain.WriteLine("250 OK"); }
                        else if (Commande == "RCPT") { Destinataires++; Ecrivain.WriteLine("250 OK"); }
                        else if (Commande == "DATA" && Destinataires == 0) Ecrivain.WriteLine("503 Aucun destinataire");
                        else if (Commande == "DATA")
                        {
                            Ecrivain.WriteLine("354 Fin par <CRLF>.<CRLF>");
                            StringBuilder Courriel = new StringBuilder();
                            while ((Ligne = Lecteur.ReadLine()) != null && Ligne != ".")
                                Courriel.Append(Ligne.StartsWith(".") ? Ligne.Substring(1) : Ligne).Append("\r\n");
                            Garder(Courriel.ToString());
                            Destinataires = 0;
                            Ecrivain.WriteLine("250 OK");
                        }
                        else if (Commande == "QUIT") { Ecrivain.WriteLine("221 Au revoir"); return; }
                        else Ecrivain.WriteLine("502 Commande inconnue");
                    }
                }
                catch (Exception) { } // connexion coupée ou commande illisible : la session s'arrête
            }
        }

        /// <summary>Écrit le courriel sous le premier numéro libre du dossier</summary>
        private void Garder(string Courriel)
        {
            lock (this)
            {
                string Fichier;
                do Fichier = Path.Combine(Dossier, ++_Numero + ".eml");
                while (File.Exists(Fichier));
                File.WriteAllText(Fichier, Courriel, _Octets);
            }
        }

        public void Dispose()
        {
            _Ecoute.Stop();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            using (new ServeurMail(args.Length > 0 ? int.Parse(args[0]) : 2525, args.Length > 1 ? args[1] : "mail"))
                Thread.Sleep(Timeout.Infinite);
        }
    }
}
