/*
 * Describes each filterable category as a name, a date flag and ordered table/field pairs, where
 * each field is a format template taking the table alias as {0}. Standard lists the plain code and
 * date categories. Builtin adds computed ones such as SoldesValidesMag, whose field is a
 * PostgreSQL expression that is true when now() lies between date1 and date_fin. A null bound
 * counts as open through -infinity or infinity, and the result is cast to text so it can be
 * filtered like any code. TablesQuarantaine names the tables whose deleted rows are kept and
 * marked.
 */
using System.Collections.Generic;

namespace Filters
{
    /// <summary>
    /// Catégorie de filtre : son nom, si elle porte sur des dates, et les champs qui la portent,
    /// table par table, dans l'ordre de préférence ({0} : l'alias de la table dans la requête).
    /// </summary>
    public class FilterCategory
    {
        public readonly string Name;
        /// <summary>
        /// Marks categories whose fields hold dates, such as Date.Vte on entvte.date_vte, rather
        /// than codes.
        /// </summary>
        public readonly bool IsDate;
        /// <summary>
        /// The key is a table name and the value is the field template for that table; for example,
        /// magasin maps to {0}.no_magasin, and string.Format with alias m gives m.no_magasin.
        /// </summary>
        public readonly KeyValuePair<string, string>[] Champs;

        /// <summary>
        /// TablesChamps alternates table names and field templates, so the list needs an even
        /// length.
        /// </summary>
        public FilterCategory(string Name, bool IsDate, params string[] TablesChamps)
        {
            this.Name = Name;
            this.IsDate = IsDate;
            // Integer division means a trailing table name with no field is left out; Caisse's two
            // items give one pair.
            Champs = new KeyValuePair<string, string>[TablesChamps.Length / 2];
            // Pair i takes items 2i and 2i+1; for Magasin, i = 1 gives (entvte, {0}.no_magasin).
            for (int i = 0; i < Champs.Length; i++)
                Champs[i] = new KeyValuePair<string, string>(TablesChamps[2 * i], TablesChamps[2 * i + 1]);
        }

        /// <summary>Catégories de tout filtre.</summary>
        public static readonly FilterCategory[] Standard =
        {
            new FilterCategory("Magasin", false, "magasin", "{0}.no_magasin", "entvte", "{0}.no_magasin", "entmvt", "{0}.no_magasin", "modreg", "{0}.no_magasin", "article", "{0}.no_magasin", "soldemagasin", "{0}.no_magasin"),
            new FilterCategory("Caisse", false, "entvte", "{0}.caisse"),
            new FilterCategory("Vendeur", false, "vendeur", "{0}.no_vendeur", "ligvte", "{0}.no_vendeur"),
            new FilterCategory("Reglements", false, "reglement", "{0}.no_reglement", "modreg", "{0}.no_reglement"),
            new FilterCategory("Client", false, "membre", "{0}.no_membre", "carte", "{0}.no_membre"),
            new FilterCategory("FamilleClient", false, "familleclient", "{0}.no_familleclient", "membre", "{0}.no_familleclient"),
            new FilterCategory("Fournisseur", false, "fournisseur", "{0}.no_fournisseur", "marque", "{0}.no_fournisseur", "entmvt", "{0}.no_fournisseur"),
            new FilterCategory("Marque", false, "marque", "{0}.no_marque", "modele", "{0}.no_marque"),
            new FilterCategory("Modele", false, "modele", "{0}.no_modele", "critmod", "{0}.no_modele"),
            new FilterCategory("Critmod", false, "critmod", "{0}.no_critmod", "article", "{0}.no_critmod", "ligvte", "{0}.no_critmod"),
            new FilterCategory("Sous_famille", false, "sous_famille", "{0}.no_sous_famille", "modele", "{0}.no_sous_famille"),
            new FilterCategory("Collection", false, "collection", "{0}.no_collection", "critmod", "{0}.no_collection"),
            new FilterCategory("Saison", false, "saison", "{0}.no_saison", "modele", "{0}.no_saison"),
            new FilterCategory("Categorie1", false, "categorie1", "{0}.no_categorie1", "modele", "{0}.no_categorie1"),
            new FilterCategory("Categorie2", false, "categorie2", "{0}.no_categorie2", "modele", "{0}.no_categorie2"),
            new FilterCategory("Categorie3", false, "categorie3", "{0}.no_categorie3", "modele", "{0}.no_categorie3"),
            new FilterCategory("Categorie4", false, "categorie4", "{0}.no_categorie4", "modele", "{0}.no_categorie4"),
            new FilterCategory("Niveau1", false, "niveau1", "{0}.no_niveau1", "critmod", "{0}.no_niveau1"),
            new FilterCategory("Niveau2", false, "niveau2", "{0}.no_niveau2", "critmod", "{0}.no_niveau2"),
            new FilterCategory("Niveau3", false, "niveau3", "{0}.no_niveau3", "critmod", "{0}.no_niveau3"),
            new FilterCategory("Niveau4", false, "niveau4", "{0}.no_niveau4", "critmod", "{0}.no_niveau4"),
            new FilterCategory("Date.Vte", true, "entvte", "{0}.date_vte"),
            new FilterCategory("Date.Mouvement", true, "entmvt", "{0}.date_ent"),
            new FilterCategory("Date.ModDif", true, "modreg", "{0}.date_dif"),
        };

        /// <summary>Catégories calculées, ajoutées par FilterComponent.AddBuiltinCategories.</summary>
        public static readonly FilterCategory[] Builtin =
        {
            new FilterCategory("SoldesValidesMag", false, "soldemagasin", "(COALESCE({0}.date1, '-infinity') <= now() AND COALESCE({0}.date_fin, 'infinity') >= now())::text"),
            new FilterCategory("Date.SoldeDeb", true, "soldemagasin", "{0}.date1"),
            new FilterCategory("Date.SoldeFin", true, "soldemagasin", "{0}.date_fin"),
        };

        /// <summary>Tables dont les lignes supprimées restent, marquées par leur colonne quarantaine.</summary>
        public static readonly HashSet<string> TablesQuarantaine = new HashSet<string>
        {
            "article", "bon", "carte", "collection", "critmod", "entmvt", "entvte", "familleclient", "magasin", "membre",
            "modele", "modreg", "monnaies", "reglement", "selecteur", "societe", "soldeentete", "soldemagasin", "soldeprix",
            "sous_famille", "typecarte", "vendeur"
        };
    }
}
