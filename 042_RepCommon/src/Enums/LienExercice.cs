namespace RepCommon
{
    /// <summary>
    /// Nature d'un compte comptable (cpt_compte.lien). Mêmes valeurs que TypeCompte
    /// (Client = 0, Reglement = 1), EnCpt_compte et EnumsCommon.Types.MarqueurComptable.
    /// </summary>
    public enum LienExercice
    {
        client = 0,
        reglement = 1,
        fournisseur = 2,
        taxe1 = 3,
        produit = 4,
        /// <summary>Compte des frais portés par les bons (entmvt.frais).</summary>
        frais = 6
    }

    /// <summary>
    /// Sens d'un compte comptable (cpt_compte.sens).
    /// </summary>
    public enum CompteSens
    {
        débit = 0,
        crédit = 1
    }

    /// <summary>
    /// Valeurs de cpt_compte (lien et sens) en entiers, pour être écrites telles quelles dans le SQL.
    /// </summary>
    public static class EnCpt_compte
    {
        public const int Tiers = (int)LienExercice.client;
        public const int Reglement = (int)LienExercice.reglement;
        public const int TVA = (int)LienExercice.taxe1;
        public const int Produits = (int)LienExercice.produit;
        public const int Debit = (int)CompteSens.débit;
        public const int Credit = (int)CompteSens.crédit;
    }

    /// <summary>
    /// Masques et valeurs de reglement.flag (voir ComportementReglement) en entiers, pour le SQL :
    /// une remise porte FlagRemise ; une remise répartie (optimisée) porte en plus RemiseRepartie.
    /// </summary>
    public static class EnReglement
    {
        public const int BitMaskStructure = (int)ComportementReglement.FlagRemise;
        public const int StructureFRemise = (int)ComportementReglement.FlagRemise;
        public const int BitMaskOptimisation = (int)(ComportementReglement.FlagRemise | ComportementReglement.RemiseRepartie);
        public const int CFOptimisation = BitMaskOptimisation;
        public const int StructureFEquilibre = BitMaskOptimisation;
    }

    /// <summary>
    /// Drapeaux de reglement.flag lus par l'export des règlements (mêmes bits que EnReglement).
    /// </summary>
    public enum FlagReg
    {
        RemiseReg = EnReglement.StructureFRemise,
        RemiseParReg = EnReglement.BitMaskOptimisation,
        RemiseParRegNoCheque = EnReglement.CFOptimisation,
        RemiseParRegCheque = EnReglement.StructureFEquilibre
    }
}
