using System;

namespace MelnoBex
{
    /// <summary>
    /// Contrôle de saisie modifiable à chaud : il signale ses changements et sait se préparer à
    /// être corrigé.
    /// </summary>
    public interface IHotModifiableCtrl
    {
        event EventHandler DataChanged;

        /// <summary>
        /// Sélectionne la valeur pour que l'utilisateur la corrige.
        /// </summary>
        void SelectToCorrect();

        /// <summary>
        /// Lève DataChanged.
        /// </summary>
        void OnDataChanged();
    }
}
