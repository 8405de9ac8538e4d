// Stand-in : la passerelle SMS HTTP du service de réplication (UMessageSMS.Gateway), sur 127.0.0.1.
//   mono PasserelleSms.exe <port>
// GET /<chemin>?to=<numéro>&text=<texte> : le SMS est gardé (Recus) et la passerelle répond « OK » ;
// un numéro vide est refusé (« ERREUR numéro »).
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs.Sms
{
    public sealed class PasserelleSms : IDisposable
    {
        public readonly string Url;
        /// <summary>SMS reçus : numéro, texte.</summary>
        public readonly List<KeyValuePair<string, string>> Recus = new List<KeyValuePair<string, string>>();
        private readonly HttpListener _Ecoute = new HttpListener();

        public PasserelleSms(int Port)
        {
            Url = "http://127.0.0.1:" + Port + "/";
            _Ecoute.Prefixes.Add(Url);
            _Ecoute.Start();
            new Thread(Boucle) { IsBackground = true }.Start();
        }

        private void Boucle()
        {
            while (_Ecoute.IsListening)
            {
                HttpListenerContext Ctx;
                try { Ctx = _Ecoute.GetContext(); }
                catch (Exception) { return; }
                string Numero = Ctx.Request.QueryString["to"] ?? "", Texte = Ctx.Request.QueryString["text"] ?? "";
                string Reponse = "OK";
                if (Numero.Trim() == "") Reponse = "ERREUR numéro";
                else lock (Recus) Recus.Add(new KeyValuePair<string, string>(Numero, Texte));
                byte[] Corps = Encoding.UTF8.GetBytes(Reponse);
                Ctx.Response.ContentType = "text/plain; charset=utf-8";
                Ctx.Response.OutputStream.Write(Corps, 0, Corps.Length);
                Ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _Ecoute.Close();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            using (new PasserelleSms(args.Length > 0 ? int.Parse(args[0]) : 3020))
                Thread.Sleep(Timeout.Infinite);
        }
    }
}
