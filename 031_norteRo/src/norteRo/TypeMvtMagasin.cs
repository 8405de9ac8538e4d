namespace norteRo
{
    /// <summary>
    /// Types d'entête de mvtmagasin (colonne typeent) vus du côté caisse : les mêmes valeurs que
    /// MetierMvt.TypeRealMvt.
    /// </summary>
    public enum TypeMvtMagasin
    {
        ventes = Metier.Mouvement.MetierMvt.TypeRealMvt.VenteClient,
        cdevte = Metier.Mouvement.MetierMvt.TypeRealMvt.CommmandeClient,
        fctfinvte = Metier.Mouvement.MetierMvt.TypeRealMvt.FactureSansMouvement
    }
}
