/*
 * Prints a prepaid card receipt whose data comes from an evroBex.MetierCPCarte, an
 * evroBex.MetierDebit and sale options passed through Print. _Print checks and opens the port,
 * prepares a currency format and writes the header with TicketEpson.DebutTicket. It then prints a
 * code line, the card title, the card value in double-size bold, an optional validity period, the
 * return code as text and barcode, an optional closing message and the TicketEpson.FinTicket
 * footer. Finally it cuts the paper and closes the port in a finally block. PrintInfoArt,
 * TronqueLibelles, tronque and tronqueLib fit a brand label and four category labels onto one
 * font-B line.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Globalization;
using System.Xml.Serialization;


using TemplateObjet.API;
using logger;
using Port;
using GestionBase.ClassWrite;
using Parametrage;
using LoadResources;


namespace ImpressionDirect.Ticket
{
    #region TicketCartePrePayerNF525


    public class TicketCartePrePayerNF525 : TEpson, IEditPort
    {

        #region Constantes

        private const string NameFile = "Buffer Ticket.INT";

        #endregion

        #region Attributs

        private TemplateObjet.ProgressTraitment _Traitement = null;

        #endregion

        // Constructeur
        #region TicketCartePrePayerNF525

        public TicketCartePrePayerNF525()
        {
        }
        #endregion

        
        #region Méthodes

        #region Print

        /// <summary>
        /// donnees must carry a MetierCPCarte, a MetierDebit and an OptionVente in that order. A
        /// wrong type throws InvalidCastException, fewer than three items throw
        /// IndexOutOfRangeException, and null items are passed on.
        /// </summary>
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier, (evroBex.MetierCPCarte)donnees[0],
                                            (evroBex.MetierDebit)donnees[1],
                                            (OptionVente)donnees[2]);
        }
        private void _Print(RepGestionBase.ContexteMetier ContexteMetier, evroBex.MetierCPCarte MetierCPCarte,
                                                       evroBex.MetierDebit MetierDebit,
                                       OptionVente OptionVente)
        {
            // The port check comes before the try, so an unavailable port throws UEG_Exception
            // without touching Close.
            if (!IsPort())
            {
                throw new UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }

            try
            {
                #region ouvrirPortTicket
                // Opening inside the try means Close runs even if Open itself fails.
                Open();
                #endregion

                #region RecuperationParam

                // When no options are given, a new OptionVente is made for the current service's
                // shop and takes that shop's currency symbol and the current culture's number
                // format. Given options supply the symbol from Devise, or from SymboleMonnaies
                // when Devise is null, and the format from their Culture. Both branches print the
                // header through DebutTicket first.
                if (OptionVente == null)
                {
                    OptionVente = new OptionVente();
                    OptionVente.No_Magasin = LienSGBDM.SGBDM.Replicateur.CurrentService.NoMagasin;
                    TicketEpson.DebutTicket(ContexteMetier, this, OptionVente);
                    _Symbole = LienSGBDM.SGBDM.Magasins.GetByNo(OptionVente.No_Magasin).Monnaie.Symbole;
                    _NumberFormatInfo = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();

                }
                else
                {
                    TicketEpson.DebutTicket(ContexteMetier, this, OptionVente);
                    if (OptionVente.Devise == null)
                        _Symbole = OptionVente.SymboleMonnaies.Trim();
                    else
                        _Symbole = OptionVente.Devise.Symbole.Trim();

                    // Clone gives a writable copy, so the settings below do not alter the
                    // culture's own number format.
                    _NumberFormatInfo = (NumberFormatInfo)OptionVente.Culture.NumberFormat.Clone();
                }

                // No group separator and TailleDecimal decimals: with TailleDecimal = 3, a value
                // of 20 prints with three decimals (20.000 in a culture with a dot separator),
                // with the symbol placed by the culture's currency pattern.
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
                // The code line needs MetierDebit; without it only the current date and time are
                // printed, centred.
                if (MetierDebit != null)
                {
                    List<evroBex.MetierDebit.DetVte> Valeurs = MetierDebit.GetDetVtes();
                    if (Valeurs.Count > 0)
                        DateTicketDebut = Valeurs[0].Heure;

                    // écriture des codes du ticket
                    Command(CodePos.Centrer);
                    // Placeholders are not in argument order: V takes GetCaissier().Code_Vendeur,
                    // M GetCodeMagasin(), C GetEntVteCaisse(), and D the GetLigVteNDebit() value
                    // formatted by PCode. These are followed by GetEntVteDateVte() as a short date
                    // and the current time.
                    WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture, "V{4}M{0}C{1}D{3} {2:d} {5:t}",
                                    MetierDebit.MetierJourneeVente.GetCodeMagasin(),
                                    MetierDebit.MetierJourneeVente.GetEntVteCaisse(),
                                    MetierDebit.MetierJourneeVente.GetEntVteDateVte(),
                                    RepCommon.ProcedureFormatage.PCode(Parametre.CurrentUser.Params,
                                                                        null,
                                                                        Convert.ToInt64(MetierDebit.GetLigVteNDebit())),
                                            MetierDebit.GetCaissier().Code_Vendeur,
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
                // The title is printed in double-size bold font A, centred, then font B is
                // restored so later lines keep the normal width.
                Command(CodePos.FontAGrasX2Y2);
                Command(CodePos.Centrer);
                WriteLn(ParamIDirect.OptionIDirect.TitreCP_Carte);
                Command(CodePos.FontBNormal);
                #endregion


                #region Montant reduction

                Command(CodePos.SautLigne);
                Command(CodePos.FontAGrasX2Y2);
                Command(CodePos.Centrer);
                // The card value goes through the format prepared above, so it shows the chosen
                // symbol and decimal count.
                WriteLn(string.Format(_NumberFormatInfo, "{0:c}", MetierCPCarte.GetCPCarteValeur()));
                Command(CodePos.FontBNormal);
                #endregion


                #region Date validité réduction
                Command(CodePos.SautLigne);
                // The validity line prints only when GetCPCarteDateValidite() has a value, which
                // is then read through .Value.
                if (MetierCPCarte.GetCPCarteDateValidite().HasValue)
                {
                    Command(CodePos.Centrer);
                    WriteLn(LoadPack.StringFormat("Valable du {0:d} au {1:d}", MetierCPCarte.GetCPCarteDateDepart(), MetierCPCarte.GetCPCarteDateValidite().Value));
                }
                #endregion
                #region Code retour
                Command(CodePos.Centrer);
                // The same code is printed as readable text through FormatageCodeBarre and then as
                // a barcode.
                WriteLn(LoadPack.StringFormat("Code de retour : {0}", FormatString.FormatageCodeBarre(MetierCPCarte.GetCodeCode())));
                PrintCodeBarre(MetierCPCarte.GetCodeCode());
                #endregion

                #region Séparation
                SeparateurTiketB();
                #endregion

                #region Message de fin de ticket / Map
                // The message is printed only when it is not the empty string, one centred line
                // per '\n'-separated part.
                if (ParamIDirect.OptionIDirect.MessageDeFinDeTicketCP_Carte != "")
                {
                    _printMessageB(ParamIDirect.OptionIDirect.MessageDeFinDeTicketCP_Carte);
                }
                #endregion


                #endregion

                #region Pied de Ticket

                Command(CodePos.SautLigne);
                // FinTicket receives the OptionVente used for the header, including one built
                // above when none was passed.
                TicketEpson.FinTicket(ContexteMetier, this, OptionVente);
                #endregion

            #region CutAndClose
                // The cut is sent before the Close in the finally, while the port is still open.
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
            // The needed width counts the five labels, the indent and four separating spaces. For
            // example, labels of 12, 9, 7, 7 and 5 with decalage 4 give 48. With PoliceB = 42 and
            // MargeDroite = 0 that exceeds 42, so NbRejet = 48 - 42 + 0 + 1 = 7.
            int longueur = libMarqueRFS.Length + cat1.Length + cat2.Length + cat3.Length + cat4.Length + decalage + 4;
            if (longueur > ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - MargeDroite)
            {
                int NbRejet = longueur - ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB + MargeDroite + 1;
                TronqueLibelles(NbRejet, ref libMarqueRFS, ref cat1, ref cat2, ref cat3, ref cat4);
            }
            // Styling runs after truncation, on the shortened labels.
            libMarqueRFS = FormatString.StylePrenom(libMarqueRFS);
            cat1 = FormatString.StylePrenom(cat1);
            cat2 = FormatString.StylePrenom(cat2);
            cat3 = FormatString.StylePrenom(cat3);
            cat4 = FormatString.StylePrenom(cat4);

            // The labels are joined by single spaces after decalage spaces of indent, so empty
            // categories still add their space.
            WriteLn("".PadRight(decalage) + libMarqueRFS + " " + cat1 + " " + cat2 + " " + cat3 + " " + cat4);
        }


        /// <summary>
        /// restant counts characters still to remove. Each pass takes one from libMarqueRFS, then
        /// one from a longest category (the later one on ties) and one from each of the other three
        /// in a fixed order. Once restant reaches zero, the remaining tronque calls in the pass
        /// return 0.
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
        /// One character is requested whatever restant holds; the result is the net shortening
        /// reported by tronqueLib.
        /// </summary>
        int tronque(ref string chaine, int restant)
        {
            if (restant > 0)
                return tronqueLib(ref chaine, 1);
            else
                return 0;
        }
        /// <summary>
        /// If longueur + 2 is less than the length, the label loses longueur + 1 characters and
        /// gains a dot, net longueur: Pantalon (8) becomes Pantal. (7), returning 1. Otherwise a
        /// label of 2 or more characters is cut to two plus a dot, returning length - 3: Top gives
        /// To. and 0, AB gives AB. and -1. Labels shorter than 2 are unchanged and give 0.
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
            // Only '\n' splits lines; Centrer is sent again before each line so each one is
            // centred.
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
