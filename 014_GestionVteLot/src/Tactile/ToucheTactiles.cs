using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using TemplateObjet;

namespace GestionVte.Tactile
{
    /// <summary>Touche d'un clavier tactile de vente : libellé affiché et code saisi (article, règlement, FT...).</summary>
    public class ToucheTactile
    {
        public string Libelle = "";
        public string Code = "";
        /// <summary>Couleur de fond (ARGB), 0 : couleur par défaut.</summary>
        public int Couleur = 0;
    }

    /// <summary>Touches d'un clavier tactile, dans l'ordre d'affichage.</summary>
    public class ToucheTactiles : List<ToucheTactile>
    {
    }

    /// <summary>
    /// Clavier tactile tel qu'il est rangé dans clavierstactile.donnees : taille des touches (en
    /// pixels) et touches.
    /// </summary>
    [Serializable]
    [XmlRoot("ClavierTactile")]
    public class ToucheTactilesXML : SerializableXml<ToucheTactilesXML>
    {
        public int Taille = 60;
        public List<ToucheTactile> Touches = new List<ToucheTactile>();

        public ToucheTactiles GetToucheTactiles()
        {
            ToucheTactiles Ret = new ToucheTactiles();
            Ret.AddRange(Touches);
            return Ret;
        }
    }

    /// <summary>
    /// Clavier tactile de l'écran de vente : une touche saisit son code suivi de Tab dans la zone
    /// qui a le focus (la recherche), comme un lecteur de codes-barres. Les touches ne prennent pas
    /// le focus.
    /// </summary>
    public class ClavierTactile : FlowLayoutPanel
    {
        private class BoutonTactile : Button
        {
            public BoutonTactile() { SetStyle(ControlStyles.Selectable, false); }
        }

        /// <summary>Construit les touches de Taille pixels ; Vertical : clavier en colonne (à droite), sinon en ligne (en bas).</summary>
        public void Build(ToucheTactiles Touches, int Taille, bool Vertical)
        {
            SuspendLayout();
            Controls.Clear();
            FlowDirection = Vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight;
            WrapContents = true;
            foreach (ToucheTactile Touche in Touches)
            {
                BoutonTactile Bouton = new BoutonTactile { Text = Touche.Libelle, Size = new Size(Taille, Taille), Tag = Touche.Code };
                if (Touche.Couleur != 0) Bouton.BackColor = Color.FromArgb(Touche.Couleur);
                Bouton.Click += (sender, e) => SendKeys.Send(System.Text.RegularExpressions.Regex.Replace((string)((Control)sender).Tag, @"[+^%~(){}\[\]]", "{$0}") + "{TAB}");
                Controls.Add(Bouton);
            }
            // Le clavier prend la largeur (à droite) ou la hauteur (en bas) d'une rangée de touches.
            if (Vertical) Width = Taille + Padding.Horizontal + 6;
            else Height = Taille + Padding.Vertical + 6;
            ResumeLayout();
        }
    }
}
