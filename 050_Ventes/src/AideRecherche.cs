using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;

namespace Ventes
{
    /// <summary>
    /// Aide de l'écran de vente dans sa forme la plus simple : un texte cherché, la liste des
    /// résultats (première colonne : la valeur rendue dans Ret), Valider / Annuler. La fenêtre se
    /// ferme avec DialogResult, puis le contrôleur lit Ret (ApresParentReactive).
    /// </summary>
    public abstract class AideRecherche : VForm
    {
        protected readonly TextBox _Texte = new TextBox { Dock = DockStyle.Top };
        protected readonly ListView _Liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };

        /// <summary>Valeur choisie (vide : aucune).</summary>
        public string Ret { get; protected set; } = "";

        protected AideRecherche(string Titre, params string[] Colonnes)
        {
            Text = LoadPack.Translate(Titre);
            Size = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            foreach (string Colonne in Colonnes)
                _Liste.Columns.Add(LoadPack.Translate(Colonne), 150);
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel };
            Button Valider = new Button { Text = LoadPack.Translate("Valider") };
            Valider.Click += (sender, e) => Choisir();
            Boutons.Controls.Add(Annuler);
            Boutons.Controls.Add(Valider);
            Controls.Add(_Liste);
            Controls.Add(_Texte);
            Controls.Add(Boutons);
            AcceptButton = Valider;
            CancelButton = Annuler;
            FocusControl = _Texte;
            _Texte.TextChanged += (sender, e) => Rafraichir();
            _Liste.DoubleClick += (sender, e) => Choisir();
            Load += (sender, e) => Rafraichir();
        }

        /// <summary>Requête des lignes pour le texte cherché (déjà protégé pour un littéral LIKE).</summary>
        protected abstract string Requete(string Motif);

        protected void Rafraichir()
        {
            List<string[]> Lignes = new List<string[]>();
            string Motif = "%" + _Texte.Text.Trim().Replace("'", "''").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions, Requete(Motif));
            Reader.DatasTraitment += (SQLDirectReader Sender, SQLReaderResult Result) =>
            {
                while (Result.DataReader.Read() && Lignes.Count < 500)
                {
                    string[] Ligne = new string[Result.DataReader.FieldCount];
                    for (int i = 0; i < Ligne.Length; i++)
                        Ligne[i] = Convert.ToString(Result.DataReader.GetValue(i));
                    Lignes.Add(Ligne);
                }
            };
            Reader.Execute();
            _Liste.BeginUpdate();
            _Liste.Items.Clear();
            foreach (string[] Ligne in Lignes)
                _Liste.Items.Add(new ListViewItem(Ligne));
            if (_Liste.Items.Count > 0) _Liste.Items[0].Selected = true;
            _Liste.EndUpdate();
        }

        protected void Choisir()
        {
            if (_Liste.SelectedItems.Count == 0) return;
            Ret = _Liste.SelectedItems[0].Text;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Aide sur les modes de règlement (F2) : Ret est le code du règlement (type_reg).</summary>
    public class AideReglement : AideRecherche
    {
        public AideReglement() : base("Modes de règlement", "Code", "Libellé") { }

        protected override string Requete(string Motif)
        {
            return "SELECT type_reg, libelle FROM reglement WHERE COALESCE(quarantaine, 0) = 0 AND (type_reg ILIKE '" + Motif + "' OR libelle ILIKE '" + Motif + "') ORDER BY type_reg";
        }
    }

    /// <summary>
    /// Aide article (F7) : codes des articles par code, modèle ou libellé ; Ret est le code-barres.
    /// Les options (stock des magasins, commandes, ventes) choisissent les colonnes de stock montrées.
    /// </summary>
    public class AideArticle : AideRecherche
    {
        private readonly bool _ListeDesMagasin;
        private readonly string _No_Magasin;

        public AideArticle(bool ListeDesMagasin, bool LigneCommande, bool LigneDateCommande, bool LigneVente, DateTime DateVte, string No_Monnaies, string No_Magasin)
            : base("Articles", "Code", "Modèle", "Libellé", "Taille", "Stock")
        {
            _ListeDesMagasin = ListeDesMagasin;
            _No_Magasin = No_Magasin ?? "";
        }

        protected override string Requete(string Motif)
        {
            // Stock du magasin de la vente, ou de tous les magasins (ListeDesMagasin).
            string Stock = _ListeDesMagasin ? "" : " AND a.no_magasin = '" + _No_Magasin.Replace("'", "''") + "'";
            return "SELECT c.code, m.code_modele, m.libelle, COALESCE(lt.libelle, ''), COALESCE((SELECT sum(a.stock) FROM article AS a WHERE a.no_critmod = cc.no_critmod AND a.no_libtaille IS NOT DISTINCT FROM cc.no_libtaille" + Stock + "), 0)" +
                " FROM code AS c JOIN critcode AS cc USING(no_code) JOIN critmod AS cm ON cm.no_critmod = cc.no_critmod JOIN modele AS m ON m.no_modele = cm.no_modele" +
                " LEFT JOIN libtaille AS lt ON lt.no_libtaille = cc.no_libtaille" +
                " WHERE COALESCE(m.quarantaine, 0) = 0 AND (c.code ILIKE '" + Motif + "' OR m.code_modele ILIKE '" + Motif + "' OR m.libelle ILIKE '" + Motif + "')" +
                " ORDER BY m.code_modele, c.code";
        }
    }

    /// <summary>Aide client (F6) : membres par nom, prénom, téléphone ou numéro de carte ; Ret est le numéro du membre.</summary>
    public class AideClient : AideRecherche
    {
        public AideClient(InfoVente InfoVente, PhaseDeVente Phase) : base("Clients", "N°", "Nom", "Prénom", "Téléphone") { }

        protected override string Requete(string Motif)
        {
            return "SELECT m.no_membre, m.nom, m.prenom, COALESCE(m.tel1, '') FROM membre AS m WHERE COALESCE(m.quarantaine, 0) = 0" +
                " AND (m.nom ILIKE '" + Motif + "' OR m.prenom ILIKE '" + Motif + "' OR m.tel1 ILIKE '" + Motif + "'" +
                " OR EXISTS(SELECT 1 FROM carte AS ca WHERE ca.no_membre = m.no_membre AND ca.no_carte::text ILIKE '" + Motif + "'))" +
                " ORDER BY m.nom, m.prenom";
        }
    }
}
