using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using NetworkLayer.Comm;
using Xunit;

namespace Magasin.Tests.NetworkLayer
{
    public class VNWPacketTests
    {
        /// <summary>
        /// Service d'essai : « echo » renvoie ses arguments en deux paquets de données puis OK,
        /// après avoir poussé une notification.
        /// </summary>
        private class EchoDaemon : VNWDaemon
        {
            protected override VNWPacket[] OnQuery(VNWSession Session, VNWPacket Query)
            {
                if (Query.Query != "echo") return base.OnQuery(Session, Query);
                Session.SendNotice("PROGRESS", "50");
                return new VNWPacket[] { VNWPacket.BuildAnswer(0, Query.Data), VNWPacket.BuildAnswer(0, "fin"), VNWPacket.BuildAnswer(250, "OK") };
            }
        }

        [Fact]
        public void Requete_AllerRetour_SurSocketLocale()
        {
            EchoDaemon D = new EchoDaemon { ListenAddress = IPAddress.Loopback, ListenPort = 0 };
            Assert.True(D.Start());
            VNWClient C = new VNWClient();
            try
            {
                List<string> Notices = new List<string>();
                C.InterceptNotice("progress", (s, n, m) => { lock (Notices) Notices.Add(n + "=" + m); return false; });
                C.Open("127.0.0.1", D.LocalPort);
                C.SendMsg(VNWPacket.BuildQuery("echo", "été", 42));
                VNWPacket P1 = C.WaitNewMsg(5000), P2 = C.WaitNewMsg(5000), P3 = C.WaitNewMsg(5000);
                Assert.Equal(VNWTypePacket.Answer, P1.Type);
                Assert.Equal(150, P1.iResponse);
                Assert.Equal("été 42", P1.Data);
                Assert.Equal("fin", P2.Data);
                Assert.Equal(250, P3.iResponse);
                lock (Notices) Assert.Equal(new[] { "PROGRESS=50" }, Notices);

                C.SendMsg(VNWPacket.BuildQuery("inconnue"));
                Assert.Equal(500, C.WaitNewMsg(5000).iResponse);
                Assert.Throws<System.TimeoutException>(() => C.WaitNewMsg(200));
            }
            finally
            {
                C.Close();
                D.Stop();
            }
            Assert.True(D.WaitForStop(1000));
        }

        [Fact]
        public void Fermeture_DuService_LeveIOException()
        {
            VNWDaemon D = new VNWDaemon { ListenAddress = IPAddress.Loopback, ListenPort = 0 };
            Assert.True(D.Start());
            VNWClient C = new VNWClient();
            C.Open("127.0.0.1", D.LocalPort);
            C.SendMsg(VNWPacket.BuildQuery("bye"));
            Assert.Equal(250, C.WaitNewMsg(5000).iResponse);
            Assert.Throws<IOException>(() => C.WaitNewMsg(5000));
            Assert.False(C.IsConnected);
            D.Stop();
        }

        [Fact]
        public void Trame_ChiffreeEtCompressee_SeRelitAvecLaMemeClef()
        {
            VNWCapabilities Emetteur = new VNWCapabilities { SupportZipping = 10 };
            Emetteur.GenerateKey();
            VNWCapabilities Recepteur = new VNWCapabilities();
            Recepteur.SetKey(VNWCryptingMethod.DES, Emetteur.CryptProvider.Key);

            VNWPacket P = VNWPacket.BuildQuery("pass challenge 0123456789abcdef0123456789");
            P.SetEncryption(VNWCrypting.CryptQuery);
            MemoryStream S = new MemoryStream();
            P.WriteTo(S, Emetteur);
            byte[] Brut = S.ToArray();
            Assert.Equal(-1, System.Text.Encoding.ASCII.GetString(Brut).IndexOf("challenge"));

            S.Position = 0;
            int Taille;
            VNWPacket R = VNWPacket.ReadFrom(S, Recepteur, out Taille);
            Assert.Equal("pass", R.Query);
            Assert.Equal("challenge 0123456789abcdef0123456789", R.Data);
            Assert.Equal(Brut.Length, Taille);
            S.Position = 0;
            Assert.Throws<System.Security.Cryptography.CryptographicException>(() => VNWPacket.ReadFrom(S, new VNWCapabilities(), out Taille));
        }
    }
}
