using System;
using System.Reflection;
using System.Xml.Serialization;

namespace VReport.Etiquette
{
    /// <summary>Options de calcul d'une planche d'étiquettes.</summary>
    [Flags]
    public enum ECalcul
    {
        Aucun = 0,
        Pagination = 1,
        Marquee = 2,
        Intercalaire = 4,
        PageBreak = 8,
        BonParCommande = 16,
        TTC = 32,
        OmcHispanique = 64,
        InverserPrix = 128
    }

    /// <summary>Monnaie affichée après un prix : aucune mention, TTC ou HT.</summary>
    public enum EtiquetteMoneyMode
    {
        Aucun = 0,
        TTC = 1,
        HT = 2
    }

    public enum TextTransformation
    {
        Aucune = 0,
        Majuscules = 1,
        Minuscules = 2
    }

    /// <summary>Objet d'une étiquette ; l'attribut donne l'expression SQL de la clé d'un objet.</summary>
    public enum TypeEtiquette
    {
        [EtiquetteType("article.no_article")]
        Produit = 0,
        [EtiquetteType("membre.no_membre")]
        Client = 1
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EtiquetteTypeAttribute : Attribute
    {
        public readonly string SQLField;

        public EtiquetteTypeAttribute(string SQLField)
        {
            this.SQLField = SQLField;
        }

        public static EtiquetteTypeAttribute ReturnAttribute(TypeEtiquette Valeur)
        {
            FieldInfo fi = typeof(TypeEtiquette).GetField(Valeur.ToString());
            return (EtiquetteTypeAttribute)GetCustomAttribute(fi, typeof(EtiquetteTypeAttribute));
        }
    }

    /// <summary>
    /// Champ d'une étiquette, placé en millimètres depuis le coin de l'étiquette. FieldUID : l'UID
    /// d'un élément du catalogue ("{...}"), sinon un texte écrit tel quel. FieldUIDLibs : l'élément
    /// qui donne le libellé de la valeur ; LibFormat : le format (string.Format, {0} la valeur).
    /// </summary>
    public class EtiquetteField
    {
        [XmlAttribute("uid")]
        public string FieldUID = "";
        [XmlAttribute("libs")]
        public string FieldUIDLibs;
        [XmlAttribute("format")]
        public string LibFormat;
        [XmlAttribute("transformation")]
        public TextTransformation TextTransformation;
        [XmlAttribute("videsizero")]
        public bool EmptyIfZero;
        [XmlAttribute("refarticle")]
        public bool KeepArticleRef;
        [XmlAttribute("symbole")]
        public EtiquetteMoneyMode Symbole;
        [XmlAttribute("x")]
        public float X;
        [XmlAttribute("y")]
        public float Y;
        [XmlAttribute("largeur")]
        public float Largeur = 30;
        [XmlAttribute("hauteur")]
        public float Hauteur = 5;
        [XmlAttribute("police")]
        public float TaillePolice = 8;
        [XmlAttribute("gras")]
        public bool Gras;
        [XmlIgnore]
        public int Index;
    }
}
