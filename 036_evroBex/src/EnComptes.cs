/*
 * Collects a member's open account entries for one sale date and keeps a count and a running total
 * per settlement kind as entries go in. LoadFromMembre runs one SQL query over the member's
 * settlement rows, turns each row into an EnCompte, pushes it through Add so the counters stay in
 * step with the list, and then sorts the list so the newest sale comes first. Clear resets every
 * counter together with the list, and the removal methods declared here throw, so through this
 * type the totals only move when entries are added.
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
using C = RepCommon.ComportementReglement;

namespace evroBex
{
    partial class MetierDebit
    {
        public class EnComptes : List<EnCompte>
        {
            /// <summary>
            /// Sale date of the current ticket. A deferred cheque adds to TotalCheDifRestant only
            /// when its due date is later than this date.
            /// </summary>
            DateTime _DateVte;
            decimal _TotalCredit = 0;
            decimal _TotalAvoir = 0;
            decimal _TotalAcompte = 0;
            decimal _TotalArrhes = 0;
            decimal _TotalCheDifRestant = 0;
            int _NBAvoir;
            int _NBCredit;
            int _NBChequeDif;
            int _NBAcompte;
            int _NBArrhes;

            public int NBAcompte { get { return _NBAcompte; } }
            public int NBArrhes { get { return _NBArrhes; } }
            public decimal TotalAcompte { get { return _TotalAcompte; } }
            public decimal TotalArrhes { get { return _TotalArrhes; } }
            public decimal TotalCredit { get { return _TotalCredit; } }
            public decimal TotalAvoir { get { return _TotalAvoir; } }
            public decimal TotalCheDifRestant { get { return _TotalCheDifRestant; } }

            public int NBAvoir { get { return _NBAvoir; } }
            public int NBCredit { get { return _NBCredit; } }
            public int NBChequeDif { get { return _NBChequeDif; } }

            public EnComptes(DateTime DateVte)
            {
                _DateVte = DateVte;
            }

            /// <summary>
            /// Sorts the entry into one bucket at most. The masked type field is tested against
            /// AVOIR, CREDIT, COMPTANT and BRUT in that order, and the DATE_DIF bit is tested only
            /// when none of these matches. An entry that matches nothing is still stored but
            /// counted nowhere. Example: a deferred cheque of 50 due after the sale date adds 1 to
            /// NBChequeDif and 50 to TotalCheDifRestant; the same cheque due on or before the sale
            /// date adds only to the count.
            /// </summary>
            public void Add(EnCompte OCompte)
            {
                base.Add(OCompte);
                if ((OCompte.ComportementReglement & C.TYPE_REGLEMENT) == C.AVOIR)
                {
                    _NBAvoir++;
                    _TotalAvoir += OCompte.Rg;
                }
                else if ((OCompte.ComportementReglement & C.TYPE_REGLEMENT) == C.CREDIT)
                {
                    _NBCredit++;
                    _TotalCredit += OCompte.Rg;
                }
                else if ((OCompte.ComportementReglement & C.TYPE_REGLEMENT) == C.COMPTANT)
                {
                    _NBAcompte++;
                    _TotalAcompte += OCompte.Rg;
                }
                else if ((OCompte.ComportementReglement & C.TYPE_REGLEMENT) == C.BRUT)
                {
                    _NBArrhes++;
                    _TotalArrhes += OCompte.Rg;
                }
                else if ((OCompte.ComportementReglement & C.DATE_DIF) == C.DATE_DIF)
                {
                    _NBChequeDif++;
                    if (OCompte.Date_dif > _DateVte)
                        _TotalCheDifRestant += OCompte.Rg;
                }
            }

            /// <summary>
            /// Goes through Add one item at a time so that every entry is counted.
            /// </summary>
            public void AddRange(IEnumerable<EnCompte> IOComptes)
            {
                foreach (var item in IOComptes)
                    Add(item);
            }

            /// <summary>
            /// Resets the list and every counter and total together, so a later load does not add
            /// onto old sums.
            /// </summary>
            public new void Clear()
            {
                base.Clear();
                _TotalCredit = 0;
                _TotalAvoir = 0;
                _TotalCheDifRestant = 0;
                _TotalAcompte = 0;
                _TotalArrhes = 0;
                _NBAvoir = 0;
                _NBCredit = 0;
                _NBChequeDif = 0;
                _NBArrhes = 0;
                _NBAcompte = 0;
            }

            /// <summary>
            /// Removing entries throws. The counters have no reverse step, so entries leave this
            /// list only through Clear.
            /// </summary>
            public new void RemoveRange(int index, int count)
            { throw new Exception("Fonction OComptes non supportée"); }
            public new void RemoveAt(int index)
            { throw new Exception("Fonction OComptes non supportée"); }
            public new void RemoveAll(Predicate<EnCompte> pOCompte)
            { throw new Exception("Fonction OComptes non supportée"); }
            public new void Remove(EnCompte OCompte)
            { throw new Exception("Fonction OComptes non supportée"); }

            /// <summary>
            /// Uses Comp, which puts the newest sale first.
            /// </summary>
            public new void Sort()
            {
                base.Sort(new Comp());
            }

            class Comp : IComparer<EnCompte>
            {
                public int Compare(EnCompte x, EnCompte y)
                {
                    // Negating CompareTo turns the order around, so later sale dates come first.
                    // Entries with equal dates compare as 0 and have no fixed order among
                    // themselves.
                    return -x.Date_Vte.CompareTo(y.Date_Vte);
                }
            }
            #region Load Comptes
            /// <summary>
            /// Reaches the member through the card of each settlement line. It keeps rows whose
            /// masked type is AVOIR, CREDIT, BRUT or COMPTANT, or whose DATE_DIF bit is set, and it
            /// skips rows whose quarantine equals Validité_atteinte. Every row goes through Add, so
            /// the totals are ready once the query ends; the list is sorted after that.
            /// </summary>
            internal static EnComptes LoadFromMembre(ContexteMetier ContexteMetier, long No_Membre, DateTime DateVte)
            {
                EnComptes temp = new EnComptes(DateVte);
                ContexteMetier.SQLReader(
                    string.Format("SELECT e.date_vte, c.rg, r.type_reg, r.libelle, c.date_dif,r.flag " +
                            "FROM modreg AS c " +
                            "LEFT JOIN ligvte as l USING(no_ligvte) " +
                            "LEFT JOIN carte as ca USING(no_carte) " +
                            "LEFT JOIN entvte as e USING(no_entvte) " +
                            "LEFT JOIN reglement AS r USING(no_reglement) " +
                            "WHERE ca.no_membre = '{0}' AND (r.flag & {1} " +
                            "IN('{2}', '{3}', '{4}', '{5}') OR  r.flag & {6} = '{6}') " +
                            "AND c.quarantaine <> '{7}'",
                            No_Membre,
                            (int)C.TYPE_REGLEMENT, (int)C.AVOIR, (int)C.CREDIT, (int)C.BRUT, (int)C.COMPTANT, (int)C.DATE_DIF,
                            (int)TypeQuarantaine.Validité_atteinte
                    ),
                    (SQLReaderResult data) =>
                    {
                        EnCompte temp1 = new EnCompte();

                        temp1.Date_Vte = data.DataReader.GetDateTime(0);
                        temp1.Rg = data.DataReader.GetDecimal(1);
                        temp1.Type_Reg = data.DataReader.GetString(2);
                        temp1.Libelle = data.DataReader.GetString(3);
                        // A null deferred date becomes DateTime.MinValue. That value is never
                        // later than the sale date, so such a row never adds to
                        // TotalCheDifRestant.
                        if (!data.DataReader.IsDBNull(4))
                            temp1.Date_dif = data.DataReader.GetDateTime(4);
                        else
                            temp1.Date_dif = DateTime.MinValue;
                        // The flag column is cast straight to the flag enum, and Add classifies
                        // the entry from it.
                        temp1.ComportementReglement = (C)data.DataReader.GetInt32(5);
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
        /// <summary>
        /// Row holder filled by LoadFromMembre. Rg is the amount that EnComptes.Add sums into the
        /// bucket chosen by ComportementReglement.
        /// </summary>
        public class EnCompte
        {
            public DateTime Date_Vte;
            public decimal Rg;
            public string Type_Reg;
            public string Libelle;
            public DateTime Date_dif;
            public C ComportementReglement;
        }
    }
}
