/*
 * Prints a prepaid card receipt from a TCP_Carte, a sale line and sale options. _Print checks and
 * opens the port, prepares the currency format and lets TicketEpson.DebutTicket write the header.
 * It then writes a code line, the card title and amount in double-size bold, an optional validity
 * period, the return code as text and barcode, an optional closing message and the
 * TicketEpson.FinTicket footer, and finally cuts and closes. PrintInfoArt and its truncation
 * helpers shorten a brand label and four category labels until they fit on one font-B line.
 */
using System;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Globalization;
using System.Xml.Serialization;


using TemplateObjet.API;
using logger;
using Port;
using GestionBase.ClassWrite;
using LoadResources;


namespace ImpressionDirect.Ticket
{
    #region TicketCartePrePayer

    [Obsolete]
    public class TicketCartePrePayer : TEpson, IEditPort
    {

        #region Constantes

        private const string NameFile = "Buffer Ticket.INT";

        #endregion

        #region Attributs

        private TemplateObjet.ProgressTraitment _Traitement = null;

        #endregion

        // Constructeur
        #region TicketCartePrePayer

        public TicketCartePrePayer()
        {
        }
        #endregion

        
        #region Méthodes

        #region Print

        /// <summary>
        /// donnees must hold a TCP_Carte, a TLigVte and an OptionVente in that order. A wrong type
        /// throws InvalidCastException and fewer than three items throw IndexOutOfRangeException,
        /// while null items pass through.
        /// </summary>
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier, (TCP_Carte)donnees[0],
                                            (TLigVte)donnees[1],
                                            (OptionVente)donnees[2]);
        }
        private void _Print(RepGestionBase.ContexteMetier ContexteMetier, GestionBase.ClassWrite.TCP_Carte CP_Carte,
                                                       GestionBase.ClassWrite.TLigVte LigVte,
                                       OptionVente OptionVente)
        {
            if (!IsPort())
            {
                throw new UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }

            try
            {
                #region ouvrirPortTicket
                // Open is inside the try, so Close in the finally also runs when Open or any later
                // step throws.
                Open();
                #endregion

                #region RecuperationParam

                // Without options, a new OptionVente is built for the current service's shop, with
                // the symbol of that shop's currency and the current culture's number format.
                // Otherwise the symbol comes from Devise when set, else from SymboleMonnaies, and
                // the format comes from the sale's culture. DebutTicket runs in both branches
                // before anything else is printed.
                if (OptionVente == null)
                {
                    OptionVente = new OptionVente();
                    OptionVente.No_Magasin = LienSGBDM.SGBDM.Replicateur.CurrentService.NoMagasin;
                    TicketEpson.DebutTicket(ContexteMetier, this, OptionVente);
                    _Symbole = LienSGBDM.SGBDM.Magasins.GetByNo(OptionVente.No_Magasin).Monnaie.Symbole;
                    // Cloned so the changes below apply to a private writable copy rather than to
                    // the culture's own format object.
                    _NumberFormatInfo = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();

                }
                else
                {
                    TicketEpson.DebutTicket(ContexteMetier, this, OptionVente);
                    if (OptionVente.Devise == null)
                        _Symbole = OptionVente.SymboleMonnaies.Trim();
                    else
                        _Symbole = OptionVente.Devise.Symbole.Trim();

                    _NumberFormatInfo = (NumberFormatInfo)OptionVente.Culture.NumberFormat.Clone();
                }

                // Amounts then print with the chosen symbol, no thousands separator and
                // TailleDecimal decimals: with TailleDecimal = 2, 1234.5 becomes 1234.50 next to
                // the symbol, placed as the culture's currency pattern says.
                _NumberFormatInfo.CurrencySymbol = _Symbole.Trim();
                _NumberFormatInfo.CurrencyGroupSeparator = "";
                _NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
                #endregion

                #region InitializePort
                // Initialisation du ticket en mode Normal
                Command(CodePos.FontBNormal);
                #endregion

                #region TicketB

                // Ligne de séparation
                SeparateurTiketB();

                #region Entete

                DateTime? DateTicketDebut = DateTime.Now;
                // OptionVente is never null at this point, so this branch depends on LigVte;
                // without a sale line only the current date and time are printed.
                if ((OptionVente != null) && (LigVte != null))
                {
                    if (LigVte.DetVtes.Count > 0)
                        DateTicketDebut = LigVte.DetVtes[0].Heure;

                    // écriture des codes du ticket
                    Command(CodePos.Centrer);
                    // Argument order differs from placeholder order: V takes Code_Vendeur, M
                    // Code_Magasin, C Caisse, and D the N_Debit value formatted by PCode. These
                    // are followed by Date_Vte as a short date and the current time.
                    WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture, "V{4}M{0}C{1}D{3} {2:d} {5:t}",
                                    OptionVente.Code_Magasin,
                                    OptionVente.Caisse,
                                    OptionVente.Date_Vte,
                                    RepCommon.ProcedureFormatage.PCode(Parametre.CurrentUser.Params,
                                                                        null,
                                                                        Convert.ToInt64(LigVte.N_Debit)),
                                            OptionVente.Code_Vendeur,
                                             DateTime.Now));
                }
                else
                {
                    Command(CodePos.Centrer);
                    WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture, "{0:d} {0:t}", DateTime.Now));
                }

                #endregion
                #region Type réduction
                Command(CodePos.SautLigne);
                // The title is printed in double-size bold font A, then font B is restored so the
                // following lines keep the normal width.
                Command(CodePos.FontAGrasX2Y2);
                Command(CodePos.Centrer);
                WriteLn(ParamIDirect.OptionIDirect.TitreCP_Carte);
                Command(CodePos.FontBNormal);
                #endregion


                #region Montant reduction

                Command(CodePos.SautLigne);
                Command(CodePos.FontAGrasX2Y2);
                Command(CodePos.Centrer);
                // Uses the format prepared above, so the card value shows the sale's currency
                // symbol and decimal count.
                WriteLn(string.Format(_NumberFormatInfo, "{0:c}", CP_Carte.Valeur));
                Command(CodePos.FontBNormal);
                #endregion


                #region Date validité réduction
                Command(CodePos.SautLigne);
                // DateTime.MinValue in Date_Validite means no validity period, and the line is
                // left out.
                if (CP_Carte.Date_Validite != DateTime.MinValue)
                {
                    Command(CodePos.Centrer);
                    WriteLn(LoadPack.StringFormat("Valable du {0:d} au {1:d}", CP_Carte.Date_Depart, CP_Carte.Date_Validite));
                }
                #endregion
                #region Code retour
                Command(CodePos.Centrer);
                // The code is printed first as readable text through FormatageCodeBarre, then as a
                // barcode.
                WriteLn(LoadPack.StringFormat("Code de retour : {0}", FormatString.FormatageCodeBarre(CP_Carte.CodeBarre.Code)));
                PrintCodeBarre(CP_Carte.CodeBarre.Code);
                #endregion

                #region Séparation
                SeparateurTiketB();
                #endregion

                #region Message de fin de ticket / Map
                // Skipped when the configured message is the empty string; otherwise
                // _printMessageB prints it line by line.
                if (ParamIDirect.OptionIDirect.MessageDeFinDeTicketCP_Carte != "")
                {
                    _printMessageB(ParamIDirect.OptionIDirect.MessageDeFinDeTicketCP_Carte);
                }
                #endregion


                #endregion

                #region Pied de Ticket

                Command(CodePos.SautLigne);
                // FinTicket receives the same OptionVente used for the header, including the one
                // built above when none was passed.
                TicketEpson.FinTicket(ContexteMetier, this, OptionVente);
                #endregion

            #region CutAndClose
                CutTicket();
                #endregion
            }
            finally
            {
                Close();
            }
        }

        #endregion

        #region PrintInfoArt

        private void PrintInfoArt(int decalage, int MargeDroite, string libMarqueRFS,
                    string cat1, string cat2, string cat3, string cat4)
        {
            // The needed width is the five labels, the indent and the four separating spaces. For
            // example, labels of 10, 8, 8, 6 and 6 with decalage 2 give 44. With PoliceB = 42 and
            // MargeDroite = 2 that exceeds 40, so NbRejet = 44 - 42 + 2 + 1 = 5.
            int longueur = libMarqueRFS.Length + cat1.Length + cat2.Length + cat3.Length + cat4.Length + decalage + 4;
            if (longueur > ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - MargeDroite)
            {
                int NbRejet = longueur - ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB + MargeDroite + 1;
                TronqueLibelles(NbRejet, ref libMarqueRFS, ref cat1, ref cat2, ref cat3, ref cat4);
            }
            // Styling comes after truncation, so it applies to the shortened labels.
            libMarqueRFS = FormatString.StylePrenom(libMarqueRFS);
            cat1 = FormatString.StylePrenom(cat1);
            cat2 = FormatString.StylePrenom(cat2);
            cat3 = FormatString.StylePrenom(cat3);
            cat4 = FormatString.StylePrenom(cat4);

            WriteLn("".PadRight(decalage) + libMarqueRFS + " " + cat1 + " " + cat2 + " " + cat3 + " " + cat4);
        }


        /// <summary>
        /// Each pass of the loop asks for one character from the brand label, then one from each
        /// category. The first category trimmed is a longest one (ties go to the later one), and
        /// the other three follow in a fixed order. Every tronque call after restant reaches zero
        /// does nothing, so a pass can stop part way.
        /// </summary>
        private void TronqueLibelles(int nb, ref string libMarqueRFS,
            ref string cat1, ref string cat2, ref string cat3, ref string cat4)
        {
            int restant = nb;
            while (restant > 0)
            {
                restant -= tronque(ref libMarqueRFS, restant);

                if (cat1.Length > cat2.Length)
                {
                    if (cat1.Length > cat3.Length)
                    {
                        if (cat1.Length > cat4.Length)
                        {
                            restant -= tronque(ref cat1, restant);
                            restant -= tronque(ref cat4, restant);
                        }
                        else
                        {
                            restant -= tronque(ref cat4, restant);
                            restant -= tronque(ref cat1, restant);
                        }
                        restant -= tronque(ref cat2, restant);
                        restant -= tronque(ref cat3, restant);
                    }
                    else
                    {
                        if (cat3.Length > cat4.Length)
                        {
                            restant -= tronque(ref cat3, restant);
                            restant -= tronque(ref cat4, restant);
                        }
                        else
                        {
                            restant -= tronque(ref cat4, restant);
                            restant -= tronque(ref cat3, restant);
                        }
                        restant -= tronque(ref cat1, restant);
                        restant -= tronque(ref cat2, restant);
                    }
                }
                else
                {
                    if (cat2.Length > cat3.Length)
                    {
                        if (cat2.Length > cat4.Length)
                        {
                            restant -= tronque(ref cat2, restant);
                            restant -= tronque(ref cat4, restant);
                        }
                        else
                        {
                            restant -= tronque(ref cat4, restant);
                            restant -= tronque(ref cat2, restant);
                        }
                        restant -= tronque(ref cat1, restant);
                        restant -= tronque(ref cat3, restant);
                    }
                    else
                    {

                        if (cat3.Length > cat4.Length)
                        {
                            restant -= tronque(ref cat3, restant);
                            restant -= tronque(ref cat4, restant);
                        }
                        else
                        {
                            restant -= tronque(ref cat4, restant);
                            restant -= tronque(ref cat3, restant);
                        }
                        restant -= tronque(ref cat1, restant);
                        restant -= tronque(ref cat2, restant);
                    }
                }
            }
        }

        /// <summary>
        /// Asks tronqueLib for one character whatever restant is, and returns the net number of
        /// characters saved.
        /// </summary>
        int tronque(ref string chaine, int restant)
        {
            if (restant > 0)
                return tronqueLib(ref chaine, 1);
            else
                return 0;
        }
        /// <summary>
        /// When longueur + 2 is below the length, longueur + 1 characters are dropped and a dot is
        /// added, a net saving of longueur: Chaussure (9) becomes Chaussu. (8) and 1 is returned.
        /// Otherwise a label of 2 or more becomes its first two characters plus a dot and the
        /// return is length - 3: Sac gives Sa. and 0, AB gives AB. and -1. Labels of 0 or 1
        /// characters are left as they are.
        /// </summary>
        int tronqueLib(ref string lib, int longueur)
        {
            if (longueur > 0)
            {
                if (longueur + 2 < lib.Length)
                {
                    lib = lib.Substring(0, lib.Length - longueur - 1);
                    lib = lib + ".";
                    return longueur;

                }
                else
                    if (lib.Length > 1)
                    {
                        int Coupe = lib.Length;
                        lib = lib.Substring(0, 2);
                        lib = lib + ".";
                        return Coupe - 3;
                    }
                    else return 0;
            }
            else return 0;
        }
        #endregion

        #region _printMessageB

        private void _printMessageB(string message)
        {
            // Splits on '\n' only and sends Centrer before each line, so every line of the message
            // is centred.
            foreach (string Message in message.Split('\n'))
            {
                Command(CodePos.Centrer);
                WriteLn(Message);
            }
        }

        #endregion
        #endregion 
    }
    #endregion
}
