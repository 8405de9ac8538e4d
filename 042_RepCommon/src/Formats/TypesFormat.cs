using System;

namespace RepCommon.Formats
{
    /// <summary>Parties affichées d'un modèle (drapeaux, sur 4 bits).</summary>
    [Flags]
    public enum TypeModele
    {
        Modele = 1,
        LibModele = 2,
        Critere = 4,
        LibCritere = 8,
        ModeleLibModele = Modele | LibModele
    }

    /// <summary>Affichage d'un vendeur.</summary>
    public enum TypeVendeur
    {
        Code,
        Code_Nom,
        Code_Nom_Prenom,
        Code_Prenom,
        Code_Prenom_Nom,
        Nom,
        Nom_Prenom,
        Prenom,
        Prenom_Nom
    }

    /// <summary>Affichage d'un numéro de téléphone.</summary>
    public enum TypePhone
    {
        Standard,
        International
    }

    /// <summary>Affichage d'un magasin.</summary>
    public enum TypeMagasin
    {
        CodeMag_NomMag,
        CodeMag_NomMag_VilleMag,
        CodeMag_NomSoc_VilleMag,
        NomSoc_VilleMag,
        NomMag_VilleMag,
        CodeMag,
        CodeMagVille
    }

    /// <summary>Affichage du jour de la semaine : initiale, abrégé ou complet.</summary>
    public enum TypeJourSemaine
    {
        UltraCourt,
        Court,
        Long
    }
}
