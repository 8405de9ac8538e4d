/*
 * Prints a sale on the receipt roll in font B, either from a MetierDebit or, by the older path,
 * from a TLigVte with its OptionVente. Both paths check the port before opening it and send the
 * same setup commands. They print a header, a ticket-id line, item lines, ticket discounts as
 * negative amounts, a bar and the total, then the payments and the loyalty member if any. The port
 * is closed in a finally block.
 */
using System;
using System.Collections.Generic;
using Port;
using GestionBase.ClassWrite;
using RepGestionBase;
using TemplateObjet.API;
using RepCommon;
using ImpressionDirect.BandeCaisse;
using Parametre;
using LoadResources;
using TypeRegl = RepCommon.ComportementReglement;
using ComportementRegl = RepCommon.ComportementReglement;
using logger;

namespace ImpressionDirect.BandeCaisse
{
    /// <summary>
    /// Classe pour éditer un ticket de caisse 
    /// </summary>
    public class BandeCaisseEpson : BCaisseEpson, IEditPort
    {
        #region Constructeur
        /// <summary>
        /// Constructeur par défaut pour construire la classe
        /// </summary>
        public BandeCaisseEpson()
        {
        }
        #endregion


        #region Méthodes
        /// <summary>
        /// Imprimer sur le port défini
        /// </summary>
        public void Print(ContexteMetier ContexteMetier, params Object[] donnees)
        {
            // Dispatch depends on the runtime type of the first item. A TLigVte takes the legacy
            // path and needs an OptionVente in donnees[1]. Anything else is cast to MetierDebit
            // and throws InvalidCastException if it is not one.
            if (donnees[0] is TLigVte)
                _Print(ContexteMetier, (TLigVte)donnees[0], (OptionVente)donnees[1]);
            else
                _Print(ContexteMetier, (evroBex.MetierDebit)donnees[0]);
        }

        private void _Print(ContexteMetier ContexteMetier, evroBex.MetierDebit MetierDebit)
        {
            // The port check runs before the try, so a missing port throws without Open or Close
            // being called.
            if (IsPort() == false)
                throw new UEG_Exception(150994989, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));


            try
            {
                Open();
                evroBex.MetierJourneeVente jvBase = MetierDebit.MetierJourneeVente;

                // Every printout in this folder uses the same setup order: InitPrint, code page,
                // SelectBandeCaisse, FontBNormal, then the dated header.
                Command(CodePos.InitPrint);
                CommandCodePage();


                // Passage en police B
                Command(CodePos.SelectBandeCaisse);
                Command(CodePos.FontBNormal);

                // The ticket-id line that follows takes store, till, sale date, formatted debit
                // number and cashier code, and prints them as V{cashier}M{store}C{till}D{debit}
                // {date}.
                DebutActionBandeB();
                // Information sur le N° ticket
                WriteLn(LoadPack.StringFormat("V{4}M{0}C{1}D{3} {2:d}", jvBase.GetCodeMagasin(), jvBase.GetEntVteCaisse(), jvBase.GetEntVteDateVte(),
                    ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, MetierDebit.GetLigVteNDebit()), MetierDebit.GetCaissier().Code_Vendeur));

                Command(CodePos.SautLigne);

                // The total starts at zero, adds each item's PVT and subtracts each ticket
                // discount. Payments printed later never change it.
                decimal total = default(decimal);
                foreach (evroBex.MetierDebit.DetVte det in MetierDebit.GetDetVtes())
                {
                    // Si prix remisé alors on affiche la remise
                    if (det.QT_Vte * det.PV > det.PVT)
                    {
                        // A line counts as discounted when quantity times unit price exceeds its
                        // total. For example, QT 2, PV 10.00 and PVT 18.00 prints "S" plus the
                        // description with 18.00, then an indented "10.00 x 2".
                        WriteSommeBandeCaisseB(LoadPack.StringFormat("S{0}", det.FormatDescriptif()), det.PVT);
                    }
                    else
                    {
                        WriteSommeBandeCaisseB(det.FormatDescriptif(), det.PVT);
                    }
                    // Si une remise ou une quantité ou qte occultée
                    if (det.QT_Vte * det.PV > det.PVT || det.QT_Vte != 1 || det.SystemeMetrique != SystemeMetrique.Unit)
                    {
                        // The indented line also appears for any quantity other than 1 or any
                        // non-unit measure, so a plain single unit takes one line.
                        SystemeMetrique unite = det.SystemeMetrique;
                        int taille = det.TailleEnVente;
                        WriteDecaleBandeCaisseB(string.Format("{0:f} x {1}", det.PV, ConvertionMetrique.AfficheQte(unite, det.QT_Vte, taille)));
                    }

                    // Totalisation
                    total += det.PVT;
                }

