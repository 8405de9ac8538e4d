namespace Ventes
{
    /// <summary>
    /// Étape de l'écran de vente. Aucun (aussi nommé Null, Attente) : aucun débit en cours, les
    /// outils de caisse et la fin de journée sont permis ; EnAttente : écran en cours de fermeture ;
    /// CodeCassier : saisie du caissier ; Vente : débit en cours de saisie.
    /// </summary>
    public enum PhaseDeVente
    {
        Aucun = 0,
        Null = Aucun,
        Attente = Aucun,
        EnAttente = 1,
        CodeCassier = 2,
        Vente = 3,
    }
}
