using System;
using System.Drawing;
using System.IO;

namespace ImpressionDirect.PrintImage
{
    /// <summary>
    /// Logo du magasin en tête de ticket : image "Logos/Magasin{no}.bmp" (ou "Logos/Logo.bmp")
    /// du dossier de travail, réduite à la largeur du ticket et tramée en noir et blanc. Chaque
    /// ligne de LogoTicket est une bande de 8 points (un octet par colonne, bit fort en haut),
    /// envoyée par ESC * 1.
    /// </summary>
    public class LogoEpson
    {
        public static byte[,] LogoTicket;

        /// <summary>Points par caractère en police A (largeur d'impression = 12 x colonnes).</summary>
        const int PointsParColonne = 12;

        public void CalculBuffeur(RepGestionBase.ContexteMetier ContexteMetier, string No_Magasin, CodePos CodePos)
        {
            string fichier = Path.Combine("Logos", "Magasin" + No_Magasin + ".bmp");
            if (!File.Exists(fichier))
                fichier = Path.Combine("Logos", "Logo.bmp");
            LogoTicket = File.Exists(fichier) ? Calcul(fichier) : null;
        }

        static byte[,] Calcul(string Fichier)
        {
            using (Bitmap source = new Bitmap(Fichier))
            {
                // ESC * 1 : 8 points en hauteur pour un point en largeur à double densité ; la
                // hauteur est divisée par 3 pour garder les proportions (60 x 180 points/pouce).
                int largeurMax = ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA * PointsParColonne;
                double echelle = Math.Min(1.0, (double)largeurMax / source.Width);
                int largeur = Math.Max(1, (int)(source.Width * echelle));
                int hauteur = Math.Max(1, (int)(source.Height * echelle / 3));
                using (Bitmap image = new Bitmap(source, largeur, hauteur))
                {
                    int bandes = (hauteur + 7) / 8;
                    byte[,] logo = new byte[bandes, largeur];
                    for (int y = 0; y < hauteur; y++)
                        for (int x = 0; x < largeur; x++)
                        {
                            Color c = image.GetPixel(x, y);
                            if (c.A > 127 && (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128)
                                logo[y / 8, x] |= (byte)(0x80 >> (y % 8));
                        }
                    return logo;
                }
            }
        }
    }
}
