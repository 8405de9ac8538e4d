/*
 * Fills a shipped parcel for a seeded web order, saves it through the replicator, and checks the
 * till sale this produces: its lines and payment, and its link to the parcel and to the ordered
 * detail. The order is then reloaded to check that nothing remains to deliver and that exactly one
 * shipping mail goes to the customer. The context and test database come from
 * Cron.ExportComptaTests.AvecContexte, fed with the Commande seed.
 */
using System;
using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using sydaZo.GestionCdes;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.sydaZo
{
    public class ColisTests
    {
        /// <summary>
        /// La commande internet 10 d'Ana (2 pulls rouges M à 59,90, 5 de port) sur le site 1 (magasin 1, caisse 9) ;
        /// son colis 40, parti, encore vide.
        /// </summary>
        private const string Commande =
            "INSERT INTO pays (no_pays, codeiso, pays) VALUES (1, 'FR', 'France');" +
            "INSERT INTO monnaies (no_monnaies, nom, symbole) VALUES (1, 'euro', '€');" +
            "INSERT INTO societe (no_societe, nom, no_pays) VALUES (1, 'MODE SA', 1);" +
            "INSERT INTO magasin (no_magasin, code_magasin, no_pays, no_monnaies, no_societe, nom, ville, quarantaine, jourouverture) VALUES (1, 7, 1, 1, 1, 'Lyon', 'Lyon', 0, 127);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (1, 'Normal');" +
            "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (1, 1, 1, 1, 0);" +
            "INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date_debut, date_fin, quarantaine) VALUES (1, 1, 0.2, '2000-01-01', '2100-01-01', 0);" +
            "INSERT INTO sous_famille (no_sous_famille, libelle, no_groupe_taxe, quarantaine) VALUES (1, 'Pulls', 1, 0), (2, 'Port', 1, 0);" +
            "INSERT INTO modele (no_modele, code_modele, libelle, no_sous_famille, no_groupe_taxe, quarantaine) VALUES (1, 'M1', 'Pull', 1, 1, 0);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine) VALUES (1, 'Rouge', 1, 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (1, 'M', 1);" +
            "INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, pva, stock, quarantaine) VALUES (1, 1, 1, 1, 59.9, 5, 0);" +
            "INSERT INTO code (no_code, code, type) VALUES (1, '2000000000015', 0);" +
            "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (1, 1, 1);" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, quarantaine) VALUES (1, 1, 'Web', 0);" +
            "INSERT INTO reglement (no_reglement, libelle, flag, quarantaine) VALUES (393216, 'Paiement internet', 0, 0), (376832, 'Remboursement internet', 0, 0), (16384, 'Remise internet', 0, 0);" +
            "INSERT INTO profil (no_profil, utilisateur, quarantaine) VALUES (1, 'prepa', 0);" +
            "INSERT INTO familleclient (no_familleclient, quarantaine) VALUES (1, 0);" +
            "INSERT INTO membre (no_membre, nom, prenom, mail, no_familleclient, quarantaine) VALUES (1, 'Durand', 'Ana', 'ana@example.org', 1, 0);" +
            "INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_membre, no_pays, typeadresse, flag) VALUES (1, '2 rue Haute', '69001', 'Lyon', 1, 1, 0, 0);" +
            "INSERT INTO si_site (no_si_site, no_magasin, caisse, no_vendeur, no_profil, main_domain_name, quarantaine) VALUES (1, 1, 9, 1, 1, 'boutique.example', 0);" +
            "INSERT INTO si_transporteur (no_si_transporteur, libelle, no_sous_famille) VALUES (1, 'Colissimo', 2);" +
            "INSERT INTO si_entcdecli (no_si_entcdecli, type_cde, date_cde, no_si_site, no_membre, no_adresses, frais_port, remise) VALUES (10, 0, now(), 1, 1, 1, 5, 0);" +
            "INSERT INTO si_ligcdecli (no_si_ligcdecli, no_si_entcdecli, no_critmod) VALUES (20, 10, 1);" +
            "INSERT INTO si_detcdecli (no_si_detcdecli, no_si_ligcdecli, no_libtaille, qte, pvuttc, pvuttc_normal, taxe1, taxe2) VALUES (30, 20, 1, 2, 59.9, 59.9, 1.2, 1);" +
            "INSERT INTO si_colis (no_si_colis, no_si_entcdecli, no_profil, no_adresses, no_si_transporteur, id_colis, date_envoi) VALUES (40, 10, 1, 1, 1, 'XY123', to_char(now(), 'YYYY-MM-DD HH24:MI:SS'));";

        [Fact]
        public void ColisParti_RempliPuisEnregistre_VenteDeCaisseLieeAuColis()
        {
            // The shared helper runs the seed script and passes both the context and the database
            // handle used by the SQL assertions.
            Cron.ExportComptaTests.AvecContexte(Commande, (ctx, b) =>
            {
                var cde = CommandeClient.CreateFromNoCdeClient(ctx, "10");
                // The formatted order code, the customer name, the store town and till 9 all come
                // from the seeded order, member, store and si_site rows.
                Assert.Equal("10-000000|Durand|Lyon|9", cde.CodeCdeFormated + "|" + cde.Client.Nom + "|" + cde.SiteInternet.Magasin.Ville + "|" + cde.SiteInternet.Caisse);
                // Before the parcel is filled, 2 pieces are ordered and none delivered.
                Assert.False(cde.PlusRienALivrer());

                var colis = Colis.CreateFromNoColis(ctx.ProgressTraitment, ctx.Pool, ctx.UserParam, "40");
                // Puts 2 pieces in the parcel; the si_colisdet assertion shows them recorded
                // against order detail 30.
                colis.ChangeQty("1", "1", 2);
                // The sale rows checked below are read after Sauvegarde's result has been sent to
                // the replicator.
                ctx.SendToReplicateur(colis.Sauvegarde(ctx));

                // La vente du colis : les deux pulls et le port, réglés par le paiement internet ; le colis la désigne.
                Assert.Equal("Expédition commande internet n°10-000000|1|9", b.Scalaire("SELECT l.libelle || '|' || e.no_magasin || '|' || e.caisse FROM ligvte AS l JOIN entvte AS e USING (no_entvte)"));
                // coalesce picks no_critmod for the article line and no_sous_famille for shipping.
                // Traced: 2 × 59.90 = 119.80 on critmod 1, and 1 × 5.00 on sous_famille 2 for
                // shipping.
                Assert.Equal("2|1|119.80,1|2|5.00", b.Scalaire("SELECT string_agg(qt_vte || '|' || coalesce(no_critmod, no_sous_famille) || '|' || round(pvt, 2), ',' ORDER BY no_detvte) FROM detvte"));
                // One payment of 119.80 + 5.00 = 124.80 with reglement 393216.
                Assert.Equal("393216|124.80", b.Scalaire("SELECT string_agg(no_reglement || '|' || round(rg, 2), ',') FROM modreg"));
                // The parcel now points at the sale line created by the save.
                Assert.Equal(b.Scalaire("SELECT no_ligvte FROM ligvte"), b.Scalaire("SELECT no_ligvte FROM si_colis WHERE no_si_colis = 40"));
                Assert.Equal("30|2", b.Scalaire("SELECT no_si_detcdecli || '|' || qte_liv FROM si_colisdet"));

                // Relue, la commande n'a plus rien à livrer ; le mail d'expédition va au client.
                cde = CommandeClient.CreateFromNoCdeClient(ctx, "10");
                Assert.True(cde.PlusRienALivrer());
                // Single twice requires one order line with one detail; its remaining quantity is
                // 2 ordered − 2 delivered = 0.
                Assert.Equal(0, System.Linq.Enumerable.Single(System.Linq.Enumerable.Single(cde)).Qte_restante);
                // The shipping mail for parcel 40 must be the only message returned.
                var mail = System.Linq.Enumerable.Single(CommandeClient.GetMessages(ctx, TypeMailSiteInternet.Expedition, cde, cde.FindColisByNo("40"), null, null));
                // The recipient is the member's mail, and the subject combines the site domain
                // with the formatted order code.
                Assert.Equal("ana@example.org|boutique.example : votre commande n°10-000000 a été expédiée", mail.Recipients[0] + "|" + mail.Subject);
            });
        }
    }
}
