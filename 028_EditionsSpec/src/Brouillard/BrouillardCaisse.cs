using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Filters;
using LoadResources;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using VReport.Configuration;
using VReport.Constantes;
using VReport.ReportDatas;
using BOptions = RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions;

namespace EditionsSpec.Brouillard
{
    /// <summary>
    /// Brouillard de caisse (Z) : pour chaque journée, magasin et caisse du filtre (Filters, sur les ventes), puis
    /// pour l'ensemble, les rubriques choisies par BrouillardOptions, lues par ZCaisse : ventes, retours, soldes,
    /// promotions, tickets, défectueux et règlements encaissés (VENTES_EDITION), règlements différés (REGLEMENTS),
    /// bons émis (BONS_EDITION), cartes et chèques à remettre (REMISE_BANQUE_EDITION), espèces, fond de caisse et
    /// remises à l'aveugle (REMISE_ESPECES_EDITION). Colonnes : nombre et montant.
    /// </summary>
    public class BrouillardCaisse : VReport.VReport
    {
        public BOptions BrouillardOptions;
        public FilterComponent Filters;
        /// <summary>Les résultats lus par la dernière construction.</summary>
        public ZCaisse Z;

        public BrouillardCaisse(IParamsValues UserParams)
            : base(UserParams)
        {
            SetName(LoadPack.Translate("Brouillard de caisse"));
            RefTitle[CultureInfo.CurrentCulture] = LoadPack.Translate("Rubrique");
        }

        public override string ToString()
        {
            return LoadPack.Translate("Brouillard de caisse");
        }

        private bool A(BOptions Option)
        {
            return (BrouillardOptions & Option) == Option;
        }

        protected override DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
        {
            Z = new ZCaisse(UserParams, RenderCulture, Filters, true, A(BOptions.REMISE_BANQUE_EDITION), A(BOptions.BONS_EDITION), A(BOptions.REMISE_ESPECES_EDITION));
            Z.Load(BuildTraitment, SQLLink);

            LevelsDesc.Clear();
            ColumnsDesc.Clear();
            LevelParameter page = new LevelParameter { UID = "PAGE", Order = 0 };
            page.SortDescription = new DataSetSorter(new[] { new DataSetSorter.Descriptor("ORDRE", ReportSortOrder.soAscent) });
            LevelParameter rubrique = new LevelParameter { UID = "RUBRIQUE", Order = 1 };
            rubrique.SortDescription = page.SortDescription;
            LevelsDesc.Add(page);
            LevelsDesc.Add(rubrique);
            ColumnsDesc.Add(new ColumnParameter { UID = "NOMBRE", Order = 0, ClearZeros = true });
            ColumnsDesc.Add(new ColumnParameter { UID = "MONTANT", Order = 1, Type = ElementFieldType.ftCurrency, ClearZeros = true });
            // Ordre d'affichage (texte : une page garde celui de sa première rubrique).
            ColumnsDesc.Add(new ColumnParameter { UID = "ORDRE", Order = 2, Visible = false });
            ColumnsDesc[0].Title[RenderCulture] = LoadPack.Translate(RenderCulture, "Nombre");
            ColumnsDesc[1].Title[RenderCulture] = LoadPack.Translate(RenderCulture, "Montant");
            RefTitle[RenderCulture] = LoadPack.Translate(RenderCulture, "Rubrique");

            DataSet ds = new DataSet(BuildTraitment, SQLLink, this, RenderCulture);
            int n = 0;
            foreach (KeyValuePair<DateMagCaisseIndex, ZCaisse.PageResult> p in Z.Details.OrderBy(d => d.Key.date).ThenBy(d => d.Key.no_magasin).ThenBy(d => d.Key.no_caisse))
            {
                ZCaisse.InfoMagasin m;
                string mag = p.Value.Magasins.TryGetValue(p.Key.no_magasin, out m) ? m.Nom : p.Key.no_magasin;
                Page(ds, ++n, LoadPack.StringLangFormat(RenderCulture, "{0} - {1} - Caisse {2}", p.Key.date.ToString("d", RenderCulture), mag, p.Key.no_caisse), p.Value, RenderCulture);
            }
            Page(ds, ++n, LoadPack.Translate(RenderCulture, "Total"), Z.Totalisation, RenderCulture);
            return ds;
        }

