using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Insertion d'un gencod (table code) et de son lien au modèle et à la taille (critcode).
    /// </summary>
    public class InstGencod : InstructionInsert
    {
        public readonly string No_CritMod;
        public readonly string No_LibTaille;

        public InstGencod(IEnumerable<Field> Fields, string No_CritMod, string No_LibTaille)
            : base("code", Fields)
        {
            this.No_CritMod = No_CritMod;
            this.No_LibTaille = No_LibTaille;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            int Lignes = base.Ecrire(Contexte);
            Lier(Contexte, CleLigne(Contexte), No_CritMod, No_LibTaille);
            return Lignes;
        }

        /// <summary>
        /// Lie le code No_Code au modèle et à la taille (critcode), sauf si ce lien existe déjà.
        /// </summary>
        internal static void Lier(ContexteApplication Contexte, object No_Code, string No_CritMod, string No_LibTaille)
        {
            if (No_Code == null) return;
            Contexte.Commande();
            string Code = Contexte.Parametre(No_Code), Critmod = Contexte.Parametre(Valeur(No_CritMod)), Taille = Contexte.Parametre(Valeur(No_LibTaille));
            Contexte.Execute(string.Format("INSERT INTO critcode (no_code, no_critmod, no_libtaille) SELECT CAST({0} AS bigint), CAST({1} AS bigint), CAST({2} AS bigint) " +
                "WHERE NOT EXISTS (SELECT 1 FROM critcode WHERE no_code = CAST({0} AS bigint) AND no_critmod IS NOT DISTINCT FROM CAST({1} AS bigint) AND no_libtaille IS NOT DISTINCT FROM CAST({2} AS bigint))", Code, Critmod, Taille));
        }

        private static string Valeur(string No)
        {
            return string.IsNullOrEmpty(No) || No == "%nil%" ? null : No;
        }
    }
}
