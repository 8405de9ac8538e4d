/*
 * Turns the rows read for a label sheet into a list of labels and serves them one at a time.
 * ConstructMappage makes one label per row with its field texts and quantity.
 * ActiveEtiquetteIntercalaire and DeleteDuplicate then rewrite that list, and each of the three
 * resets the read position. Read returns the current label and Next moves on, optionally skipping
 * separator labels, which are built on a model other than Etiquette.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RepGestionSQL;
using TemplateObjet;
using VReport.Configuration;
using VReport.Constantes;
using VReport.Etiquette;
using VReport.ReportDatas;

namespace EditionsSpec.Etiquettes
{
    /// <summary>
    /// Données d'une planche : une étiquette par ligne lue (dans l'ordre de la requête), tirée
    /// Qty fois ({ETIQ_QTE_ETIQUETTE}), ses champs mis en texte. Les intercalaires sont des
    /// étiquettes d'un autre modèle, une avant chaque groupe de {ETIQ_INTERCALAIRE}.
    /// </summary>
    public class PlancheEtiquettesDataSet : DataSet
    {
        /// <summary>
        /// Lets the handler change, by reference, the text of a separator label built from its key.
        /// </summary>
        public delegate void FormatEtiqIntercalaireHandler(PlancheEtiquettesDataSet DataSet, DataSetLine ResultLine, ref string Formatage);

        /// <summary>Une étiquette à tirer : ses textes par champ, sa quantité, sa clé d'intercalaire.</summary>
        public class EtiquetteData
        {
            public int Qty;
            public object CleIntercalaire;
            public readonly Dictionary<EtiquetteField, string> Textes = new Dictionary<EtiquetteField, string>();
        }

        public class CoupleEtiquetteData
        {
            public Etiquettes Etiquette;
            public EtiquetteData Data;
        }

        public readonly Etiquettes Etiquette;
        public readonly CultureInfo RenderCulture;
        public bool ShowMarquee;
        /// <summary>UID de l'élément dont chaque changement ouvre une page ("" : aucun).</summary>
        public string PageBreakOn = "";
        public readonly List<CoupleEtiquetteData> Mappage = new List<CoupleEtiquetteData>();
        /// <summary>
        /// Index of the current label in Mappage. Read and Next use it, and Rewind sets it to 0.
        /// </summary>
        private int _Position;

        public event FormatEtiqIntercalaireHandler FormatEtiqIntercalaire;

        public PlancheEtiquettesDataSet(ProgressTraitment Traitment, ISqlConnectionsPool Pool, VReport.VReport Report, Etiquettes Etiquette, CultureInfo RenderCulture)
            : base(Traitment, Pool, Report, RenderCulture)
        {
            this.Etiquette = Etiquette;
            this.RenderCulture = RenderCulture;
        }

        private int Colonne(string UID)
        {
            // Matches the UID without regard to case; returns -1 when no column has it.
            return Columns.FindIndex(c => string.Equals(c.UID, UID, StringComparison.OrdinalIgnoreCase));
        }

        private string Texte(EtiquetteField f, ColumnParameter c, object v)
        {
            string s;
            decimal n;
            // The rules apply in order: null or DBNull gives an empty text; a zero becomes empty
            // when the field or the column asks for it; money gives two decimals plus TTC or HT;
            // anything else is converted with the render culture.
            if (v == null || v is DBNull) s = "";
            else if ((f.EmptyIfZero || c.ClearZeros) && Nombre(v, out n) && n == 0) s = "";
            else if (c.Type == ElementFieldType.Money && Nombre(v, out n))
                s = n.ToString("N2", RenderCulture) + (f.Symbole == EtiquetteMoneyMode.TTC ? " TTC" : f.Symbole == EtiquetteMoneyMode.HT ? " HT" : "");
            else s = Convert.ToString(v, RenderCulture);
            // LibFormat applies only to a non-empty text. With T. {0}, the value 42 gives T. 42,
            // while an empty value stays empty instead of becoming T. with nothing after it.
            if (s != "" && !string.IsNullOrEmpty(f.LibFormat)) s = string.Format(RenderCulture, f.LibFormat, s);
            switch (f.TextTransformation)
            {
                case TextTransformation.Majuscules: return s.ToUpper(RenderCulture);
                case TextTransformation.Minuscules: return s.ToLower(RenderCulture);
                default: return s;
            }
        }

        /// <summary>Fait une étiquette de chaque ligne lue.</summary>
        public void ConstructMappage()
        {
            Mappage.Clear();
            int qte = Colonne("{ETIQ_QTE_ETIQUETTE}");
            int inter = Levels.FindIndex(l => l.UID == "{ETIQ_INTERCALAIRE}");
            foreach (object[] r in Rows)
            {
                EtiquetteData d = new EtiquetteData();
                decimal q;
                // Each row holds the level values first and then the column values, hence the
                // Levels.Count offset. The quantity is truncated, so 2.7 gives 2; without a
                // quantity column it is 0.
                d.Qty = qte >= 0 && Nombre(r[Levels.Count + qte], out q) ? (int)q : 0;
                d.CleIntercalaire = inter >= 0 ? r[inter] : null;
                foreach (EtiquetteField f in Etiquette.Normal._Fields)
                {
                    // A FieldUID that does not start with { is printed as its own text, and an
                    // unknown column UID gives an empty text. Only the fields of the Normal layout
                    // are filled.
                    int c = f.FieldUID.StartsWith("{") ? Colonne(f.FieldUID) : -1;
                    d.Textes[f] = f.FieldUID.StartsWith("{") ? (c < 0 ? "" : Texte(f, Columns[c], r[Levels.Count + c])) : f.FieldUID;
                }
                Mappage.Add(new CoupleEtiquetteData { Etiquette = Etiquette, Data = d });
            }
            Rewind();
        }

        /// <summary>
        /// Place un intercalaire (une étiquette de son seul texte, FormatEtiqIntercalaire) avant
        /// chaque groupe d'étiquettes de même clé.
        /// </summary>
        public void ActiveEtiquetteIntercalaire()
        {
            Etiquettes modele = new Etiquettes();
            EtiquetteField champ = new EtiquetteField { Largeur = Etiquette.Largeur, Hauteur = Etiquette.Hauteur, Gras = true };
            modele.Normal._Fields.Add(champ);
            List<CoupleEtiquetteData> avec = new List<CoupleEtiquetteData>();
            string cle = null;
            foreach (CoupleEtiquetteData c in Mappage)
            {
                // Each key is compared as invariant text, and only with the previous label's key.
                // Keys A, A, B, A therefore give separators before the first A, before B and
                // before the last A.
                string k = Convert.ToString(c.Data.CleIntercalaire, CultureInfo.InvariantCulture);
                if (cle == null || k != cle)
                {
                    string texte = k;
                    if (FormatEtiqIntercalaire != null) FormatEtiqIntercalaire(this, new DataSetLine(Columns, 0, c.Data.CleIntercalaire), ref texte);
                    // A separator is printed once and keeps the key of the group it opens.
                    EtiquetteData d = new EtiquetteData { Qty = 1, CleIntercalaire = c.Data.CleIntercalaire };
                    d.Textes[champ] = texte;
                    avec.Add(new CoupleEtiquetteData { Etiquette = modele, Data = d });
                    cle = k;
                }
                avec.Add(c);
            }
            Mappage.Clear();
            Mappage.AddRange(avec);
            Rewind();
        }

        /// <summary>Une seule étiquette par texte identique (la première, quantité une).</summary>
        public void DeleteDuplicate()
        {
            HashSet<string> vus = new HashSet<string>();
            List<CoupleEtiquetteData> uniques = new List<CoupleEtiquetteData>();
            foreach (CoupleEtiquetteData c in Mappage)
            {
                // Only labels built on the main model are deduplicated; separators are always
                // kept.
                if (c.Etiquette == Etiquette)
                {
                    // The key is the field texts joined by U+0001; a later label with the same
                    // texts is dropped.
                    if (!vus.Add(string.Join("\u0001", c.Data.Textes.Values))) continue;
                    // The label kept has a quantity of at most 1, and a quantity of 0 stays 0.
                    c.Data.Qty = Math.Min(c.Data.Qty, 1);
                }
                uniques.Add(c);
            }
            Mappage.Clear();
            Mappage.AddRange(uniques);
            Rewind();
        }

        public void Rewind()
        {
            _Position = 0;
        }

        /// <summary>L'étiquette en cours (null après la dernière).</summary>
        public CoupleEtiquetteData Read()
        {
            return _Position < Mappage.Count ? Mappage[_Position] : null;
        }

        /// <summary>Passe à l'étiquette suivante (les intercalaires sautés si demandé) ; faux à la fin.</summary>
        public bool Next(bool SauterIntercalaires)
        {
            // Always moves at least one step. With SauterIntercalaires, it keeps going past labels
            // built on another model.
            do _Position++;
            while (SauterIntercalaires && _Position < Mappage.Count && Mappage[_Position].Etiquette != Etiquette);
            return _Position < Mappage.Count;
        }
    }
}
