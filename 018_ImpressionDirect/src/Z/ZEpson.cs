/*
 * Prints a cash-register Z report on the ticket printer from the figures ZCaisse loads. _Print
 * reads every figure first and sets the number format that _Ligne uses. It then opens the port and
 * prints one part per day, store and register, sorted by date, store name and register number. A
 * total part follows unless there is exactly one part. _Page lays out each part, using _Titre for
 * section headings and _Ligne for aligned rows. Its optional sections depend on the bank, voucher
 * and cash-deposit flags passed through from donnees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EditionsSpec.Brouillard;
using ImpressionDirect.Ticket;
using LoadResources;
using Port;
using RepCommon;
using TemplateObjet.API;

namespace ImpressionDirect.Z
{
    /// <summary>
    /// Z de caisse sur l'imprimante ticket : les chiffres que ZCaisse lit pour les journées, magasins et caisses
    /// demandés (une partie par journée, magasin et caisse, puis le total quand il y en a plusieurs) ; donnees :
    /// date de début, date de fin, magasins, toutes caisses, première et dernière caisse, remise en banque, bons,
    /// remise d'espèces (l'ordre de TOptionPort.PrintZ).
    /// </summary>
    public class ZEpson : TEpson, IEditPort
    {
        /// <summary>
        /// donnees must hold nine values in exactly this order and with these types. A missing or
        /// mistyped element throws before the port is even checked.
        /// </summary>
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier, (DateTime)donnees[0], (DateTime)donnees[1], (List<string>)donnees[2], (bool)donnees[3],
                (int)donnees[4], (int)donnees[5], (bool)donnees[6], (bool)donnees[7], (bool)donnees[8]);
        }

        private void _Print(RepGestionBase.ContexteMetier ContexteMetier, DateTime DateDeb, DateTime DateFin, List<string> ListMags, bool TouteCaisse,
            int CaisseDeb, int CaisseFin, bool RemiseBanque, bool Bons, bool RemiseEs)
        {
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            // Les chiffres sont lus avant d'ouvrir le port : une erreur de lecture n'imprime rien.
            ZCaisse Z = new ZCaisse(LienSGBDM.SGBDM.ListeConnexions, Parametre.CurrentUser.Params, LoadPack.CurrentCulture, true, RemiseBanque, Bons,
                DateDeb, DateFin, TouteCaisse, CaisseDeb, CaisseFin, ListMags, RemiseEs);
            // Loading reports its progress through the business context's ProgressTraitment.
            Z.Load(ContexteMetier.ProgressTraitment, LienSGBDM.SGBDM.ListeConnexions);

            // Amounts use a copy of the current culture's number format, with no group separator
            // and the configured number of decimals. With two decimals, "{0:n}" renders 1234.5 as
            // 1234, then the culture's decimal separator, then 50.
            _NumberFormatInfo = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            _NumberFormatInfo.NumberGroupSeparator = "";
            _NumberFormatInfo.NumberDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
            _SSomme = "{0:n}";

            Open();
            try
            {
                // The printer is initialised once for the whole report, which ends with a single
                // cut.
                Command(CodePos.InitPrint);
                CommandCodePage();
                Command(CodePos.SelectTicket);

                // Store names for the sort are looked up in each part's own Magasins by its store
                // number.
                List<KeyValuePair<DateMagCaisseIndex, ZCaisse.PageResult>> pages = Z.Details
                    .OrderBy(p => p.Key.date).ThenBy(p => p.Value.Magasins[p.Key.no_magasin].Nom).ThenBy(p => p.Key.no_caisse).ToList();
                foreach (var p in pages)
                    _Page(p.Value, p.Value.Magasins[p.Key.no_magasin].Nom, LoadPack.StringFormat("Caisse {0} du {1:d}", p.Key.no_caisse, p.Key.date), Z, RemiseBanque, Bons, RemiseEs);
                // The total part prints whenever the count is not 1. It therefore also prints when
                // no part was found, using the date range held by Z.
                if (pages.Count != 1)
                    _Page(Z.Totalisation, LoadPack.Translate("TOTAL"), LoadPack.StringFormat("Du {0:d} au {1:d}", Z.DateDeb, Z.DateFin), Z, RemiseBanque, Bons, RemiseEs);

                Command(CodePos.SautLigne);
                TicketEpson.FinTicket(ContexteMetier, this);
                CutTicket();
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Une partie du Z : titre, journée, encaissements par mode de règlement, caisse, ventes et les parties demandées.
        /// </summary>
        private void _Page(ZCaisse.PageResult R, string Titre, string SousTitre, ZCaisse Z, bool RemiseBanque, bool Bons, bool RemiseEs)
        {
            Command(CodePos.Centrer);
            Command(CodePos.FontAGrasX2Y2);
            WriteLn(LoadPack.Translate("Z DE CAISSE"));
            Command(CodePos.FontAGras);
            WriteLn(Titre);
            Command(CodePos.FontBNormal);
            WriteLn(SousTitre);
            // A day that is not closed is marked as a provisional print.
            WriteLn(R.FinDeJournee ? LoadPack.Translate("Journée clôturée") : LoadPack.Translate("Edition non définitive : journée non clôturée"));
            if (!string.IsNullOrEmpty(R.Controle))
                WriteLn(LoadPack.StringFormat("Contrôle : {0}", R.Controle));
            WriteLn(LoadPack.StringFormat("Edité le {0:d} {0:t}", DateTime.Now));
            if (Z.NomMonnaies != "")
                WriteLn(LoadPack.StringFormat("Montants en {0}", Z.NomMonnaies));
            Command(CodePos.Gauche);

            _Titre(LoadPack.Translate("ENCAISSEMENTS"));
            decimal total = 0;
            int operations = 0;
            // Payment modes are listed by label. A mode flagged fPaysOrigine also shows its second
            // currency name in parentheses.
            foreach (ZCaisse.InfoReglement rg in R.Reglements.Values.OrderBy(r => r.Libelle))
            {
                string lib = FormatString.Style(rg.Libelle);
                if ((rg.Flag & ComportementReglement.fPaysOrigine) != 0)
                    lib += " (" + rg.NomMonnaie2 + ")";
                // The count is EnPlus minus EnMoins; for example, 12 and 2 give 10.
                _Ligne(lib, rg.EnPlus - rg.EnMoins, rg.Montant);
                total += rg.Montant;
                operations += rg.EnPlus - rg.EnMoins;
            }
            // The totals row sums the amounts and counts of the modes listed above it.
            BarTotalisationTiketB();
            _Ligne(LoadPack.Translate("Total encaissé"), operations, total);

            _Titre(LoadPack.Translate("CAISSE"));
            // A null count leaves the count column blank.
            _Ligne(LoadPack.Translate("Fond de caisse"), null, R.fontCaisse);
            _Ligne(LoadPack.Translate("Espèces encaissées"), R.listeEs.Count, R.totalEspece);
            // Cash costs and the cash deposit are shown only when they are not zero.
            if (R.totalFraisDeCaisse != 0)
                _Ligne(LoadPack.Translate("Frais de caisse"), null, R.totalFraisDeCaisse);
            if (R.remiseBanque != 0)
                _Ligne(LoadPack.Translate("Remise d'espèces"), null, R.remiseBanque);

            _Titre(LoadPack.Translate("VENTES"));
            _Ligne(LoadPack.Translate("Tickets"), R.NbDebits, null);
            _Ligne(LoadPack.Translate("Ventes"), R.QteVte, R.TotalVtes);
            _Ligne(LoadPack.Translate("Retours"), R.QteRet, R.TotalRetours);
            // This row adds the sales and returns rows, in both count and amount.
            _Ligne(LoadPack.Translate("Chiffre d'affaires"), R.QteVte + R.QteRet, R.TotalVtes + R.TotalRetours);
            _Ligne(LoadPack.Translate("Dont soldes"), null, R.TotalSoldes);
            _Ligne(LoadPack.Translate("Dont promotions"), null, R.TotalPromo);
            _Ligne(LoadPack.Translate("Remises caisse"), null, R.totalRemiseCaisse);
            // The defective row is shown only when its count is not zero. Its amount is the sum of
            // the listed defective items.
            if (R.NombreDefectueux != 0)
                _Ligne(LoadPack.Translate("Défectueux"), R.NombreDefectueux, R.ListDefectueux.Sum(d => d.Amount));
            if (R.totalPassages != 0)
                _Ligne(LoadPack.Translate("Passages"), (int)R.totalPassages, null);

            // Each issued credit note, deposit or advance payment is shown with a count of 1 and
            // its code.
            if (Bons)
            {
                _Titre(LoadPack.Translate("BONS EMIS"));
                foreach (ZCaisse.PageResult.Emission b in R.ListAvoir)
                    _Ligne(LoadPack.Translate("Avoir") + " " + b.Code, 1, b.Montant);
                foreach (ZCaisse.PageResult.Emission b in R.ListAcompte)
                    _Ligne(LoadPack.Translate("Acompte") + " " + b.Code, 1, b.Montant);
                foreach (ZCaisse.PageResult.Emission b in R.ListArrhes)
                    _Ligne(LoadPack.Translate("Arrhes") + " " + b.Code, 1, b.Montant);
            }

            if (RemiseBanque)
            {
                _Titre(LoadPack.Translate("REMISE EN BANQUE"));
                // A cheque whose remittance date is DateTime.MinValue is printed without a date.
                foreach (ZCaisse.InfoRemiseBanque c in R.listeCheque)
                    _Ligne(c.DateRemise == DateTime.MinValue ? LoadPack.Translate("Chèque") : LoadPack.StringFormat("Chèque du {0:d}", c.DateRemise), 1, c.Montant);
                foreach (ZCaisse.InfoRemiseBanque c in R.ListeRGDIF)
                    _Ligne(LoadPack.StringFormat("Différé au {0:d}", c.DateRemise), 1, c.Montant);
                // The totals cover only the cheque and card lists. Deferred payments are not added
                // to them.
                _Ligne(LoadPack.Translate("Total chèques"), R.listeCheque.Count, R.listeCheque.Sum(c => c.Montant));
                _Ligne(LoadPack.Translate("Total cartes"), R.listeCarte.Count, R.listeCarte.Sum(c => c.Montant));
            }

            if (RemiseEs)
            {
                _Titre(LoadPack.Translate("REMISE D'ESPECES"));
                // Each cash-management entry prints two rows, its float and its deposit, labelled
                // with its currencies.
                foreach (ZCaisse.InfoGestionCaisse g in R.ListeGestionCaisse.Values)
                {
                    _Ligne(LoadPack.Translate("Fond de caisse") + " " + FormatString.Style(g.Monnaies), null, g.FondCaisse);
                    _Ligne(LoadPack.Translate("Remise d'espèces") + " " + FormatString.Style(g.Monnaies), null, g.RemiseBanque);
                }
                foreach (ZCaisse.InfoRemiseAveugle a in R.ListeRemiseAveugle.Values)
                    _Ligne(LoadPack.Translate("Remise aveugle") + " " + FormatString.Style(a.Libelle), null, a.Montant);
            }

            // Each part ends with a separator and a line feed, so consecutive parts stay apart.
            SeparateurTiketB();
            Command(CodePos.SautLigne);
        }

        /// <summary>
        /// A section heading: a line feed, the title in bold font B, then back to normal so that
        /// the following rows are not bold.
        /// </summary>
        private void _Titre(string Titre)
        {
            Command(CodePos.SautLigne);
            Command(CodePos.FontBGras);
            WriteLn(Titre);
            Command(CodePos.FontBNormal);
        }

        /// <summary>
        /// Libellé, nombre (5 caractères) et montant (12) sur la largeur du ticket en police B ; un nombre ou un
        /// montant absent reste blanc.
        /// </summary>
        private void _Ligne(string Libelle, int? Nombre, decimal? Montant)
        {
            // The label width is the font B width minus 12, 5 and 2 separating spaces. With 56
            // columns this gives 37 + 1 + 5 + 1 + 12 = 56.
            WriteLn(string.Format("{0} {1} {2}",
                FormatString.PadRight(Libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 12 - 5 - 2),
                FormatString.PadLeft(Nombre == null ? "" : Nombre.Value.ToString(), 5),
                FormatString.PadLeft(Montant == null ? "" : string.Format(_NumberFormatInfo, _SSomme, Montant.Value), 12)));
        }
    }
}
