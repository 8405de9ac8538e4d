using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using mellaNia.EDI;
using MelnoBex;

namespace Referencier.EDI
{
    /// <summary>
    /// Analyseur EDI : un fichier EDIFACT ouvert est montré segment par segment (arbre : segment, ses éléments,
    /// leurs composants), avec les séparateurs de son UNA (ceux par défaut sans UNA).
    /// </summary>
    public class ParametrageEDI : VForm
    {
        protected TreeView vArbre;

        public ParametrageEDI()
        {
            Text = LoadPack.Translate("Analyseur EDI");
            Size = new System.Drawing.Size(560, 480);
            vArbre = new TreeView { Dock = DockStyle.Fill, Name = "vArbre" };
            Button Ouvrir = new VButton { Text = LoadPack.Translate("Ouvrir un fichier EDI..."), Dock = DockStyle.Top };
            Ouvrir.Click += (s, e) =>
            {
                using (OpenFileDialog Choix = new OpenFileDialog())
                    if (Choix.ShowDialog(this) == DialogResult.OK)
                        Montre(File.ReadAllText(Choix.FileName, Encoding.Default));
            };
            Controls.Add(vArbre);
            Controls.Add(Ouvrir);
        }

        /// <summary>Remplit l'arbre avec les segments du texte EDIFACT.</summary>
        public void Montre(string Texte)
        {
            vArbre.BeginUpdate();
            try
            {
                vArbre.Nodes.Clear();
                UNA Una = new UNA();
                foreach (List<List<string>> Segment in Segments(Texte, Una))
                {
                    TreeNode Noeud = vArbre.Nodes.Add(Segment[0][0]);
                    for (int i = 1; i < Segment.Count; i++)
                    {
                        TreeNode Element = Noeud.Nodes.Add(LoadPack.StringFormat("Élément {0} : {1}", i, string.Join(Una.SeparateurComposant.ToString(), Segment[i])));
                        if (Segment[i].Count > 1)
                            for (int j = 0; j < Segment[i].Count; j++)
                                Element.Nodes.Add(LoadPack.StringFormat("Composant {0} : {1}", j + 1, Segment[i][j]));
                    }
                }
            }
            finally
            {
                vArbre.EndUpdate();
            }
        }

        /// <summary>
        /// Les segments du texte : éléments, puis composants de chaque élément ; le caractère de libération garde
        /// le séparateur qui le suit. Un UNA en tête donne les séparateurs (posés dans Una).
        /// </summary>
        public static List<List<List<string>>> Segments(string Texte, UNA Una)
        {
            Texte = Texte.TrimStart();
            if (Texte.StartsWith("UNA") && Texte.Length >= 9)
            {
                Una.SeparateurComposant = Texte[3];
                Una.SeparateurElement = Texte[4];
                Una.Decimale = Texte[5];
                Una.Liberation = Texte[6];
                Una.FinSegment = Texte[8];
                Texte = Texte.Substring(9);
            }
            List<List<List<string>>> Liste = new List<List<List<string>>>();
            List<List<string>> Segment = new List<List<string>>();
            List<string> Element = new List<string>();
            StringBuilder Valeur = new StringBuilder();
            for (int i = 0; i < Texte.Length; i++)
            {
                char c = Texte[i];
                if (c == Una.Liberation && i + 1 < Texte.Length)
                    Valeur.Append(Texte[++i]);
                else if (c == Una.SeparateurComposant || c == Una.SeparateurElement || c == Una.FinSegment)
                {
                    Element.Add(Valeur.ToString());
                    Valeur.Length = 0;
                    if (c == Una.SeparateurComposant)
                        continue;
                    Segment.Add(Element);
                    Element = new List<string>();
                    if (c == Una.FinSegment)
                    {
                        Liste.Add(Segment);
                        Segment = new List<List<string>>();
                    }
                }
                else if (c != '\r' && c != '\n')
                    Valeur.Append(c);
            }
            return Liste;
        }
    }
}
