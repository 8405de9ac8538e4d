namespace RepCommon
{
    /// <summary>
    /// État d'une commande web (si_entcdecli.etat) : demande reçue, supervision validée, exportée vers le web.
    /// </summary>
    public enum Enum_temps_etat
    {
        ecommandeEtatDemandeRecu = 0,
        ecommandeEtatSupervisionValide = 1,
        ecommandeEtatExportWeb = 2
    }
}
