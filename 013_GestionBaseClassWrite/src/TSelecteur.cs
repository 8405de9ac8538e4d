/*
 * Models one selector row: label, parameter text, amount, type, quarantine count and a rounding
 * setting held as XML text. Each setter raises _Modifier only when the value changes. GetArrondi
 * parses that XML on first use and keeps the result. The two constants are SQL templates over
 * articles and their joined critmod, libtaille and modele rows, with {0} left for a column chosen
 * by the caller.
 */
namespace GestionBase.ClassWrite
{
    public class TSelecteur : TClassWrite
    {
        public TSelecteur()
        {
        }

        internal string _I_No_Selecteur = "";
        internal string _C_No_TypeCarte;
        /// <summary>
        /// Query template for browsing articles; {0} is filled with an extra selected column,
        /// placed between no_article and no_critmod. Each niveau label has its own column, so callers
        /// read the columns by position.
        /// </summary>
        public const string RFiltre = "SELECT m.code_modele, m.libelle, c.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, a.no_article, {0}, a.no_critmod, a.no_libtaille  FROM article AS a LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) LEFT JOIN libtaille AS lt ON (a.no_libtaille = lt.no_libtaille) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) LEFT JOIN niveau1 AS n1 ON (c.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau2 AS n2 ON (c.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON (c.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau4 AS n4 ON (c.no_niveau4 = n4.no_niveau4)";
        /// <summary>
        /// Same template idea as RFiltre but shorter: no_article comes first, the {0} column
        /// second, then no_critmod and no_libtaille. Neither template ends with a space, so
        /// anything appended must start with one.
        /// </summary>
        public const string ControleFiltre = "SELECT a.no_article, {0}, a.no_critmod, a.no_libtaille FROM article AS a LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) LEFT JOIN libtaille AS lt ON (a.no_libtaille = lt.no_libtaille) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele)";

        internal string _C_Libelle = "";
        internal string _C_ParamSelecteur = "";
        internal decimal _C_Donnee;
        internal int _C_Type;
        internal int _C_Quarantaine;
        internal string _C_Arrondi = "";
        /// <summary>
        /// Cache filled by GetArrondi.
        /// </summary>
        TemplateObjet.ParamsControl.TypeParametre.Arrondi _Arrondi;

        public string Arrondi
        {
            get { return _C_Arrondi; }
            set
            {
                if (_C_Arrondi != value)
                {
                    _C_Arrondi = value;
                    _Modifier = true;
                }
            }
        }
        /// <summary>
        /// Parses _C_Arrondi only while the cache is null. If LoadFromXML returns null, the next
        /// call parses again.
        /// </summary>
        public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetArrondi
        {
            get
            {
                if (_Arrondi == null)
                    _Arrondi = TemplateObjet.SerializableXml<TemplateObjet.ParamsControl.TypeParametre.Arrondi>.LoadFromXML(_C_Arrondi);
                return _Arrondi;
            }
        }

        /// <summary>
        /// Stored as given; unlike Libelle, it is not lowercased.
        /// </summary>
        public string No_TypeCarte
        {
            get { return _C_No_TypeCarte; }
            set
            {
                if (_C_No_TypeCarte != value)
                {
                    _C_No_TypeCarte = value;
                    _Modifier = true;
                }
            }
        }
        public string Libelle
        {
            get { return _C_Libelle; }
            set
            {
                if (_C_Libelle != value.ToLower())
                {
                    _C_Libelle = value.ToLower();
                    _Modifier = true;
                }
            }
        }
        public string ParamSelecteur
        {
            get { return _C_ParamSelecteur; }
            set
            {
                if (_C_ParamSelecteur != value)
                {
                    _C_ParamSelecteur = value;
                    _Modifier = true;
                }
            }
        }
        public decimal Donnee
        {
            get { return _C_Donnee; }
            set
            {
                if (_C_Donnee != value)
                {
                    _C_Donnee = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Held as the enum's integer value, so a row read with a 0 maps to whichever TypeSelecteur
        /// member has value 0.
        /// </summary>
        public RepCommon.TypeSelecteur Type
        {
            get { return (RepCommon.TypeSelecteur)_C_Type; }
            set
            {
                if (_C_Type != (int)value)
                {
                    _C_Type = (int)value;
                    _Modifier = true;
                }
            }
        }
        public int Quarantaine
        {
            get { return _C_Quarantaine; }
            set
            {
                if (_C_Quarantaine != value)
                {
                    _C_Quarantaine = value;
                    _Modifier = true;
                }
            }
        }
    }
}
