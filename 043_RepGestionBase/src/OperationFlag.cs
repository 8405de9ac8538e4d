using System;

namespace RepGestionBase
{
    /// <summary>
    /// État d'un travail de la file du réplicateur (colonne flag de la table operations).
    /// </summary>
    [Flags]
    public enum OperationFlag
    {
        Aucun = 0,
        /// <summary>Le travail a échoué : il reste dans la file</summary>
        Failed = 1
    }
}
