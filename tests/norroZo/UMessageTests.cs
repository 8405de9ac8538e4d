/*
 * Checks that a UMessage comes back whole from the XML of the RepQueuedWork queue, and that
 * Process sends each recipient to the handler registered for its scheme. Process returns the
 * recipients it could not deliver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using norroZo.IMail;
using RepCommon;
using RepGestionBase;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.norroZo
{
    public class UMessageTests
    {
        [Fact]
        public void Message_EnFile_SeRelitDepuisSonXml()
        {
            // The load goes through the RepQueuedWork base type, so UMessage is registered as an
            // inheriting type first. The assertion below needs the result to come back as a
            // UMessage.
            SerializableXml<RepQueuedWork>.AddInheritance(typeof(UMessage));
            // The body is non-ASCII while the encoding is ASCII, so the round trip must keep the
            // body text and the encoding's WebName each intact.
            UMessage M = new UMessage { Subject = "Export", BigBody = "é", BigBodyIsHTML = false, Encoding = System.Text.Encoding.ASCII };
            M.AddRecipient("compta@example.org");
            UMessage R = Assert.IsType<UMessage>(SerializableXml<RepQueuedWork>.LoadFromXML(M.ToXml()));
            Assert.Equal(new[] { "compta@example.org" }, R.Recipients);
            Assert.Equal("é", R.BigBody);
            Assert.Equal(System.Text.Encoding.ASCII.WebName, R.Encoding.WebName);
        }

        [Fact]
        public void Remise_ParTypeDeDestinataire_EtEchecsRendus()
        {
            UMessage.RegisterProcessingHandler(new UMessageFILE(), false);
            string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            UMessage M = new UMessage { Subject = "Rapport: jour/1", BigBody = "<p>ok</p>" };
            M.AddRecipient("file://" + Dir);
            // No handler is registered for this scheme, so this recipient is not delivered and is
            // the only entry Process returns.
            M.AddRecipient("inconnu:x");
            ContexteReplicateur Ctx = new ContexteReplicateur(new ProgressTraitment(null, "essai"), new RepEnvironment(new ReplicationDaemon(null), null, "1"), null);
            List<string> Echecs = M.Process(Ctx);
            Assert.Equal(new[] { "inconnu:x" }, Echecs);
            string[] Fichiers = Directory.GetFiles(Dir);
            Assert.Single(Fichiers);
            // The subject gives the file name prefix, with ':' and '/' each turned into '_':
            // "Rapport: jour/1" yields "Rapport_ jour_1-" followed by a suffix.
            Assert.StartsWith("Rapport_ jour_1-", Path.GetFileName(Fichiers[0]));
            Assert.Equal("<p>ok</p>", File.ReadAllText(Fichiers[0]));
            Directory.Delete(Dir, true);
        }
    }
}
