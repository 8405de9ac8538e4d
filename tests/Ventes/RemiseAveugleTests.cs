/*
 * Runs the end-of-day blind bank deposit check against the shared database for a single cheque
 * payment of 30 on sale header 9711. It then drives the deposit form's private check through
 * reflection with a matching amount and with a wrong one. The data is seeded first, then the form
 * gets its context and window and loads 9711, and the check is only called once the list has rows.
 */
using System.Reflection;
using global::Ventes;
using global::Ventes.GestionVente;
using RepGestionBase.Utilitaire.MessageLog;
using Xunit;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Remise en banque en aveugle (fin de journée) : le montant compté de chaque règlement est
    /// comparé au total enregistré ; un écart est refusé tant qu'il reste des essais
    /// (ErreurAveugle, 3 par défaut), puis accepté (il sera journalisé).
    /// </summary>
    public class RemiseAveugleTests
    {
        [Fact]
        public void EcartRefuseTantQuIlResteDesEssais_PuisAccepte()
        {
            using (var s = new SessionDeVente { Nettoyage = "DELETE FROM modreg WHERE no_ligvte = 9781; DELETE FROM reglement WHERE no_reglement = 9771; " + ListeDebitAttenteTests.Retrait })
            {
                // Each row is deleted before it is inserted, so a leftover from an interrupted run
                // cannot break the inserts. The modreg row gives payment 9771 a recorded total of
                // 30.
                s.Sql(ListeDebitAttenteTests.Journee +
                    "DELETE FROM modreg WHERE no_ligvte = 9781; DELETE FROM remiseaveugle WHERE no_entvte = 9711; DELETE FROM reglement WHERE no_reglement = 9771;" +
                    "INSERT INTO reglement (no_reglement, libelle, flag, remiseaveugle, quarantaine) VALUES (9771, 'Chèques', 524288, true, 0);" +
                    "UPDATE reglement SET type_reg = 'cq97' WHERE no_reglement = 9771;" +
                    "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, vente, flag, annulation) VALUES (9781, 9711, 1, 30, 0, false);" +
                    "INSERT INTO modreg (no_ligvte, no_reglement, rg) VALUES (9781, 9771, 30);");
                using (var fiche = new RBAvengle())
                {
                    fiche.SetBrowseContext(new object[] { new InfoVente { No_EntVte = "9711", No_Monnaies = "97" }, new MsgLogin() });
                    fiche.CreateRecordWindow(null);
                    fiche.LoadData("9711", false);
                    // browse1 is private, so the list is read through reflection. Its first row is
                    // the payment whose counted amount the test edits.
                    var liste = (global::Browse.Browse)typeof(RBAvengle).GetField("browse1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fiche);
                    Assert.True(SessionDeVente.Attendre(() => liste.Items.Count > 0));
                    // The empty type array selects the overload of CheckData that takes no
                    // parameters.
                    MethodInfo controle = typeof(RBAvengle).GetMethod("CheckData", BindingFlags.NonPublic | BindingFlags.Instance, null, new System.Type[0], null);

                    // Column 1 holds the counted amount. 30 equals the recorded 30, so the check
                    // passes without using up a try.
                    liste.Items[0].data[1].donnee = 30m;
                    Assert.True((bool)controle.Invoke(fiche, null));
                    liste.Items[0].data[1].donnee = 25m;
                    // Counted 25 against a recorded 30: the first two mismatches are refused, and
                    // the third call is accepted because no tries remain.
                    Assert.False((bool)controle.Invoke(fiche, null));
                    Assert.False((bool)controle.Invoke(fiche, null));
                    Assert.True((bool)controle.Invoke(fiche, null));
                    // Les essais épuisés, le montant juste reste accepté.
                    liste.Items[0].data[1].donnee = 30m;
                    Assert.True((bool)controle.Invoke(fiche, null));
                }
            }
        }
    }
}
