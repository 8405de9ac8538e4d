/*
 * Orders report lines by keys tried in turn, and the first non-zero comparison decides. An empty
 * Field compares labels in the current culture, ignoring case. Other keys compare both lines'
 * values for that field, as decimals when both read as numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VReport.Constantes;
using VReport.ReportDatas;

namespace VReport.Configuration
{
    /// <summary>
    /// Tri des lignes d'un niveau : clés successives, chacune "{UID}" d'une colonne ou "" pour le
    /// libellé de la ligne.
    /// </summary>
    public class DataSetSorter : IComparer<DataSetLine>
    {
        public class Descriptor
        {
            public readonly string Field;
            public readonly ReportSortOrder Order;

            public Descriptor(string Field, ReportSortOrder Order)
            {
                // A null field is stored as "", which Compare treats as the line label.
                this.Field = Field ?? "";
                this.Order = Order;
            }
        }

        public readonly Descriptor[] Descriptors;

        public DataSetSorter(Descriptor[] Descriptors)
        {
            this.Descriptors = Descriptors;
        }

        public int Compare(DataSetLine x, DataSetLine y)
        {
            foreach (Descriptor d in Descriptors)
            {
                int cmp;
                if (d.Field == "")
                    cmp = string.Compare(x.Libelle, y.Libelle, StringComparison.CurrentCultureIgnoreCase);
                else
                {
                    object a = x.GetValue(d.Field), b = y.GetValue(d.Field);
                    decimal da, db;
                    // A missing value sorts first: null against a value gives 0 - 1 = -1. Two
                    // nulls tie, so the next key decides.
                    if (a == null || b == null) cmp = (a == null ? 0 : 1) - (b == null ? 0 : 1);
                    else if (DataSet.Nombre(a, out da) && DataSet.Nombre(b, out db)) cmp = da.CompareTo(db);
                    else cmp = Comparer<object>.Default.Compare(a, b);
                }
                // Descending negates the result, which also moves missing values last. Lines that
                // tie on every key compare equal.
                if (cmp != 0) return d.Order == ReportSortOrder.soDescent ? -cmp : cmp;
            }
            return 0;
        }
    }
}
