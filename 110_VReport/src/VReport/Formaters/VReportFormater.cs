/*
 * Lays out a report's DataSet as pages on top of PrintableFormater. GetPages calls Titre, then
 * EnTeteDePage, then Format, and afterwards PiedDePage once per page unless listing mode is on.
 * Format writes each level line depth-first, then the total and then one line per column legend.
 * Every row is a label cell followed by one right-aligned cell per visible column, formatted by
 * FormatValeur in Culture. Report and Datas must be set before GetPages. Datas.Total is read for
 * the total line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using VReport.Configuration;
using VReport.Constantes;
using VReport.ReportDatas;

namespace VReport.Formaters
{
    /// <summary>
    /// Formateur par défaut d'un VReport : titre et description, une ligne par clé de niveau (le
    /// libellé puis une cellule par colonne visible), le total, les légendes des colonnes ; en pied
    /// de chaque page la date, le numéro de page et l'empreinte des données.
    /// </summary>
    public class VReportFormater : PrintableFormater
    {
        public VReport Report;
        public DataSet Datas;
        public CultureInfo Culture = CultureInfo.CurrentCulture;

        /// <summary>
        /// Rebuilt on each access, in Datas.Columns order. A line's Values has one slot per column,
        /// hidden ones included, so values are looked up with Datas.Columns.IndexOf(c) and not by
        /// position in this list.
        /// </summary>
        private List<ColumnParameter> Colonnes { get { return Datas.Columns.Where(c => c.Visible).ToList(); } }

        /// <summary>Largeur du libellé : 40 % de la page, le reste partagé entre les colonnes.</summary>
        private Tuple<string, float, StringAlignment>[] Cellules(string Libelle, IEnumerable<string> Valeurs)
        {
            List<string> v = Valeurs.ToList();
            // With no value cells the label takes the full width. Otherwise it takes 40 % and the
            // other 60 % is split evenly, so 3 columns get 0.2 of the usable width each.
            float lib = v.Count == 0 ? 1f : 0.4f;
            var cells = new List<Tuple<string, float, StringAlignment>> { Tuple.Create(Libelle, lib, StringAlignment.Near) };
            foreach (string s in v) cells.Add(Tuple.Create(s, (1f - lib) / v.Count, StringAlignment.Far));
            return cells.ToArray();
        }

        public string FormatValeur(ColumnParameter Colonne, object Valeur)
        {
            // Null and DBNull print as an empty cell, whatever the type.
            if (Valeur == null || Valeur is DBNull) return "";
            switch (Colonne.Type)
            {
                case ElementFieldType.ftCurrency:
                    // ftCurrency is the same value as Money. ClearZeros blanks an exact zero;
                    // otherwise N2 gives two decimals in Culture.
                    decimal d = Convert.ToDecimal(Valeur, CultureInfo.InvariantCulture);
                    return Colonne.ClearZeros && d == 0 ? "" : d.ToString("N2", Culture);
                // Date, DateTime and Time use the short culture patterns. Every other type, such
                // as Code or TimeISO, falls to the default branch.
                case ElementFieldType.Date: return Convert.ToDateTime(Valeur).ToString("d", Culture);
                case ElementFieldType.DateTime: return Convert.ToDateTime(Valeur).ToString("g", Culture);
                case ElementFieldType.Time: return Convert.ToDateTime(Valeur).ToString("t", Culture);
                default:
                    decimal n;
                    // Only numeric zeros are blanked: DataSet.Nombre rejects strings, so a text
                    // "0" is still printed.
                    if (Colonne.ClearZeros && DataSet.Nombre(Valeur, out n) && n == 0) return "";
                    return Convert.ToString(Valeur, Culture);
            }
        }

        private bool Vide { get { return Datas.Lines.Count == 0; } }

        protected override void EnTeteDePage()
        {
            // Repeated at the top of every page and underlined. A currency column's title gets the
            // currency label in parentheses only when LibelleMonnaie is not empty.
            Ligne(8, true, Color.Black, true, Cellules(Report.RefTitle[Culture], Colonnes.Select(c =>
                c.Type == ElementFieldType.ftCurrency && Datas.LibelleMonnaie != "" ? c.Title[Culture] + " (" + Datas.LibelleMonnaie + ")" : c.Title[Culture])));
        }

        protected override void Titre()
        {
            Ligne(14, true, Color.Black, false, Tuple.Create(Report.GetName(Culture), 1f, StringAlignment.Near));
            // The description line is skipped when it is empty or equal to the report name.
            if (!Report.Description.IsEmpty && Report.Description[Culture] != Report.GetName(Culture))
                Ligne(9, false, Color.Black, false, Tuple.Create(Report.Description[Culture], 1f, StringAlignment.Near));
            Espace(6);
        }

        protected override void Format()
        {
            if (Vide)
            {
                // With no lines, the loop below writes nothing, so this grey line is the only
                // content unless NoWatermarkIfEmptyReport is set.
                if ((Report.Options & ReportOptions.NoWatermarkIfEmptyReport) == 0)
                    Ligne(20, true, Color.LightGray, false, Tuple.Create(LoadResources.LoadPack.Translate(Culture, "Aucune donnée"), 1f, StringAlignment.Center));
            }
            bool sub = (Report.Options & ReportOptions.SubGroupLevels) != 0;
            for (int i = 0; i < Datas.Lines.Count; i++)
            {
                // groupPage starts a new page before every top-level line except the first.
                // Listing mode keeps a single band.
                if (i > 0 && (Report.Options & ReportOptions.groupPage) != 0 && GetReportOption("listing-mode") != 1) NouvellePage();
                EcrireLigne(Datas.Lines[i], sub);
            }
            // The total row depends on ProvideTotal of the first level only, and is left out when
            // there are no lines.
            if (Datas.Levels.Count > 0 && Datas.Levels[0].ProvideTotal && !Vide)
            {
                Espace(2);
                Ligne(8, true, Color.Black, false, Cellules(LoadResources.LoadPack.Translate(Culture, "Total"), Colonnes.Select(c => FormatValeur(c, Datas.Total.Values[Datas.Columns.IndexOf(c)]))));
            }
            foreach (ColumnParameter c in Colonnes.Where(c => !c.Legend.IsEmpty))
                Ligne(7, false, Color.Black, false, Tuple.Create("* " + c.Title[Culture] + " : " + c.Legend[Culture], 1f, StringAlignment.Near));
        }

        private void EcrireLigne(DataSetLine l, bool Imbrique)
        {
            // Datas.Levels is indexed by the line's level: top lines are level 0 and their
            // children level 1, and so on.
            LevelParameter lp = Datas.Levels[l.Level];
            // Two spaces of indentation per level, only with SubGroupLevels.
            string indent = Imbrique ? new string(' ', 2 * l.Level) : "";
            // A hidden level writes no line of its own, but its children are still written below.
            if (lp.Visible)
                Ligne(8, l.Style != null && l.Style.Bold, l.Style != null && !l.Style.TextColor.IsEmpty ? l.Style.TextColor : Color.Black, false,
                    Cellules(indent + l.Libelle, Colonnes.Select(c => FormatValeur(c, l.Values[Datas.Columns.IndexOf(c)]))));
            foreach (DataSetLine f in l.Children) EcrireLigne(f, Imbrique);
        }

        /// <summary>Empreinte des lignes du rapport (libellés et valeurs), imprimée en pied de page.</summary>
        public string Checksum()
        {
            StringBuilder sb = new StringBuilder();
            // Only top-level lines enter the digest, each as "label|v1;v2;…" followed by a
            // newline. Child values count only through the sums already held by their parent.
            foreach (DataSetLine l in Datas.Lines) sb.Append(l.Libelle).Append('|').Append(string.Join(";", l.Values)).Append('\n');
            // SHA-1 of the UTF-8 text, written as uppercase hex and cut to its first 16 characters
            // (8 bytes).
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").Substring(0, 16);
        }

        protected override void PiedDePage(FormatedPage Page, int Numero, int Total)
        {
            // The footer band is 12 points high and ends at the bottom margin.
            float y = Page.Size.Height - Margins.Bottom - 12;
            string gauche = DateTime.Now.ToString("g", Culture);
            // The checksum is dropped only when the report is empty and NoChecksumIfEmptyReport is
            // set.
            if (!(Vide && (Report.Options & ReportOptions.NoChecksumIfEmptyReport) != 0)) gauche += "   " + Checksum();
            // The left half holds the date and the checksum, and the right half holds "page /
            // total".
            Page.Items.Add(new FormatedItem { Rect = new RectangleF(Margins.Left, y, Largeur / 2, 12), Text = gauche, FontSize = 7 });
            Page.Items.Add(new FormatedItem { Rect = new RectangleF(Margins.Left + Largeur / 2, y, Largeur / 2, 12), Text = string.Format(Culture, "{0} / {1}", Numero, Total), FontSize = 7, Align = StringAlignment.Far });
        }
    }
}
