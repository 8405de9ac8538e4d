/*
 * Sort keys for label editions. Each member pairs a display description with a SortEtiquettes
 * attribute holding the SQL expression to sort by. The expressions name table aliases such as
 * modele, niveau1 to niveau4, libtaille, magasin and membre, so whichever query uses them must
 * join those aliases.
 */
using System.ComponentModel;
using RepGestionSQL;
using LoadResources;
using Filters;
using VReport;
using VReport.Configuration;
using VReport.ReportDatas;
using VReport.Constantes;

namespace EditionsSpec.Etiquettes
{
    /// <summary>
    /// Explicit values keep each member's number fixed even if members are reordered.
    /// </summary>
    public enum SortEtiquettesStock
    {
        [Description("Code modèle")]
        [SortEtiquettes("modele.code_modele")]
        Modele = 0,
        [Description("Niveau 1")]
        [SortEtiquettes("niveau1.libelle")]
        Niveau1 = 1,
        [Description("Niveau 2")]
        [SortEtiquettes("niveau2.libelle")]
        Niveau2 = 2,
        [Description("Niveau 3")]
        [SortEtiquettes("niveau3.libelle")]
        Niveau3 = 3,
        [Description("Niveau 4")]
        [SortEtiquettes("niveau4.libelle")]
        Niveau4 = 4,
        /// <summary>
        /// TO_CHAR with '999' yields a fixed-width number text, so the size order sorts correctly
        /// as text before the label breaks ties.
        /// </summary>
        [Description("Taille")]
        [SortEtiquettes("CONCAT(TO_CHAR(libtaille.ordre, '999'), libtaille.libelle)")]
        Taille = 5,
        /// <summary>
        /// UPPER makes the store code sort without regard to case.
        /// </summary>
        [Description("Magasin")]
        [SortEtiquettes("UPPER(magasin.code_magasin)")]
        Magasin = 6,
        [Description("RFS")]
        [SortEtiquettes("sous_famille.code_rfs")]
        RFS = 7,
        [Description("Marque")]
        [SortEtiquettes("marque.nom")]
        Marque = 8,
        [Description("Catégorie 1")]
        [SortEtiquettes("categorie1.libelle")]
        Categorie1 = 9,
        [Description("Catégorie 2")]
        [SortEtiquettes("categorie2.libelle")]
        Categorie2 = 10,
        [Description("Catégorie 3")]
        [SortEtiquettes("categorie3.libelle")]
        Categorie3 = 11,
        [Description("Catégorie 4")]
        [SortEtiquettes("categorie4.libelle")]
        Categorie4 = 12,
        [Description("Grille de tailles")]
        [SortEtiquettes("libtaille.no_grille_taille")]
        GrilleDeTailles = 13
    }

    public enum SortEtiquettesClient
    {
        [Description("Par nom")]
        [SortEtiquettes("membre.nom")]
        Alpha,
        /// <summary>
        /// The key nests ADDSTR calls over the pays, code_postal and ville columns of
        /// _view_u_adresses_facturation, then membre.nom, so that view must be joined.
        /// </summary>
        [Description("Par géolocalisation")]
        [SortEtiquettes("ADDSTR(_view_u_adresses_facturation.pays, '', ADDSTR(_view_u_adresses_facturation.code_postal, '', ADDSTR(_view_u_adresses_facturation.ville, '', membre.nom)))")]
        CodePostalVille
    }
}
