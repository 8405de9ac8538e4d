/*
 * Checks how cashiers are authenticated from a vendeur table, and which of a member's vouchers are
 * kept for a date and a currency. Each test runs against a fresh test database that temporarily
 * replaces the global pool SGBDM.ListeConnexions, which the classes under test read. Each test
 * saves the previous pool and restores it in finally, so other tests keep their own database.
 */
using System;
using System.Linq;
using GestionBase.ClassWrite;
using LienSGBDM;
using Magasin.Tests.RepGestionSQL;
using RepGestionSQL;
using Ventes;
using Xunit;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Écran de vente (050) : le contrôle du caissier (VVendeur, DebutDeLaVente) et les bons du client
    /// montrés au panneau d'informations (OBons).
    /// </summary>
    public class CaissierEtBonsTests
    {
        /// <summary>
        /// Walks up the parent directories from the test binary's folder until the shop schema
        /// script exists there, then returns its SQL text.
        /// </summary>
        private static string SchemaMagasin()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.File.Exists(System.IO.Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = System.IO.Path.GetDirectoryName(dir);
            return System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }

        [Fact]
        public void Caissier_MotDePasseEtEtat()
        {
            // md5("1234") = 81dc9bdb52d04dc20036dbd8313ed055
            using (var b = new BaseDeTest(
                "CREATE TABLE vendeur (no_vendeur bigserial PRIMARY KEY, code_vendeur integer, no_code bigint, nom varchar, prenom varchar, quarantaine integer, mdp text);" +
                "INSERT INTO vendeur VALUES (1, 11, NULL, 'Martin', 'Léa', 0, '81dc9bdb52d04dc20036dbd8313ed055'), (2, 12, NULL, 'Petit', 'Jo', 0, NULL), (3, 13, NULL, 'Roux', 'Al', 1, NULL);"))
            {
                ISqlConnectionsPool avant = SGBDM.ListeConnexions;
                SGBDM.ListeConnexions = new SqlConnectionsPool(b.ConnectionString);
                try
                {
                    // Vendor 1 has a stored hash: the matching password gives utcOk, while a wrong
                    // or null password gives utcCodeFaux.
                    Assert.Equal(UVendeur.CSTStatutAutenCaissier.utcOk, VVendeur.CreateOnNo_Vendeur("1").VerifVendeurMdp("1234"));
                    Assert.Equal(UVendeur.CSTStatutAutenCaissier.utcCodeFaux, VVendeur.CreateOnNo_Vendeur("1").VerifVendeurMdp("4321"));
                    Assert.Equal(UVendeur.CSTStatutAutenCaissier.utcCodeFaux, VVendeur.CreateOnNo_Vendeur("1").VerifVendeurMdp(null));
                    // Sans mot de passe enregistré, tout caissier actif passe ; un vendeur en quarantaine ou inconnu est désactivé.
                    Assert.Equal(UVendeur.CSTStatutAutenCaissier.utcOk, VVendeur.CreateOnNo_Vendeur("2").VerifVendeurMdp(""));
                    Assert.Equal(UVendeur.CSTStatutAutenCaissier.utcDesactive, VVendeur.CreateOnNo_Vendeur("3").VerifVendeurMdp(""));
                    Assert.Equal(UVendeur.CSTStatutAutenCaissier.utcDesactive, VVendeur.CreateOnNo_Vendeur("9").VerifVendeurMdp(""));
                    // CreateVendeurMdp builds the cashier from vendor 2 with an empty password and
                    // keeps its code 12.
                    Assert.Equal("12", UVendeur.CreateVendeurMdp(VVendeur.CreateOnNo_Vendeur("2"), "").Code_Vendeur.ToString());
                }
                finally { SGBDM.ListeConnexions = (SqlConnectionsPool)avant; }
            }
        }

        [Fact]
        public void BonsDuClient_ValablesALaDateDansLaMonnaie()
        {
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO bon (no_bon, no_membre, no_monnaies, montant, type_bon, date_validite, n_retour) VALUES" +
                " (1, 5, 1, 10, 0, '2026-12-31', 0), (2, 5, 1, 20, 0, '2026-01-01', 0), (3, 5, 1, 30, 0, NULL, 0), (4, 5, 1, 40, 0, NULL, 1), (5, 5, 2, 50, 0, NULL, 0), (6, 6, 1, 60, 0, NULL, 0);"))
            {
                ISqlConnectionsPool avant = SGBDM.ListeConnexions;
                SGBDM.ListeConnexions = new SqlConnectionsPool(b.ConnectionString);
                try
                {
                    OBons bons = null;
                    var lecture = new SQLDirectReader(SGBDM.ListeConnexions);
                    // RawTraitement hands the open reader to the callback, which loads the
                    // vouchers of member 5 at the given date in currency 1.
                    lecture.RawTraitement += r => bons = OBons.CreateToMembre("5", new DateTime(2026, 12, 13), "1", r);
                    lecture.Execute();
                    // Périmé (2), déjà retourné (4), autre monnaie (5) et autre membre (6) sont écartés.
                    Assert.Equal("1,3", string.Join(",", bons.Select(x => x.No_Interne).OrderBy(x => x)));
                }
                finally { SGBDM.ListeConnexions = (SqlConnectionsPool)avant; }
            }
        }
    }
}
