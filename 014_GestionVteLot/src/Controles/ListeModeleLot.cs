using System.Collections.Generic;
using AvTextBox;
using Listes;
using LoadResources;

namespace GestionVte.Lot
{
    /// <summary>Un modèle (critère) d'un lot composé : Qte unités par lot ; ses articles par magasin et taille.</summary>
    public class ModeleAddLot
    {
        public string No_CritMod = "";
        public string Code_Modele = "";
        public string Libelle = "";
        public string No_Grille_Taille = "";
        public int Qte = 1;
        public DonneeSaisieQte Fiche;
        public List<DonneeArticle> Articles = new List<DonneeArticle>();
    }

    /// <summary>Les modèles d'un lot composé ; la quantité se saisit dans la liste (Modif : elle a changé).</summary>
    public class ListeModeleLot : BrowseMem<ModeleAddLot>
    {
        public bool Modif;

        public ListeModeleLot()
        {
            foreach (string t in new[] { "Code modèle", "Libellé", "Quantité" })
                Columns.Add(new BColumnHeader { Text = LoadPack.Translate(t), Width = 120, PosIndex = Columns.Count });
            Columns[2].ColonneEdit = true;
            Columns[2].TypeSaisie = ColumnInputType.NUMERIQUE;
            ControlSaisies.Add(new AvRControlNumerique { Minimum = 1 });
            Liste = new List<ModeleAddLot>();
            AppelLigneParLigne += (Liste, m, Ligne) => { Ligne.data[0].donnee = m.Code_Modele; Ligne.data[1].donnee = m.Libelle; Ligne.data[2].donnee = (decimal)m.Qte; Ligne.data[3].donnee = m; };
            ValideChampSaisie += (s, e) =>
            {
                ModeleAddLot m = (ModeleAddLot)GetChampDeReference(e.Ligne);
                int q = (int)(decimal)Items[e.Ligne].data[2].donnee;
                Modif = q != m.Qte;
                m.Qte = q;
            };
        }
    }
}
