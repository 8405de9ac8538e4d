using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AvForm.VirtualForms;
using FrontEnd;
using LienSGBDM;
using Magasin.Tests.Ventes;
using mellaNia.ExportationEDI;
using mellaNia.TacheCron;
using NetworkLayer.Comm;
using PlugIns;
using RepClient;
using RepDaemon;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.FrontEnd
{
    public class FenetreTacheTests
    {
        static FenetreTacheTests()
        {
            // Comme Program.Main : les noms d'assemblages des anciens plug-ins désignent la bibliothèque.
            Assembly Bibliotheque = typeof(FenetreTache).Assembly;
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object Source, ResolveEventArgs e)
            {
                string Nom = new AssemblyName(e.Name).Name;
                return Array.Exists(Bibliotheque.GetTypes(), t => t.Namespace == Nom || (t.Namespace ?? "").StartsWith(Nom + ".")) ? Bibliotheque : null;
            };
        }

        private static Control Trouver(Control Fenetre, string Nom)
        {
            return Fenetre.Controls.Find(Nom, true).Single();
        }

        [Fact]
        public void Chaque_tache_du_programme_ouvre_son_controle_de_reglage()
        {
            PluginCronTache[] Taches = PluginManager.DefaultManager.GetAllEntries().OfType<PluginCronTache>()
                .Where(e => e.Owner.GetType().Assembly == typeof(FenetreTache).Assembly).ToArray();
            Assert.True(Taches.Length >= 16, Taches.Length + " tâches");
            foreach (PluginCronTache Tache in Taches)
            {
                Type Reglage = Type.GetType(Tache.ArgsTypeName, false);
                Assert.True(Reglage != null && typeof(ICronConfControl).IsAssignableFrom(Reglage), Tache.Title + " : " + Tache.ArgsTypeName);
                using (Form f = new Form()) // Comme FenetreTache : dans sa fenêtre, lu, puis montré
                {
                    ICronConfControl c = (ICronConfControl)Activator.CreateInstance(Reglage);
                    f.Controls.Add((Control)c);
                    c.LoadFromString("");
                    f.Show();
                    if (c is global::Velvovel.ArgsGarant) continue; // Sans identifiants, il refuse l'enregistrement (ArgsGarantTests).
                    string Args = c.SaveToString();
                    Assert.NotEqual("", Args);
                    c.LoadFromString(Args);
                    Assert.Equal(Args, c.SaveToString());
                }
            }
        }

        [Fact]
        public void Compta_le_format_lu_avant_l_affichage_reste_choisi()
        {
            using (Form f = new Form())
            {
                ECompta.ComptaOptions c = new ECompta.ComptaOptions();
                f.Controls.Add(c);
                c.LoadFromString(new valsaNo.CronArgsCompta { Format = valsaNo.FormatCompta.EBP }.ToXml());
                f.Show();
                Assert.Equal(valsaNo.FormatCompta.EBP, valsaNo.CronArgsCompta.LoadFromXML(c.SaveToString()).Format);
            }
        }

        [Fact]
        public void Reglage_enregistre_au_service_puis_relu()
        {
            using (SessionDeVente Session = new SessionDeVente("Traitement"))
            {
                global::IOLicence.IOLicence Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='t' magasins='2'></licence>");
                Session.Service.Daemon.Licence = Licence;
                PluginCronTache Entree = (PluginCronTache)PluginManager.DefaultManager.GetEntriesByType(typeof(PluginCronTache), Licence, SGBDM.Replicateur.CurrentRights)
                    .Single(e => e.Title == "Exportation EDI");
                using (FenetreTache f = new FenetreTache(Entree))
                {
                    f.Show();
                    Trouver(f, "No_Fournisseur").Text = "F12";
                    Trouver(f, "URL").Text = "ftp://edi:s%C3%A9cret@127.0.0.1:2121/depot";
                    ((ComboBox)Trouver(f, "TypeExportEdit")).SelectedItem = TypeExportEdit.Slsrpt;
                    ((CheckBox)Trouver(f, "RetourAlaLigne")).Checked = false;
                    ((DataGridView)Trouver(f, "Magasins")).Rows.Add(true, "1", "5412345000013");
                    ((NumericUpDown)Trouver(f, "Periode")).Value = 60;
                    Trouver(f, "XJouDebut").Text = "sept";
                    ((Button)Trouver(f, "Enregistrer")).PerformClick();
                    Assert.False(f.IsDisposed); // Nombre illisible : rien n'est envoyé
                    Trouver(f, "XJouDebut").Text = "7";
                    ((Button)Trouver(f, "Enregistrer")).PerformClick();
                }

                RepMessage Reponse = SGBDM.Replicateur.Send(new ProgressTraitment(null, "Essai"), VNWPacket.BuildQuery("CRON", "GET"));
                TachePlanifiee Tache = TachesPlanifiees.LoadFromXML(Reponse.GetContentsStringReader()).Trouver("Exportation EDI");
                Assert.Equal(60, Tache.Periode);
                Assert.Equal(1, Tache.NoProfil);
                CronArgsExportEDI Args = CronArgsExportEDI.LoadFromXML(Tache.Args);
                Assert.Equal(("F12", 7, TypeExportEdit.Slsrpt, false), (Args.No_Fournisseur, Args.XJouDebut, Args.TypeExportEdit, Args.RetourAlaLigne));
                Assert.Equal(("ftp", "edi", "sécret", "127.0.0.1", (ushort)2121, "depot"), (Args.URL.Protocol, Args.URL.User, Args.URL.Password, Args.URL.Host, Args.URL.Port, Args.URL.Path));
                CronArgsExportEDI.DonneParMagasin Magasin = Args.Magasins.Single();
                Assert.Equal((true, "1", "5412345000013", ""), (Magasin.Actif, Magasin.No_Magasin, Magasin.IdentificationDuMagasin, Magasin.CodeInterne_API));

                using (FenetreTache f = new FenetreTache(Entree))
                {
                    Assert.Equal("F12", Trouver(f, "No_Fournisseur").Text);
                    Assert.Equal("ftp://edi:s%C3%A9cret@127.0.0.1:2121/depot", Trouver(f, "URL").Text);
                    Assert.Equal(TypeExportEdit.Slsrpt, ((ComboBox)Trouver(f, "TypeExportEdit")).SelectedItem);
                    Assert.Equal("5412345000013", ((DataGridView)Trouver(f, "Magasins")).Rows[0].Cells["IdentificationDuMagasin"].Value);
                    Assert.Equal(60, ((NumericUpDown)Trouver(f, "Periode")).Value);
                }
            }
        }

        [Fact]
        public void Localisation_des_codes_postaux_offerte_puis_executee_par_le_service()
        {
            using (SessionDeVente Session = new SessionDeVente("Traitement"))
            {
                Session.Service.Daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='t' magasins='2'></licence>");
                // Un code postal sans coordonnées ; le service de géocodage n'est pas joignable ici : rien n'est écrit.
                Session.Nettoyage = "DELETE FROM code_postal WHERE no_code_postal = 930002; DELETE FROM pays WHERE no_pays = 930001;";
                Session.Sql("INSERT INTO pays (no_pays, codeiso, pays) VALUES (930001, 'FRA', 'France'); INSERT INTO code_postal (no_code_postal, code_poste, ville, no_pays) VALUES (930002, '59000', 'Lille', 930001);");
                string Journaux = "SELECT count(*) FROM logapplicatif WHERE libelle = 'Tâche automatisée TacheCronCoordonnees'";
                int Avant = int.Parse(Session.Valeur(Journaux));

                RepMessage Liste = SGBDM.Replicateur.Send(new ProgressTraitment(null, "Essai"), VNWPacket.BuildQuery("CRON", "LIST"));
                Assert.Contains("Localisation des codes postaux", Liste.GetContentsStringReader().ReadToEnd());
                RepMessage Reponse = SGBDM.Replicateur.Send(new ProgressTraitment(null, "Essai"), VNWPacket.BuildQuery("CRON", "RUN Localisation des codes postaux"));
                Assert.Equal(global::RepClient.RepMessaging.RepProtocol.OK, Reponse.AnswerCode);
                Assert.Equal(Avant + 1, int.Parse(Session.Valeur(Journaux)));
                Assert.Equal("", Session.Valeur("SELECT lat FROM code_postal WHERE no_code_postal = 930002"));
            }
        }
    }
}
