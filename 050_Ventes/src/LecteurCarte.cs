using MelnoBex;

namespace Ventes
{
    /// <summary>
    /// Zone de l'écran de vente NF525 où s'inscrit le numéro de la carte lue (carte cadeau, carte
    /// prépayée) par le lecteur ou saisi.
    /// </summary>
    public class LecteurCarte : VTextBox
    {
        public string sContenuCarte
        {
            get { return Text; }
            set { Text = value ?? ""; }
        }
    }

    /// <summary>
    /// Zone du numéro de débit : un nombre, ou vide.
    /// </summary>
    public class SaisieNDebit : VTextBox
    {
        public bool OnValidating()
        {
            long n;
            return Text.Trim() == "" || (long.TryParse(Text.Trim(), out n) && n >= 0);
        }
    }
}
