using System.Collections.Generic;

namespace GestionVte.Lot
{
    /// <summary>
    /// Une ligne de la saisie d'un lot par quantité : le modèle source (fiche, classement, taxe) dans un magasin
    /// et une taille, et ses composants (DonneeArticle).
    /// </summary>
    public class DonneeSaisieQte
    {
        public string No_Magasin = "";
        public string No_LibTaille = "";
        public string No_Collection = "";
        public string No_Saison = "";
        public string No_Niveau1 = "";
        public string No_Niveau2 = "";
        public string No_Niveau3 = "";
        public string No_Niveau4 = "";
        public bool Pm;
        public string LibelleCrit = "";
        public string Code_Modele = "";
        public string LibelleModele = "";
        public string No_Categorie1 = "";
        public string No_Categorie2 = "";
        public string No_Categorie3 = "";
        public string No_Categorie4 = "";
        public string No_Etiquette = "";
        public string No_Grille_Taille = "";
        public string No_Groupe_Taxe = "";
        public string No_Marque = "";
        public string No_Sous_famille = "";
        public List<DonneeArticle> DonneeArticle = new List<DonneeArticle>();
    }
}
