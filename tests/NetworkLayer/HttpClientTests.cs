using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkLayer.Utilitaires;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.NetworkLayer
{
    public class HttpClientTests
    {
        private static readonly byte[] Contenu = new byte[100];

        static HttpClientTests()
        {
            for (int i = 0; i < Contenu.Length; i++) Contenu[i] = (byte)i;
        }

        /// <summary>
        /// Serveur d'une seule requête : honore l'en-tête Range si AccepteRange, renvoie l'en-tête reçu
        /// </summary>
        private static string Servir(bool AccepteRange, Action<string> Client)
        {
            int Port = PortLibre.Donner();
            HttpListener H = new HttpListener();
            H.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            H.Start();
            string Range = null;
            Thread T = new Thread(() =>
            {
                HttpListenerContext C = H.GetContext();
                Range = C.Request.Headers["Range"];
                int Debut = 0;
                if (AccepteRange && Range != null)
                {
                    Debut = int.Parse(Range.Substring("bytes=".Length).TrimEnd('-'));
                    C.Response.StatusCode = 206;
                    C.Response.AddHeader("Content-Range", "bytes " + Debut + "-" + (Contenu.Length - 1) + "/" + Contenu.Length);
                }
                C.Response.AddHeader("Content-Disposition", "attachment; filename=\"donnees.bin\"");
                C.Response.ContentLength64 = Contenu.Length - Debut;
                C.Response.OutputStream.Write(Contenu, Debut, Contenu.Length - Debut);
                C.Response.Close();
            });
            T.Start();
            try
            {
                Client("http://127.0.0.1:" + Port + "/fichier");
                T.Join(5000);
            }
            finally
            {
                H.Close();
            }
            return Range;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Download_RepriseDUnFichierPartiel(bool AccepteRange)
        {
            string Cible = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            byte[] Debut = new byte[40];
            Array.Copy(Contenu, Debut, 40);
            File.WriteAllBytes(Cible + ".part", Debut);
            HttpClient.DownloadedFile F = null;
            string Range = Servir(AccepteRange, Url => F = new HttpClient().Download(new ProgressTraitment(null, "essai"), Url, Cible, true, 0));
            Assert.Equal("bytes=40-", Range);
            Assert.Equal("donnees.bin", F.FileName);
            Assert.Equal(Contenu, File.ReadAllBytes(Cible));
            Assert.False(File.Exists(Cible + ".part"));
            File.Delete(Cible);
        }
    }
}
