using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using CustomReports.Data;
using CustomReports.Description;
using ManagedReports.DataConnectors;
using VReport.Constantes;
using VReport.Formaters;

namespace CustomReports
{
    /// <summary>
    /// Mise en pages des éditions personnalisées ajoutées (AddCustomRender) : chaque édition
    /// construite, pour chaque identifiant, commence une page ; son titre, son en-tête
    /// (« titre : valeur »), puis ses groupes en tableaux (une ligne de niveau à chaque changement
    /// de clé du niveau).
    /// </summary>
    public class CustomReportFormater : PrintableFormater
    {
        private readonly List<Tuple<CustomReport, CultureInfo>> _Rendus = new List<Tuple<CustomReport, CultureInfo>>();

        public void AddCustomRender(CustomReport Report, CultureInfo Culture)
        {
            // One landscape report turns the option on for the whole output, and a later portrait
            // report does not turn it off.
            if (Report.WorkReportDescription != null && Report.WorkReportDescription._Landscape) SetReportOption("landscape", 1);
            // A null culture takes the current culture at the moment of adding.
            _Rendus.Add(Tuple.Create(Report, Culture ?? CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// With no report added, All gives true, so the formater counts as empty.
        /// </summary>
        public bool IsEmpty { get { return _Rendus.All(r => r.Item1.IsEmpty); } }

        /// <summary>
        /// Imprime l'édition sur l'imprimante Windows nommée ; rien n'est imprimé si ce nom ne désigne
        /// pas une imprimante installée.
        /// </summary>
        public void Print(string NomImprimante)
        {
            VReport.Renderer.PrintDocument doc = new VReport.Renderer.PrintDocument(this);
            doc.WindowsDocument.PrinterSettings.PrinterName = NomImprimante;
            // IsValid is false for a name that is not an installed printer, and the print is then
            // skipped without error.
            if (doc.WindowsDocument.PrinterSettings.IsValid)
                doc.WindowsDocument.Print();
        }

        private static bool Visible(CustomReportDataGroup.Column c)
        {
            // A field absent from the data (null column), a system field, or a UID starting with
            // {ENTITE} or {NIVEAU} is never printed.
            return c != null && c.Type != ElementFieldType.System && !c.Field.UID.StartsWith("{ENTITE}") && !c.Field.UID.StartsWith("{NIVEAU}");
        }

        private static string Titre(ConnectorDesc.Field f)
        {
            // Falls back to the element's title, then to "".
            return f.Title ?? (f.Element == null ? "" : f.Element.Title);
        }

        protected override void Format()
        {
            bool premiere = true;
            foreach (var rendu in _Rendus)
            {
                CustomReport rep = rendu.Item1;
                CustomReportDesc desc = rep.WorkReportDescription;
                CultureInfo c = rendu.Item2;
                foreach (CustomReportData data in rep.ResultsSet)
                {
                    // A page break comes before every data set but the very first, across all
                    // added reports.
                    if (!premiere) NouvellePage();
                    premiere = false;
                    Color titres = desc._ColorsModule.TitlesColor;
                    Ligne(14, true, titres, false, Tuple.Create(desc._Title[c], 1f, StringAlignment.Near));
                    Espace(4);
                    // Headers print only from their first row; with no header row no key lines are
                    // written.
                    if (data.Headers.Data.Count > 0) Cles(rep, data.Headers, desc._GeneralHeaders.CollectFields(true), data.Headers.Data[0], c);
                    // Bounded by both counts: groups present only in the description or only in
                    // the data are skipped.
                    for (int i = 0; i < desc._Groups.Count && i < data.Groups.Count; i++)
                        Groupe(rep, desc, desc._Groups[i], data.Groups[i], c);
                }
            }
        }

        /// <summary>Lignes « titre : valeur » des champs visibles (une photo s'affiche en image).</summary>
        private void Cles(CustomReport Rep, CustomReportDataGroup Data, IEnumerable<ConnectorDesc.Field> Champs, object[] Ligne0, CultureInfo c)
        {
            foreach (ConnectorDesc.Field f in Champs)
            {
                CustomReportDataGroup.Column col = Data.GetColumn(f);
                if (!Visible(col)) continue;
                if (col.Type == ElementFieldType.Photo)
                {
                    // The photo value is a catalog key; with no catalog, or no path found, nothing
                    // is printed for it.
                    string fichier = Rep._CatalogPhotos == null ? null : Rep._CatalogPhotos.GetPath(Convert.ToString(Ligne0[col.Index]));
                    if (fichier != null) Image(fichier, 60);
                    continue;
                }
                string t = Titre(f);
                // An untitled field prints its value alone, without " : ".
                Ligne(9, false, Color.Black, false, Tuple.Create(t == "" ? Data.Format(Ligne0, col, c) : t + " : " + Data.Format(Ligne0, col, c), 1f, StringAlignment.Near));
            }
            Espace(6);
        }

        private Tuple<string, float, StringAlignment>[] Cellules(IEnumerable<string> Textes, IList<CustomReportDataGroup.Column> Colonnes)
        {
            List<string> t = Textes.ToList();
            // Columns share the width equally, e.g. 4 cells get 0.25 each. Currency cells are
            // right-aligned, as are none beyond the column list.
            return t.Select((s, i) => Tuple.Create(s, 1f / Math.Max(1, t.Count),
                i < Colonnes.Count && Colonnes[i].Type == ElementFieldType.ftCurrency ? StringAlignment.Far : StringAlignment.Near)).ToArray();
        }

        private void Groupe(CustomReport Rep, CustomReportDesc Desc, CustomReportGroupDesc G, CustomReportDataGroup Data, CultureInfo c)
        {
            string titre = G._Title[c];
            if (titre != "") Ligne(10, true, Desc._ColorsModule.TitlesColor, false, Tuple.Create(titre, 1f, StringAlignment.Near));
            CustomReportLevelableGroupDesc lg = G as CustomReportLevelableGroupDesc;
            CustomReportLevelDesc[] niveaux = lg == null ? new CustomReportLevelDesc[0] : lg._Levels;
            // Colonnes de chaque niveau ; un groupe sans niveau écrit ses champs en tableau.
            List<List<CustomReportDataGroup.Column>> cols = niveaux.Select(n => n._Fields.Select(Data.GetColumn).Where(Visible).ToList()).ToList();
            if (niveaux.Length == 0) cols.Add(G._Fields.Select(Data.GetColumn).Where(Visible).ToList());
            // The header row shows the titles of the deepest level only.
            List<CustomReportDataGroup.Column> entete = cols[cols.Count - 1];
            Ligne(8, true, Color.Black, true, Cellules(entete.Select(col => Titre(col.Field)), entete));
            object[] precedente = null;
            foreach (object[] row in Data.Data)
            {
                // The first row prints every level.
                bool change = precedente == null;
                for (int n = 0; n < cols.Count; n++)
                {
                    if (niveaux.Length > 0)
                    {
                        CustomReportDataGroup.Column cle = Data.GetColumn(niveaux[n].EntityField);
                        // Once a level's key changes, every deeper level prints too, since change
                        // stays true. A missing key column counts as a change on every row.
                        if (!change) change = cle == null || !object.Equals(row[cle.Index], precedente[cle.Index]);
                        // A level hidden by its conditions is skipped, but change stays true, so
                        // deeper levels still print.
                        if (!change || !Montrer(lg, Data, row, n)) continue;
                    }
                    bool dernier = n == cols.Count - 1;
                    // The last (detail) level is plain black; upper levels are bold in the levels
                    // color.
                    Ligne(8, !dernier, dernier ? Color.Black : Desc._ColorsModule.LevelsColor, false, Cellules(cols[n].Select(col => Data.Format(row, col, c)), cols[n]));
                }
                precedente = row;
            }
            // Les champs propres d'un groupe à niveaux (totaux...) se lisent sur sa première ligne.
            if (niveaux.Length > 0 && Data.Data.Count > 0) Cles(Rep, Data, G._Fields, Data.Data[0], c);
            else Espace(6);
        }

        /// <summary>Les conditions portant sur le niveau Niveau sont toutes vraies pour la ligne.</summary>
        private static bool Montrer(CustomReportLevelableGroupDesc G, CustomReportDataGroup Data, object[] Row, int Niveau)
        {
            // No conditions: every level is shown.
            if (G._Conditions == null) return true;
            // Only conditions on this level that name a first field apply.
            foreach (CustomReportConditionDesc cond in G._Conditions.Where(x => x._Level1 == Niveau && x._Field1 != null))
            {
                VReport.Configuration.ReportCondition rc = new VReport.Configuration.ReportCondition { IsActive = true, Operand1 = "{1}", Operand2 = "{2}", Operator = cond._Operator };
                object a = Data.GetValue(Row, cond._Field1);
                // The second operand is a second field when one is set, otherwise the constant
                // value.
                object b = cond._Field2 != null ? Data.GetValue(Row, cond._Field2) : cond._Value;
                // The callback resolves "{1}" to a and any other operand to b.
                if (!rc.Evaluate(op => op == "{1}" ? a : b)) return false;
            }
            return true;
        }
    }
}
