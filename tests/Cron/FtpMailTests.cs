using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using evleNex;
using global::RepCommon;
using mellaNia.ExportationEDI;
using mellaNia.TacheCron;
using melnoZo;
using melnoZo.GestionCompter;
using MimeKit;
using NetworkLayer.Utilitaires;
using norroZo.IMail;
using Stubs.Ftp;
using Stubs.Mail;
using Xunit;

namespace Magasin.Tests.Cron
{
    /// <summary>Les branches FTP et courriel des tâches, contre les stand-ins stubs/Ftp et stubs/Mail.</summary>
    public class FtpMailTests
    {
        private static string Dossier(string Nom)
        {
            return Path.Combine(Path.GetTempPath(), Nom + "-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>Le serveur de courriel du service pointé sur le stand-in le temps de Action.</summary>
        private static void AvecCourriel(int Port, Action Action)
        {
            VNWURL Serveur = UMessageMAIL.Server;
            string De = UMessageMAIL.From;
            UMessageMAIL.Server = new VNWURL { Protocol = "smtp", Host = "127.0.0.1", Port = (ushort)Port };
            UMessageMAIL.From = "service@exemple.fr";
            try { Action(); }
            finally { UMessageMAIL.Server = Serveur; UMessageMAIL.From = De; }
        }

        [Fact]
        public void ExportSed_DeposeSurLeFtpPassif_EtEnvoyeEnPieceJointe()
        {
            string racine = Dossier("ftp"), boite = Dossier("mail");
            int pf = PortLibre.Donner(), pm = PortLibre.Donner();
            using (new ServeurFtp(pf, racine, "sed", "secret"))
            using (new ServeurMail(pm, boite))
                AvecCourriel(pm, () => ExportComptaTests.AvecContexte(PririfenTests.Catalogue, (ctx, b) =>
                {
                    Directory.CreateDirectory(Path.Combine(racine, "depot"));
                    var args = new CronArgsRalvemex { ExportArticle = true, CodeSociete = "SOC", No_Magasin = "1", EmailAddress = "logistique@exemple.fr", EmailSubject = "Export SED",
                        URL = VNWURL.FromString("pftp://sed:secret@127.0.0.1:" + pf + "/depot") };
                    var res = new TacheRalvemex().Execute(ctx, args.ToXml(), "");
                    Assert.False(res.IsError, res.Message);
                }));
            string fichier = Assert.Single(Directory.GetFiles(Path.Combine(racine, "depot")));
            Assert.Equal("ARTSOC00001.txt", Path.GetFileName(fichier));
            Assert.Equal("F000000002", File.ReadAllLines(fichier)[1]);
            // Le même fichier part joint au courriel.
            MimeMessage m = MimeMessage.Load(Assert.Single(Directory.GetFiles(boite)));
            Assert.Equal("logistique@exemple.fr", m.To.ToString());
            Assert.Equal("Export SED", m.Subject);
            MimePart piece = (MimePart)Assert.Single(m.Attachments);
            Assert.Equal("ARTSOC00001.txt", piece.FileName);
            using (var flux = new MemoryStream())
            {
                piece.Content.DecodeTo(flux);
                Assert.Equal(File.ReadAllBytes(fichier), flux.ToArray());
            }
            Directory.Delete(racine, true);
            Directory.Delete(boite, true);
        }

        [Fact]
        public void CompteurFichier_PrisSurLeFtpActif_PuisSupprimeDuServeur()
        {
            string racine = Dossier("ftp");
            Directory.CreateDirectory(Path.Combine(racine, "ccx"));
            File.WriteAllText(Path.Combine(racine, "ccx", "Comptage1.txt"), "05/03/2026;10:00;1;12\n05/03/2026;11:00;1;7\n");
            File.WriteAllText(Path.Combine(racine, "ccx", "autre.csv"), "05/03/2026;12:00;1;99\n");
            int pf = PortLibre.Donner();
            using (new ServeurFtp(pf, racine, "ccx", "secret"))
                ExportComptaTests.AvecContexte("", (ctx, b) =>
                {
                    TypeCompters.BuildinCompter();
                    var option = new OptionCompter { Nom = "Fichier", IdMachine = 3, No_Magasin = "1", NameFiles = "Comptage*.txt", DeleteServeur = true,
                        URL = VNWURL.FromString("ftp://ccx:secret@127.0.0.1:" + pf + "/ccx") };
                    var res = new TacheCompter().Execute(ctx, new CronArgsCompter { OptionCompter = option }.ToXml(), "");
                    Assert.False(res.IsError, res.Message);
                    Assert.Equal("1 10 12|1 11 7", b.Scalaire("SELECT string_agg(idcapteur || ' ' || extract(hour FROM heure) || ' ' || passage, '|' ORDER BY heure) FROM compterpassage WHERE no_magasin = 1 AND idmachine = '3'"));
                });
            Assert.Equal(new[] { "autre.csv" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(racine, "ccx")), Path.GetFileName));
            Directory.Delete(racine, true);
        }

        [Fact]
        public void ImportRetourSed_FichierDxDuFtpRefuse_CompteRenduEnvoyeParCourriel()
        {
            string racine = Dossier("ftp"), boite = Dossier("mail");
            Directory.CreateDirectory(racine);
            File.WriteAllLines(Path.Combine(racine, "dx0001.txt"), new[] {
                "EOESOC  " + "tag41".PadRight(20) + "0007" + "0008".PadRight(22) + DateTime.Today.ToString("yyyyMMdd"),
                "F000000005" });
            int pf = PortLibre.Donner(), pm = PortLibre.Donner();
            using (new ServeurFtp(pf, racine, "sed", "secret"))
            using (new ServeurMail(pm, boite))
                AvecCourriel(pm, () => ExportComptaTests.AvecContexte(PririfenTests.Catalogue + RalvemexTests.Transfert, (ctx, b) =>
                {
                    var res = new TacheRalvemexImport().Execute(ctx, new CronArgsRalvemexImport { URL = VNWURL.FromString("pftp://sed:secret@127.0.0.1:" + pf + "/") }.ToXml(), "compta@exemple.fr; direction@exemple.fr");
                    Assert.True(res.IsError);
                }));
            MimeMessage m = MimeMessage.Load(Assert.Single(Directory.GetFiles(boite)));
            Assert.Equal(new[] { "compta@exemple.fr", "direction@exemple.fr" }, m.To.Mailboxes.Select(a => a.Address));
            Assert.Equal("Tâche automatisée TacheRalvemexImport en erreur", m.Subject);
            Assert.Contains("Erreur sur le nombre de ligne du fichier", m.HtmlBody);
            Directory.Delete(racine, true);
            Directory.Delete(boite, true);
        }

        [Fact]
        public void ExportEdi_MessageParCourriel_RemisParLeServiceAuServeurDeCourriel()
        {
            string boite = Dossier("mail");
            int pm = PortLibre.Donner();
            using (new ServeurMail(pm, boite))
                AvecCourriel(pm, () => ExportComptaTests.AvecContexte(PririfenTests.Catalogue + "UPDATE modele SET no_marque = 9;", (ctx, b) =>
                {
                    var args = new CronArgsExportEDI { TypeExportEdit = TypeExportEdit.Invrpt_35_Stock, MessageEdi = true, URL = new VNWURL { Protocol = "email" },
                        EmailAddress = "edi@exemple.fr", EmailSubject = "Stock", IdentificationDeLEmetteur = "3000000000001", IdentificationDuDestinataire = "3000000000002",
                        Magasins = new List<CronArgsExportEDI.DonneParMagasin> { new CronArgsExportEDI.DonneParMagasin { Actif = true, No_Magasin = "1", IdentificationDuMagasin = "3000000000007" } },
                        Marques = new List<CronArgsExportEDI.DonneParMarque> { new CronArgsExportEDI.DonneParMarque { Actif = true, No_Marque = "9", IdentificationDuFournisseur = "3000000000009" } } };
                    var res = new TacheCronExportEDI().Execute(ctx, args.ToXml(), "");
                    Assert.False(res.IsError, res.Message);
                    // Le message attend dans la file du service, qui le remet par UMessageMAIL.
                    UMessage.RegisterProcessingHandler(new UMessageMAIL(), false);
                    foreach (RepQueuedWork Travail in ctx.Daemon.DequeueWorks(DateTime.Now.AddMinutes(1)))
                        Assert.Empty(((UMessage)Travail).Process(ctx));
                }));
            MimeMessage m = MimeMessage.Load(Assert.Single(Directory.GetFiles(boite)));
            Assert.Equal("edi@exemple.fr", m.To.ToString());
            Assert.StartsWith("Stock INVRPT_", m.Subject);
            Assert.StartsWith("UNA:+.? '", m.TextBody);
            Assert.Contains("QTY+145:5'", m.TextBody);
            Directory.Delete(boite, true);
        }
    }
}
