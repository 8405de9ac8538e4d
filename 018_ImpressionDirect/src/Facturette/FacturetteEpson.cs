/*
 * Prints an invoice slip for a sale on an Epson receipt printer through the port inherited from
 * CodePos. Print unpacks the sale and its options and calls _Print. _Print loads the store details
 * and the invoice's billing address and sets up the currency format. It then writes the header,
 * article lines, discounts, total, payments, article count, per-rate tax lines and server name,
 * and ejects the paper. The public Write helpers lay each row out to the PoliceB column width and
 * format amounts with _NumberFormatInfo, so they depend on _Print having set that field first.
 */
using ImpressionDirect.Ticket;
using Port;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ImpressionDirect.Facturette
{
    public class FacturetteEpson : CodePos, IEditPort
    {
        /// <summary>
        /// Currency format for the amounts written by the helpers; it is rebuilt on each _Print
        /// from the sale culture and stays null before the first _Print.
        /// </summary>
        protected NumberFormatInfo _NumberFormatInfo;
        /// <summary>
        /// Store details, filled by the SQL read in _Print and used to build the left address
        /// block.
        /// </summary>
        internal Ticket.TicketEpson.InfoTicket _InfoTicket = new Ticket.TicketEpson.InfoTicket();        

        /// <summary>
        /// Currency symbol of the sale; its length also widens the amount columns in WriteModReg.
        /// </summary>
        protected string _Symbole = "";       

        /// <summary>
        /// donnees must hold the sale at index 0 and its options at index 1; any other types make
        /// the casts throw.
        /// </summary>
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
                _Print(ContexteMetier, (GestionBase.ClassWrite.TLigVte)donnees[0], (Port.OptionVente)donnees[1]);
        }
        /// <summary>
        /// Impression d'une vente à partir du module de Vente
        /// </summary>
        /// <param name="LigVte">La Vente</param>
        /// <param name="OptionVente">les options de la vente</param>
        protected virtual void _Print(RepGestionBase.ContexteMetier ContexteMetier, GestionBase.ClassWrite.TLigVte LigVte, OptionVente OptionVente)
        {
            // The port is checked before anything is opened, so a bad setup throws without
            // touching the printer.
            if (!IsPort())
                throw new logger.FENBEZO_Exception(150994989, LoadResources.LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            try
            {
                Open();

                // Reads the store of the sale and copies columns 1 to 12, from name to province,
                // into _InfoTicket.
                ContexteMetier.SQLReader(string.Format("SELECT m.no_magasin, m.nom, m.adresse1, m.adresse2, m.adresse3, m.code_postal, m.ville, m.tel1, m.fax, m.Mail1, m.web1, p.pays, p.province FROM magasin AS m LEFT JOIN pays AS p ON(p.no_pays = m.no_pays) WHERE m.no_magasin = '{0}'", (Convert.ToString(OptionVente.No_Magasin) ?? "").Replace("'", "''")), delegate(RepGestionSQL.SQLReaderResult data)
                {
                    _InfoTicket.Nom = data.DataReader.GetString(1);
                    _InfoTicket.Adresss1 = data.DataReader.GetString(2);
                    _InfoTicket.Adresss2 = data.DataReader.GetString(3);
                    _InfoTicket.Adresss3 = data.DataReader.GetString(4);
                    _InfoTicket.Code_Postal = data.DataReader.GetString(5);
                    _InfoTicket.Ville = data.DataReader.GetString(6);
                    _InfoTicket.Tel = data.DataReader.GetString(7);
                    _InfoTicket.Fax = data.DataReader.GetString(8);
                    _InfoTicket.Mail = data.DataReader.GetString(9);
                    _InfoTicket.Web = data.DataReader.GetString(10);
                    _InfoTicket.Pays = data.DataReader.GetString(11);
                    _InfoTicket.Province = data.DataReader.GetString(12);                    

                    return;
                }
                );

                

                // The symbol comes from the sale currency when one is set, otherwise from
                // SymboleMonnaies.
                if (OptionVente.Devise == null)
                    _Symbole = OptionVente.SymboleMonnaies.Trim();
                else
                    _Symbole = OptionVente.Devise.Symbole.Trim();

                // Cloning leaves the sale culture untouched. Amounts print with no group separator
                // and with TailleDecimal decimals, so 1234.5 with 2 decimals prints as 1234
                // followed by the culture's decimal separator and 50, in the culture's currency
                // pattern.
                _NumberFormatInfo = (NumberFormatInfo)OptionVente.Culture.NumberFormat.Clone();
                _NumberFormatInfo.CurrencySymbol = _Symbole.Trim();
                _NumberFormatInfo.CurrencyGroupSeparator = "";
                _NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

                // Holds one running total per tax rate, keyed by Taxe1 and filled while the
                // article lines are written.
                Dictionary<decimal, cTva> TabTva = new Dictionary<decimal, cTva>();

                                
                // Printer setup is sent before any text: reset, code page, SelectFacturette, then
                // the normal B font for the body.
                Command(InitPrint);
                CommandCodePage();
                Command(SelectFacturette);
                Command(FontBNormal);
                
                // Feeds NbLigneDebut blank lines at the top of the slip.
                for (int i = 0; i < ParamIDirect.OptionIDirect.NbLigneDebut; i++)
                    Command(SautLigne);

                // Left block holds the store lines, each added only when its option is on and its
                // value is not empty.
                List<string> ListAdr1 = new List<string>();

                if (ParamIDirect.OptionIDirect.EditeFNomMag && _InfoTicket.Nom != "")
                    ListAdr1.Add(_InfoTicket.Nom.ToUpper());

                if (ParamIDirect.OptionIDirect.EditeFAdresseMag)
                {
                    if (_InfoTicket.Adresss1 != "")
                        ListAdr1.Add(TemplateObjet.API.FormatString.Style(_InfoTicket.Adresss1));
                    if (_InfoTicket.Adresss2 != "")
                        ListAdr1.Add(TemplateObjet.API.FormatString.Style(_InfoTicket.Adresss2));
                    if (_InfoTicket.Adresss3 != "")
                        ListAdr1.Add(TemplateObjet.API.FormatString.Style(_InfoTicket.Adresss3));
                    // Postal code and city share one line, which is added if either of them is
                    // set.
                    if (_InfoTicket.Ville != "" || _InfoTicket.Code_Postal != "")
                        ListAdr1.Add(_InfoTicket.Code_Postal.ToUpper() + " " + TemplateObjet.API.FormatString.Style(_InfoTicket.Ville));
                }

                if (ParamIDirect.OptionIDirect.EditeFPaysMag)
                {
                    string strPays = "";

                    // Country and province are joined as "Pays, Province"; with no province, only
                    // the country is used.
                    if (_InfoTicket.Province != "")
                        strPays = TemplateObjet.API.FormatString.Style(_InfoTicket.Pays) + ", " + TemplateObjet.API.FormatString.Style(_InfoTicket.Province);
                    else
                        strPays = TemplateObjet.API.FormatString.Style(_InfoTicket.Pays);

                    if (strPays != "")
                        ListAdr1.Add(strPays);
                }

                if (ParamIDirect.OptionIDirect.EditeFTelFaxMag)
                {
                    string strTelFax = "";
                    if (_InfoTicket.Tel != "")
                        strTelFax += LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "Tel: " + _InfoTicket.Tel);

                    if (_InfoTicket.Fax != "")
                        strTelFax += LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, " Fax: " + _InfoTicket.Fax);

                    // Trim removes the leading space left when only the fax is present.
                    strTelFax = strTelFax.Trim();

                    if (strTelFax != "")
                        ListAdr1.Add(strTelFax);
                }

                if (ParamIDirect.OptionIDirect.EditeFMailMag && _InfoTicket.Mail != "")
                    ListAdr1.Add(TemplateObjet.API.FormatString.Style(_InfoTicket.Mail));

                if (ParamIDirect.OptionIDirect.EditeFWebMag && _InfoTicket.Web != "")
                    ListAdr1.Add(_InfoTicket.Web.ToUpper());

                // Right block holds the billing address from this sale's invoice, skipping values
                // that TestChamp rejects.
                List<string> ListAdr2 = new List<string>();

                var mf = norteRo.Metier.Mouvement.MetierFacture.LoadFromNoLigVte(ContexteMetier, LigVte.No_Interne);

                if (TestChamp(mf.GetFactureAcNom()))
                    ListAdr2.Add(mf.GetFactureAcNom().ToUpper());

                if (TestChamp(mf.GetFactureAcRaisonSociale()))
                    ListAdr2.Add(mf.GetFactureAcRaisonSociale().ToUpper());

                if (TestChamp(mf.GetFactureAcAddr1()))
                    ListAdr2.Add(mf.GetFactureAcAddr1());

                if (TestChamp(mf.GetFactureAcAddr2()))
                    ListAdr2.Add(mf.GetFactureAcAddr2());

                if (TestChamp(mf.GetFactureAcAddr3()))
                    ListAdr2.Add(mf.GetFactureAcAddr3());

                // Postal code and city appear only when both are set.
                if (TestChamp(mf.GetFactureAcCodePoste()) && TestChamp(mf.GetFactureAcVille()))
                    ListAdr2.Add(mf.GetFactureAcCodePoste() + " " + mf.GetFactureAcVille().ToUpper());

                // The country is added only after at least one other billing line, so an invoice
                // with no address gets no country line.
                if (ListAdr2.Count != 0)
                    ListAdr2.Add(mf.GetFactureAcPays());

                // With fewer than 60 columns the two blocks print one after the other; wider paper
                // prints them side by side.
                if (ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB < 60)
                {
                    foreach (string adr in ListAdr1)
                        WriteLn(adr.Trim());

                    foreach (string adr in ListAdr2)
                        WriteLn(adr.Trim());
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                    for (int i = 0; i < Math.Max(ListAdr1.Count, ListAdr2.Count); i++)
                    {
                        string adrg = "";
                        string adrd = "";

                        if (i < ListAdr1.Count)
                            adrg = ListAdr1[i].Trim();
                        if (i < ListAdr2.Count)
                            adrd = ListAdr2[i].Trim();

                        // The left text is padded so the right text ends at the last column. With
                        // PoliceB 64 and "PARIS" (5 characters) on the right, the left part is
                        // padded to 59.
                        WriteLn(TemplateObjet.API.FormatString.PadRight(adrg, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - adrd.Length) + adrd);
                    }
                }

                 SeparateurFacturetteB();

                 // Header arguments: {0} store code, {1} Caisse, {2:d} sale date, {3} invoice code
                 // built from the sale year and invoice number, {4} server code, {5:t} current
                 // time.
                 WriteLn(LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "V{4}M{0}C{1}D{3} {2:d} {5:t}",
                                                                                          OptionVente.Code_Magasin,
                                                                                          OptionVente.Caisse,
                                                                                          OptionVente.Date_Vte,
                                                                                          RepCommon.ProcedureFormatage.CodeFacture(Parametre.CurrentUser.Params, null, OptionVente.Date_Vte.Year, OptionVente.NoFacture),
                                                                                          LigVte.Vendeur.Code_Vendeur,
                                                                                          DateTime.Now)
                        );

                Command(SautLigne);
             
                // TotalArticle becomes the printed TOTAL: the converted line totals minus every
                // discount written below. qteArticle is the printed article count.
                decimal TotalArticle = 0;
                var qteArticle = 0;

                foreach (GestionBase.ClassWrite.TDetVte TDetvte in LigVte.DetVtes)
                {
                    // Lines in permanent quarantine are skipped entirely: they are not printed,
                    // counted, totalled or taxed.
                    if (TDetvte.Quarantaine != RepCommon.TypeQuarantaine.QuarantainePermanant)
                    {

                        // Only positive quantities are counted. A line whose model is read and
                        // sold in a unit other than Piece counts as one article whatever its
                        // quantity.
                        if (TDetvte.QT_Vte > 0)
                        {
                            if (TDetvte.Critmod.ReadOk())
                            {
                                if (TDetvte.Critmod.Modele.Unite != RepCommon.SystemeMetrique.Piece)
                                    qteArticle += 1;
                                else
                                    qteArticle += TDetvte.QT_Vte;
                            }
                            else
                               qteArticle += TDetvte.QT_Vte;
                        } 

                        // When quantity times unit price exceeds the line total, the label gets an
                        // S prefix. For example, 2 x 10.00 with a line total of 18.00 is prefixed.
                        if (((decimal)TDetvte.QT_Vte * TDetvte.PV) > TDetvte.PVT)
                            WriteSommeFacturetteB(LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "S{0}", ParamIDirect.ReturnLibelleArticle(TDetvte)), OptionVente.ToConvert(TDetvte.PVT));
                        else
                            WriteSommeFacturetteB(ParamIDirect.ReturnLibelleArticle(TDetvte), OptionVente.ToConvert(TDetvte.PVT));

                        // An indented "price x quantity" line follows when the line was reduced,
                        // the quantity is not 1 or the unit is not Piece. Without a readable
                        // model, Piece and a size of 1 are used.
                        if (((decimal)TDetvte.QT_Vte * TDetvte.PV) > TDetvte.PVT || TDetvte.QT_Vte != 1 || (TDetvte.Critmod.ReadOk() && TDetvte.Critmod.Modele.Unite != RepCommon.SystemeMetrique.Piece))
                        {
                            RepCommon.SystemeMetrique Unite = RepCommon.SystemeMetrique.Piece;
                            int TailleEnVente = 1;

                            if (TDetvte.Critmod.ReadOk())
                            {
                                Unite = TDetvte.Critmod.Modele.Unite;
                                TailleEnVente = TDetvte.Critmod.Modele.TailleEnVente;
                            }
                            

                            WriteDecaleFacturette(string.Format("{0:f} x {1}", OptionVente.ToConvert(TDetvte.PV), RepCommon.ConvertionMetrique.AfficheQte(Unite, TDetvte.QT_Vte, TailleEnVente)));
                        }

                        TotalArticle += OptionVente.ToConvert(TDetvte.PVT);

                        // One cTva is kept per distinct rate, and each line adds its converted TTC
                        // and HT to it for the tax summary.
                        if (!TabTva.ContainsKey(TDetvte.Taxe1))
                            TabTva.Add(TDetvte.Taxe1, new cTva(TDetvte.Taxe1));
                        cTva TVA = TabTva[TDetvte.Taxe1];
                        TVA.TTC += (OptionVente.ToConvert(TDetvte.PVTTC_Reel));
                        TVA.HT += (OptionVente.ToConvert(TDetvte.PVHT_Reel));
                    }
                }

                // Discount coupons print as negative amounts and are subtracted from the total.
                // The same list is reused below to keep them out of the payments section.
                var listCouponRemise = LigVte.ModRegs.RechercherRemises(false);
                foreach (var coupon in listCouponRemise)
                {
                    TotalArticle -= OptionVente.ToConvert(coupon.Rg);
                    WriteSommeFacturetteB(TemplateObjet.API.FormatString.Style(coupon.Reglement.LibelleCourt), -OptionVente.ToConvert(coupon.Rg));
                }

                // Payments of the discount-recovery type are treated as discounts only when
                // RbRemise is on and its activation date is on or before the sale date. Each one
                // is appended to listCouponRemise so it is not printed again as a payment.
                if (Parametre.CurrentUser.Params.Comportement.RbRemise && Parametre.CurrentUser.Params.Comportement.DateDActivation.Date <= OptionVente.Date_Vte.Date)
                {
                    foreach (GestionBase.ClassWrite.TModReg Modreg in LigVte.ModRegs)
                    {
                        if ((Modreg.Reglement.ComportementReglement & RepCommon.ComportementReglement.MasqueTypeReglement) == RepCommon.ComportementReglement.RecuperationRemise
                            && Modreg.Quarantaine == RepCommon.TypeQuarantaine.None)
                        {
                            TotalArticle -= OptionVente.ToConvert(Modreg.Rg);
                            WriteSommeFacturetteB(TemplateObjet.API.FormatString.Style(Modreg.Reglement.LibelleCourt), -OptionVente.ToConvert(Modreg.Rg));
                            listCouponRemise.Add(Modreg);
                        }
                    }
                }

                // The dashes sit under the amount column only.
                BarTotalisationFacturetteB();

                // TOTAL is written in FontBGrasX2, whose halved width WriteSommeFacturetteBX2
                // allows for, and the normal font is restored afterwards.
                Command(FontBGrasX2);
                WriteSommeFacturetteBX2(LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "TOTAL"), TotalArticle);
                Command(FontBNormal);
                 //-----------Reglements-----------------------------------//

                foreach (GestionBase.ClassWrite.TModReg Modreg in LigVte.ModRegs)
                {
                    // Payments are printed unless they are in permanent quarantine or were already
                    // shown as a discount.
                    if (Modreg.Quarantaine != RepCommon.TypeQuarantaine.QuarantainePermanant)
                        if (listCouponRemise.IndexOf(Modreg) < 0)
                        {
                            // The short label is used as a format string with NomMonnaies2 as its
                            // argument. Refunds show SymboleMonnaies2 and other payments show
                            // their own currency symbol.
                            WriteModReg(string.Format(TemplateObjet.API.FormatString.Style(Modreg.Reglement.LibelleCourt), OptionVente.NomMonnaies2), Modreg.Date_Dif, Modreg.ValeurDevise, ((Modreg.Reglement.ComportementReglement & RepCommon.ComportementReglement.Remboursement) != 0 ? OptionVente.SymboleMonnaies2 : Modreg.Reglement.Monnaies.Symbole), OptionVente.ToConvert(Modreg.Rg), OptionVente.Culture);

                            // A loyalty-card payment is followed by the sale's Libelle, indented.
                            if ((Modreg.Reglement.ComportementReglement & RepCommon.ComportementReglement.MasqueTypeReglement) == RepCommon.ComportementReglement.CarteFidelite)
                                WriteDecaleFacturette(LigVte.Libelle);
                        }
                }

                WriteLn(LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "Nombre d'articles : {0}", qteArticle));

                //-----------Taxes-----------------------------------//
                List<cTva> Listvalue = new List<cTva>();
                // Rates are sorted ascending so the tax lines come out in rate order rather than
                // dictionary order.
                Listvalue.AddRange(TabTva.Values);
                Listvalue.Sort(new CompTva());

                // HT amounts use the application culture rather than the sale culture, with the
                // same symbol, no group separator and the same decimal count as _NumberFormatInfo.
                NumberFormatInfo NumberFormatInfo = (NumberFormatInfo)Application.CurrentCulture.NumberFormat.Clone();
                NumberFormatInfo.CurrencySymbol = _Symbole.Trim();
                NumberFormatInfo.CurrencyGroupSeparator = "";
                NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;


                Command(FontBGras);
                foreach (cTva TVA in Listvalue)
                {
                    // Taux - 1 is shown as a percent and TTC - HT as the tax, so a rate of 1.20
                    // with TTC 120 and HT 100 shows 20 % and 20. The left part is padded to
                    // PoliceB - 18 and the HT part to 17.
                    WriteLn(string.Format("{0} {1}", TemplateObjet.API.FormatString.PadRight(
                                     LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "TVA:{0:p} : {1}", TVA.Taux - 1, TVA.TTC - TVA.HT),
                                         ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 10 - 8),
                                     TemplateObjet.API.FormatString.PadLeft(LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "HT : {0}", string.Format(NumberFormatInfo, "{0:c}", TVA.HT)), 17)
                         ));
                }
                Command(FontBNormal);


                SeparateurFacturetteB();

                // The server name shares the line with the text when both fit in PoliceB columns;
                // otherwise it goes on its own line, right-aligned.
                if (ParamIDirect.OptionIDirect.EditeTCaissier)
                {
                    string nomVendeur = RepCommon.ProcedureFormatage.PVendeur(Parametre.CurrentUser.Params, null, LigVte.Vendeur.Code_Vendeur, LigVte.Vendeur.Nom, LigVte.Vendeur.Prenom);
                    string inText = LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "Vous avez été servi par  : ");
                    if ((nomVendeur.Length + inText.Length) <= ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB)
                        WriteLn(TemplateObjet.API.FormatString.PadRight(inText, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - nomVendeur.Length) + nomVendeur);
                    else
                    {
                        WriteLn(inText);
                        WriteLn(TemplateObjet.API.FormatString.PadLeft(nomVendeur, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB));
                    }
                }

                // The paper is ejected after the whole slip, and the finally block closes the port
                // even if a query or write throws.
                Command(EjectPaper);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Ecris un libelle plus un montant du côté droit de la facturette
        /// </summary>
        /// <param name="libelle">Le libelle à écrire (longueur max - 13)</param>
        /// <param name="Montant">Le montant</param>
        public void WriteSommeFacturetteB(string libelle, decimal Montant)
        {
            // Columns are the label padded to PoliceB - 13, one space and the amount right-aligned
            // in 12, so a 42-column line splits into 29 + 1 + 12.
            WriteLn(string.Format("{0} {1}",
                 TemplateObjet.API.FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 10 - 3),
                 TemplateObjet.API.FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 12)
                ));
        }

        /// <summary>
        /// Ecris un libelle plus un montant du côté droit de la facturette
        /// en police double
        /// </summary>
        /// <param name="libelle">Le libelle à écrire (longueur max - 13)</param>
        /// <param name="Montant">Le montant</param>
        public void WriteSommeFacturetteBX2(string libelle, decimal Montant)
        {
            // The label width uses half of PoliceB for the double font set beforehand; PoliceB 42
            // gives 21 - 13 = 8 label columns, then 1 + 12.
            WriteLn(string.Format("{0} {1}",
                TemplateObjet.API.FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB / 2 - 10 - 3),
                TemplateObjet.API.FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 12)
               ));
        }


        /// <summary>
        /// Ecris un libelle plus un montant du côté droit de la facturette
        /// </summary>
        /// <param name="libelle">Le libelle à écrire (longueur max - 13)</param>
        /// <param name="Montant">Le montant</param>
        /// <remarks>Si EnPourCentage est à True alors le Montant est affiché en pourcentage</remarks>
        public void WriteSommeFacturetteB(string libelle, decimal Montant, bool EnPourCentage)
        {
            // The percent goes in a 10-wide column with PoliceB - 11 for the label, and it is
            // formatted with the current culture rather than _NumberFormatInfo.
            if (EnPourCentage)
                WriteLn(string.Format("{0} {1}",
                      TemplateObjet.API.FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 10 - 1),
                      TemplateObjet.API.FormatString.PadLeft(string.Format("{0:p}", Montant), 10)
                    ));
            else
                WriteLn(string.Format("{0} {1}",
                    TemplateObjet.API.FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 10 - 3),
                    TemplateObjet.API.FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 12)
                  ));
        }

        /// <summary>
        /// Ecris des tirets de totalisationfacturette
        /// </summary>
        /// 
        /// <remarks>format 'Double'</remarks>
        public void BarTotalisationFacturetteB()
        {
            // Blanks fill the label width, then 12 dashes line up under the amount column of
            // WriteSommeFacturetteB.
            WriteLn(string.Format("{0} {1}",
                     "".PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 10 - 3),
                     "".PadLeft(12, '-')
                    ));
        }

        /// <summary>
        /// Ecris la ligne de la facturette
        /// </summary>
        /// <param name="libelle">Le libelle à écrire (longueur max - 13)</param>
        /// <remarks>format 'Double'</remarks>
       public void WriteDecaleFacturette(string libelle)
        {
            // Four spaces of indent, then the label padded to fill the rest of the line.
            WriteLn(string.Format("{0}{1}",
                   "".PadRight(4),
                   TemplateObjet.API.FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 4)
                )
            );
        }

        /// <summary>
        /// Ecris une ligne de tiret pour séparer les articles de la facturette
        /// </summary>
        /// 
        /// <remarks>format 'Double'</remarks>
        public void SeparateurFacturetteB()
        {
            // The dash line spans the full PoliceB width.
            WriteLn("".PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB, '-'));
        }

        /// <summary>
        /// Ecris le reglement
        /// </summary>
        /// <param name="libelle">Le libelle à écrire (longueur max - 13)</param>
        /// <param name="Montant">Le montant</param>
        /// <param name="Symbole">Le symbole</param>
        /// <remarks>format 'Double'</remarks>
        public void WriteModReg(string libelle, DateTime DataARemettre, decimal Devise, string Symbole, decimal Montant, CultureInfo CultureInfo)
        {
            // A missing, empty or %nil% symbol is shown as a question mark.
            if (Symbole == null || Symbole == "" || Symbole == "%nil%")
                Symbole = "?";
            Symbole = Symbole.Trim();

            // A Devise of 0 means there is no foreign amount. The row is the label, an optional
            // date, then the local amount in 10 + symbol-length columns. With a date and PoliceB
            // 42 and a one-character symbol, the widths are 19 + 1 + 10 + 1 + 11.
            if (Devise == 0)
            {
                if (DataARemettre != DateTime.MinValue)
                    WriteLn(string.Format("{0} {2} {1}",
                            TemplateObjet.API.FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 10 - 12 - _Symbole.Length),
                            TemplateObjet.API.FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length),
                            TemplateObjet.API.FormatString.PadLeft(string.Format("{0:d}", DataARemettre), 10)
                        )
                    );
                else
                    WriteLn(string.Format("{0} {1}",
                              TemplateObjet.API.FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 10 - 1 - _Symbole.Length),
                              TemplateObjet.API.FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length)
                        )
                     );
            }
            else
            {

                // The foreign amount uses the application culture with the payment's own symbol.
                NumberFormatInfo NumberFormatInfo = (NumberFormatInfo)Application.CurrentCulture.NumberFormat.Clone();
                NumberFormatInfo.CurrencySymbol = Symbole.Trim();
                NumberFormatInfo.CurrencyGroupSeparator = "";
                NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

                // With a foreign amount the order is label, date, foreign amount, then local
                // amount, and the label shrinks by both symbol lengths.
                if (DataARemettre != DateTime.MinValue)
                    WriteLn(string.Format("{0} {3} {2} {1}",
                          TemplateObjet.API.FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 20 - 12 - Symbole.Length - _Symbole.Length),
                          TemplateObjet.API.FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length),
                          TemplateObjet.API.FormatString.PadLeft(string.Format(NumberFormatInfo, "{0:c}", Devise), 10 + Symbole.Length),
                          TemplateObjet.API.FormatString.PadLeft(string.Format("{0:d}", DataARemettre), 10)
                        )
                  );
                else
                    WriteLn(string.Format("{0} {2} {1}",
                            TemplateObjet.API.FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurFacturette.PoliceB - 20 - 2 - Symbole.Length - _Symbole.Length),
                            TemplateObjet.API.FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length),
                            TemplateObjet.API.FormatString.PadLeft(string.Format(NumberFormatInfo, "{0:c}", Devise), 10 + Symbole.Length)
                        )
                     );
            }

        }


        /// <summary>
        /// A field counts as filled unless it is null, empty or the %nil% marker.
        /// </summary>
        protected bool TestChamp(string Donnee)
        {
            return (Donnee != null && Donnee != "%nil%" && Donnee != "");
        }

        /// <summary>
        /// Une class pour regrouper TTC et HT
        /// </summary>
        protected class cTva
        {
            /// <summary>
            /// The rate as read from Taxe1; HT and TTC accumulate the converted amounts of every
            /// line at this rate.
            /// </summary>
            public decimal Taux;
            public decimal HT;
            public decimal TTC;

            public cTva(decimal Taux)
            {
                this.Taux = Taux;
            }

        }

        protected class CompTva : IComparer<cTva>
        {
            /// <summary>
            /// Orders by rate ascending, giving the order of the tax lines.
            /// </summary>
            public int Compare(cTva x, cTva y)
            {
                return x.Taux.CompareTo(y.Taux);
            }
        }

    }


}
