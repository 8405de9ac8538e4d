namespace RepCommon
{
    /// <summary>
    /// Bits de reglement.flag (voir ComportementReglement) qui marquent un règlement à crédit, pour le SQL
    /// « r.flag &amp; X = X » : le type encaissement à crédit (achat porté au compte du client) et l'option
    /// qui force le crédit du compte (comme l'état des comptes client de la vente).
    /// </summary>
    public enum ReglementType
    {
        /// <summary>Règlement d'un achat porté au compte : type EncaissementCredit</summary>
        RgltAchat = ComportementReglement.EncaissementCredit,
        /// <summary>Règlement mis au compte du client : option ForceCreditMax</summary>
        TypeCash = ComportementReglement.ForceCreditMax
    }
}
