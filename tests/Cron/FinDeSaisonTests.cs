using System;
using System.Linq;
using PlugIns;
using solreVo;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class FinDeSaisonTests
    {
        [Fact]
        public void Tache_planifiee_met_en_quarantaine_les_bons_plus_anciens_que_les_mois_donnes()
        {
            string Ancien = DateTime.Now.AddMonths(-8).ToString("yyyy-MM-dd"), Recent = DateTime.Now.AddMonths(-2).ToString("yyyy-MM-dd");
            string Donnees =
                "INSERT INTO code (no_code, code, type) VALUES (1, 'BON1', 0), (2, 'BON2', 0);" +
                "INSERT INTO bon (no_bon, no_code, date_emis, montant, quarantaine) VALUES (1, 1, '" + Ancien + "', 10, 0), (2, 2, '" + Recent + "', 10, 0);" +
                // La collection épurée (la suivante a commencé il y a plus d'un an) : un modèle sans marque, son critère sans stock.
                "INSERT INTO collection (no_collection, libelle, date_debut, quarantaine) VALUES (1, 'Hiver', now() - interval '3 years', 0), (2, 'Été', now() - interval '2 years', 0);" +
                "INSERT INTO modele (no_modele, code_modele, libelle, no_marque, quarantaine) VALUES (1, 'PULL', 'Pull', NULL, 0);" +
                "INSERT INTO critmod (no_critmod, no_modele, libelle, no_collection, t_n_artenstock, quarantaine) VALUES (1, 1, 'Pull bleu', 1, 0, 0);";
            ExportComptaTests.AvecContexte(Donnees, (ctx, b) =>
            {
                // La tâche telle que le plug-in l'offre au service, avec ses réglages.
                PluginCronTache Entree = PluginManager.DefaultManager.GetAllEntries().OfType<PluginCronTache>().Single(e => e.CallEntry == typeof(TacheTFS));
                var Tache = (TacheTFS)Activator.CreateInstance(Entree.CallEntry);
                var res = Tache.Execute(ctx, new CronArgsTFS { TraitementBon = true, MoisBon = 6, TraitementArticle = true, ListeDesCollection = { 1 } }.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                Assert.Equal("1:1,2:0", b.Scalaire("SELECT string_agg(no_bon || ':' || (quarantaine <> 0)::int, ',' ORDER BY no_bon) FROM bon"));
                Assert.Equal("1|1", b.Scalaire("SELECT (SELECT (quarantaine <> 0)::int FROM critmod WHERE no_critmod = 1) || '|' || (SELECT (quarantaine <> 0)::int FROM modele WHERE no_modele = 1)"));
            });
        }
    }
}
