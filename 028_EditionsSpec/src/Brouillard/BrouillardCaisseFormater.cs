/*
 * Draws the cash-desk draft from the grouped data. Each first-level line is a page, its children
 * are sections, and their children are the detail lines. The column header gives the label 60% of
 * the width and shares the remaining 40% between the visible columns.
 */
using System;
using System.Drawing;
using System.Linq;
using VReport.Configuration;
using VReport.Formaters;
using VReport.ReportDatas;

namespace EditionsSpec.Brouillard
{
    /// <summary>
    /// Mise en pages du brouillard de caisse : chaque page (premier niveau) commence une nouvelle feuille (une seule
    /// bande en mode ticket), chaque partie a son titre souligné, sans valeur, puis ses lignes avec leurs valeurs.
    /// </summary>
    public class BrouillardCaisseFormater : VReportFormater
    {
        /// <summary>Titres des colonnes, aux largeurs des lignes du brouillard.</summary>
        protected override void EnTeteDePage()
        {
            ColumnParameter[] colonnes = Datas.Columns.Where(c => c.Visible).ToArray();
            // With nombre and montant visible and ordre hidden, each value column gets 0.2 of the
            // width. Currency titles gain the currency label when one is set.
            Ligne(8, true, Color.Black, true, new[] { Tuple.Create(Report.RefTitle[Culture], 0.6f, StringAlignment.Near) }
                .Concat(colonnes.Select(c => Tuple.Create(c.Type == VReport.Constantes.ElementFieldType.ftCurrency && Datas.LibelleMonnaie != "" ? c.Title[Culture] + " (" + Datas.LibelleMonnaie + ")" : c.Title[Culture],
                    0.4f / colonnes.Length, StringAlignment.Far))).ToArray());
        }

        protected override void Format()
        {
            // An empty report still prints one grey line.
            if (Datas.Lines.Count == 0)
            {
                Ligne(20, true, Color.LightGray, false, Tuple.Create(LoadResources.LoadPack.Translate(Culture, "Aucune donnée"), 1f, StringAlignment.Center));
                return;
            }
            ColumnParameter[] colonnes = Datas.Columns.Where(c => c.Visible).ToArray();
            for (int i = 0; i < Datas.Lines.Count; i++)
            {
                if (i > 0)
                {
                    // Every page after the first starts a new sheet, except in listing mode 1,
                    // where a 12-point gap separates the pages on one strip.
                    if (GetReportOption("listing-mode") != 1) NouvellePage();
                    else Espace(12);
                }
                Ligne(11, true, Color.Black, true, Tuple.Create(Datas.Lines[i].Libelle, 1f, StringAlignment.Near));
                foreach (DataSetLine partie in Datas.Lines[i].Children)
                {
                    Espace(4);
                    // Section titles are drawn without values.
                    Ligne(9, true, Color.Black, true, Tuple.Create(partie.Libelle, 1f, StringAlignment.Near));
                    foreach (DataSetLine l in partie.Children)
                    {
                        var cellules = new[] { Tuple.Create(l.Libelle, 0.6f, StringAlignment.Near) }
                            .Concat(colonnes.Select(c => Tuple.Create(FormatValeur(c, l.Values[Datas.Columns.IndexOf(c)]), 0.4f / colonnes.Length, StringAlignment.Far)));
                        Ligne(8, false, Color.Black, false, cellules.ToArray());
                    }
                }
            }
        }
    }
}
