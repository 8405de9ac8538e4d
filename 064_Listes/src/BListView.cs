using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AvControl;
using LoadResources;
using MelnoBex;

namespace Listes
{
    /// <summary>
    /// Liste à lignes de données (BListViewItem) : sélection, objet de référence de la ligne,
    /// saisie des cellules par les contrôles de ControlSaisies, styles de cellules, coches.
    /// </summary>
    public class BListView : VListView
    {
        public delegate void PEdit(object sender, EventArgsEdit e);

        /// <summary>
        /// Levé quand une saisie de cellule est validée (la cellule a déjà reçu la donnée).
        /// </summary>
        public event PEdit ValideChampSaisie;

        /// <summary>
        /// Levé quand une coche de ligne change.
        /// </summary>
        public event EventHandler<EventArgsCheckBox> EvCheckBoxChange;

        /// <summary>
        /// Avant la saisie d'une cellule : CanEditLine puis EvColonneEdit peuvent la refuser (Valide à
        /// faux) ; SelectEdit suit l'ouverture de la saisie ; ValideEdit suit sa validation.
        /// </summary>
        public event PEdit CanEditLine, EvColonneEdit, SelectEdit, ValideEdit;

        /// <summary>
        /// Faux : aucune cellule ne se saisit jusqu'à la construction suivante de la liste (les suppressions le posent
        /// avant de la reconstruire), qui le remet.
        /// </summary>
        [DefaultValue(true)]
        public bool CaseEditActivate { get; set; } = true;

        /// <summary>
        /// Menu contextuel de la liste.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public VContextMenu MBrowse
        {
            get
            {
                VContextMenu m = ContextMenu as VContextMenu;
                if (m == null)
                    ContextMenu = m = new VContextMenu();
                return m;
            }
        }

        /// <summary>
        /// Ouvre la saisie de la cellule ColSelect, sinon de la première cellule saisissable, de la ligne sélectionnée (ou de la première).
        /// </summary>
        public void EditPremiereCase()
        {
            int l = Selected >= 0 ? Selected : 0;
            if (l >= Items.Count)
                return;
            int s = ColonneDePos(ColSelect);
            for (int c = -1; c < Columns.Count; c++)
            {
                BColumnHeader col = c >= 0 ? Columns[c] : s >= 0 ? Columns[s] : null;
                if (col != null && col.ColonneEdit && ControlSaisies[col.TypeSaisie] is Control)
                {
                    EditCase(l, col.PosIndex);
                    return;
                }
            }
        }

        private readonly BListViewItemCollection _Items;
        private readonly ControlSaisieCollection _ControlSaisies = new ControlSaisieCollection();
        private readonly BStyleCollection _StyleCase = new BStyleCollection();
        private readonly HashSet<Control> _EditeursBranches = new HashSet<Control>();
        private BListViewItem _DonneeTotal;
        private IControlSaisie _Saisie;
        private int _SaisieLigne = -1, _SaisieColonne = -1;

        private readonly BColumnHeaderCollection _Columns;

        public BListView()
        {
            _Items = new BListViewItemCollection(this);
            _Columns = new BColumnHeaderCollection(this);
            View = View.Details;
            FullRowSelect = true;
        }

