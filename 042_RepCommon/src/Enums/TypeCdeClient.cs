namespace RepCommon
{
    /// <summary>
    /// Type d'une commande client : commande, devis, réservation, rendez-vous, acompte, hors commande.
    /// </summary>
    public enum TypeCdeClient
    {
        Commande = 0,
        COMMANDE = Commande,
        CdeClient = Commande,
        Com = Commande,
        Devis = 1,
        DEVIS = Devis,
        DevisClient = Devis,
        Reservation = 2,
        Resa = Reservation,
        Rendezvous = 3,
        ACOMPTE = 4,
        Hors = 5
    }
}
