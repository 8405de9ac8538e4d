namespace AvSaisie
{
    /// <summary>
    /// Saisie qui sait revenir à sa valeur par défaut.
    /// </summary>
    public interface iDefaut
    {
        void Defaut();
    }
}
