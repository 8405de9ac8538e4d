using System;
using System.Collections.Generic;
using System.Drawing;
using VReport.Utilitaires;

namespace VReport.Formaters
{
    /// <summary>
    /// Base des formateurs : options d'édition, marges, taille de page (A4, en points) et mise en
    /// pages ligne par ligne. Options : "landscape" (1 : paysage), "fax" (1 : tout en noir),
    /// "listing-mode" (1 : une seule bande continue, sans saut de page ni pied de page, comme un
    /// ticket).
    /// </summary>
    public abstract partial class PrintableFormater : IPrintableFormater
    {
        private readonly Dictionary<string, int> _Options = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private List<FormatedPage> _Pages;
        private FormatedPage _Page;
        private float _Y;

        public XMargins Margins { get; set; } = new XMargins(40, 40, 40, 40);
        /// <summary>Taille de la page en portrait, en points.</summary>
        public SizeF PaperSize = new SizeF(595, 842);

        public void SetReportOption(string Option, int Value)
        {
            _Options[Option] = Value;
        }

        public int GetReportOption(string Option)
        {
            int v;
            return _Options.TryGetValue(Option, out v) ? v : 0;
        }

        /// <summary>Largeur utile entre les marges.</summary>
        protected float Largeur { get { return PageSize.Width - Margins.Left - Margins.Right; } }

        public SizeF PageSize
        {
            get { return GetReportOption("landscape") == 1 ? new SizeF(PaperSize.Height, PaperSize.Width) : PaperSize; }
        }

        public List<FormatedPage> GetPages()
        {
            _Pages = new List<FormatedPage>();
            _Page = new FormatedPage { Size = PageSize };
            _Pages.Add(_Page);
            _Y = Margins.Top;
            Titre();
            EnTeteDePage();
            Format();
            if (GetReportOption("listing-mode") == 1)
                _Page.Size = new SizeF(_Page.Size.Width, _Y + Margins.Bottom);
            else
                for (int i = 0; i < _Pages.Count; i++)
                    PiedDePage(_Pages[i], i + 1, _Pages.Count);
            if (GetReportOption("fax") == 1)
                foreach (FormatedPage p in _Pages)
                    foreach (FormatedItem it in p.Items) it.Color = Color.Black;
            return _Pages;
        }

        /// <summary>Écrit le titre, en haut de la première page, avant son en-tête.</summary>
        protected virtual void Titre()
        {
        }

        /// <summary>Écrit le contenu par Ligne / NouvellePage.</summary>
        protected abstract void Format();

        /// <summary>Place le pied de la page Numero sur Total.</summary>
        protected virtual void PiedDePage(FormatedPage Page, int Numero, int Total)
        {
        }

        protected void NouvellePage()
        {
            _Page = new FormatedPage { Size = PageSize };
            _Pages.Add(_Page);
            _Y = Margins.Top;
            EnTeteDePage();
        }

        /// <summary>Écrit l'en-tête de chaque page (titres de colonnes...).</summary>
        protected virtual void EnTeteDePage()
        {
        }

        /// <summary>
        /// Écrit une ligne faite de cellules (texte, largeur en fraction de la largeur utile,
        /// alignement) ; passe à la page suivante quand elle ne tient plus.
        /// </summary>
        protected void Ligne(float FontSize, bool Bold, Color Couleur, bool Souligne, params Tuple<string, float, StringAlignment>[] Cellules)
        {
            float h = FontSize * 1.5f;
            if (GetReportOption("listing-mode") != 1 && _Y + h > PageSize.Height - Margins.Bottom - 20 && _Y > Margins.Top)
                NouvellePage();
            float x = Margins.Left;
            foreach (var c in Cellules)
            {
                float w = c.Item2 * Largeur;
                _Page.Items.Add(new FormatedItem { Rect = new RectangleF(x, _Y, w, h), Text = Tronquer(c.Item1, w, FontSize), FontSize = FontSize, Bold = Bold, Color = Couleur, Align = c.Item3 });
                x += w;
            }
            if (Souligne) _Page.Items.Add(new FormatedItem { Rect = new RectangleF(Margins.Left, _Y, Largeur, h), Text = null, Color = Couleur });
            _Y += h;
        }

        /// <summary>Place l'image du fichier, sur la hauteur donnée, à gauche de la ligne.</summary>
        protected void Image(string Fichier, float Hauteur)
        {
            if (GetReportOption("listing-mode") != 1 && _Y + Hauteur > PageSize.Height - Margins.Bottom - 20 && _Y > Margins.Top)
                NouvellePage();
            _Page.Items.Add(new FormatedItem { Rect = new RectangleF(Margins.Left, _Y, Hauteur, Hauteur), ImagePath = Fichier });
            _Y += Hauteur + 2;
        }

        protected void Espace(float Hauteur)
        {
            _Y += Hauteur;
        }

        /// <summary>Coupe le texte au nombre de caractères qui tient dans la largeur (0,55 em par caractère).</summary>
        private static string Tronquer(string s, float Largeur, float FontSize)
        {
            s = s ?? "";
            int max = Math.Max(1, (int)(Largeur / (FontSize * 0.55f)));
            return s.Length <= max ? s : s.Substring(0, Math.Max(1, max - 1)) + "…";
        }
    }
}
