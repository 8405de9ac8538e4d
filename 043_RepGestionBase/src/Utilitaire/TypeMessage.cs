namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Forme des données d'une ligne de journal : un message sérialisé (MsgSerialliseur) ou un texte déjà mis en forme.
    /// </summary>
    public enum TypeMessage
    {
        MsgHtml = 0,
        Angular = 1
    }
}