        public new BListViewItemCollection Items
        {
            get { return _Items; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public new BColumnHeaderCollection Columns
        {
            get { return _Columns; }
        }

        /// <summary>
        /// Contrôles de saisie des cellules ; une colonne désigne le sien par TypeSaisie.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ControlSaisieCollection ControlSaisies
        {
            get { return _ControlSaisies; }
        }

        /// <summary>
        /// Styles de cellules (BDonnee.Apparence est une place dans cette liste).
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BStyleCollection StyleCase
        {
            get { return _StyleCase; }
        }

        /// <summary>
        /// Ligne des totaux : une cellule par colonne, cumulées par les appelants (Decimal).
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BListViewItem donneeTotal
        {
            get
            {
                if (_DonneeTotal == null || _DonneeTotal.data.Length < Columns.Count + 1)
                {
                    _DonneeTotal = NouvelleLigne();
                    _DonneeTotal.ForeColor = ColorTotal;
                    _DonneeTotal.BackColor = ColorFondTotal;
                }
                return _DonneeTotal;
            }
        }

        /// <summary>
        /// Vrai : un clic sur une cellule saisissable ouvre sa saisie.
        /// </summary>
        [DefaultValue(false)]
        public bool SaisieBox { get; set; }

        /// <summary>
        /// Colonne (PosIndex) de la dernière cellule saisie ou à saisir.
        /// </summary>
        [Browsable(false)]
        public int ColSelect { get; set; }

        /// <summary>
        /// Ligne sélectionnée (-1 : aucune).
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Selected
        {
            get { return SelectedIndices.Count > 0 ? SelectedIndices[0] : -1; }
            set
            {
                SelectedIndices.Clear();
                if (value >= 0 && value < Items.Count)
                {
                    Items[value].Selected = true;
                    Items[value].Focused = true;
                    EnsureVisible(value);
                }
            }
        }

        /// <summary>
        /// Vrai si une ligne est sélectionnée.
        /// </summary>
        public bool SelectValide()
        {
            return SelectedIndices.Count > 0;
        }

        /// <summary>
        /// Objet de référence (case après la dernière colonne) de la ligne donnée.
        /// </summary>
        public object GetChampDeReference(int Ligne)
        {
            BListViewItem l = Items[Ligne];
            int i = Columns.Count;
            return i < l.data.Length ? l.data[i].donnee : null;
        }

        /// <summary>
        /// Objet de référence de la ligne sélectionnée (null sans sélection).
        /// </summary>
        public object ChampDeReference
        {
            get { return SelectValide() ? GetChampDeReference(SelectedIndices[0]) : null; }
        }

        /// <summary>
        /// Nouvelle ligne aux cellules vides : une par colonne plus la case de référence.
        /// </summary>
        public BListViewItem NouvelleLigne()
        {
            return new BListViewItem(Columns.Count + 1);
        }

        /// <summary>
        /// Valeur affichée avec deux décimales (relue par Convert.ToDecimal dans la même culture).
        /// </summary>
        public static string ReturnDouble(object Valeur)
        {
            return Convert.ToDecimal(Valeur).ToString("0.00");
        }

        private int ColonneDePos(int PosIndex)
        {
            for (int c = 0; c < Columns.Count; c++)
            {
                BColumnHeader b = Columns[c] as BColumnHeader;
                if ((b != null ? b.PosIndex : c) == PosIndex)
                    return c;
            }
            return -1;
        }

        /// <summary>
        /// Ouvre la saisie de la cellule (ligne, PosIndex) si sa colonne est saisissable et a un
        /// contrôle de saisie : Entrée ou la perte du focus valident, Échap annule.
        /// </summary>
        public void EditCase(int Ligne, int PosIndex)
        {
            AnnuleSaisie();
            int c = ColonneDePos(PosIndex);
            if (Ligne < 0 || Ligne >= Items.Count || c < 0)
                return;
            BColumnHeader col = Columns[c] as BColumnHeader;
            IControlSaisie saisie = col != null && col.ColonneEdit ? ControlSaisies[col.TypeSaisie] : null;
            Control editeur = saisie as Control;
            if (editeur == null || !CaseEditActivate)
                return;
            // La ligne de la cellule est choisie avant les contrôles : CanEditLine lit la ligne choisie.
            ColSelect = PosIndex;
            Selected = Ligne;
            foreach (PEdit controle in new[] { CanEditLine, EvColonneEdit })
            {
                EventArgsEdit a = new EventArgsEdit(Ligne, c, saisie);
                if (controle != null)
                    controle(this, a);
                if (!a.Valide)
                    return;
            }
            BListViewItem l = Items[Ligne];
            saisie.Donnee = PosIndex < l.data.Length ? l.data[PosIndex].donnee : null;
            Rectangle r = l.GetBounds(ItemBoundsPortion.Entire);
            int x = r.Left;
            for (int i = 0; i < c; i++)
                x += Columns[i].Width;
            editeur.Bounds = new Rectangle(x, r.Top, Columns[c].Width, Math.Max(r.Height, editeur.Height));
            if (_EditeursBranches.Add(editeur))
                editeur.Leave += (s, e) => ValideCase();
            _Saisie = saisie;
            _SaisieLigne = Ligne;
            _SaisieColonne = PosIndex;
            if (editeur.Parent != this)
                Controls.Add(editeur);
            editeur.Visible = true;
            editeur.BringToFront();
            editeur.Focus();
            if (SelectEdit != null)
                SelectEdit(this, new EventArgsEdit(Ligne, c, saisie));
        }

        /// <summary>
        /// Entrée, Échap et Tab frappés pendant une saisie vont à Editeur_KeyDown avant que la fenêtre ne s'en serve (Tab
        /// déplacerait le focus) : ils passent ici depuis le contrôle qui a le focus, l'éditeur ou le champ d'un éditeur composé (EditBoxVte).
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            KeyEventArgs e = new KeyEventArgs(keyData);
            if (_Saisie != null && (keyData == Keys.Enter || keyData == Keys.Escape || keyData == Keys.Tab))
                Editeur_KeyDown(this, e);
            return e.Handled || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Une saisie ouverte quand sa fenêtre était désactivée (par le traitement qui écrit la cellule quittée par Tab)
        /// n'a pu prendre le focus : elle le prend quand la fenêtre revient, si la liste l'a.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (Enabled && Focused && _Saisie is Control)
                ((Control)_Saisie).Focus();
        }

        private void Editeur_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                ValideCase();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                AnnuleSaisie();
            }
            else if (e.KeyCode == Keys.Tab && !e.Shift)
            {
                e.Handled = e.SuppressKeyPress = true;
                int l = _SaisieLigne, c = ColonneDePos(_SaisieColonne);
                TabPress = true;
                try
                {
                    if (!ValideCase())
                        return;
                }
                finally
                {
                    TabPress = false;
                }
                // La saisie passe à la colonne saisissable suivante, sinon à la première de la ligne
                // suivante, sauf si la validation a mené le focus ailleurs.
                if (!ContainsFocus)
                    return;
                for (int i = l * Columns.Count + c + 1; i < Items.Count * Columns.Count; i++)
                {
                    BColumnHeader col = Columns[i % Columns.Count] as BColumnHeader;
                    if (col != null && col.ColonneEdit && ControlSaisies[col.TypeSaisie] is Control)
                    {
                        EditCase(i / Columns.Count, col.PosIndex);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Vrai pendant la validation d'une saisie quittée par Tab (ValideChampSaisie peut alors
        /// faire sortir de la liste).
        /// </summary>
        [Browsable(false)]
        public bool TabPress { get; private set; }

        /// <summary>
        /// Valide la saisie en cours : si le contrôle l'accepte, la cellule reçoit la donnée,
        /// la saisie se ferme et ValideChampSaisie est levé.
        /// </summary>
        public bool ValideCase()
        {
            IControlSaisie saisie = _Saisie;
            if (saisie == null)
                return false;
            if (!saisie.OnValidating())
                return false;
            int l = _SaisieLigne, c = _SaisieColonne;
            FermeSaisie();
            if (l < Items.Count && c < Items[l].data.Length)
                Items[l].data[c].donnee = saisie.Donnee;
            EventArgsEdit fin = new EventArgsEdit(l, ColonneDePos(c), saisie);
            if (ValideChampSaisie != null)
                ValideChampSaisie(this, fin);
            if (ValideEdit != null)
                ValideEdit(this, fin);
            if (l < Items.Count)
                Items[l].MiseAJour(this);
            return true;
        }

        /// <summary>
        /// Ferme la saisie en cours sans rien garder.
        /// </summary>
        public void AnnuleSaisie()
        {
            if (_Saisie != null)
                FermeSaisie();
        }

        private void FermeSaisie()
        {
            Control editeur = _Saisie as Control;
            _Saisie = null;
            _SaisieLigne = _SaisieColonne = -1;
            if (editeur != null)
                editeur.Visible = false;
            Focus();
        }

        /// <summary>
        /// Type (nom complet) de la fiche IBrowseRecordFormTemplate ouverte par les boutons.
        /// </summary>
        [DefaultValue("")] public string TypeFormSaisie { get; set; } = "";

        /// <summary>
        /// La fiche ouverte par les boutons reste au-dessus de la fenêtre de la liste.
        /// </summary>
        [DefaultValue(false)] public bool FenetrePop { get; set; }

        /// <summary>
        /// Style plat : la liste est sans bordure.
        /// </summary>
        [DefaultValue(false)]
        public bool Metro
        {
            get { return BorderStyle == BorderStyle.None; }
            set { BorderStyle = value ? BorderStyle.None : BorderStyle.Fixed3D; }
        }
        [DefaultValue(0)] public int SelectNiveauTree { get; set; }
        [DefaultValue(null)] public BColumnHeader TreeColumn { get; set; }
        [DefaultValue(20)] public int TailleHeader { get; set; } = 20;
        [DefaultValue(20)] public int TailleSupHeader { get; set; } = 20;

        /// <summary>
        /// Couleurs d'écriture et de fond de la ligne des totaux (donneeTotal).
        /// </summary>
        public Color ColorTotal
        {
            get { return _ColorTotal; }
            set { _ColorTotal = value; if (_DonneeTotal != null) _DonneeTotal.ForeColor = value; }
        }
        public Color ColorFondTotal
        {
            get { return _ColorFondTotal; }
            set { _ColorFondTotal = value; if (_DonneeTotal != null) _DonneeTotal.BackColor = value; }
        }
        private Color _ColorTotal = SystemColors.WindowText, _ColorFondTotal = SystemColors.Window;

        /// <summary>
        /// Fond de la ligne sous la souris.
        /// </summary>
        public Color ColorPreSelectFond { get; set; } = SystemColors.Window;

        /// <summary>Hauteur des lignes, en points.</summary>
        [DefaultValue(18)]
        public int Tailleligne
        {
            get { return SmallImageList != null ? SmallImageList.ImageSize.Height : 18; }
            set
            {
                if (SmallImageList == null) SmallImageList = new ImageList();
                SmallImageList.ImageSize = new Size(1, Math.Max(1, Math.Min(256, value)));
            }
        }

        private Control _BCreer, _BModifier, _BSupprimer, _BSelect, _BClone;

        /// <summary>
        /// Boutons reliés à la liste : sans gestionnaire de l'événement du même nom, Créer,
        /// Modifier, Cloner et Supprimer passent par la fiche TypeFormSaisie.
        /// </summary>
        public event EventHandler<BrowseEventDataArgs> EventCreation, EventModification, EventSuppression, EventSelection, EventClone;

        [DefaultValue(null)] public Control BCreer { get => _BCreer; set => Bouton(ref _BCreer, value, (s, e) => Creer()); }
        [DefaultValue(null)] public Control BModifier { get => _BModifier; set => Bouton(ref _BModifier, value, (s, e) => Modifier()); }
        [DefaultValue(null)] public Control BSupprimer { get => _BSupprimer; set => Bouton(ref _BSupprimer, value, (s, e) => Supprimer()); }
        [DefaultValue(null)] public Control BSelect { get => _BSelect; set => Bouton(ref _BSelect, value, (s, e) => Leve(EventSelection, ChampDeReference)); }
        [DefaultValue(null)] public Control BClone { get => _BClone; set => Bouton(ref _BClone, value, (s, e) => Cloner()); }

        protected static void Bouton(ref Control Champ, Control Valeur, EventHandler Clic)
        {
            Champ = Valeur;
            if (Valeur != null) Valeur.Click += Clic;
        }

        protected bool Leve(EventHandler<BrowseEventDataArgs> Ev, object Reference)
        {
            if (Ev == null) return false;
            BrowseEventDataArgs a = new BrowseEventDataArgs(Reference);
            Ev(this, a);
            return true;
        }

        /// <summary>Nouvelle fiche : EventCreation, sinon la fiche TypeFormSaisie en création.</summary>
        public void Creer()
        {
            if (!Leve(EventCreation, null)) OuvreFiche(null, false);
        }

        /// <summary>Fiche de la ligne sélectionnée : EventModification, sinon la fiche TypeFormSaisie.</summary>
        public void Modifier()
        {
            if (!SelectValide()) return;
            if (!Leve(EventModification, ChampDeReference)) OuvreFiche(ChampDeReference, false);
        }

        /// <summary>Nouvelle fiche copiée de la ligne sélectionnée : EventClone, sinon la fiche TypeFormSaisie.</summary>
        public void Cloner()
        {
            if (!SelectValide()) return;
            if (!Leve(EventClone, ChampDeReference)) OuvreFiche(ChampDeReference, true);
        }

        /// <summary>Suppression des lignes sélectionnées : EventSuppression, sinon la fiche TypeFormSaisie les supprime.</summary>
        public void Supprimer()
        {
            if (!SelectValide()) return;
            if (Leve(EventSuppression, ChampDeReference) || TypeFormSaisie == "") return;
            List<object> refs = new List<object>();
            foreach (int i in SelectedIndices) refs.Add(GetChampDeReference(i));
            IBrowseRecordFormTemplate fiche = CreeFiche();
            fiche.CreateRecordWindow(FindForm());
            fiche.DeleteRecord(refs.ToArray(), new object[refs.Count], (s, e) => GeneListe());
        }

        private IBrowseRecordFormTemplate CreeFiche()
        {
            Type t = null;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if ((t = a.GetType(TypeFormSaisie)) != null) break;
            if (t == null) throw new InvalidOperationException(LoadPack.Translate("Fiche inconnue : ") + TypeFormSaisie);
            return (IBrowseRecordFormTemplate)Activator.CreateInstance(t);
        }

        private void OuvreFiche(object Reference, bool Clone)
        {
            if (TypeFormSaisie == "") return;
            IBrowseRecordFormTemplate fiche = CreeFiche();
            Form f = fiche.CreateRecordWindow(FindForm());
            if (FenetrePop)
                f.Owner = FindForm();
            f.FormClosed += (s, e) => { if (fiche.GetIfRecordValidated()) GeneListe(); };
            fiche.LoadData(Reference, Clone);
        }

        /// <summary>
        /// Régénère les lignes (après une fiche validée) : ici, chaque ligne est réécrite depuis ses données.
        /// </summary>
        public virtual void GeneListe()
        {
            foreach (BListViewItem l in Items)
                l.MiseAJour(this);
        }

        private readonly ToolTip _InfoBulle = new ToolTip();
        private ListViewItem _LignePreSelect;
        private Color _FondPreSelect;
        private string _InfoAffichee;

        /// <summary>
        /// La ligne sous la souris prend le fond ColorPreSelectFond ; la colonne sous la souris
        /// montre son InfoToolTip.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ListViewHitTestInfo h = HitTest(e.Location);
            if (h.Item != _LignePreSelect)
            {
                if (_LignePreSelect != null && _LignePreSelect.ListView == this)
                    _LignePreSelect.BackColor = _FondPreSelect;
                _LignePreSelect = h.Item;
                if (h.Item != null)
                {
                    _FondPreSelect = h.Item.BackColor;
                    h.Item.BackColor = ColorPreSelectFond;
                }
            }
            int c = h.Item != null && h.SubItem != null ? h.Item.SubItems.IndexOf(h.SubItem) : -1;
            BColumnHeader col = c >= 0 && c < Columns.Count ? Columns[c] : null;
            string info = col != null ? col.InfoToolTip : null;
            if (info != _InfoAffichee)
            {
                _InfoAffichee = info;
                _InfoBulle.SetToolTip(this, info ?? "");
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_LignePreSelect != null && _LignePreSelect.ListView == this)
                _LignePreSelect.BackColor = _FondPreSelect;
            _LignePreSelect = null;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!SaisieBox || e.Button != MouseButtons.Left)
                return;
            ListViewHitTestInfo h = HitTest(e.Location);
            if (h.Item == null)
                return;
            int c = h.SubItem != null ? h.Item.SubItems.IndexOf(h.SubItem) : 0;
            BColumnHeader col = c >= 0 && c < Columns.Count ? Columns[c] as BColumnHeader : null;
            if (col != null && col.ColonneEdit)
                EditCase(h.Item.Index, col.PosIndex);
        }

        protected override void OnItemCheck(ItemCheckEventArgs e)
        {
            base.OnItemCheck(e);
            BListViewItem l = Items[e.Index];
            if (l.data.Length > 0)
                l.data[0].Check = e.NewValue;
            if (EvCheckBoxChange != null)
                EvCheckBoxChange(this, new EventArgsCheckBox(e.Index, e.NewValue));
        }
    }
}
