using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DesignProgress;
using Listes;
using LoadResources;
using RepGestionSQL;

namespace Browse
{
    /// <summary>
    /// Liste lue en base : chaque ligne de
    /// SELECT (ChampSQL de chaque colonne), SqlChampDeReference, SqlAddColSelect FROM SqlAddTable WHERE SqlAddWhere
    /// donne ses cellules (une par colonne), sa référence (ChampDeReference) puis ses données
    /// supplémentaires (GetCustomData). Boutons, fiche TypeFormSaisie : voir BListView.
    /// </summary>
    public partial class Browse
    {
        private Control _BLien;

        /// <summary>Base lue (par défaut celle du poste, LienSGBDM.SGBDM.ListeConnexions).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ISqlConnectionsPool SqlPool
        {
            get { return _SqlPool ?? LienSGBDM.SGBDM.ListeConnexions; }
            set { _SqlPool = value; }
        }
        private ISqlConnectionsPool _SqlPool;

        [DefaultValue("")] public string SqlAddTable { get; set; } = "";
        [DefaultValue("")] public string SqlAddWhere { get; set; } = "";
        [DefaultValue("")] public string SqlAddColSelect { get; set; } = "";
        [DefaultValue("")] public string SqlChampDeReference { get; set; } = "";
        /// <summary>Condition de liaison ajoutée à SqlAddWhere.</summary>
        [DefaultValue("")] public string SQLLien { get; set; } = "";

        /// <summary>Vrai : la liste prend le focus après chaque lecture.</summary>
        [DefaultValue(false)] public bool ActiveFocus { get; set; }
        /// <summary>Vrai : la liste prend le focus quand la souris y entre.</summary>
        [DefaultValue(false)] public bool AutoFocus { get; set; }
        /// <summary>Vrai : un double clic ouvre la ligne (EventModification).</summary>
        [DefaultValue(true)] public bool ActiveLecture { get; set; } = true;
        /// <summary>Vrai : une seule ligne sélectionnée à la fois.</summary>
        [DefaultValue(false)] public bool MonoLecture { get => !MultiSelect; set => MultiSelect = !value; }
        /// <summary>Vrai : les en-têtes sont traduits.</summary>
        [DefaultValue(true)] public bool SupportLocalization { get; set; } = true;
        /// <summary>Vrai : les lignes sont groupées sur le texte de leur colonne TreeColumn.</summary>
        [DefaultValue(false)] public bool ActiveGroupeBy { get; set; }
        [DefaultValue(null)] public Control[] LinkedTabForms { get; set; }
        public event EventHandler<BrowseEventDataArgs> EventLien;

        /// <summary>Levé quand la liste vient d'être vidée, avant la lecture de ses lignes.</summary>
        public event EventHandler ApresGenerationList;

        /// <summary>Levé quand toutes les lignes sont en place (totaux compris).</summary>
        public event EventHandler<EventBrowseArgs> ApresConstructionListe;

        [DefaultValue(null)] public Control BLien { get => _BLien; set => Bouton(ref _BLien, value, (s, e) => Leve(EventLien, ChampDeReference)); }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (ActiveLecture) Modifier();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (AutoFocus && !Focused) Focus();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (SupportLocalization)
                foreach (ColumnHeader c in Columns) c.Text = LoadPack.Translate(c.Text);
        }

        /// <summary>Requête de la liste.</summary>
        public string GetSqlQuery()
        {
            StringBuilder sql = new StringBuilder("SELECT ");
            foreach (ColumnHeader c in Columns)
            {
                BColumnHeader b = c as BColumnHeader;
                sql.Append(b != null && !string.IsNullOrEmpty(b.ChampSQL) ? b.ChampSQL : "NULL").Append(", ");
            }
            sql.Append(string.IsNullOrEmpty(SqlChampDeReference) ? "NULL" : SqlChampDeReference);
            if (!string.IsNullOrEmpty(SqlAddColSelect)) sql.Append(", ").Append(SqlAddColSelect);
            sql.Append(" FROM ").Append(SqlAddTable);
            string where = string.Join(" AND ", Array.FindAll(new[] { SqlAddWhere, SQLLien }, w => !string.IsNullOrEmpty(w)));
            if (where != "") sql.Append(" WHERE ").Append(where);
            List<string> tri = new List<string>();
            foreach (ColumnHeader c in Columns)
            {
                BrowseColumnHeader b = c as BrowseColumnHeader;
                if (b != null && b.AutoTrie && !string.IsNullOrEmpty(b.ChampSQL)) tri.Add(b.ChampSQL);
            }
            if (tri.Count > 0) sql.Append(" ORDER BY ").Append(string.Join(", ", tri));
            return sql.ToString();
        }

        /// <summary>Lit les lignes (en fond) puis les affiche.</summary>
        public override void GeneListe()
        {
            Traitment t = new Traitment(LoadPack.Translate("Lecture de la liste..."));
            object donnees = null;
            t.TraitmentProc += (Source, Stats) => donnees = LitDonnees(Source);
            t.TraitmentComplete += (Traitment Source, Exception Erreur, ref bool Traitee) => { if (Erreur == null && !IsDisposed) Affiche(donnees); };
            t.BeginExecute(FindForm());
        }

