using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RepGestionSQL;
using TemplateObjet;
using VReport.Configuration;

namespace VReport.ReportDatas
{
    /// <summary>
    /// Données d'un rapport. Chaque ligne ajoutée (AddData) porte d'abord une clé par niveau
    /// (LevelsDesc, dans l'ordre), puis une valeur par colonne (ColumnsDesc, dans l'ordre). Compute
    /// regroupe les lignes de même clé en sommant leurs valeurs, lit les libellés des clés, filtre,
    /// colore et trie selon les niveaux, et calcule le total.
    /// </summary>
    public partial class DataSet
    {
        private readonly List<object[]> _Rows = new List<object[]>();
        private readonly ProgressTraitment _Traitment;
        private readonly ISqlConnectionsPool _Pool;
        public readonly VReport Report;
        public readonly CultureInfo Culture;
        public readonly List<LevelParameter> Levels;
        public readonly List<ColumnParameter> Columns;
        public string LibelleMonnaie = "";
        public List<DataSetLine> Lines = new List<DataSetLine>();
        public DataSetLine Total;

        public DataSet(ProgressTraitment Traitment, ISqlConnectionsPool Pool, VReport Report, CultureInfo Culture)
        {
            _Traitment = Traitment;
            _Pool = Pool;
            this.Report = Report;
            this.Culture = Culture;
            Levels = Report.LevelsDesc.OrderBy(l => l.Order).ToList();
            Columns = Report.ColumnsDesc.OrderBy(c => c.Order).ToList();
        }

        public int Count { get { lock (_Rows) return _Rows.Count; } }

        public void AddData(object[] Datas)
        {
            if (Datas.Length != Levels.Count + Columns.Count)
                throw new ArgumentException(string.Format("{0} valeurs attendues ({1} niveaux, {2} colonnes), {3} données", Levels.Count + Columns.Count, Levels.Count, Columns.Count, Datas.Length));
            lock (_Rows) _Rows.Add(Datas);
        }

        /// <summary>Libellé de la monnaie des colonnes monétaires, affiché dans leur titre.</summary>
        public void SetLibelleMonnaie(string Libelle)
        {
            LibelleMonnaie = Libelle ?? "";
        }

        public void Compute()
        {
            List<Dictionary<string, string>> libelles = Levels.Select(l => LireLibelles(l.LibRequest)).ToList();
            Lines = Regrouper(_Rows, 0, libelles);
            Total = new DataSetLine(Columns, -1, null);
            foreach (DataSetLine l in Lines) Ajouter(Total, l.Values);
        }

        private List<DataSetLine> Regrouper(List<object[]> Rows, int Level, List<Dictionary<string, string>> Libelles)
        {
            List<DataSetLine> lignes = new List<DataSetLine>();
            if (Level >= Levels.Count) return lignes;
            LevelParameter lp = Levels[Level];
            foreach (var g in Rows.GroupBy(r => Cle(r[Level])))
            {
                List<object[]> rows = g.ToList();
                DataSetLine ligne = new DataSetLine(Columns, Level, rows[0][Level]);
                string lib;
                ligne.Libelle = Libelles[Level] != null && Libelles[Level].TryGetValue(g.Key, out lib) ? lib : g.Key;
                foreach (object[] r in rows) Ajouter(ligne, r.Skip(Levels.Count).ToArray());
                ligne.Children.AddRange(Regrouper(rows, Level + 1, Libelles));
                if (!lp.ShowCondition.Evaluate(ligne.GetValue)) continue;
                if (lp.StyleCondition.IsActive && lp.StyleCondition.Evaluate(ligne.GetValue)) ligne.Style = lp.StyleOnCondition;
                lignes.Add(ligne);
            }
            lignes.Sort(lp.SortDescription ?? new DataSetSorter(new[] { new DataSetSorter.Descriptor("", Constantes.ReportSortOrder.soAscent) }));
            return lignes;
        }

        private void Ajouter(DataSetLine Ligne, object[] Valeurs)
        {
            for (int i = 0; i < Columns.Count; i++)
            {
                object v = Valeurs[i] is DBNull ? null : Valeurs[i];
                if (v == null && !Columns[i].DataAreDiff) continue;
                decimal a, b;
                if (Ligne.Values[i] == null) Ligne.Values[i] = v ?? 0m;
                // Les nombres s'additionnent ; une autre valeur (texte, date) garde la première lue.
                else if (Nombre(Ligne.Values[i], out a) && Nombre(v, out b)) Ligne.Values[i] = a + b;
            }
        }

        /// <summary>Vrai quand la valeur est un nombre (entier ou décimal), rendu dans Valeur.</summary>
        public static bool Nombre(object o, out decimal Valeur)
        {
            Valeur = 0;
            if (o == null || o is string || o is DateTime || o is bool || o is char || !(o is IConvertible)) return false;
            Valeur = Convert.ToDecimal(o, CultureInfo.InvariantCulture);
            return true;
        }

        private static string Cle(object o)
        {
            return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Libellés des clés d'un niveau : LibRequest rend la clé, un code et le libellé (ou la clé et
        /// le libellé).
        /// </summary>
        private Dictionary<string, string> LireLibelles(string LibRequest)
        {
            if (string.IsNullOrEmpty(LibRequest)) return null;
            Dictionary<string, string> libs = new Dictionary<string, string>();
            SQLDirectReader reader = new SQLDirectReader(_Pool, LibRequest);
            reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Result)
            {
                while (Result.DataReader.Read())
                {
                    int col = Result.DataReader.FieldCount > 2 ? 2 : Result.DataReader.FieldCount - 1;
                    libs[Cle(Result.DataReader.GetValue(0))] = Convert.ToString(Result.DataReader.GetValue(col), Culture);
                }
            };
            reader.Execute(_Traitment);
            return libs;
        }
    }
}
