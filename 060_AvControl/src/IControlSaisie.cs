namespace AvControl
{
    /// <summary>
    /// Contrôle de saisie (d'une cellule de liste ou d'un champ) : sa donnée et sa validation.
    /// </summary>
    public interface IControlSaisie
    {
        /// <summary>
        /// Donnée saisie (au type du contrôle).
        /// </summary>
        object Donnee { get; set; }

        /// <summary>
        /// Vrai si la saisie est valide ; Donnee rend alors la valeur saisie.
        /// </summary>
        bool OnValidating();
    }
}
