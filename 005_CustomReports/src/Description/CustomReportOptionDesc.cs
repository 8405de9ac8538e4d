using System;
using System.Globalization;
using System.Xml.Serialization;
using Filters.Data;
using LoadResources;
using RepCommon;
using RepGestionBase;

namespace CustomReports.Description
{
    /// <summary>
    /// Option d'un format d'édition, donnée à la construction (CustomReportOptions) : une période
    /// (DateComplexe), un booléen, un nombre ou un texte ; _Default sert quand elle n'est pas donnée.
    /// </summary>
    public class CustomReportOptionDesc
    {
        [XmlAttribute("id")]
        public string _OptionId = "";
        [XmlElement("titre")]
        public MultiLangText _Title = new MultiLangText();
        [XmlAttribute("defaut")]
        public string _Default = "";

        /// <summary>Valeur lisible : « du … au … » pour une période, Oui/Non pour un booléen.</summary>
        public string GetHumanValue(ContexteMetier Ctx, object Value)
        {
            CultureInfo c = Ctx.UserParam.ProfilCulture ?? CultureInfo.CurrentCulture;
            Value = Value ?? _Default;
            DateComplexe d = Value as DateComplexe;
            if (d != null)
                return LoadPack.StringLangFormat(c, "du {0} au {1}", d.CalculDateDebut().ToString("d", c), d.CalculDateFin().ToString("d", c));
            if (Value is bool) return LoadPack.Translate(c, (bool)Value ? "Oui" : "Non");
            if (Value is DateTime) return ((DateTime)Value).ToString("d", c);
            return Convert.ToString(Value, c);
        }

        /// <summary>
        /// Valeur SQL. Avec une cible, une condition : la cible dans la période, ou égale à la
        /// valeur ; sans cible, la valeur littérale (texte entre quotes).
        /// </summary>
        public string GetSQLValue(ContexteMetier Ctx, string Target, object Value)
        {
            Value = Value ?? _Default;
            DateComplexe d = Value as DateComplexe;
            string litteral;
            if (d != null)
            {
                if (Target != null)
                    return string.Format("({0} >= '{1}' AND {0} < '{2}')", Target, StringSQL.FormatSQLDateTime(d.CalculDateDebut()), StringSQL.FormatSQLDateTime(d.CalculDateFin().Date.AddDays(1)));
                litteral = "'" + StringSQL.FormatSQLDate(d.CalculDateDebut()) + "'";
            }
            else if (Value is bool) litteral = (bool)Value ? "true" : "false";
            else if (Value is DateTime) litteral = "'" + StringSQL.FormatSQLDateTime((DateTime)Value) + "'";
            else if (Value is IConvertible && !(Value is string)) litteral = Convert.ToString(Value, CultureInfo.InvariantCulture);
            else litteral = "'" + Convert.ToString(Value).Replace("'", "''") + "'";
            return Target == null ? litteral : "(" + Target + " = " + litteral + ")";
        }
    }
}
