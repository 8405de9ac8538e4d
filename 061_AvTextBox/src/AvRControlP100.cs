namespace AvTextBox
{
    /// <summary>
    /// Saisie d'un pourcentage, de 0 à 100.
    /// </summary>
    public class AvRControlP100 : AvRControlNumerique
    {
        protected override bool Accepte(decimal Valeur)
        {
            return Valeur >= 0m && Valeur <= 100m;
        }
    }
}
