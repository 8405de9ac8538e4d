using System;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using MelnoBex;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace Referencier.Parametrages
{
    /// <summary>
    /// Paramétrage des référenciers (table param_referencier) : la liste, l'ajout, le renommage et la
    /// suppression (avec ses mappages).
    /// </summary>
    public class ListeReferencier : VForm
    {
        /// <summary>Tables mappées par référencier (ref_[table]).</summary>
        internal static readonly string[] TablesMappees = { "categorie1", "categorie2", "categorie3", "categorie4", "niveau1", "niveau2", "niveau3", "niveau4", "collection", "magasin", "marque", "sous_famille", "saison" };

        protected Browse.Browse browse1;
        protected VTextBox vLibelle;

        public ListeReferencier()
        {
            Text = LoadPack.Translate("Paramétrage des référenciers");
            Size = new System.Drawing.Size(640, 480);
            browse1 = new Browse.Browse { Dock = DockStyle.Left, Width = 260, Name = "browse1", SqlAddTable = "param_referencier AS p", SqlAddWhere = "COALESCE(p.quarantaine, 0) = 0", SqlChampDeReference = "p.no_param_referencier" };
            browse1.Columns.Add(new Browse.BrowseColumnHeader { Text = LoadPack.Translate("Référencier"), ChampSQL = "COALESCE(p.libelle, '')", AutoTrie = true, Width = 240 });
            browse1.SelectedIndexChanged += (s, e) => Choisi();
            vLibelle = new VTextBox { Dock = DockStyle.Top, Name = "vLibelle" };
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
            Boutons.Controls.Add(Bouton("Ajouter", (s, e) => Ecrire(Ajout())));
            Boutons.Controls.Add(Bouton("Enregistrer", (s, e) => Ecrire(Modification())));
            Boutons.Controls.Add(Bouton("Supprimer", (s, e) => Ecrire(Suppression())));
            Controls.Add(vLibelle);
            Controls.Add(browse1);
            Controls.Add(Boutons);
            Load += (s, e) => browse1.GeneListeNonThread();
        }

        private static Button Bouton(string Texte, EventHandler Clic)
        {
            Button b = new VButton { Text = LoadPack.Translate(Texte), AutoSize = true };
            b.Click += Clic;
            return b;
        }

        /// <summary>Base lue par la fenêtre (celle du poste par défaut).</summary>
        public ISqlConnectionsPool SqlPool
        {
            get { return browse1.SqlPool; }
            set { browse1.SqlPool = value; }
        }

        /// <summary>Référencier choisi dans la liste (0 : aucun).</summary>
        private long NoChoisi
        {
            get { return browse1.SelectedIndices.Count == 1 ? Convert.ToInt64(browse1.GetChampDeReference(browse1.SelectedIndices[0])) : 0; }
        }

        /// <summary>Montre le libellé du référencier choisi.</summary>
        private void Choisi()
        {
            if (NoChoisi != 0)
                vLibelle.Text = browse1.Items[browse1.SelectedIndices[0]].Text;
        }

        private Instructions Ajout()
        {
            if (vLibelle.Text.Trim() == "")
                return null;
            return new Instructions { new InsInsertMagic("param_referencier", new Field("libelle", vLibelle.Text.Trim()), new Field("quarantaine", 0)) };
        }

        private Instructions Modification()
        {
            long No = NoChoisi;
            if (No == 0 || vLibelle.Text.Trim() == "")
                return null;
            return new Instructions { new InsUpdateMagic("param_referencier", new Field("libelle", vLibelle.Text.Trim()), No) };
        }

        private Instructions Suppression()
        {
            long No = NoChoisi;
            if (No == 0 || MessageBox.Show(this, LoadPack.Translate("Supprimer ce référencier et ses mappages ?"), Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
                return null;
            Instructions Liste = new Instructions();
            foreach (string Table in TablesMappees)
                Liste.Add(new InstructionDeleteWithCondition("ref_" + Table, "no_param_referencier = {0}", new Field("no_param_referencier", No)));
            Liste.Add(new InstructionDeleteWithCondition("param_referencier", "no_param_referencier = {0}", new Field("no_param_referencier", No)));
            return Liste;
        }

        /// <summary>Envoie les écritures au service puis relit la liste.</summary>
        private void Ecrire(Instructions Liste)
        {
            if (Liste == null)
                return;
            Traitment Ecriture = new Traitment(LoadPack.Translate("Enregistrement..."));
            Ecriture.TraitmentProc += (Traitment Source, ProgressStats Stats) => new ContexteFrontEnd(Source).SendToReplicateur(Liste);
            Ecriture.TraitmentComplete += (Traitment Source, Exception Erreur, ref bool Traitee) => { if (Erreur == null) browse1.GeneListeNonThread(); };
            Ecriture.BeginExecute(this);
        }
    }
}
