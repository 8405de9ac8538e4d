using Filters;
using LoadResources;
using VReport.Etiquette;
using TypeRealMvt = norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt;

namespace EditionsSpec.Etiquettes
{
    /// <summary>
    /// Travail d'une planche d'étiquettes : le modèle, l'objet et le mouvement d'où viennent les
    /// étiquettes, la quantité à sortir (expression SQL), les tris, les options de calcul, le filtre
    /// de l'utilisateur (XML) et la position de départ sur la première planche.
    /// </summary>
    public class ConfigurationPlanche
    {
        public Etiquettes Etiquette = Etiquettes.Standard();
        public PlancheEtiquettes.TypePlanche TypeGeneration = PlancheEtiquettes.TypePlanche.Article;
        public TypeEtiquette TypeEtiquette = TypeEtiquette.Produit;
        public TypeRealMvt TypeMvt = TypeRealMvt.Aucun;
        public string QtyString = "1";
        public ECalcul CalculOptions = ECalcul.Aucun;
        public bool Vitrine;
        public int NoDemarque = 1;
        public SortEtiquettesStock[] SortingStock = new SortEtiquettesStock[0];
        public SortEtiquettesStock[] EtiquettesIntercalairesStock = new SortEtiquettesStock[0];
        public SortEtiquettesClient SortingClient = SortEtiquettesClient.Alpha;
        public string XMLFilter = "";
        /// <summary>Étiquettes déjà utilisées sur la première planche : colonnes puis lignes sautées.</summary>
        public int DecalageColumn;
        public int DecalageLine;

        /// <summary>Le filtre de l'utilisateur devient celui de la demande.</summary>
        public void AlterFilter(FilterComponent Filters)
        {
            Filters.XMLFilter = XMLFilter;
        }

        public override string ToString()
        {
            string nom = LoadPack.Translate("Planche d'étiquettes");
            return Etiquette == null || string.IsNullOrEmpty(Etiquette.Libelle) ? nom : nom + " " + Etiquette.Libelle;
        }
    }
}