                // On gère les remises sur le ticket 
                foreach (evroBex.MetierDebit.ModReg mod in MetierDebit.GetRemises())
                {
                    // Discounts are subtracted from the running total and printed negated above
                    // the TOTAL line.
                    total -= mod.Rg;
                    WriteSommeBandeCaisseB(FormatString.Style(mod.LibelleCourtReg), -mod.Rg);
                }



                BarTotalisationBandeCaisseB();
                WriteSommeBandeCaisseB(LoadPack.Translate("TOTAL"), total);

                // On gère les modes de règlements   pas les remises en euros car deja positionné comme negative
                foreach (evroBex.MetierDebit.ModReg mod in MetierDebit.GetNotRemises())
                {
                    // Each payment prints its label and amount. An indented date follows when bit
                    // 64 of ComportementReglement is set, and the sale label follows when the type
                    // is AVOIR.
                    WriteSommeBandeCaisseB(FormatString.Style(mod.LibelleCourtReg), mod.Rg);


                    // Si différé
                    if ((((int)mod.ComportementReglement) & 64) != 0)
                        WriteDecaleBandeCaisseB(string.Format("{0:d}", mod.Date_Dif));

                    // Si type mode de règlement avoir
                    if (mod.TypeReglement == TypeRegl.AVOIR)
                        WriteDecaleBandeCaisseB(MetierDebit.GetLigVteLibelle());
                }
                // Gestion des messages pour la carte de fidélité

                if (MetierDebit.IsMembre() == true)
                {

                    // The identifier is upper-cased and joined to the formatted name by a space.
                    // Trim removes the surplus space when either part is blank.
                    string membre = MetierDebit.MetierCarteClient.GetMembreIdent().ToUpper() + " " + ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, MetierDebit.MetierCarteClient.GetMembreNom(), MetierDebit.MetierCarteClient.GetMembrePrenom());
                    WriteLn(membre.Trim());
                }

                // SelectTicket closes the sequence opened by SelectBandeCaisse. It sits inside the
                // try, so it is skipped if an earlier write throws, while Close still runs.
                Command(CodePos.SautLigne);
                Command(CodePos.SelectTicket);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Legacy TLigVte path with the same layout. It reads items and payments from the TLigVte
        /// collections and leaves out entries whose Quarantaine is Supprimer.
        /// </summary>
        [Obsolete]
        private void _Print(ContexteMetier ContexteMetier, TLigVte LigVte, OptionVente OptionVente)
        {
            if (IsPort() == false)
                throw new UEG_Exception(150994989, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));


            try
            {
                Open();


                Command(CodePos.InitPrint);
                CommandCodePage();


                // Passage en police B
                Command(CodePos.SelectBandeCaisse);
                Command(CodePos.FontBNormal);

                DebutActionBandeB();

                // Information sur le N° ticket
                WriteLn(LoadPack.StringFormat("V{4}M{0}C{1}D{3} {2:d}",
                    OptionVente.Code_Magasin, OptionVente.Caisse, OptionVente.Date_Vte, ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, System.Convert.ToInt64(LigVte.N_Debit)),LigVte.Vendeur.Code_Vendeur));

                Command(CodePos.SautLigne);

