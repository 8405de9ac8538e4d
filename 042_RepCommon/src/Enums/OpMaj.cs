namespace RepCommon
{
    /// <summary>
    /// Opération de mise à jour en attente sur une ligne (colonne maj) : Creation (0) n'en demande aucune ; une ligne
    /// traitée (validée) vaut Valid (2, comme « maj = 2 » des bons validés). Une ligne de vente reportée vaut Insert,
    /// 2 aussi : « maj &lt;&gt; 2 » de MAJJournee, « d.maj = 2 » des remises arrière, « MAJ == Insert » d'un débit modifié.
    /// </summary>
    public enum OpMaj
    {
        Creation = 0,
        Aucune = Creation,
        Aucune_Maj = Creation,
        No = Creation,
        NoUpdate = Creation,
        Normal = Creation,
        Initial = Creation,
        Insert = 2,
        Creee = Insert,
        Modification = 2,
        Update = Modification,
        Maj = Modification,
        Modifie = Modification,
        Valid = Modification,
        Valide = Modification,
        Corrige = Modification,
        Suppression = 3,
        Supprimer = Suppression,
        Delete = Suppression,
        Erase = Suppression,
        D = Suppression,
        SupprLocale = 4,
        Envoyee = 5,
        Error = 6,
        NonRecuperable = Error,
        ReceptionStock = 7,
        ReceptionTransfert = 8,
        All = -1,
        Tous = All,
        e = Error
    }
}
