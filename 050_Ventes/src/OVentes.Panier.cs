/*
 * Classifies the lines of the current basket (_DebitEncours) against a card's allowed codes,
 * sub-families and gift table. It also changes the quantity or markdown of the selected grid line,
 * turns scanned or typed search text into articles, payments, clients, vendors or actions, and
 * parks a non-empty basket as pending for a vendor. Search runs asynchronously through
 * QueVeuxTuTA: its completion handler opens an ambiguity picker, sends a single hit to the private
 * Add dispatcher, or reports barcode errors. Most line changes end with the same sequence:
 * _Promo.ValidePromo, then _CalCulCarte, then a redisplay. Quantity and markdown changes act on
 * the row selected in ListDetvte and do nothing when no row is selected.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvSaisie;
using GestionBase;
using RepCommon;
using GestionBase.ClassWrite;
using Listes;
using torbeZo;
using MelnoBex;
using norteRo;
using Parametre;
using GestionVteBis.Cartepaiement;
using AvSaisie.Lieur;
using IOLicence;
using AvControl;
using AvForm;
using logger;
using DesignProgress;
using RepMetier;
using LectureCodeBarres;
using RepGestionBase.Utilitaire.MessageLog;
using GestionVte.Lot.GestionPromo;
using TemplateObjet.API;
using LienSGBDM;
using evroBex;
using TemplateObjet;

namespace Ventes
{
    #region collecteur de panier
    /// <summary>
    /// Gestion des ventes pour collecteur de panier
    /// </summary>
    public partial class OVentes : IOVentes
    {
        #region Compte carte

        /// <summary>
        /// Marks each not-yet-classified basket line as allowed or forbidden to trigger a card
        /// gift, and sets its gift amount (MontantCadeaux) and selector index (TypeMC). Listecode
        /// and ListeSFam are allowed article codes and sub-family numbers, and ListeSA maps an
        /// article code to its gift entry. A null list disables that check. After the pass,
        /// promotions are revalidated and the card totals recomputed.
        /// </summary>
        private void _ListeControleCarte(List<string> Listecode, List<string> ListeSFam,Dictionary<string, TypeSA> ListeSA)
        {
            // c is the same object as InfoVente.Carte.TypeCarte; both spellings are used below.
            var c = InfoVente.Carte.TypeCarte;
            foreach (TDetVte l in _DebitEncours.DetVtes)
            {
                // Only lines still at the default card option and not in the Option quarantine are
                // handled, so lines classified by an earlier call keep their option and gift
                // amount.
                if (l.OptionCarte == default(TDetVte.TOptionCarte) && l.Quarantaine != TypeQuarantaine.Option)
                {
                    // Code-less items with a sub-family are left for the sub-family pass.
                    if (Listecode != null && ListeSFam == null && (l.Code == null || l.Code == "" || l.Code == "%nil%") && l.No_Sous_Famille != "%nil%")
                        continue;
                    // s starts true, so when the card applies no filter (the test below is false),
                    // every handled line is allowed and only the gift lookup decides its amount.
                    TypeSA cadeau = null;
                    bool s = true;
                    // Filtering applies when the card option has Filtre set, or when the card is a
                    // fidelity card whose advantage is the seasonal card with article control.
                    if (c.OptionCarte.Filtre || (InfoVente.Carte.TypeCarte.OptionCarte is TFidelite && ((TFidelite)InfoVente.Carte.TypeCarte.OptionCarte).Avantage == Avantage.CarteSaisonAvecControleArticle))
                    {
                        // "%nil%" and "" both mean the line has no article code. A coded line
                        // whose article cannot be read is forbidden, unless the card's ArtErr
                        // option accepts unknown articles.
                        if (l.Code != "" && l.Code != "%nil%" && l.Article.ReadOk() == false)
                        {
                            if (c.OptionCarte.ArtErr == false)
                            {
                                s = false;
                            }
                        }
                        else if (l.Code != "" && l.Code != "%nil%")
                        {
                            // Codes are compared without leading zeros or surrounding blanks, so
                            // "000123" on the line matches "123" in Listecode and in ListeSA.
                            string a = l.Code.TrimStart('0').Trim();
                            // The gift lookup below is independent of this test, so a code can
                            // find a gift entry even when it is not in Listecode. The line is then
                            // still forbidden, and its amount is cleared in the else branch.
                            if (Listecode != null && Listecode.IndexOf(a) < 0)
                            {
                                s = false;
                            }
                            if (ListeSA != null && ListeSA.ContainsKey(a))
                            {
                                cadeau = ListeSA[a];
                            }
                        }
                        else if (ListeSFam != null && ListeSFam.IndexOf(l.No_Sous_Famille.TrimStart('0').Trim()) < 0)
                        {
                            s = false;
                        }

                    }
                    // An allowed line has three outcomes. A gift with type -1 takes its own Donnee
                    // as the amount. A gift with a selector index takes the amount of that card
                    // selector, but only when the selector is of the Commercial or Cadeaux kind.
                    // No gift clears the amount and sets TypeMC to -1.
                    if (s)
                    {
                        l.OptionCarte = TDetVte.TOptionCarte.autoriseLeDéclenchementDUnCadeauSurLigne;
                        if (cadeau != null)
                        {
                            // Any other type value is read as an index into Selecteurs. A selector
                            // of another kind leaves the line's previous MontantCadeaux and TypeMC
                            // untouched.
                            if (cadeau.type == -1)
                            {
                                l.MontantCadeaux = cadeau.Donnee;
                                l.TypeMC = -1;

                            }
                            else if (InfoVente.Carte.TypeCarte.Selecteurs[cadeau.type].Type == TypeSelecteur.Commercial)
                            {
                                l.MontantCadeaux = InfoVente.Carte.TypeCarte.Selecteurs[cadeau.type].Donnee;
                                l.TypeMC = cadeau.type;
                            }
                            else if (InfoVente.Carte.TypeCarte.Selecteurs[cadeau.type].Type == TypeSelecteur.Cadeaux)
                            {
                                l.MontantCadeaux = InfoVente.Carte.TypeCarte.Selecteurs[cadeau.type].Donnee;
                                l.TypeMC = cadeau.type;
                            }
                        }
                        else
                        {
                            l.TypeMC = -1;
                            l.MontantCadeaux = 0;
                        }
                    }
                    else
                    {
                        //si l'article n'est pas compris
                        l.OptionCarte = TDetVte.TOptionCarte.interdisLeDéclenchementDUnCadeauSurLigne;
                        // A forbidden line always ends with a zero amount and no selector (-1),
                        // whatever gift entry was found.
                        l.MontantCadeaux = 0;
                        l.TypeMC = -1;
                    }
                }
            }
            _Promo.ValidePromo();
            _CalCulCarte();
        }

        /// <summary>
        /// Recomputes the card advantages on the current basket with the store, sale date,
        /// ReglementRF and the user's decimal size, then refreshes the HTML information panel. When
        /// ActionModification is false, nothing is recomputed or refreshed.
        /// </summary>
        private void _CalCulCarte()
        {
            if (ActionModification)
            {
                _DebitEncours.CalCulCarte(InfoVente.Carte, InfoVente.No_Magasin, InfoVente.Date_Vte, InfoVente.ReglementRF, Parametre.Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                InformationHtml();
            }
        }

        /// <summary>
        /// Returns false when there is no current basket; otherwise it returns the basket's own
        /// bonus result.
        /// </summary>
        private bool _ReturnCalCulBonus()
        {
            return _DebitEncours != null && _DebitEncours.ReturnCalCulBonus();
        }

        #endregion

        #region Modification

        /// <summary>
        /// Sets the quantity of the selected basket line to facteur. The value replaces the
        /// quantity; it is not a multiplier. A positive value on an article with no remaining stock
        /// needs a user right first.
        /// </summary>
        public void ChangeFactorisation(int facteur)
        {
            Browse.BrowseClassWrites b = _FenetreVente.ListDetvte;
            if (b.SelectValide())
            {
                TDetVte d = (TDetVte)b.ChampDeReference;

                CSTRights cSTRights = CSTRights.InvalidRigthName;
                CSTRights cSTRights2 = CSTRights.InvalidRigthName;
                int idErrorStock = 0;


                //controle stock
                int qte = 1;
                // qte starts at 1, so the stock control only triggers for a readable, non-deleted
                // article that has an entry in _DicStock. Example: stock -2 and line quantity 1
                // give qte = -1, which triggers the control when facteur is 3.
                if (d.Article.ReadOk() && d.MAJ != OpMaj.Suppression && _DicStock.ContainsKey(d.Article.No_Interne))
                {
                    qte = _DicStock[d.Article.No_Interne] + d.QT_Vte;
                }
                // A facteur of zero or less never asks for the right, whatever the stock.
                if (qte <= 0 && facteur > 0)
                {
                    cSTRights = CSTRights.UnMarqueIndispoADposSansControleUnivers;
                    cSTRights2 = CSTRights.UnMarqueIndispoADpos;
                    idErrorStock = 0x0900005E;
                }

                if (idErrorStock != 0)
                {
                    MsgLogin msgLogin = new MsgLogin();
                    msgLogin.Caisse = InfoVente.Caisse;
                    msgLogin.CodeMagasin = InfoVente.Code_Magasin;
                    msgLogin.Date = InfoVente.Date_Vte;
                    msgLogin.Nofication = true;
                    // The change is handed to Autorisation as the _ChangeFactorisation callback,
                    // with d and facteur in that order. _CancelVente is the other callback. A
                    // false result shows the error on the search control and leaves the line
                    // unchanged.
                    if (!VBVerrou.Autorisation(cSTRights, cSTRights2, _FenetreVente.GetForm(), msgLogin, _ChangeFactorisation, _CancelVente, d, facteur))
                    {
                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, idErrorStock);
                        return;
                    }
                }
                else
                {
                    _ChangeFactorisation(d, facteur);
                }
            }
        }

        /// <summary>
        /// Callback form of the quantity change. Parametre[0] must be the TDetVte and Parametre[1]
        /// the boxed int, matching the arguments passed in ChangeFactorisation. After the change,
        /// promotions, card totals, the basket display and the customer display are refreshed, in
        /// that order.
        /// </summary>
        private void _ChangeFactorisation(params object[] Parametre)
        {
            TDetVte d = (TDetVte)Parametre[0];
            int facteur = (int)Parametre[1];
            d.QT_Vte = facteur;
            _Promo.ValidePromo();
            _CalCulCarte();
            AfficheDebit(_DebitEncours);
            this._AddAfficheur(d);
        }

        /// <summary>
        /// Donne le statut automatique d'une ligne de panier
        /// </summary>
        /// <param name="DetVte">Ligne de panier</param>
        private StatutVte AutoStatut(TDetVte DetVte)
        {
            // A line that had a markdown status before (OldStatutVte not Vente) gets that earlier
            // status back.
            if (DetVte.OldStatutVte != StatutVte.Vente)
            {
                return DetVte.OldStatutVte;
            }

            // A line still at plain Vente gets MarqueSol when the sale date falls inside the
            // user's sale period, bounds included, and MarqueUnivers otherwise. Any other current
            // status is kept.
            if (DetVte.Statut == StatutVte.Vente)
            {
                if (InfoVente.Date_Vte >= Parametre.Parametre.CurrentUser.Params.Comportement.DateDebutSolde &&
                    InfoVente.Date_Vte <= Parametre.Parametre.CurrentUser.Params.Comportement.DateFinSolde)
                {
                    return StatutVte.MarqueSol;
                }
                else
                {
                    return StatutVte.MarqueUnivers;
                }
            }
            return DetVte.Statut;
        }

        /// <summary>
        /// Applies a percentage markdown to the selected line. facteur is a whole percent, divided
        /// as a decimal so that 30 gives 0.30 rather than the 0 of integer division. The reduced
        /// price PVS is computed by Solde from the base price PV.
        /// </summary>
        public void ChangeSolde(int facteur, norteRo.QueVeuxTu.TAction Action)
        {
            Browse.BrowseClassWrites b = _FenetreVente.ListDetvte;
            if (b.SelectValide())
            {
                TDetVte d = (TDetVte)b.ChampDeReference;
                switch (Action)
                {
                    case norteRo.QueVeuxTu.TAction.SoldeMarqueIndispoAdp:
                        // For every action except SoldeDefectueux, facteur 0 cancels the markdown:
                        // PVS goes back to PV and the status back to Vente.
                        if (facteur == 0)
                        {
                            d.PVS = d.PV;
                            d.Statut = StatutVte.Vente;
                        }
                        else
                        {
                            d.PVS = Solde(d.PV, facteur / (decimal)100);
                            // Only this action derives the status through AutoStatut, so it can
                            // restore an earlier status or follow the sale period. The other
                            // actions set a fixed status.
                            d.Statut = AutoStatut(d);
                        }
                        break;
                    case norteRo.QueVeuxTu.TAction.SoldeMarqueIndispo:
                        if (facteur == 0)
                        {
                            d.PVS = d.PV;
                            d.Statut = StatutVte.Vente;
                        }
                        else
                        {
                            d.PVS = Solde(d.PV, facteur / (decimal)100);
                            d.Statut = StatutVte.MarqueUnivers;
                        }
                        break;
                    case norteRo.QueVeuxTu.TAction.SoldeDefectueux:
                        if (facteur == 0)
                        {
                            // For the defect action, facteur 0 only toggles the defect flag and
                            // leaves price and status as they were. A non-zero facteur reduces the
                            // price, sets MarqueUnivers and forces the flag on.
                            d.Defectueux = !d.Defectueux;
                        }
                        else
                        {
                            d.PVS = Solde(d.PV, facteur / (decimal)100);
                            d.Statut = StatutVte.MarqueUnivers;
                            d.Defectueux = true;
                        }
                        break;
                    case norteRo.QueVeuxTu.TAction.SoldeMarqueSol:
                        if (facteur == 0)
                        {
                            d.PVS = d.PV;
                            d.Statut = StatutVte.Vente;
                        }
                        else
                        {
                            d.PVS = Solde(d.PV, facteur / (decimal)100);
                            d.Statut = StatutVte.MarqueSol;
                        }
                        break;
                    case norteRo.QueVeuxTu.TAction.SoldeAutre:
                        if (facteur == 0)
                        {
                            d.PVS = d.PV;
                            d.Statut = StatutVte.Vente;
                        }
                        else
                        {
                            d.PVS = Solde(d.PV, facteur / (decimal)100);
                            d.Statut = StatutVte.MarqueSOL3;
                        }
                        break;
                    case norteRo.QueVeuxTu.TAction.SoldePrix:
                        if (facteur == 0)
                        {
                            d.PVS = d.PV;
                            d.Statut = StatutVte.Vente;
                        }
                        else
                        {
                            d.PVS = Solde(d.PV, facteur / (decimal)100);
                            d.Statut = StatutVte.MarqueUnivers;
                        }
                        break;
                    case norteRo.QueVeuxTu.TAction.SoldeGlobal:
                        if (facteur == 0)
                        {
                            d.PVS = d.PV;
                            d.Statut = StatutVte.Vente;
                        }
                        else
                        {
                            d.PVS = Solde(d.PV, facteur / (decimal)100);
                            d.Statut = StatutVte.MarqueUnivers;
                        }
                        break;
                }

                // Actions outside the cases above change nothing on the line but still go through
                // the promotion, card and display refresh.
                _Promo.ValidePromo();
                _CalCulCarte();
                AfficheDebit(_DebitEncours);
                _AddAfficheur(d);
            }
        }

        /// <summary>
        /// Looks up a payment method by its code on a background Traitment and, on success, adds a
        /// payment with the given amount and percentage. On error no payment is added here, and
        /// ExceptionHandled is left untouched.
        /// </summary>
        public void ChangeAutoReg(decimal montant, decimal Pourcentage, string CodeReg, norteRo.QueVeuxTu.TAction Action)
        {
            Traitment t = new Traitment();
            // Le règlement est cherché par son code (ReglementParType) ; les fonctions SQL Server d'un autre
            // produit (dbo.NoReglementDefaut, dbo.F_V_REGLEMENT) n'existent pas ici.
            ReglementParType Recherche = new ReglementParType { CodeReg = CodeReg, montant = montant, Pourcentage = Pourcentage, oVentes = this };
            t.TraitmentProc += Recherche.RechercheReglement;
            t.TraitmentComplete += delegate(Traitment Source, System.Exception Error, ref bool ExceptionHandled)
            {
                if (Error == null)
                {
                    // Recherche.no_reglement is read only after the background lookup has
                    // completed, which is why AddReglement sits in the completion handler.
                    AddReglement(Recherche.no_reglement, montant, Pourcentage);
                }
            };
            t.BeginExecute(_FenetreVente.GetForm());
        }

       

        #endregion

        #region Add


        /// <summary>
        /// Starts an asynchronous search for the typed or scanned text. The result is handled in
        /// _Traitment_TraitmentComplete_Add.
        /// </summary>
        public void Add(string Recherche,Control control,decimal p100 = 0)
        {
            QueVeuxTuTA queVeuxTu = new QueVeuxTuTA();
            queVeuxTu.No_Magasin = Convert.ToInt64(InfoVente.No_Magasin);
            // When a basket line with a readable model is selected, its unit system and size in
            // sale are passed as search context.
            if (_FenetreVente.ListDetvte.SelectValide())
            {
                TDetVte b = (TDetVte)_FenetreVente.ListDetvte.ChampDeReference;
                if (b.Critmod.ReadOk())
                {
                    queVeuxTu.SystemeMetrique = b.Critmod.Modele.Unite;
                    queVeuxTu.Taille = b.Critmod.Modele.TailleEnVente;
                }
            }
            queVeuxTu.ParamsPlug.AddRange( _CartePrePayee.ReturnParamPlug() );
            // Processes the pending window messages before the search starts, so keystrokes
            // already queued are handled first.
            SendKeys.Flush();
            // p100 travels with the query so the completion handler can hand it to Add. A non-zero
            // value there turns an article hit into a reporting-markdown promotion line.
            queVeuxTu.P100 = p100;
            queVeuxTu.Rechercher(control, _Traitment_TraitmentComplete_Add, Recherche);
        }

        /// <summary>
        /// Handles the search result. Several hits open a picker. One hit is added directly. No hit
        /// is reported as a barcode or unknown-text error, or is added as an unknown article when
        /// the action allows it. When Error is set, nothing is done, and the search control is not
        /// re-enabled here either.
        /// </summary>
        private void _Traitment_TraitmentComplete_Add(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                QueVeuxTuTA queVeuxTu = (QueVeuxTuTA)((ProgressTraitment)Source).ContextReturnData;
                // The progress window is closed before the picker is shown. The search field is
                // cleared, and the method returns without re-enabling the search control; the
                // picker's selection goes through Add with the same P100.
                if (queVeuxTu.Informations.Count > 1)
                {
                    Ambiguite ambiguite = new Ambiguite(queVeuxTu.Informations);
                    ambiguite.EventSelect += (sender, e)=> Add(e.Parametre, queVeuxTu.P100);
                    Source.CloseProgressWindow();
                    ambiguite.ShowOwned(_FenetreVente.GetForm());
                    _FenetreVente.ValeurRecherche = "";
                    return;
                }
                else if (queVeuxTu.Informations.Count == 1)
                {
                    Add(queVeuxTu.Informations[0], queVeuxTu.P100);
                    return;
                }
                else if ((queVeuxTu.Action & (QueVeuxTu.TAction.MouchardDiffusion | QueVeuxTu.TAction.MouchardPanier | QueVeuxTu.TAction.SmartPanier)) != 0 || queVeuxTu.Action == QueVeuxTu.TAction.ArticleMagasin)
                {
                    // With VerifeAlpha off, only numeric codes with a valid EAN-13 check digit
                    // become unknown articles, and other text is rejected. With it on, any
                    // non-numeric text is accepted as an unknown article.
                    if (!Parametre.Parametre.CurrentUser.Params.LocalComportement.ParamCodeBarres.VerifeAlpha)
                    {
                        if (queVeuxTu.ChampRecherche.IsNumeric())
                        {
                            if (!Ean13.VerificationKey(queVeuxTu.ChampRecherche))
                            {
                                // The error carries the check digit computed from every character
                                // but the last. It is shown in place of the digit that was read.
                                new VCtrlHotSpot(queVeuxTu._Control, new UEG_Error(0x09000010, Ean13.CalCulKey(queVeuxTu.ChampRecherche.Substring(0, queVeuxTu.ChampRecherche.Length - 1)).ToString()));
                            }
                            else
                            {
                                _CodeBarresInexistant(queVeuxTu);
                            }
                        }
                        else
                        {
                            new VCtrlHotSpot(queVeuxTu._Control, new UEG_Error(0x09000013, queVeuxTu.ChampRecherche.ToUpper()));
                        }
                    }
                    else if (queVeuxTu.ChampRecherche.IsNumeric())
                    {
                        if (!Ean13.VerificationKey(queVeuxTu.ChampRecherche))
                        {
                            new VCtrlHotSpot(queVeuxTu._Control, new UEG_Error(0x09000010, Ean13.CalCulKey(queVeuxTu.ChampRecherche.Substring(0, queVeuxTu.ChampRecherche.Length - 1)).ToString()));
                        }
                        else
                        {
                            _CodeBarresInexistant(queVeuxTu);
                        }
                    }
                    else
                    {
                        _CodeBarresInexistant(queVeuxTu);
                    }
                }
                else if (queVeuxTu.ChampRecherche.IsNumeric())
                {
                    if (!Ean13.VerificationKey(queVeuxTu.ChampRecherche))
                    {
                        new VCtrlHotSpot(queVeuxTu._Control, new UEG_Error(0x09000010, Ean13.CalCulKey(queVeuxTu.ChampRecherche.Substring(0, queVeuxTu.ChampRecherche.Length - 1)).ToString()));
                    }
                    else
                    {
                        new VCtrlHotSpot(queVeuxTu._Control, new UEG_Error(0x09000013, queVeuxTu.ChampRecherche.ToUpper()));
                    }
                }
                else
                {
                    new VCtrlHotSpot(queVeuxTu._Control, new UEG_Error(0x09000013, queVeuxTu.ChampRecherche.ToUpper()));
                }
                // Every branch that reaches here ends with the search control enabled and focus
                // back on the control that started the search.
                _FenetreVente.ControlRecherche.Enabled = true;
                queVeuxTu._Control.Focus();
            }
        }

        /// <summary>
        /// Adds the raw search text as an article with no model or size, unless the store options
        /// refuse unknown articles, in which case an error is shown on the search control. Add is
        /// called without p100, so the line keeps the query's own action.
        /// </summary>
        private void _CodeBarresInexistant(QueVeuxTu queVeuxTu)
        {
            if (InfoVente.OptionsVente.RefuserLesArticleInexistant)
            {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 0x0900002A);
                return;
            }
            QueVeuxTu.RetourArticle retourArticle = new QueVeuxTu.RetourArticle();
            retourArticle.TypeInformation = QueVeuxTu.TypeInformation.Article;
            retourArticle.Action = queVeuxTu.Action;
            retourArticle.No_CritMod = null;
            retourArticle.No_LibTaille = null;
            retourArticle.Code = queVeuxTu.ChampRecherche;
            Add(retourArticle);
        }

        /// <summary>
        /// Dispatches a search hit by its kind. The cast to each Retour subtype relies on
        /// TypeInformation matching the runtime type, and a mismatch throws InvalidCastException.
        /// </summary>
        private void Add(QueVeuxTu.RetourRecherche Params, decimal p100 = 0)
        {
            switch (Params.TypeInformation)
            {
                case QueVeuxTu.TypeInformation.Article:
                    QueVeuxTu.RetourArticle rp = (QueVeuxTu.RetourArticle)Params;
                    // A null model or size number is sent as "%nil%". A non-zero p100 replaces the
                    // hit's action with SoldeReporting combined with Promotion.
                    if (p100 != 0)
                    {
                        AddArticle(rp.No_CritMod == null ? "%nil%" : rp.No_CritMod.ToString(), rp.No_LibTaille == null ? "%nil%" : rp.No_LibTaille.ToString(), rp.Code, (QueVeuxTu.TAction.SoldeReporting|QueVeuxTu.TAction.Promotion), 1, -1, Params.Tag, rp.Stock, rp.Quarantaine);  
                    }
                    else
                    {
                        AddArticle(rp.No_CritMod == null ? "%nil%" : rp.No_CritMod.ToString(), rp.No_LibTaille == null ? "%nil%" : rp.No_LibTaille.ToString(), rp.Code, rp.Action, 1, -1, Params.Tag, rp.Stock, rp.Quarantaine);    
                    }
                    
                    break;
                case QueVeuxTu.TypeInformation.Bon:
                    QueVeuxTu.RetourBon rb = (QueVeuxTu.RetourBon)Params;
                    AddBon(rb.No_Bon);
                    break;
                case QueVeuxTu.TypeInformation.CarteInterne:
                    QueVeuxTu.RetourCarteInterne cv = (QueVeuxTu.RetourCarteInterne)Params;
                    AddCarteInterne(cv);
                    break;
                case QueVeuxTu.TypeInformation.Client:
                    QueVeuxTu.RetourClient rc = (QueVeuxTu.RetourClient)Params;
                    // A client hit with a member number changes the client. An empty or null
                    // member number falls back to the card number.
                    if (rc.No_Membre!=null && rc.No_Membre!="" )
                    {
                        ChangeClient(rc.No_Membre);
                    }
                    else
                    {
                        ChangeCarte(rc.No_Carte);
                    }
                    break;
                case QueVeuxTu.TypeInformation.Reglement:
                    QueVeuxTu.RetourReglement rr = (QueVeuxTu.RetourReglement)Params;
                    AddReglement(rr.No_Reglement, 0, 0);
                    break;
                case QueVeuxTu.TypeInformation.SousFamille:
                    QueVeuxTu.RetourSousFamille rs = (QueVeuxTu.RetourSousFamille)Params;
                    AddSousFamille(rs.No_Sous_Famille == null ? "" : rs.No_Sous_Famille.ToString());
                    break;
                case QueVeuxTu.TypeInformation.Vendeur:
                    QueVeuxTu.RetourVendeur rv = (QueVeuxTu.RetourVendeur)Params;
                    ChangeVendeur(rv.No_Vendeur);
                    break;
                case QueVeuxTu.TypeInformation.Action:
                    QueVeuxTu.RetourAction ra = (QueVeuxTu.RetourAction)Params;
                    // The markdown and multiplier actions expect Params to be a
                    // RetourMultiplicateur, and both regulation actions a RetourRegAuto. Actions
                    // not listed here do nothing.
                    switch (ra.Action)
                    {
                        case QueVeuxTu.TAction.SoldeAutre:
                        case QueVeuxTu.TAction.SoldeDefectueux:
                        case QueVeuxTu.TAction.SoldeMarqueIndispo:
                        case QueVeuxTu.TAction.SoldeMarqueIndispoAdp:
                        case QueVeuxTu.TAction.SoldeMarqueSol:
                            QueVeuxTu.RetourMultiplicateur rm = (QueVeuxTu.RetourMultiplicateur)Params;
                            ChangeSolde(rm.Facteur, ra.Action);
                            break;
                        case QueVeuxTu.TAction.Multiplicateur:      
                            QueVeuxTu.RetourMultiplicateur r = (QueVeuxTu.RetourMultiplicateur)Params;
                            ChangeFactorisation(r.Facteur);
                            break;
                        case QueVeuxTu.TAction.RegAutoMontant:
                        case QueVeuxTu.TAction.RegAutoPourcentage:
                            QueVeuxTu.RetourRegAuto ri = (QueVeuxTu.RetourRegAuto)Params;
                            ChangeAutoReg(ri.Montant, ri.Pourcentage, ri.CodeReglement, ri.Action);
                            break;
                        case QueVeuxTu.TAction.CodeMachine:
                            // Code machine : la validation de la monnaie du magasin par le code lu vient d'un autre
                            // produit (SGBDM.ValiderMonnaieMagasin, AfficheurProgress) et n'existe pas ici.
                            break;
                    }
                    break;
            }
        }

     
        #endregion

      
        #region remise débit sur le panier.
        /// <summary>
        /// Callback form of the pending-basket step. Parametre[1] must be the vendor name as a
        /// string, and Parametre[0] is not read.
        /// </summary>
        private void ValideDebitEnAttenteVendeur(params object[] Parametre)
        {
            _DebitEnAttenteVendeur((string)Parametre[1]);
        }

        /// <summary>
        /// Parks the current basket as pending and then prepares a basket for the vendor nom. An
        /// empty or missing basket (no lines and no payments) skips the save and goes straight to
        /// initdebitvendeur.
        /// </summary>
        private void _DebitEnAttenteVendeur(string nom)
        {
            if (_DebitEncours != null && (_DebitEncours.DetVtes.Count != 0 || _DebitEncours.ModRegs.Count != 0))
            {
                // Card bonuses are cancelled and the card is set on the basket before the clone is
                // taken.
                _DebitEncours.AnnuleBonnusCarte();
                Traitment t = new Traitment();
                t.TraitmentProc += new Traitment.TraitmentEventHandler(TraitmentFt_TraitmentProc);
                t.TraitmentComplete += (Traitment sender, Exception e, ref bool handled) =>
                {
                    // CloseTheDroit runs whether or not the save failed. The previous sale is
                    // closed and the vendor basket set up only on success, so a failure leaves the
                    // current basket in place.
                    CloseTheDroit();
                    if (e == null)
                    {
                        FormerVente();
                        initdebitvendeur(nom);
                    }
                }; 
                _DebitEncours.SetCarte(InfoVente.Carte);
                TLigVte lg = (TLigVte)_DebitEncours.Clone();
                // The pending flag is set on the clone, not on _DebitEncours.
                lg.DebitEnAttente = true;
                // The background procedure receives, in this order, the pending clone, an empty
                // gift-info dictionary keyed by string, and a clone of the current vendor.
                t.ContextData = new Object[] {
                    lg,
                    new Dictionary<string, TLigVte.TInfoCadeaux>()
                    , InfoVente.Vendeur.Clone()
                };
                t.BeginExecute(_FenetreVente.GetForm());
            }
            else
            {
                initdebitvendeur(nom);
            }
        }
        #endregion    
    }
    #endregion
}