                decimal total = default(decimal);
                foreach (TDetVte det in LigVte.DetVtes)
                {
                    // Deleted items are left out of both the printout and the total.
                    if (det.Quarantaine != TypeQuarantaine.Supprimer)
                    {
                        // Si prix remisé alors on affiche la remise
                        if (det.QT_Vte * det.PV > det.PVT)
                            WriteSommeBandeCaisseB(LoadPack.StringFormat("S{0}", ParamIDirect.ReturnLibelleArticle(det)), det.PVT);
                        else
                            WriteSommeBandeCaisseB(ParamIDirect.ReturnLibelleArticle(det), det.PVT);
                        // Si une remise ou une quantité ou qte occultée
                        if (det.QT_Vte * det.PV > det.PVT || det.QT_Vte != 1 || (det.Critmod.ReadOk() && det.Critmod.Modele.Unite != SystemeMetrique.Unit))
                        {
                            // Without a readable Critmod, the quantity is shown as plain units
                            // with size 1.
                            SystemeMetrique unite = SystemeMetrique.Unit;
                            int taille = 1;
                            if (det.Critmod.ReadOk())
                            {
                                unite = det.Critmod.Modele.Unite;
                                taille = det.Critmod.Modele.TailleEnVente;
                            }
                            // Only the unit price goes through OptionVente.ToConvert. PVT amounts
                            // and the total are printed as stored.
                            WriteDecaleBandeCaisseB(string.Format("{0:f} x {1}", OptionVente.ToConvert(det.PV), ConvertionMetrique.AfficheQte(unite, det.QT_Vte, taille)));
                        }

                        // Totalisation
                        total += det.PVT;
                    }
                }


                // On gère les remises sur le ticket 
                List<TModReg> remises = LigVte.ModRegs.RechercherRemises(false);
                // The remises list starts with the discounts from RechercherRemises(false) and
                // later also collects client credits, so the payment loop can skip every entry it
                // holds.
                foreach (TModReg mod in remises)
                {
                    total -= mod.Rg;
                    WriteSommeBandeCaisseB(FormatString.Style(mod.Reglement.LibelleCourt), -mod.Rg);
                }

                // On prend en compte que les avoirs clients si on active les remises clients
                if (Parametre.CurrentUser.Params.Comportement.RbRemise && Parametre.CurrentUser.Params.Comportement.DateDActivation.Date <= OptionVente.Date_Vte.Date)
                {


                    // On s'occupe des reduction de type remise client ( Avoir client )
                    foreach (TModReg mod in LigVte.ModRegs)
                    {
                        // A client credit is counted only when RbRemise is on, the activation date
                        // is on or before the sale date, its CodeAvoir bits equal mrAvoirClient
                        // and its Quarantaine is the default value. It is then subtracted and
                        // printed like a discount.
                        if ((mod.Reglement.ComportementReglement & ComportementRegl.CodeAvoir) == ComportementRegl.mrAvoirClient && mod.Quarantaine == default(TypeQuarantaine))
                        {
                            total -= mod.Rg;
                            WriteSommeBandeCaisseB(FormatString.Style(mod.Reglement.LibelleCourt), -mod.Rg);
                            remises.Add(mod);

                        }
                    }
                }

                BarTotalisationBandeCaisseB();
                WriteSommeBandeCaisseB(LoadPack.Translate("TOTAL"), total);

                // On gère les modes de règlements   pas les remises en euros car deja positionné comme negative
                foreach (TModReg mod in LigVte.ModRegs)
                {
                    // A payment is printed only if it is not Supprimer and IndexOf does not find
                    // it in remises. A date line follows when ModifDiffre is fully set, and the
                    // sale label follows when the type bits equal mrAvoir.
                    if (mod.Quarantaine != TypeQuarantaine.Supprimer)
                    {
                        // On affiche que pas les remises
                        if (remises.IndexOf(mod) < 0)
                        {
                            WriteSommeBandeCaisseB(FormatString.Style(mod.Reglement.LibelleCourt), mod.Rg);

                            // Si différé
                            if ((mod.Reglement.ComportementReglement & ComportementRegl.ModifDiffre) == ComportementRegl.ModifDiffre)
                                WriteDecaleBandeCaisseB(string.Format("{0:d}", mod.Date_Dif));

                            // Si type mode de règlement avoir
                            if ((mod.Reglement.ComportementReglement & ComportementRegl.TypeReglement) == ComportementRegl.mrAvoir)
                                WriteDecaleBandeCaisseB(LigVte.Libelle);
                        }
                    }
                }


                // Gestion des messages pour la carte de fidélité
                if (LigVte.Carte != null && LigVte.Carte.Membre != null && LigVte.Carte.Membre.ReadOk() == true)
                {
                    // The member line prints only when the card and its member exist and the
                    // member reads successfully.
                    LMembre info = LigVte.Carte.Membre;
                    string membre = info.Ident.ToUpper() + " " + ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, info.Nom, info.Prenom);
                    WriteLn(membre.Trim());
                }

                Command(CodePos.SautLigne);
                Command(CodePos.SelectTicket);
            }
            finally
            {
                Close();
            }
        }
        #endregion
    }
}
