namespace EditionsSpec
{
    /// <summary>
    /// Numéros des erreurs des éditions spécifiques (UEG_Exception), groupe 0x1C.
    /// </summary>
    public static class ERR_Values
    {
        public enum typeErrors
        {
            /// <summary>Période demandée sur plusieurs jours autour de la date d'activation des remises en règlement.</summary>
            RB_DATE_INCORRECTE = 0x1C000001,
        }
    }
}
