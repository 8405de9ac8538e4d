namespace RepMetier
{
    /// <summary>
    /// Extension d'un objet métier : à sa création, elle s'abonne à ses événements (chargement, sauvegarde).
    /// </summary>
    public abstract class PluginMetier
    {
        public abstract void Initialise(CMetier Metier);
    }
}