        /// <summary>Les rubriques d'une page (une journée, un magasin, une caisse ; ou le total).</summary>
        private void Page(DataSet Ds, int Ordre, string Titre, ZCaisse.PageResult R, CultureInfo Culture)
        {
            int ligne = 0;
            Action<string, decimal, decimal> ajoute = (Libelle, Nombre, Montant) =>
                Ds.AddData(new object[] { Titre, LoadPack.Translate(Culture, Libelle), Nombre, Montant, (Ordre * 1000 + ++ligne).ToString("000000") });
            Action<string, IEnumerable<ZCaisse.InfoRemiseBanque>> liste = (Libelle, L) => { if (L.Any()) ajoute(Libelle, L.Count(), L.Sum(x => x.Montant)); };
            if (A(BOptions.VENTES_EDITION))
            {
                ajoute("Ventes", R.QteVte, R.TotalVtes);
                ajoute("Retours", R.QteRet, R.TotalRetours);
                ajoute("Soldes", 0, R.TotalSoldes);
                ajoute("Promotions", 0, R.TotalPromo);
                ajoute("Tickets", R.NbDebits, 0);
                if (R.NombreDefectueux != 0) ajoute("Défectueux", R.NombreDefectueux, R.ListDefectueux.Sum(d => d.Amount));
                foreach (ZCaisse.InfoReglement reg in R.Reglements.Values.OrderBy(x => x.Libelle))
                    Ds.AddData(new object[] { Titre, reg.Libelle, (decimal)(reg.EnPlus - reg.EnMoins), reg.Montant, (Ordre * 1000 + ++ligne).ToString("000000") });
            }
            if (A(BOptions.REGLEMENTS))
                foreach (ZCaisse.InfoRemiseBanque d in R.ListeRGDIF)
                    Ds.AddData(new object[] { Titre, LoadPack.StringLangFormat(Culture, "Règlement différé au {0}", d.DateRemise.ToString("d", Culture)), 1m, d.Montant, (Ordre * 1000 + ++ligne).ToString("000000") });
            if (A(BOptions.BONS_EDITION))
            {
                foreach (var b in new[] { Tuple.Create("Avoirs émis", R.ListAvoir), Tuple.Create("Acomptes émis", R.ListAcompte), Tuple.Create("Arrhes émises", R.ListArrhes) })
                    if (b.Item2.Count > 0) ajoute(b.Item1, b.Item2.Count, b.Item2.Sum(x => x.Montant));
            }
            if (A(BOptions.REMISE_BANQUE_EDITION))
            {
                liste("Cartes à remettre", R.listeCarte);
                liste("Chèques à remettre", R.listeCheque);
            }
            if (A(BOptions.REMISE_ESPECES_EDITION))
            {
                liste("Espèces à remettre", R.listeEs);
                foreach (ZCaisse.InfoGestionCaisse g in R.ListeGestionCaisse.Values)
                {
                    ajoute(LoadPack.StringLangFormat(Culture, "Fond de caisse ({0})", g.Monnaies), 0, g.FondCaisse);
                    ajoute(LoadPack.StringLangFormat(Culture, "Remise en banque ({0})", g.Monnaies), 0, g.RemiseBanque);
                }
                foreach (ZCaisse.InfoRemiseAveugle a in R.ListeRemiseAveugle.Values)
                    ajoute(LoadPack.StringLangFormat(Culture, "Remise à l'aveugle : {0}", a.Libelle), 0, a.Montant);
            }
        }
    }
}
