using System;
using System.Globalization;

namespace ImpressionDirect.Afficheur
{
    /// <summary>
    /// Ligne de vente ou total à montrer sur l'afficheur client.
    /// </summary>
    public class DonneeVente
    {
        public bool Total;
        public decimal Qte;
        public decimal Prix;
        public decimal PrixTotal;
        /// <summary>Reste à payer, montré avec un total.</summary>
        public decimal? RestTotal;
        public string Symbole = "";
        public string Text = "";

        /// <summary>
        /// Les deux lignes de 20 caractères : le texte, puis "qte x prix" et le montant, ou le
        /// montant total (et le reste à payer quand il diffère).
        /// </summary>
        public string[] Lignes(int Largeur)
        {
            string montant = Montant(PrixTotal);
            string gauche;
            if (Total)
                gauche = RestTotal != null && RestTotal.Value != PrixTotal ? Montant(RestTotal.Value) : "";
            else
                gauche = string.Format(CultureInfo.CurrentCulture, "{0:0.###}x{1:0.00}", Qte, Prix);
            if (gauche.Length + montant.Length + 1 > Largeur)
                gauche = "";
            string texte = Text ?? "";
            return new string[] {
                texte.Length > Largeur ? texte.Substring(0, Largeur) : texte.PadRight(Largeur),
                gauche + montant.PadLeft(Largeur - gauche.Length) };
        }

        string Montant(decimal Valeur)
        {
            return (string.Format(CultureInfo.CurrentCulture, "{0:0.00}", Valeur) + " " + (Symbole ?? "").Trim()).Trim();
        }
    }
}
