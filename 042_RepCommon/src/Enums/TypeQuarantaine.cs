/*
 * State codes for the quarantaine column. 0 means in service, 1 means set aside, and the other
 * values are processing states, with -1 named ALL. Many states carry several alias names.
 */
namespace RepCommon
{
    /// <summary>
    /// Etat d'un enregistrement (colonne quarantaine) : 0 en service, 1 écarté (supprimé) ; les autres valeurs
    /// marquent les états de traitement (validé, rejoué, en attente...).
    /// </summary>
    public enum TypeQuarantaine
    {
        /// <summary>
        /// Twelve names alias 0, Validité_non_atteinte among them. Test against the number, since
        /// turning 0 into a name may return any alias.
        /// </summary>
        Aucune = 0,
        Aucun = Aucune,
        Normal = Aucune,
        NORMAL = Aucune,
        QT_Normal = Aucune,
        None = Aucune,
        NON = Aucune,
        Ok = Aucune,
        NonQuarantainer = Aucune,
        PAS = Aucune,
        Identique = Aucune,
        Validité_non_atteinte = Aucune,
        /// <summary>
        /// The deletion names share 1 with Quarantaine, so a deleted row and a quarantined row hold
        /// the same stored value.
        /// </summary>
        Quarantaine = 1,
        QUARANTAINE = Quarantaine,
        EnQuarantaine = Quarantaine,
        Supprime = Quarantaine,
        Supprimee = Quarantaine,
        Supprimer = Quarantaine,
        Suppression = Quarantaine,
        QED = Quarantaine,
        Validité_atteinte = Quarantaine,
        OkValid = 2,
        Validit = OkValid,
        Rejoue = 3,
        /// <summary>
        /// Option and CreationEnTravail are the same stored value, 4.
        /// </summary>
        EnAttente = 4,
        Option = EnAttente,
        CreationEnTravail = EnAttente,
        Annule = 5,
        Detaxe = 6,
        Endomage = 7,
        FXG = 8,
        Consigner = 9,
        QuarantainePermanant = 10,
        QUARANTAINE_ERREUR = 11,
        QUARANTAINE_SANSSENTENCE = 12,
        UNQUARANTAINE_SANSSENTENCE = 13,
        ALL = -1
    }
}
