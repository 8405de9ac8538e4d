/*
 * Drives the WebsiteModif form without showing it, through reflection: it sets the record
 * reference to site 2, runs the private load steps, types a new HMAC key and asks PrepareSaving
 * for the instructions it would send. Appel and Champ reach non-public instance methods and
 * fields, and the global SGBDM connection list points at the test database only for the test's
 * duration.
 */
using System.Reflection;
using DesignProgress;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using iCatalog.ManageWebsites;
using LienSGBDM;
using Magasin.Tests.RepGestionSQL;
using Xunit;

namespace Magasin.Tests.sydaZo
{
    /// <summary>
    /// Fiche d'un site iCatalog sur sa ligne si_site : seules les colonnes changées à l'écran partent au réplicateur.
    /// </summary>
    public class WebsiteModifTests
    {
        /// <summary>
        /// Takes the first non-public instance method with that name and argument count; returns
        /// null when none matches, as it does for a void method.
        /// </summary>
        private static object Appel(WebsiteModif f, string Nom, params object[] Args)
        {
            foreach (MethodInfo m in typeof(WebsiteModif).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance))
                if (m.Name == Nom && m.GetParameters().Length == Args.Length) return m.Invoke(f, Args);
            return null;
        }

        private static T Champ<T>(WebsiteModif f, string Nom)
        {
            // GetField returns null for an unknown name, which then fails with
            // NullReferenceException.
            return (T)typeof(WebsiteModif).GetField(Nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        [Fact]
        public void SiteRelu_CleHmacChangee_SeulLePaiementEstEcrit()
        {
            using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() +
                "INSERT INTO si_site (no_si_site, main_domain_name, quarantaine, config) VALUES (2, 'ips.example', 0, '<SiteExtendedConfig><ConvertToPrestaShopId>1</ConvertToPrestaShopId></SiteExtendedConfig>');"))
            {
                var avant = SGBDM.ListeConnexions;
                // Swapped for the test database and restored in finally.
                SGBDM.ListeConnexions = new SqlConnectionsPool(b.ConnectionString);
                try
                {
                    using (var f = new WebsiteModif())
                    {
                        // Reference "2" is the no_si_site of the inserted row.
                        typeof(TemplateRecord.RecordObjectControl).GetField("_Reference", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, "2");
                        object lu = Appel(f, "LoadingData", new Traitment());
                        Appel(f, "DataLoaded", lu, false);
                        Assert.Equal("ips.example", Champ<MelnoBex.VTextBox>(f, "vTextBoxDomainName").Text);
                        // The row's config holds a ConvertToPrestaShopId, and the convert button
                        // must be enabled.
                        Assert.True(Champ<System.Windows.Forms.Button>(f, "buttonConvertToPrestaShop").Enabled);

                        Champ<MelnoBex.VTextBox>(f, "vTextBoxPAYBOX_HMAC").Text = "0123ABCD";
                        var args = new object[] { false };
                        // Only the HMAC box changed, so one update with the single column
                        // payconfig is expected.
                        var inst = (Instructions)typeof(TemplateRecord.RecordSQLObject).GetMethod("PrepareSaving", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args);
                        var maj = Assert.IsType<InstructionUpdate>(Assert.Single(inst));
                        Field champ = Assert.Single(maj.Fields);
                        Assert.Equal("payconfig", champ.Name);
                        Assert.Contains("<HMAC>0123ABCD</HMAC>", (string)champ.Value);
                    }
                }
                finally { SGBDM.ListeConnexions = avant; }
            }
        }
    }
}
