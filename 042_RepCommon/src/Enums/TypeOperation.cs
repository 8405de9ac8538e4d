namespace RepCommon
{
    /// <summary>Ligne de journal (lignelogapplicatif.type) qui trace une opération de l'utilisateur (TypeItemLog.Data : une donnée).</summary>
    public enum TypeOperation
    {
        /// <summary>Ouverture d'une journée de vente par un responsable (connexion autorisée).</summary>
        Login = 1,
    }

    /// <summary>Forme du message d'une ligne de journal (lignelogapplicatif.typemessage).</summary>
    public enum TypeMessageLogType
    {
        /// <summary>Message sérialisé (MsgSerialliseur), montré en HTML.</summary>
        MsgHtml = 1,
    }
}
