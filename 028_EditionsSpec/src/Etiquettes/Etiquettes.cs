using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using VReport.Etiquette;

namespace EditionsSpec.Etiquettes
{
    /// <summary>Disposition des champs d'une étiquette.</summary>
    public class EtiquetteModele
    {
        [XmlElement("champ")]
        public List<EtiquetteField> _Fields = new List<EtiquetteField>();
    }

    /// <summary>
    /// Modèle d'étiquettes (table etiquette, colonne format en XML) : la planche (papier, colonnes
    /// et lignes d'étiquettes, marges et écarts en millimètres) et trois dispositions, l'étiquette
    /// normale, celle des soldes et celle des promotions.
    /// </summary>
    public class Etiquettes
    {
        private static readonly XmlSerializer _Serializer = new XmlSerializer(typeof(Etiquettes));

        [XmlAttribute("no")]
        public long No_Etiquette;
        [XmlAttribute("libelle")]
        public string Libelle = "";
        [XmlAttribute("papier")]
        public string PaperName = "A4";
        public float PaperLargeur = 210;
        public float PaperHauteur = 297;
        public int NbColonnes = 3;
        public int NbLignes = 8;
        public float Largeur = 70;
        public float Hauteur = 37;
        public float MargeGauche;
        public float MargeHaut;
        public float EspaceColonnes;
        public float EspaceLignes;
        public EtiquetteModele Normal = new EtiquetteModele();
        public EtiquetteModele Solde;
        public EtiquetteModele Solde2;

        /// <summary>Les champs des trois dispositions.</summary>
        [XmlIgnore]
        public IEnumerable<EtiquetteField> Fields
        {
            get { return new[] { Normal, Solde, Solde2 }.Where(m => m != null).SelectMany(m => m._Fields).ToList(); }
        }

        /// <summary>Numérote les champs dans l'ordre des dispositions.</summary>
        public void ReIndex()
        {
            int i = 0;
            foreach (EtiquetteField f in Fields) f.Index = i++;
        }

        public static string SqlFields(string Alias)
        {
            return Alias + ".no_etiquette, " + Alias + ".libelle, " + Alias + ".format";
        }

        /// <summary>Modèle d'une ligne lue par SqlFields ; sans AvecFormat, sa planche par défaut.</summary>
        public static Etiquettes CreateFromSQLResult(IDataReader Reader, bool AvecFormat)
        {
            Etiquettes e = AvecFormat && !Reader.IsDBNull(2) && Reader.GetString(2).Trim() != "" ? LoadFromXML(Reader.GetString(2)) : new Etiquettes();
            e.No_Etiquette = Convert.ToInt64(Reader.GetValue(0));
            e.Libelle = Reader.IsDBNull(1) ? "" : Reader.GetString(1);
            return e;
        }

        public static Etiquettes LoadFromXML(string Xml)
        {
            using (StringReader r = new StringReader(Xml))
                return (Etiquettes)_Serializer.Deserialize(r);
        }

        public string ToXml()
        {
            using (StringWriter w = new StringWriter())
            {
                _Serializer.Serialize(w, this);
                return w.ToString();
            }
        }

        /// <summary>
        /// Papier du modèle : celui de même nom de l'imprimante donnée, sinon ses dimensions (en
        /// centièmes de pouce) ; null sans papier nommé.
        /// </summary>
        public PaperSize ResolvePreferredPaperSize(PrinterSettings Imprimante)
        {
            if (string.IsNullOrEmpty(PaperName)) return null;
            if (Imprimante != null)
                foreach (PaperSize p in Imprimante.PaperSizes)
                    if (string.Equals(p.PaperName, PaperName, StringComparison.OrdinalIgnoreCase)) return p;
            return new PaperSize(PaperName, (int)Math.Round(PaperLargeur / 25.4 * 100), (int)Math.Round(PaperHauteur / 25.4 * 100));
        }

        /// <summary>Planche A4 de 3 x 8 étiquettes : le modèle, la taille et le prix de vente TTC.</summary>
        public static Etiquettes Standard()
        {
            Etiquettes e = new Etiquettes { Libelle = "Standard" };
            e.Normal._Fields.Add(new EtiquetteField { FieldUID = "{4c0f5d2e-6a43-4b7e-9a55-0d6f1c2b8e31}", X = 3, Y = 4, Largeur = 64, Hauteur = 6, TaillePolice = 9, Gras = true });
            e.Normal._Fields.Add(new EtiquetteField { FieldUID = "{5f546330-d907-4227-9ba5-1980110f9a88}", FieldUIDLibs = "{22126d71-45fd-4a7b-a175-e45c15d9afc4}", LibFormat = "T. {0}", X = 3, Y = 12, Largeur = 64, Hauteur = 6 });
            e.Normal._Fields.Add(new EtiquetteField { FieldUID = "{210071ad-74a9-4fc8-b63b-e0e7db0f2f6c}", Symbole = EtiquetteMoneyMode.TTC, X = 3, Y = 22, Largeur = 64, Hauteur = 10, TaillePolice = 16, Gras = true });
            return e;
        }

        public override string ToString()
        {
            return Libelle;
        }
    }
}
