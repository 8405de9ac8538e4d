/*
 * Prints a sales report on the ticket station. Print unboxes donnees by position into _Print's
 * typed parameters, so each element must hold exactly that type. For example, indexes 11 and 12
 * must be boxed long, not int. _Print writes a header, then streams detail rows through LireSQL,
 * grouping them by day, store and till and by debit. Running counters are updated in the row
 * callback, and the totals and a cut follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Port;
using LoadResources;
using TemplateObjet.API;

namespace ImpressionDirect.Edition
{
    /// <summary>
    /// Edition des ventes sur l'imprimante ticket : les lignes vendues des journées, magasins et caisses demandés,
    /// débit par débit (le libellé de l'article ou son code, la quantité, le montant), puis le nombre de débits, la
    /// quantité et le total. Filtres facultatifs : heure de la ligne, numéros de débit. donnees : l'ordre de
    /// TOptionPort.EditionDesVente.
    /// </summary>
    public class EditionDesVente : CodePos, IEditPort
    {
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier, (DateTime)donnees[0], (DateTime)donnees[1], (List<string>)donnees[2], (bool)donnees[3], (int)donnees[4], (int)donnees[5],
                (bool)donnees[6], (bool)donnees[7], (DateTime)donnees[8], (DateTime)donnees[9], (bool)donnees[10], (long)donnees[11], (long)donnees[12]);
        }

        private void _Print(RepGestionBase.ContexteMetier ContexteMetier, DateTime DateDeb, DateTime DateFin, List<string> ListMags, bool TouteCaisse,
            int CaisseDeb, int CaisseFin, bool EditLibelle, bool FiltreH, DateTime HeureDeb, DateTime HeureFin, bool FiltreD, long CodeDeb, long CodeFin)
        {
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            // A null list leaves the array empty, which the query treats as all stores. A
            // non-numeric entry throws FormatException before anything prints.
            List<long> mags = new List<long>();
            if (ListMags != null)
                foreach (string m in ListMags)
                    mags.Add(Convert.ToInt64(m));
            // The format is cloned so the culture's own format is left unchanged. Grouping is
            // removed and the decimals come from the user setting: with 2 decimals, 1234.5 prints
            // as 1234 and 50 joined by the culture's decimal separator.
            NumberFormatInfo nfi = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            nfi.NumberGroupSeparator = "";
            nfi.NumberDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
            int largeur = ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB;

            Open();
            try
            {
                Command(CodePos.InitPrint);
                CommandCodePage();
                Command(CodePos.SelectTicket);
                Command(CodePos.Centrer);
                Command(CodePos.FontAGras);
                WriteLn(LoadPack.Translate("EDITION DES VENTES"));
                Command(CodePos.FontBNormal);
                WriteLn(LoadPack.StringFormat("Du {0:d} au {1:d}", DateDeb, DateFin));
                if (!TouteCaisse)
                    WriteLn(LoadPack.StringFormat("Caisses {0} à {1}", CaisseDeb, CaisseFin));
                if (FiltreH)
                    WriteLn(LoadPack.StringFormat("De {0:t} à {1:t}", HeureDeb, HeureFin));
                if (FiltreD)
                    WriteLn(LoadPack.StringFormat("Débits {0} à {1}", CodeDeb, CodeFin));
                WriteLn(LoadPack.StringFormat("Edité le {0:d} {0:t}", DateTime.Now));
                Command(CodePos.Gauche);

                // This state lives across the row callbacks. journee is the last printed group
                // header. ligvte is the current sale line id, which starts at 0 so the first row
                // with a non-zero id opens a debit.
                string journee = null;
                long ligvte = 0;
                int debits = 0, quantite = 0;
                decimal total = 0;
                // Each disabled filter is switched off by its boolean parameter. The BETWEEN
                // bounds are inclusive, and the dates are passed without their time. Only details
                // whose quarantine, with NULL read as 0, equals Aucune are kept. The ORDER BY
                // keeps each group together, which the change checks below rely on.
                LireSQL(ContexteMetier,
                    "SELECT e.date_vte, m.nom, e.caisse, l.no_ligvte, l.n_debit, d.code, mo.libelle, d.qt_vte, d.pvt " +
                    "FROM detvte AS d JOIN ligvte AS l ON (l.no_ligvte = d.no_ligvte) JOIN entvte AS e ON (e.no_entvte = l.no_entvte) " +
                    "LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) " +
                    "LEFT JOIN critmod AS c ON (c.no_critmod = d.no_critmod) LEFT JOIN modele AS mo ON (mo.no_modele = c.no_modele) " +
                    "WHERE e.date_vte BETWEEN @deb AND @fin AND (@toutes OR e.caisse BETWEEN @cdeb AND @cfin) " +
                    "AND (cardinality(@mags) = 0 OR e.no_magasin = ANY(@mags)) " +
                    "AND (NOT @fh OR CAST(d.heure AS time) BETWEEN CAST(@hdeb AS time) AND CAST(@hfin AS time)) " +
                    "AND (NOT @fd OR l.n_debit BETWEEN @ddeb AND @dfin) AND COALESCE(d.quarantaine, 0) = @normal " +
                    "ORDER BY e.date_vte, m.nom, e.caisse, l.n_debit, l.no_ligvte, d.no_detvte",
                    r =>
                    {
                        // A new header prints whenever the date, store or till changes. The store
                        // comes from a LEFT JOIN, so a NULL name reads as null and becomes empty.
                        string j = LoadPack.StringFormat("{0:d} {1} - Caisse {2}", r.GetDateTime(0), (r.GetString(1) ?? "").Trim(), r.GetInt32(2));
                        if (j != journee)
                        {
                            Command(CodePos.SautLigne);
                            Command(CodePos.FontBGras);
                            WriteLn(j);
                            Command(CodePos.FontBNormal);
                            journee = j;
                        }
                        // Each new no_ligvte counts as one debit. Its number prints, or is left
                        // empty when n_debit is NULL.
                        if (r.GetInt64(3) != ligvte)
                        {
                            ligvte = r.GetInt64(3);
                            debits++;
                            WriteLn(LoadPack.StringFormat("Débit {0}", r.IsDBNull(4) ? "" : r.GetInt64(4).ToString()));
                        }
                        // The styled model label is used when requested and not empty. Otherwise
                        // the trimmed article code is used.
                        string libelle = EditLibelle && r.GetString(6) != "" ? FormatString.Style(r.GetString(6)) : (r.GetString(5) ?? "").Trim();
                        int qte = r.IsDBNull(7) ? 0 : r.GetInt32(7);
                        decimal montant = r.IsDBNull(8) ? 0 : r.GetDecimal(8);
                        // Columns: a 2-space indent, the label, a 5-wide quantity and a 12-wide
                        // amount, with two single spaces between them. With a width of 42, the
                        // label gets 21, and 2+21+1+5+1+12 = 42.
                        WriteLn(string.Format("  {0} {1} {2}", FormatString.PadRight(libelle, largeur - 2 - 5 - 12 - 2),
                            FormatString.PadLeft(qte.ToString(), 5), FormatString.PadLeft(montant.ToString("n", nfi), 12)));
                        quantite += qte;
                        total += montant;
                    },
                    "deb", DateDeb.Date, "fin", DateFin.Date, "toutes", TouteCaisse, "cdeb", CaisseDeb, "cfin", CaisseFin, "mags", mags.ToArray(),
                    "fh", FiltreH, "hdeb", HeureDeb, "hfin", HeureFin, "fd", FiltreD, "ddeb", CodeDeb, "dfin", CodeFin,
                    "normal", (int)RepCommon.TypeQuarantaine.Aucune);

                Command(CodePos.SautLigne);
                WriteLn("".PadRight(largeur, '-'));
                // Summary rows pad the label to width minus 12 and right-align the value in 12.
                WriteLn(FormatString.PadRight(LoadPack.Translate("Nombre de débits"), largeur - 12) + FormatString.PadLeft(debits.ToString(), 12));
                WriteLn(FormatString.PadRight(LoadPack.Translate("Quantité"), largeur - 12) + FormatString.PadLeft(quantite.ToString(), 12));
                Command(CodePos.FontBGras);
                WriteLn(FormatString.PadRight(LoadPack.Translate("TOTAL"), largeur - 12) + FormatString.PadLeft(total.ToString("n", nfi), 12));
                Command(CodePos.FontBNormal);
                // FinTicket receives this instance while the port is still open and the lock is
                // still held, before the cut.
                Ticket.TicketEpson.FinTicket(ContexteMetier, this);
                CutTicket();
            }
            finally
            {
                // Close releases the port and the shared display lock even when the query or
                // printing throws.
                Close();
            }
        }
    }
}
