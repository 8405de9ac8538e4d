namespace AvForm.VirtualForms
{
    /// <summary>
    /// Contrôle de réglage d'une tâche planifiée : il montre les arguments de la tâche (XML) et
    /// les rend après saisie.
    /// </summary>
    public interface ICronConfControl
    {
        /// <summary>Affiche les arguments enregistrés (XML, vide pour une nouvelle tâche).</summary>
        void LoadFromString(string XML);

        /// <summary>Arguments saisis en XML ; "" si la saisie n'est pas valide.</summary>
        string SaveToString();

        /// <summary>Enregistre ce qui dépend du profil NoProfil, après SaveToString.</summary>
        void PostData(string NoProfil);
    }
}
