namespace RepCommon
{
    /// <summary>
    /// Message d'une ligne de journal des débits (colonne typemessage) : AddDebit, le débit enregistré (MsgDebit, un
    /// message HTML : même valeur que TypeMessage.MsgHtml).
    /// </summary>
    public enum TypeLogDebit
    {
        AddDebit = 0
    }
}