        /// <summary>Lit et affiche les lignes sur le fil appelant.</summary>
        public void GeneListeNonThread()
        {
            Affiche(LitDonnees(null));
        }

        /// <summary>Lit les données des lignes (hors du fil de l'interface) : ici, les lignes de la requête.</summary>
        protected virtual object LitDonnees(TemplateObjet.ProgressTraitment Source)
        {
            List<object[]> lignes = new List<object[]>();
            if (string.IsNullOrEmpty(SqlAddTable)) return lignes;
            SQLDirectReader r = new SQLDirectReader(SqlPool, GetSqlQuery());
            r.DatasTraitment += (Reader, Res) =>
            {
                while (Res.DataReader.Read())
                {
                    Reader.CancelCheck();
                    object[] v = new object[Res.DataReader.FieldCount];
                    Res.DataReader.GetValues(v);
                    for (int i = 0; i < v.Length; i++) if (v[i] is DBNull) v[i] = null;
                    // La référence d'une ligne est rendue en texte, comme les clés des enregistrements (No_Interne).
                    if (Columns.Count < v.Length && v[Columns.Count] != null) v[Columns.Count] = Convert.ToString(v[Columns.Count], System.Globalization.CultureInfo.InvariantCulture);
                    lignes.Add(v);
                }
            };
            r.Execute(Source);
            return lignes;
        }

        /// <summary>Lignes à afficher pour les données lues.</summary>
        protected virtual IEnumerable<BListViewItem> ConstruitLignes(object Donnees)
        {
            foreach (object[] v in (List<object[]>)Donnees)
                yield return new BListViewItem(v);
        }

        private void Affiche(object Donnees)
        {
            object selection = _ReferenceVoulue ?? (SelectValide() ? ChampDeReference : null);
            BeginUpdate();
            try
            {
                Items.Clear();
                Groups.Clear();
                if (ApresGenerationList != null) ApresGenerationList(this, EventArgs.Empty);
                BListViewItem total = donneeTotal;
                foreach (BDonnee d in total.data) { d.Decimal = 0; d.donnee = null; }
                foreach (BListViewItem l in ConstruitLignes(Donnees))
                {
                    for (int c = 0; c < Columns.Count && c < l.data.Length; c++)
                    {
                        BrowseColumnHeader b = Columns[c] as BrowseColumnHeader;
                        object v = l.data[c].donnee;
                        if (b != null && b.AutoGt && v != null && !(v is string))
                            total.data[c].Decimal += Convert.ToDecimal(v);
                    }
                    l.MiseAJour(this);
                    Items.Add(l);
                    if (ActiveGroupeBy && TreeColumn != null && TreeColumn.Index >= 0)
                    {
                        string g = l.SubItems[TreeColumn.Index].Text;
                        l.Group = Groups[g] ?? Groups.Add(g, g);
                    }
                }
                for (int c = 0; c < Columns.Count; c++)
                {
                    BrowseColumnHeader b = Columns[c] as BrowseColumnHeader;
                    if (b != null && b.AutoGt) total.data[c].donnee = total.data[c].Decimal;
                }
            }
            finally
            {
                EndUpdate();
            }
            if (selection != null) SelectReference = selection;
            _ReferenceVoulue = null;
            CaseEditActivate = true;
            if (ApresConstructionListe != null) ApresConstructionListe(this, new EventBrowseArgs(Items.Count));
            if (ActiveFocus && CanFocus) Focus();
        }

        /// <summary>Donnée supplémentaire Index (dans l'ordre de SqlAddColSelect) de la ligne.</summary>
        public object GetCustomData(int Ligne, int Index)
        {
            BListViewItem l = Items[Ligne];
            int p = Columns.Count + 1 + Index;
            return p < l.data.Length ? l.data[p].donnee : null;
        }

        /// <summary>Donnée supplémentaire Index de la ligne sélectionnée (null sans sélection).</summary>
        public object GetCustomData(int Index)
        {
            return SelectValide() ? GetCustomData(SelectedIndices[0], Index) : null;
        }

        private object _ReferenceVoulue;

        /// <summary>
        /// Référence de la ligne sélectionnée ; l'affecter sélectionne la ligne de cette référence, ou, si la liste
        /// ne la tient pas encore, la ligne de cette référence à la prochaine construction.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object SelectReference
        {
            get { return ChampDeReference; }
            set
            {
                _ReferenceVoulue = null;
                for (int i = 0; i < Items.Count; i++)
                {
                    object r = GetChampDeReference(i);
                    if (Equals(r, value) || (r is IConvertible && value is IConvertible && Convert.ToString(r) == Convert.ToString(value)))
                    {
                        Selected = i;
                        return;
                    }
                }
                Selected = -1;
                _ReferenceVoulue = value;
            }
        }
    }
}
