namespace RepCommon
{
    /// <summary>
    /// Journaux de l'export comptable. Le choix de la tâche et le journal écrit par chaque
    /// rédacteur portent deux noms pour une même valeur.
    /// </summary>
    public enum JournauxCompta
    {
        ventes = 0,
        ENTREESORTIES = 0,
        frais = 1,
        reglements = 2,
        RglCient = 2,
        factures_non_ventes = 3,
        JournalFacture = 3,
        tous_doc_vente = 4,
        Vte = 4,
        especes = 5
    }
}
