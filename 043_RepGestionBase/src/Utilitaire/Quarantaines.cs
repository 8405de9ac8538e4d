namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// État d'une ligne saisie (colonne quarantaine) : 0, validée / normale, est la seule prise par les mises à jour.
    /// </summary>
    public enum Quarantaine
    {
        Validé = 0,
        EnQuarantaine = 1,
        Supprimé = 2
    }

    /// <summary>État d'une ligne (colonne quarantaine), vu des opérations</summary>
    public enum OpQuarantaine
    {
        Validé = Quarantaine.Validé,
        EnQuarantaine = Quarantaine.EnQuarantaine,
        Supprimé = Quarantaine.Supprimé
    }

    /// <summary>État d'une ligne (colonne quarantaine) : Normal, ou abîmée (quarantaine)</summary>
    public enum EDegatige
    {
        Normal = Quarantaine.Validé,
        Degatige = Quarantaine.EnQuarantaine
    }
}
