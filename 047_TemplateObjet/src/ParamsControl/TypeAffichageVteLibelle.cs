namespace TemplateObjet
{
    /// <summary>
    /// Bits de ParamsOptionVente.TypeAffichageVte : parties du libellé d'une ligne de vente
    /// (code modèle, niveaux, taille, libellé du modèle, libellé du critère, marque).
    /// </summary>
    public static class TypeAffichageVteLibelle
    {
        public const int _Modele = 1;
        public const int _UtilisationNiveaux = 2;
        public const int _Taille = 4;
        public const int _LibelleModele = 8;
        public const int _Critmod = 16;
        public const int _Marque = 32;
    }
}
