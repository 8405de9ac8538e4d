using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Gencod partagé entre plusieurs articles (EAN8 interne) : le code de même valeur et de même type est repris
    /// s'il existe (inséré sinon), puis lié au modèle et à la taille (critcode).
    /// </summary>
    public class InstDoublon : InstInsToUpdate
    {
        public readonly string No_CritMod;
        public readonly string No_LibTaille;

        public InstDoublon(IEnumerable<Field> Fields, string No_CritMod, string No_LibTaille)
            : base("code", new[] { "code", "type" }, new List<Field>(Fields).ToArray())
        {
            this.No_CritMod = No_CritMod;
            this.No_LibTaille = No_LibTaille;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            int Lignes = base.Ecrire(Contexte);
            InstGencod.Lier(Contexte, CleLigne(Contexte), No_CritMod, No_LibTaille);
            return Lignes;
        }
    }
}
