using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Une ligne du plan d'achat (table planachat) : pour un magasin, un modèle, une collection et une taille, la
    /// quantité et la valeur d'achat d'un mouvement (commande, entrée, sortie...), rattachées à la ligne de
    /// commande ou de mouvement qui les porte.
    /// </summary>
    public class InstPlantAchat : InstructionInsert
    {
        /// <summary>Nature du mouvement porté au plan</summary>
        public enum TypeMouvement
        {
            Indifferent = 0,
            Cde = 1,
            Mvt = 2,
            Entree = 3,
            Sortie = 4
        }

        /// <summary>Quantité et valeur d'achat (quantité × prix) d'une taille</summary>
        public class NiveauTaille
        {
            public string No_LibTaille = "";
            public int Qte;
            public decimal PA;
        }

        /// <summary>Colonnes de la table planachat</summary>
        public static readonly string[] Colonnes = { "no_magasin", "no_critmod", "no_collection", "date", "no_ligmvt", "no_ligcde", "no_libtaille", "type", "qte", "pa" };

        public InstPlantAchat(IEnumerable<Field> Champs, NiveauTaille Niveau, TypeMouvement Type)
            : base("planachat")
        {
            foreach (Field F in Champs)
                if (!(F is UField) && System.Array.IndexOf(Colonnes, F.Name.Trim().ToLower()) >= 0) Fields.Add(F);
            Fields.Add(new Field("no_libtaille", Niveau.No_LibTaille));
            Fields.Add(new Field("type", (int)Type));
            Fields.Add(new Field("qte", Niveau.Qte));
            Fields.Add(new Field("pa", Niveau.PA));
        }
    }
}
