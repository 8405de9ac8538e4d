/*
 * Holds the vouchers a member can use on a sale. LoadFromMembre queries them, builds an OBon for
 * each row and sorts the list by validity date, latest first. Add and Clear only pass through to
 * the list, and the removal methods declared here throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using logger;
using IOLicence;
using RepCommon;
using RepMetier;
using RepGestionBase;
using RepGestionSQL;

namespace evroBex
{
    partial class MetierDebit
    {
        public class ListeBons : List<OBon>
        {
            DateTime _DateVte;

            public ListeBons(DateTime DateVte)
            {
                _DateVte = DateVte;
            }

            public void Add(OBon OBon)
            {
                base.Add(OBon);
            }

            public void AddRange(IEnumerable<OBon> IOBons)
            {
                foreach (var item in IOBons)
                    Add(item);
            }

            public new void Clear()
            {
                base.Clear();
            }

            public new void RemoveRange(int index, int count)
            { throw new Exception("Fonction OComptes non supportée"); }
            public new void RemoveAt(int index)
            { throw new Exception("Fonction OComptes non supportée"); }
            public new void RemoveAll(Predicate<OBon> OBon)
            { throw new Exception("Fonction OComptes non supportée"); }
            public new void Remove(OBon OBon)
            { throw new Exception("Fonction OComptes non supportée"); }

            public new void Sort()
            {
                base.Sort(new Comp());
            }

            class Comp : IComparer<OBon>
            {
                public int Compare(OBon x, OBon y)
                {
                    // Descending order by validity date. A voucher with no validity keeps
                    // DateTime.MaxValue and therefore sorts first.
                    return -x.Date_Validite.CompareTo(y.Date_Validite);
                }
            }
            #region Load Bons
            /// <summary>
            /// Keeps the member's vouchers that are not quarantined with Validité_atteinte, were
            /// issued on or before the sale date, have n_retour at 0 and are in the given currency.
            /// Their validity must be empty or fall no earlier than one month before the sale date.
            /// So a voucher whose validity ended three weeks before the sale is still listed, while
            /// one that ended six weeks before is not.
            /// </summary>
            internal static ListeBons LoadFromMembre(ContexteMetier ContexteMetier, long No_Membre, DateTime DateVte, long No_Monnaies)
            {
                ListeBons temp = new ListeBons(DateVte);

                ContexteMetier.SQLReader(
                    string.Format("SELECT c.code, b.montant, b.type_bon, b.date_validite, b.date_emis " +
                            "FROM bon AS b " +
                            "LEFT JOIN code AS c ON(c.no_code = b.no_code) " +
                            "WHERE b.no_membre = '{0}' AND b.quarantaine <> '{1}' AND " +
                            "(b.date_validite IS NULL OR b.date_validite >= '{4}') AND b.date_emis <= '{2}' AND b.n_retour = 0 AND " +
                            "b.no_monnaies = {3}",
                            No_Membre,
                            (int)TypeQuarantaine.Validité_atteinte, 
                            StringSQL.FormatSQLDate(DateVte),
                            No_Monnaies,
                            StringSQL.FormatSQLDate(DateVte.AddMonths(-1))),
                    (SQLReaderResult data) =>
                    {
                        OBon temp1 = new OBon();
                        // The code is trimmed, so padded codes compare equal to plain ones.
                        temp1.Code = data.DataReader.GetString(0).Trim();
                        temp1.Montant = data.DataReader.GetDecimal(1);
                        temp1.TypeBon = (TType_Bon)data.DataReader.GetInt32(2);
                        // When the validity is null, Date_Validite keeps its DateTime.MaxValue
                        // default from OBon.
                        if (!data.DataReader.IsDBNull(3))
                            temp1.Date_Validite = data.DataReader.GetDateTime(3);

                        temp1.Date_Emis = data.DataReader.GetDateTime(4);

                        temp.Add(temp1);

                    }
                );


            
                temp.Sort();
                return temp;
            }
            #endregion

        }
    }
    partial class MetierDebit
    {
        public class OBon
        {
            public DateTime Date_Emis;
            public decimal Montant;
            public string Code;
            public TType_Bon TypeBon;
            /// <summary>
            /// Stays at DateTime.MaxValue when the row has no validity, which places such vouchers
            /// first after Sort.
            /// </summary>
            public DateTime Date_Validite = DateTime.MaxValue;
        }
    }
}
