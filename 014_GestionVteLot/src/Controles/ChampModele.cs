/*
 * Shows and edits the model sheet of a composite lot as seventeen labelled fields: three text
 * boxes and fourteen ChoixTable lists, each bound to its own table. The constructor lays them out
 * in label/control pairs on a four-column grid, with every label passed through
 * LoadPack.Translate. Annulation blanks every field, and Affiche copies a DonneeSaisieQte line
 * into them. The fields are public, so the hosting form reads the typed values back directly.
 */
using System.Windows.Forms;
using LoadResources;

namespace GestionVte.Lot
{
    /// <summary>
    /// La fiche du modèle d'un lot composé : code, libellés du modèle et du critère, classement (catégories,
    /// niveaux, sous-famille, collection, saison, marque), étiquette et groupe de taxe.
    /// </summary>
    public class ChampModele : UserControl
    {
        public readonly TextBox avModele = new TextBox(), vLibelleModele = new TextBox(), vLibelleCritere = new TextBox();
        /// <summary>
        /// Each list is filled from its Table on its first drop-down, with keys from
        /// no_&lt;Table&gt; and labels from Champ. Marque and etiquette name their own label
        /// column, and the others keep the default libelle.
        /// </summary>
        public readonly ChoixTable avCat1 = new ChoixTable { Table = "categorie1" }, avCat2 = new ChoixTable { Table = "categorie2" },
            avCat3 = new ChoixTable { Table = "categorie3" }, avCat4 = new ChoixTable { Table = "categorie4" },
            avNiveau1 = new ChoixTable { Table = "niveau1" }, avNiveau2 = new ChoixTable { Table = "niveau2" },
            avNiveau3 = new ChoixTable { Table = "niveau3" }, avNiveau4 = new ChoixTable { Table = "niveau4" },
            avSousFamille = new ChoixTable { Table = "sous_famille" }, avCollection = new ChoixTable { Table = "collection" },
            avSaison = new ChoixTable { Table = "saison" }, avMarque = new ChoixTable { Table = "marque", Champ = "nom" },
            avEtiquette = new ChoixTable { Table = "etiquette", Champ = "no_etiquette" }, avTaxes = new ChoixTable { Table = "groupe_taxe" };

        public ChampModele()
        {
            // With four columns, each row holds two label/control pairs. AutoScroll lets the grid
            // scroll when the control is smaller than its fields.
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true };
            // Entries alternate label text and control, so this order is the on-screen order. The
            // 17 pairs fill eight rows and half of a ninth.
            object[] champs = { "Code modèle", avModele, "Libellé modèle", vLibelleModele, "Libellé critère", vLibelleCritere,
                "Catégorie 1", avCat1, "Catégorie 2", avCat2, "Catégorie 3", avCat3, "Catégorie 4", avCat4,
                "Niveau 1", avNiveau1, "Niveau 2", avNiveau2, "Niveau 3", avNiveau3, "Niveau 4", avNiveau4,
                "Sous-famille", avSousFamille, "Collection", avCollection, "Saison", avSaison, "Marque", avMarque,
                "Étiquette", avEtiquette, "Groupe de taxe", avTaxes };
            for (int i = 0; i < champs.Length; i += 2)
            {
                t.Controls.Add(new Label { Text = LoadPack.Translate((string)champs[i]), AutoSize = true });
                t.Controls.Add((Control)champs[i + 1]);
            }
            Controls.Add(t);
        }

        /// <summary>Vide la fiche.</summary>
        public void Annulation()
        {
            // The chained assignment clears the three text boxes. Each list then gets an empty
            // Choix, which leaves it with no selection.
            avModele.Text = vLibelleModele.Text = vLibelleCritere.Text = "";
            foreach (ChoixTable c in new[] { avCat1, avCat2, avCat3, avCat4, avNiveau1, avNiveau2, avNiveau3, avNiveau4, avSousFamille, avCollection, avSaison, avMarque, avEtiquette, avTaxes })
                c.Choix = "";
        }

        /// <summary>Reprend la fiche d'une ligne de saisie.</summary>
        public void Affiche(DonneeSaisieQte d)
        {
            // A key that is not yet in a list that has never been opened is added as an entry that
            // shows the key itself. The entry is reselected once the list is read on its first
            // drop-down.
            avModele.Text = d.Code_Modele; vLibelleModele.Text = d.LibelleModele; vLibelleCritere.Text = d.LibelleCrit;
            avCat1.Choix = d.No_Categorie1; avCat2.Choix = d.No_Categorie2; avCat3.Choix = d.No_Categorie3; avCat4.Choix = d.No_Categorie4;
            avNiveau1.Choix = d.No_Niveau1; avNiveau2.Choix = d.No_Niveau2; avNiveau3.Choix = d.No_Niveau3; avNiveau4.Choix = d.No_Niveau4;
            avSousFamille.Choix = d.No_Sous_famille; avCollection.Choix = d.No_Collection; avSaison.Choix = d.No_Saison;
            avMarque.Choix = d.No_Marque; avEtiquette.Choix = d.No_Etiquette; avTaxes.Choix = d.No_Groupe_Taxe;
        }
    }
}
