namespace RepCommon.Formats
{
    /// <summary>Type de membre d'un client (valeur par défaut des nouvelles fiches).</summary>
    public enum TypeMembre
    {
        fmAucun = 0
    }
}
