using RepCommon;

namespace EnumsCommon
{
    /// <summary>
    /// Codes comptables de cpt_compte, sous les noms de l'export des ventes.
    /// </summary>
    public static class Types
    {
        public enum MarqueurComptable
        {
            TIERS = LienExercice.client,
            REGLEMENT = LienExercice.reglement,
            TVA = LienExercice.taxe1,
            TVA_ACHAT = LienExercice.taxe1,
            PRODUITS = LienExercice.produit
        }

        public enum Sens
        {
            DEBIT = CompteSens.débit,
            CREDIT = CompteSens.crédit
        }
    }
}
