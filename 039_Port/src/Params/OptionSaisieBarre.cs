using System.Collections.Generic;

namespace Port.Params
{
    /// <summary>
    /// Edition des saisies par codes-barres : les entêtes à imprimer et la mise en forme.
    /// </summary>
    public class OptionSaisieBarre
    {
        public TypeSaisie TypeSaisie;
        public List<long> No_Entetes = new List<long>();
        public ParametrageEditionSaisieBarre OptionsEdition = new ParametrageEditionSaisieBarre();
    }

    public class ParametrageEditionSaisieBarre
    {
        public ModesAffichageCritere AffichageCriteres = ModesAffichageCritere.Combine;
        public ModesTriAffichageCritere TriCriteres = ModesTriAffichageCritere.TriReference;
        public bool AfficherCodeModele = true;
        public bool AfficherLibelleModele = true;
    }

    public enum ModesAffichageCritere
    {
        Aucun = 0,
        Combine = 1,
        Critère = 2,
        Niveaux = 3,
        Premier_Disponible = 4,
    }

    public enum ModesTriAffichageCritere
    {
        TriReference = 0,
        TriMarque = 1,
        TriFamille = 2,
    }
}

namespace Port
{
    /// <summary>
    /// Genre de saisie par codes-barres.
    /// </summary>
    public enum TypeSaisie
    {
        ChangementPrix = 0,
        Inventaire = 1,
        Livraison = 2,
        RetourFournisseur = 3,
        Transfert = 4,
    }
}
