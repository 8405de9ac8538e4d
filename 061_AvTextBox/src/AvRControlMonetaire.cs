namespace AvTextBox
{
    /// <summary>
    /// Saisie d'un montant, positif par défaut (AvNumerique.Minimum à 0).
    /// </summary>
    public class AvRControlMonetaire : AvRControlNumerique
    {
        public AvRControlMonetaire()
        {
            Minimum = 0m;
        }

        /// <summary>
        /// La zone numérique de la saisie (ses bornes).
        /// </summary>
        public AvRControlNumerique AvNumerique
        {
            get { return this; }
        }
    }
}
