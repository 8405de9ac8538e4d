/*
 * Runs a RepStream client against an in-process test service on the loopback address, which
 * answers each handshake query with fixed data. The constructor starts the service on port 0 with
 * a certificate loaded with its private key from the embedded PKCS#12 text, and Dispose stops it.
 * Because xUnit builds a new instance for each test, each test gets its own service and reads its
 * port from LocalPort. The service keeps the challenge it issues on "user" so that "pass" can
 * check the client's answer against the shared Password. One test checks the connection, licence,
 * user, rights and a rights-change broadcast, and the other checks that a wrong password leaves
 * the client disconnected.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using IOLicence;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using RepClient;
using RepClient.Constantes;
using RepClient.RepMessaging;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepClient
{
    /// <summary>
    /// RepStream contre un service d'essai qui suit le protocole côté service : hello,
    /// serverinfos, checkkey, deskey, user/pass (défi sur le mot de passe), userinfos.
    /// </summary>
    public class RepStreamTests : IDisposable
    {
        /// <summary>Certificat d'essai auto-signé « localhost » avec sa clef privée (PKCS#12, mot de passe « test »)</summary>
        private const string CertificatEssai = "MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIFanpM0J/ZfACAggAgIIDaO4DdD0b39QvROTAR0Si7PdHYUG+BMxnDvv06lSJJTKclHIJB1UdJicT7c42F+zeg1nJ7avY4m58Q6XKNePWeht8KJ15OniHTLFm2AT4zrCbSzrzg7U3Q10PZH/Oxn1oFblKUypuWOZcwP5bsYHPsDBpDKA1xC7WP0jA4SRr2sS2FIGeHzeSZmf2X1io6u24EzTVGYMgGx0DYdhjbg5VHAis5/pzRQoI42y1i7xllYlJ86QxzP5RE9phcdygMtPlJ9LG3B/ZO/MEVjpn6JAs1yq5spvm5YLh3ymay/d4tLhpyPc6fNoY96/Zrn6kxP9pBLul2of5k63rC7TNzidyz+ObtX7e93bV9SzX7SWkg6t+BVLUQzadMHLZu7MJvkp/1BaBqk7n5d8/gMxqL7luEA9eMxX70ebDolLnTlUzWiFGQid3B6SgRimb4sgSso5o4tOD8TDGef/AeIx9bReCqdpOuCDE3f++zsG+6zwENi3s5v1xi3LEyRbQPj18H273ep7wC4Jy/XR8nKjBmvnRsXrG9wIZ60fcPzz81CSPrBs1a5XIDknmPWX5sO7rNNGukrfuUH2RiFqJ6PneagfrAvWDx4SLERXytiLG69ZupFLF/RCAgajRBqCooHQXXzf9SSHIvMfQqCDHY8SIe+xOh4yACnm1c2goxii4i/OQOylVCDqMvzyXH163z/3OC7WNrF5PrtOlKbTLoM+n7Q/U0ttbWKmU3coqo5b3qusrxmb+eCecR4vYJhMphn6jWc5odF0VcElaAAiqx0qDZLa5BNs/DQbkyVN3AxVanNuvfK4a5EGsS35pI32t3p0XHJlY+wXBudt6c9c5vmwdb4YkG0OTdyvx8byppC3B/LlAEAe/U4qn1qgRfj/iKvhzxwx969t8qotQA3Sp6KCoiJY+mpBfJufmL11JoPhaCsnBWk/1lXCfcCSr+7Zi1j7d9Fhoskq0TIcLDO/bmqYzw4rQzXdIPZ1EigNPEPWaHCz8KIW1OUcz2ToQ/QaFxkfdAxeh4BySvZ2dk7eiyVaCeJ2Mzx69gz/AKYvdcS+HDG/EuV9FTB01Rlc80DHUEOdqXju/lMUH8Yq7igsc8Qi8pQRgmYmCuo9ksp3TuEeOPDd/1vtE/S1BpBKiVvHX4ex3QmQX2xam+3tiDQLDMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECCJvjjwEogb4AgIIAASCBMgRt/nbq9TRmID0F7+pAlpirCkq47IVn9WHhTwA+Xy3+9/vVReaySSHrxdxifKU7Duj4Vqx3Zij379UaQoF2pb3tMx/NwNyxZbOXwcht2N2SBOn1nUvBuEdnChI+EL8gITmq2Qx4h22p0EyERgwFhJKi+jMPyMkmYZ9n6Ogih57vTG1zTXgVUpRryi8ld5v4VicIIMN0fGqfw0E0M22JHlGu3ex4jJIMioUEZ/YbowLHyRr16I5TF5rfXGSjc/ZxgYLnXsvMDZWBq7ERBDu4i5Vic0iIiuexR9H2V93mRW7zPFVz+jPLW1xnpCFI5fjj2qu0zq28rEYikOB0IEWMmaYyMP/fD5apHFsrbgGRPtJyMV1br/TNXa+oke/7Iphj7Hw+UJaUj1kpr+dLH39aA8D+bP+/7zCoewu8HC07ry9flrUdmzGQGGkg14/TDGBgNomtRpEc3veEEL3g4CHO7GdeIOdN6CDNazZmTfcFIj9oGXyEGiLzwvaCXLqWRZHCimfNQIMYB6sLc20sAk6VobGMjBeyF6PK+xvGPQDo7pObWVfokRhOo6kmEJD0aX0iOsZVQUqELDGKRw6knfd2N/qYCXRiQan2+kgvFTt/6bgbJQy/SibkKvc5VnJZyFgutSWbqOQmVmmxp52VdM4g28RvHvhzkFSDYsM3xq834MrVyeUCVhwrKi6HE+ltJzP84etLoD4DjVyWHiBWPcmJFd8DFzGejhTLyHPizfmvcpxpU64Sk24YOipn1g+cWN4Ird169oeAMqnkDAWfH8VekYLeK8dnzdrLECrmytSEzruE+qqoE7wKO4IH7iQ7EIsYKKJV3LoycchC9brHudhaWcovR4QI6lAPw4M3CxoD9g7ZQFDEEnstQ1Mju6/987sVNSv68Phw2uP3n/GxjQ0qmiJH2ED4pZ1iGmWDTnxjnTAigPzO4v1l0N0I+3oPSBhRWmoxBMx9rN/smU3QfoLlQJSsmaeKRcFfl7dhl1NTMLwR1YLiKp61hZzxVYvO1Xblyzxgn9lpIP2zRss8rhgsliPo/rCV3vMB2u1xDQ6W4FNC47/7Gs0Gg/sGQPJOu/jYw6sPair+vFxVj2h8jttsdpktcyBriVSFYVRu/HhaP89oQTbDNhOReZCnn+NqMtbclC7tFzT+RVF1dE6HQCIE89VfsYMUhpp0Bdq8fPfuMP9XkLTv1/cY3B/IDx1mHmOJs9Wfd2j+iLWsvTeUsWbC+40HED0BIX3n7nOUkxJEtbPXhFBNDdQVZ2QBk2E5WlK7rlzww6/0BJKh6AKrWaEfgnkUFwEKsL4xQonNyQfIelede3aCCtROzrd+HvPhkVWXb7ea97grYXQNFxb8yMMkhDsLZdU/pIxnnzhH07kKxOHjk1nN6INSC17Y5K9JolLyWwov4J7Ozt0D+nkXc2kro2iq7IewxS2sddO9xOGD/Wgj/5xNdOFlCUb1J9QIDT7qRl8NfLHU2HfuHqmJKozmbh5f8o2Y5YOUxd2FzjVvIbrCoJ/3M0P/ab4bWjTGs13N2zmHcjzXKbbT5lYQw/Y8OXOF8+2wYII06fd4i+yYcN3HNrlSjJrmZDWdaUGfUBF2v3/GtDCmy/xxPx5+bMfc3HGcX3ivdXqLgoxJTAjBgkqhkiG9w0BCRUxFgQU4QcrLv/+E4a6WG+Fp6TQMeHav/kwMTAhMAkGBSsOAwIaBQAEFLUdGMLDtU3NbMF+kdVPUk4rH7GIBAhI6NE4YYh7aQICCAA=";

        /// <summary>
        /// Shared by both sides: the service builds the expected answer from this value, and the
        /// success test passes the same value to Open, so changing it here keeps them in step.
        /// </summary>
        private const string Password = "secret";
        private readonly ServiceEssai _Service;

        /// <summary>
        /// Overrides OnQuery so that the handshake queries get canned answers, and passes any other
        /// query to the VNWDaemon base.
        /// </summary>
        private class ServiceEssai : VNWDaemon
        {
            /// <summary>
            /// Holds the challenge drawn on the latest "user" query. It is a single field for the
            /// whole service and not one per session, so "pass" is checked against whatever "user"
            /// last produced.
            /// </summary>
            private string _Challenge = "";

            /// <summary>
            /// For each data string, builds one packet with code 0, then adds a final OK packet
            /// with empty data. For example, Answer("a", "b") gives three packets ("a", "b", OK),
            /// and Answer() gives only the OK packet.
            /// </summary>
            private static VNWPacket[] Answer(params string[] Datas)
            {
                VNWPacket[] R = new VNWPacket[Datas.Length + 1];
                for (int i = 0; i < Datas.Length; i++) R[i] = VNWPacket.BuildAnswer(0, Datas[i]);
                R[Datas.Length] = VNWPacket.BuildAnswer((int)RepProtocol.OK, "");
                return R;
            }

            protected override VNWPacket[] OnQuery(VNWSession Session, VNWPacket Query)
            {
                // The query name is lower-cased before matching, so "HELLO" and "hello" take the
                // same branch.
                switch (Query.Query.ToLower())
                {
                    case "hello":
                        return Answer("allowed protocol: 3");
                    case "options":
                        return Answer();
                    case "serverinfos":
                        // ListenPort is set from LocalPort, the port actually bound, because the
                        // service listens on port 0. The certificate goes out as the base64 of its
                        // raw bytes, and the licence id L42 is what the success test checks.
                        RepServerInfos Infos = new RepServerInfos
                        {
                            HostName = "localhost", ListenPort = LocalPort, NUR = 7, NoMagasin = "1", ProductRevision = "4.0",
                            PEMCertificate = Convert.ToBase64String(Certificate.RawData),
                            LicenceString = "<licence id='L42' name='Essai' magasins='2'/>"
                        };
                        return Answer(Infos.ToXml());
                    case "checkkey":
                        // Answers the client's key check with the certificate's RSA private key,
                        // which is why the certificate must be loaded together with its private
                        // key.
                        return Answer(VNWAuthChallengeResponse.SolveChallenge(Certificate.GetRSAPrivateKey(), Query.Data));
                    case "user":
                        // Draws a new random challenge on every "user" query, replacing the
                        // previous one, and sends it wrapped in angle brackets.
                        _Challenge = VNWAuthChallengeResponse.NewRandom(12);
                        return Answer("<" + _Challenge + ">");
                    case "pass":
                        // Builds the expected answer from "_" followed by the hex MD5 hash of the
                        // UTF-8 bytes of Password, combined with the stored challenge.
                        string Expected = VNWAuthChallengeResponse.GetResponse("_" + Md5Hash.HexaHash(Encoding.UTF8.GetBytes(Password)), _Challenge);
                        // A query that arrives unencrypted is refused even when its data is right.
                        // A refusal is a single AccessDenied packet, with no closing OK packet
                        // after it.
                        if (Query.Encryption == VNWCrypting.None || Query.Data != "challenge " + Expected)
                            return new VNWPacket[] { VNWPacket.BuildAnswer((int)RepProtocol.AccessDenied, "Accès refusé") };
                        return Answer();
                    case "userinfos":
                        // Profile 3 and the single right "Vente.MODIFPXVTE" are the values the
                        // success test asserts after Open.
                        RepConnectedUser User = new RepConnectedUser { Login = "caisse", No_Profil = 3, BaseParams = "pgsql://u@127.0.0.1:5432/magasin", Rights = "Vente.MODIFPXVTE" };
                        return Answer(User.ToXml());
                }
                // Queries that are not listed, such as the broadcast machinery, fall back to the
                // VNWDaemon base.
                return base.OnQuery(Session, Query);
            }
        }

        public RepStreamTests()
        {
            // Port 0 lets the operating system pick a free port, so tests running in parallel do
            // not collide. The Exportable flag is kept on the key loaded from the PKCS#12 text
            // with password "test".
            _Service = new ServiceEssai { ListenAddress = IPAddress.Loopback, ListenPort = 0, Certificate = new X509Certificate2(Convert.FromBase64String(CertificatEssai), "test", X509KeyStorageFlags.Exportable) };
            // If the service fails to start, the constructor fails and so does every test in the
            // class.
            Assert.True(_Service.Start());
        }

        public void Dispose()
        {
            _Service.Stop();
        }

        /// <summary>
        /// Le traitement de connexion et ses cinq étapes (service, identité, utilisateur, version, base)
        /// </summary>
        private static ProgressTraitment Connexion()
        {
            // Tops the traitment's Stats up to five steps named "Etape i". If it already has two
            // steps, "Etape 2" to "Etape 4" are added, and if it has five or more, none are added.
            ProgressTraitment T = new ProgressTraitment(null, "essai");
            for (int i = T.Stats.Count; i < 5; i++) T.Stats.AddStep(new ProgressStep("Etape " + i, "", true));
            return T;
        }

        [Fact]
        public void Connexion_IdentifieLeServiceEtLUtilisateur()
        {
            // IgnoreVersions has to be set before Open for it to take effect.
            RepStream R = new RepStream { IgnoreVersions = true };
            R.Open(Connexion(), "127.0.0.1", "caisse", Password, new OpenConfig(), _Service.LocalPort);
            try
            {
                // Masks LinkState down to the two flags so that any other state bits do not break
                // the comparison.
                Assert.Equal(RepLinkStatus.Connected | RepLinkStatus.Authentificated, R.LinkState & (RepLinkStatus.Connected | RepLinkStatus.Authentificated));
                Assert.Equal("L42", R.CurrentLicence.LicenceID);
                Assert.Equal(3, R.CurrentUser.No_Profil);
                // The rights indexer is queried with a combined flag value;
                // CanModifySqlEnvironment is checked together with the granted sale right.
                Assert.True(R.CurrentRights[CSTRights.Vente.MODIFPXVTE | CSTRights.CanModifySqlEnvironment]);
                Assert.False(R.CurrentRights[CSTRights.Vente.MODIFQTEVTE]);

                // Une notification du service change les droits du poste
                ManualResetEvent Changed = new ManualResetEvent(false);
                // The notification arrives on the client's receiving thread, so the handler only
                // signals an event that the test thread waits on.
                R.RightsChanged += delegate { Changed.Set(); };
                // Pushes the RIGHTS_CHANGED message with a new rights string to the connected
                // clients.
                _Service.Broadcast("RIGHTS_CHANGED", "Vente.MODIFQTEVTE");
                // Waits at most 5000 ms. If the event never fires, the test fails instead of
                // hanging.
                Assert.True(Changed.WaitOne(5000));
                // MODIFQTEVTE is now granted and MODIFPXVTE is gone, which shows that the
                // broadcast string replaces the old rights instead of being added to them.
                Assert.True(R.CurrentRights[CSTRights.Vente.MODIFQTEVTE]);
                Assert.False(R.CurrentRights[CSTRights.Vente.MODIFPXVTE]);
            }
            finally
            {
                // Close runs in finally so that the connection is released even when an assertion
                // above fails.
                R.Close();
            }
            Assert.Equal(RepLinkStatus.Disconnected, R.LinkState);
        }

        [Fact]
        public void MauvaisMotDePasse_EstRefuseEtDeconnecte()
        {
            RepStream R = new RepStream { IgnoreVersions = true };
            // With "faux" as the password, the service answers "pass" with AccessDenied, and Open
            // surfaces this as a UEG_Exception.
            logger.UEG_Exception E = Assert.Throws<logger.UEG_Exception>(() => R.Open(Connexion(), "127.0.0.1", "caisse", "faux", new OpenConfig(), _Service.LocalPort));
            // After the refusal, the client must be back to Disconnected and must not have kept a
            // user.
            Assert.Equal(RepLinkStatus.Disconnected, R.LinkState);
            Assert.Null(R.CurrentUser);
        }
    }
}
