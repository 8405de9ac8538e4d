using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ManagedReports.DataConnectors;
using RepGestionBase;
using VReport.Constantes;

namespace CustomReports.Data
{
    /// <summary>
    /// Données d'un groupe : les lignes lues (Data, une valeur par colonne) et, par champ, sa colonne
    /// (AddData) ; DataSubKeysList liste les sous-clés des champs détaillés.
    /// </summary>
    public class CustomReportDataGroup
    {
        public readonly List<object[]> Data = new List<object[]>();
        public Dictionary<string, List<object>> DataSubKeysList;
        public readonly List<Column> Columns = new List<Column>();

        public class Column
        {
            public ConnectorDesc.Field Field;
            public object SubKey;
            public int Index;
            public GenericConnector.LibWrapper LibWrapper;
            public ContexteMetier Context;

            public ElementFieldType Type
            {
                get { return Field.Element == null ? ElementFieldType.ftDef : Field.Element.Type; }
            }
        }

        /// <summary>
        /// Déclare la colonne Index du champ (pour la sous-clé donnée) ; les libellés de ses valeurs
        /// sont lus tout de suite, pendant que le contexte de construction est ouvert.
        /// </summary>
        public void AddData(ContexteMetier Context, ConnectorDesc.Field Field, object SubKey, int Index, GenericConnector.LibWrapper LibWrapper)
        {
            if (LibWrapper != null) LibWrapper.Libelle(Context, "");
            Columns.Add(new Column { Field = Field, SubKey = SubKey, Index = Index, LibWrapper = LibWrapper, Context = Context });
        }

        /// <summary>Colonne du champ (première sous-clé), null si le champ n'a pas été lu.</summary>
        public Column GetColumn(ConnectorDesc.Field Field)
        {
            return Field == null ? null : Columns.FirstOrDefault(c => c.Field == Field || c.Field.UID == Field.UID);
        }

        public object GetValue(object[] Row, ConnectorDesc.Field Field)
        {
            Column c = GetColumn(Field);
            return c == null ? null : Row[c.Index];
        }

        /// <summary>Valeur mise en forme : libellé, montant, date selon le type de l'élément.</summary>
        public string Format(object[] Row, Column Colonne, CultureInfo Culture)
        {
            object v = Row[Colonne.Index];
            if (v == null || v is DBNull) return "";
            if (Colonne.LibWrapper != null) return Colonne.LibWrapper.Libelle(Colonne.Context, v);
            switch (Colonne.Type)
            {
                case ElementFieldType.ftCurrency: return Convert.ToDecimal(v).ToString("N2", Culture);
                case ElementFieldType.Date:
                case ElementFieldType.DateQuinzaine: return Convert.ToDateTime(v).ToString("d", Culture);
                case ElementFieldType.DateTime: return Convert.ToDateTime(v).ToString("g", Culture);
                case ElementFieldType.Time: return Convert.ToDateTime(v).ToString("t", Culture);
                case ElementFieldType.TimeISO: return Convert.ToDateTime(v).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                default: return Convert.ToString(v, Culture);
            }
        }
    }
}
