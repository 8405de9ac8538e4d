namespace RepCommon
{
    /// <summary>
    /// Mailing d'un membre : bits 0 à 2 de membre.flag ; le bit 0 posé exclut le membre des envois (flag & 1).
    /// </summary>
    public enum TypeMailingMembre
    {
        MailingPerso = 0,
        Standart = MailingPerso,
        AucunMailing = 1,
        NotRecu = 3,
        GenerationGroup = 4
    }
}
