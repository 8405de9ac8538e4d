/*
 * Handles two steps of the sales screen: reopening a seller's pending sale and validating the
 * current sale at checkout. initdebitvendeur looks up a seller code and the sale lines of the
 * current header that have flag bit 1 set. Its follow-up either offers a choice list when several
 * lines match, loads the single match, or starts a new sale. FinDeDebit recalculates totals and
 * runs a chain of checks on customer entry, gift codes, loyalty points and discounts; each failing
 * check shows an error hotspot. It then clones _DebitEncours, adds generated vouchers, point
 * adjustments and card counters to the clone, and hands it to a DesignProgress.Traitment. A
 * changed unit price first goes through an authorization whose success path reaches
 * _ControleSoldeFT through ValidationPVU; otherwise _ControleSoldeFT is called directly.
 */
using System;
using System.Text;

using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Threading;
using System.Windows.Forms;

using AvForm;
using AvSaisie;
using AvTextBox;
using AvControl;
using LectureCodeBarres;
using logger;
using TemplateObjet;
using DesignProgress;
using ImpressionDirect;
using LienSGBDM;
using LoadResources;
using RepClient;
using RepGestionSQL;
using RepMetier;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Utilitaire;
using Listes;
using Ventes.GestionVente;
using GestionBase;
using GestionBase.ClassWrite;
using GestionVte;
using GestionVte.Lot.GestionPromo;
using ImpressionDirect.Afficheur;
using CustomReports;
using VReport;
using torbeZo;
using quaveZa;
using IOLicence;
using RepGestionBase.Utilitaire.MessageLog;
using Parametre;

namespace Ventes
{
    public partial class OVentes : AvSaisie.Lieur.IOVentes
    {
        /// <summary>
        /// Takes a seller code and decides whether to resume one of that seller's sale lines on the
        /// current header, let the user pick one, or open a new sale. SGBDM.Action receives the
        /// form, a work lambda that gets the connection c, and a follow-up lambda. The local
        /// variables are shared by both lambdas, so the follow-up reads what the work lambda found.
        /// </summary>
        private void initdebitvendeur(string nom)
        {
            // Both queries double any single quote in nom before placing it between quotes. The
            // filter flag & 1 = 1 keeps only lines whose lowest flag bit is set: a flag of 3
            // matches, a flag of 2 does not.
            string querydebit = string.Format("SELECT no_ligvte FROM ligvte LEFT JOIN vendeur USING(no_vendeur) WHERE code_vendeur = '{0}' and no_entvte = {1} and flag & {2} = {2}", nom.Replace("'", "''"), this.InfoVente.No_EntVte, 1);
            string queryvendeur = string.Format("SELECT no_vendeur From vendeur WHERE code_vendeur = '{0}'", nom.Replace("'", "''"));

            TLigVte ligvte = null;
            long no_ligvte = 0;
            long no_vendeur = 0;
            int cpt = 0;
            // The work lambda first reads the seller id. Each row of the second query then
            // overwrites no_ligvte and increments cpt, so no_ligvte holds the last row read and
            // cpt the number of matches.
            SGBDM.Action(_FenetreVente.GetForm(),
                (c) =>
                {
                    c.SQLReader(queryvendeur, data => { no_vendeur = data.DataReader.GetInt64(0); });
                    c.SQLReader(querydebit, data => { no_ligvte = data.DataReader.GetInt64(0); cpt++; });

                    // With two or more matches, nothing is loaded here; the follow-up opens a list
                    // so the user chooses one.
                    if (cpt > 1)
                    {
                        return;
                    }
                    else
                    {

                        // no_ligvte is still 0 when no row matched, so a line is loaded only when
                        // exactly one matched.
                        if (no_ligvte != 0)
                        {
                            // Builds the sale line from its number, using header data from
                            // InfoVente, the user profile and the update options from parameters,
                            // on the same connection c. Lieur then attaches the line to this
                            // screen.
                            ligvte = TLigVte.CreateOnLigVte(no_ligvte.ToString(), this.InfoVente.No_Pays,
                                new TLigVte.TInfoEntete(this.InfoVente.Date_Vte, this.InfoVente.No_Magasin, this.InfoVente.Caisse, this.InfoVente.Code_Magasin, SGBDM.Replicateur.CurrentUser.No_Profil),
                                new TLigVte.TOptionMaj(ParamVente.OptionVente.MajAuto, ParamVente.OptionVente.Negatif, Parametre.CurrentUser.Params.Comportement.RbRemise,
                                    Parametre.CurrentUser.Params.Comportement.DateDActivation, Parametre.CurrentUser.Params.Comportement.TailleDecimal), c);
                            Lieur(ligvte);
                        }
                    }
                },
                t =>
                {
                    // The follow-up always returns focus to the search control before handling the
                    // three cases.
                    _FenetreVente.ControlRecherche.Focus();

                    if (cpt > 1)
                    {
                        // The list is limited to the current header and to the seller id read
                        // above; the user's choice is read back in ApresParentReactive.
                        ListeDebitAttente l = new ListeDebitAttente();
                        l.No_EntVte = this.InfoVente.No_EntVte;
                        l.SetVendeur(no_vendeur);

                        l.ApresParentReactive += (sender, e) =>
                        {
                            ListeDebitAttente p = (ListeDebitAttente)sender;
                            // An empty No_LigVte means no line was chosen, and nothing else
                            // happens.
                            if (p.No_LigVte != "")
                            {
                                string nol = p.No_LigVte;
                                // The chosen line is loaded in a second SGBDM.Action, the same way
                                // as the single-match case.
                                SGBDM.Action(_FenetreVente.GetForm(),
                                    (c) =>
                                    {
                                        ligvte = TLigVte.CreateOnLigVte(nol, this.InfoVente.No_Pays,
                        new TLigVte.TInfoEntete(this.InfoVente.Date_Vte, this.InfoVente.No_Magasin, this.InfoVente.Caisse, this.InfoVente.Code_Magasin, SGBDM.Replicateur.CurrentUser.No_Profil),
                        new TLigVte.TOptionMaj(ParamVente.OptionVente.MajAuto, ParamVente.OptionVente.Negatif, Parametre.CurrentUser.Params.Comportement.RbRemise,
                                    Parametre.CurrentUser.Params.Comportement.DateDActivation, Parametre.CurrentUser.Params.Comportement.TailleDecimal), c);
                                        Lieur(ligvte);
                                    },
                                    (t2) =>
                                    {
                                        // This follow-up repeats the single-match branch below:
                                        // the loaded line becomes the current sale, its card and
                                        // member are applied, and it is displayed.
                                        _DebitEncours = ligvte;

                                        // The customer display queue is cleared only when it holds
                                        // items.
                                        if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                                        {
                                            GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                                        }

                                        _NouvelleCarte(_DebitEncours.Carte);

                                        this.InfoVente.Membre = _DebitEncours.Carte.Membre;

                                        AfficheDebit(_DebitEncours);

                                        // A pending sale is resumed through _RepriseDebit.
                                        // Otherwise the sale number field gets _MaxNDebit and
                                        // takes focus. Both paths pass the sale to _Promo first.
                                        if (_DebitEncours.DebitEnAttente)
                                        {
                                            _Promo.SetDebit(_DebitEncours);
                                            _RepriseDebit(_DebitEncours);
                                        }
                                        else
                                        {
                                            _Promo.SetDebit(_DebitEncours);

                                            _FenetreVente.ValeurNDebit = _MaxNDebit;
                                            _FenetreVente.ControlNDebit.Focus();
                                        }
                                    });
                            }
                        };
                        // The list is shown owned by the sales form. The handler above runs only
                        // when the list reactivates its parent.
                        l.ShowOwned(_FenetreVente.GetForm());
                    }
                    else
                    {
                        // Exactly one match: the line already loaded by the work lambda becomes
                        // the current sale.
                        if (no_ligvte != 0)
                        {
                            _DebitEncours = ligvte;

                            if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                            {
                                GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                            }

                            _NouvelleCarte(_DebitEncours.Carte);

                            this.InfoVente.Membre = _DebitEncours.Carte.Membre;

                            AfficheDebit(_DebitEncours);

                            if (_DebitEncours.DebitEnAttente)
                            {
                                _Promo.SetDebit(_DebitEncours);
                                _RepriseDebit(_DebitEncours);
                            }
                            else
                            {
                                _Promo.SetDebit(_DebitEncours);

                                _FenetreVente.ValeurNDebit = _MaxNDebit;
                                _FenetreVente.ControlNDebit.Focus();
                            }
                        }
                        else
                        {
                            // No matching line: a new sale starts for the seller id. When the
                            // seller code is not found, no_vendeur stays 0 and "0" is passed.
                            this.InitNewDebit(no_vendeur.ToString());
                        }
                    }
                });
        }

        /// <summary>
        /// Returns the tax total of the current sale. Article discounts are recalculated first,
        /// because Taxe_Reel is read afterwards. Lines in quarantine are skipped: taxes of 1.20 and
        /// 0.80, with the second line quarantined, give 1.20. When DetaxeSup is set, the sum goes
        /// through _DeviceSup and that result is returned.
        /// </summary>
        private decimal _CalCulDetaxe()
        {

            decimal detax = 0;

            //20070821 MAJ des rabais des articles
            _DebitEncours.Calcule_Remise_Article(Parametre.CurrentUser.Params.Comportement.TailleDecimal, this.InfoVente.Carte);

            foreach (TDetVte dv in _DebitEncours.DetVtes)
            {
                if (dv.Quarantaine != TypeQuarantaine.QUARANTAINE)
                {
                    detax += dv.Taxe_Reel;
                }
            }

            if (ParamVente.OptionVente.DetaxeSup)
            {
                detax = _DeviceSup(detax);

            }

            return detax;
        }


        #region Validation de la vente
        /// <summary>
        /// Returns true when a check below stops validation with a message, or when _MessageFc
        /// accepts. Returns false when _Verrou is set, when the sale is empty or its total is not
        /// zero, or once validation has been handed to the progress process.
        /// </summary>
        public bool FinDeDebit()
        {
            // A locked screen ignores the request without any message.
            if (_Verrou) return false;
            // Both totals are recalculated before _TotalDebit and TotalDetVte are read below.
            _ReCalculTotalReg(false);
            _ReCalculTotalDetvte();
            // The sale needs at least one item line or payment line; otherwise error 150994987 is
            // shown.
            if (_DebitEncours.DetVtes.Count != 0 || _DebitEncours.ModRegs.Count != 0)
            {

                // The checks run only when _TotalDebit is exactly 0; any other value shows
                // 150994987.
                if (_TotalDebit == 0)
                {
                    //contrôle si il y a un retour sur facture
                    if (_DebitEncours.ModRegs.RechercherReg(ComportementReglement.RECEPTION_SUR_FACTURE) != null)
                    {
                        //si le retour de facture est valide m&e si pas de montant on continue la vente
                        if (_MessageFc())
                        {
                            return true;
                        }
                    }
                    else if ((this.InfoVente.Carte == null || !this.InfoVente.Carte.ReadOk()))
                    {
                        // With no card, or a card that does not read correctly, a store option can
                        // require a customer, and validation stops at the search control.
                        if (this.InfoVente.OptionsVente.ForceLaSaisieDUnClient)
                        {
                            new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995057));
                            return true;
                        }
                    }

                    // TPointen records whether the card is point based. If it stays false, any
                    // line carrying gift points is rejected further down.
                    bool TPointen = false;
                    if (this.InfoVente.Carte != null)
                    {
                        // Counts the units of zero-priced lines whose trimmed code equals the
                        // configured gift code. More than one unit is rejected: one line with
                        // quantity 2 fails, and so do two lines with quantity 1.
                        if (Parametre.CurrentUser.Params.GetBool("FidelisaCodeCadeauxActif") && this.InfoVente.Carte.Card != null)
                        {
                            int nbCodeCadeaux = 0;
                            foreach (TDetVte d in _DebitEncours.DetVtes)
                            {
                                if (d.Code.Trim() == Parametre.CurrentUser.Params.GetString("FidelisaCodeCadeaux") && d.PVT == 0)
                                {
                                    nbCodeCadeaux += d.QT_Vte;
                                }
                            }
                            if (nbCodeCadeaux > 1)
                            {
                                new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995060));
                                return true;
                            }

                        }

                        if (this.InfoVente.Carte.TypeCarte.OptionCarte is TPoint)
                        {
                            bool autreart = false;
                            bool artissuvente = false;
                            bool ligsposit = false;
                            TPointen = true;
                            TPoint point = ((TPoint)this.InfoVente.Carte.TypeCarte.OptionCarte);
                            // Only lines not in quarantine are checked. The first failing rule
                            // returns at once.
                            foreach (TDetVte d in _DebitEncours.DetVtes)
                            {
                                if (d.Quarantaine != TypeQuarantaine.QUARANTAINE)
                                {
                                    // Lines with gift points are refused when the card type does
                                    // not allow selling in points.
                                    if (!point.VenteEnPoint && d.PointCadeaux != 0)
                                    {
                                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995052));
                                        return true;
                                    }

                                    if (point.VenteEnPoint && d.PointCadeaux != 0)
                                    {
                                        ligsposit = true;
                                    }

                                    // Nonzero points below PointMin in absolute value are refused:
                                    // with PointMin 50, a line of -30 points fails, since 30 < 50.
                                    if (Math.Abs(d.PointCadeaux) < point.PointMin && d.PointCadeaux != 0)
                                    {
                                        new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995048, point.PointMin));
                                        return true;
                                    }

                                    // artissuvente marks a line sold without points; autreart
                                    // marks a returned line that carries points (negative
                                    // quantity).
                                    if (d.PointCadeaux == 0)
                                    {
                                        artissuvente = true;
                                    }

                                    if (d.QT_Vte < 0 && d.PointCadeaux != 0)
                                    {
                                        autreart = true;
                                    }

                                }

                            }

                            // When the card type does not restrict a sale to point items, the sale
                            // needs an ordinary line or a returned point line. The count here
                            // includes quarantined lines.
                            if (!point.VenteUniquePoint && _DebitEncours.DetVtes.Count > 0)
                            {
                                if (!artissuvente && !autreart)
                                {
                                    new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995051));
                                    return true;
                                }
                            }

                            // The card balance is taken at the sale date, given the previous sale
                            // line. The CptMin check applies only if CptMin is positive and the
                            // sale has point lines: with CptMin 100, a balance of 60 and 30
                            // pending points, 90 < 100 fails.
                            int cptpoint = this.InfoVente.Carte.GetNPoint(this.InfoVente.Date_Vte, _DebitEncours.LigVteAvant);
                            //Prise en compte des points de l'en attente.
                            if ((cptpoint + _DebitEncours.GetNPointP()) < point.CptMin && point.CptMin > 0 && ligsposit)
                            {
                                new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(16777384, point.CptMin));
                                return true;
                            }

                            //décompter le nombre de points si c'est un retour, slon le calcul fait à la vente, et non celui fait sur la table client
                            int nPoint = 0;
                            if (_DebitEncours != null)
                            {
                                // The points of this sale are added to the balance. A negative
                                // result is refused when the sale has lines and point lines.
                                cptpoint += _DebitEncours.N_Point;
                                nPoint = _DebitEncours.FPoint;
                                if (_DebitEncours.LigVteAvant != null)
                                {
                                    nPoint -= _DebitEncours.LigVteAvant.FPoint;
                                }
                            }

                            if ((cptpoint < 0 && _DebitEncours.DetVtes.Count > 0) && ligsposit)
                            {
                                new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995049));
                                return true;
                            }

                        }
                    }

                    // Without a point-based card, any line carrying gift points, positive or
                    // negative, is refused.
                    if (!TPointen)
                    {
                        foreach (TDetVte d in _DebitEncours.DetVtes)
                        {
                            if (Math.Abs(d.PointCadeaux) != 0)
                            {
                                new VCtrlHotSpot(_FenetreVente.ControlRecherche, new UEG_Error(150995050));
                                return true;
                            }
                        }
                    }

                    //CONTROLE DE LA REMISE SUR LIGNE VERSUS REMISE TOTAL TIC
                    TModReg mr = _DebitEncours.ModRegs.RechercherRemise(ComportementReglement.REMISE_LIGNE);
                    // The ticket-wide line discount may not exceed the item total when both have
                    // the same sign. A discount of 120 on a total of 100 fails, and so does -120
                    // against -100.
                    if (mr != null)
                    {

                        if ((mr.Rg > 0 && TotalDetVte > 0) && mr.Rg > TotalDetVte)
                        {
                            //Remise total tiquet supérieur au net à payer corriger
                            new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994978);
                            _FenetreVente.ControlRecherche.Focus();
                            return true;
                        }

                        if ((mr.Rg < 0 && TotalDetVte < 0) && mr.Rg < TotalDetVte)
                        {
                            //Remise total tiquet supérieur au net à payer corriger
                            new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994978);
                            _FenetreVente.ControlRecherche.Focus();
                            return true;
                        }

                    }

                    // Every discount in normal state with a nonzero amount needs a sale comment,
                    // unless the user holds the comment right. The note control then takes focus.
                    foreach (TModReg m in _DebitEncours.ModRegs.RechercherRemises(true))
                    {
                        if (m.Quarantaine == TypeQuarantaine.NORMAL && m.Rg != 0 && !SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.MODULE_VENTE_OPT_COMMENTAIRE) && _DebitEncours.Libelle == "")
                        {
                            new VCtrlHotSpot(_FenetreVente.ControlNote, 150995042);
                            _FenetreVente.ControlNote.Focus();
                            return true;
                        }
                    }

                    //vérification qu'il n'y a pas eu de réduction en point supérieur aux montant vendu
                    if (this.InfoVente.Carte != null)
                    {
                        if (this.InfoVente.Carte.TypeCarte.OptionCarte is TPoint)
                        {
                            TPoint Point = ((TPoint)this.InfoVente.Carte.TypeCarte.OptionCarte);

                            // Remaining points are the balance plus the points of this sale, minus
                            // Point × Qte for each gift. A balance of 200, plus 15 earned, minus 2
                            // × 100 gives 15 and passes; 3 × 100 gives -85 and fails when the item
                            // total is positive.
                            int nbpoint = this.InfoVente.Carte.GetNPoint(this.InfoVente.Date_Vte);
                            nbpoint += _DebitEncours.N_Point;

                            foreach (TLigVte.TInfoCadeaux c in _DebitEncours.ListCadeaux.Values)
                            {

                                nbpoint -= c.Point * c.Qte;
                            }

                            //il ne peut pas y avoir de points négatif non plus.
                            if (nbpoint < 0 && TotalDetVte > 0)
                            {
                                //Remise total tiquet supérieur au net à payer corriger
                                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994978);
                                _FenetreVente.ControlRecherche.Focus();
                                return true;
                            }
                        }
                        else if (this.InfoVente.Carte.TypeCarte.OptionCarte is TFidelite)
                        {
                            //20071115 pas doux le test avec carte fidélisa comme c'est le serveur fidélisa qui calcule les points, les points utilisés sur résa me sont pas remontés. etc
                            int nbpoint = _DebitEncours.FPoint;
                            // For fidelity cards the count starts from FPoint. Only gifts tied to
                            // an article number are subtracted.
                            TFidelite Fidelite = ((TFidelite)this.InfoVente.Carte.TypeCarte.OptionCarte);
                            foreach (TLigVte.TInfoCadeaux c in _DebitEncours.ListCadeaux.Values)
                            {
                                if (c.No_Article != "")
                                {
                                    nbpoint -= c.Point * c.Qte;
                                }
                            }

                            //il ne peut pas y avoir de points négatif non plus.
                            if (nbpoint < 0 && TotalDetVte > 0)
                            {
                                //Remise total tiquet supérieur au net à payer corriger
                                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994978);
                                _FenetreVente.ControlRecherche.Focus();
                                return true;
                            }
                        }
                    }


                    // From here on validation goes ahead; TraitmentFt_TraitmentProc is attached as
                    // the process work.
                    DesignProgress.Traitment tfinvente = new Traitment();
                    tfinvente.TraitmentProc += new Traitment.TraitmentEventHandler(TraitmentFt_TraitmentProc);

                    //On fait le clone avant car on a besoin de _DebitEncours après dans le formprogression
                    TLigVte clonedebit = (TLigVte)_DebitEncours.Clone();

                    //Dans le clone pas besoin d'enregistrer les bons de decharge
                    if (clonedebit.FlagReset)
                    {
                        // Bonuses are cancelled on the clone only when it has FlagReset, and the
                        // current sale is left as it is.
                        clonedebit.AnnuleBonnusCarte();
                    }

                    // In modification mode, completion goes to FermetureSaisieComplete. Otherwise
                    // the graphic completion handler is used, and Canceling unlocks entry again.
                    if (EnModif)
                    {
                        tfinvente.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(FermetureSaisieComplete);
                    }
                    else
                    {
                        tfinvente.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(TraitmentFt_TraitmentComplete_GraphicProc);
                        tfinvente.Canceling += new EventHandler(TraitmentFt_Canceling);
                    }

                    // Entry is locked before vouchers are built and the process starts.
                    // TraitmentFt_Canceling is the path that unlocks it.
                    _Validation = true;
                    _VerrouSaisie(true);

                    //génération des bons de réduction cadeau
                    if (this.InfoVente.Carte != null)
                    {
                        // boncadeau allows gift vouchers: point cards use Cheque, and fidelity
                        // cards use Cheque only when the sale has no Cadeaux. pointenmontant is
                        // set only for point cards.
                        bool boncadeau = false;
                        //gestion des points
                        bool pointenmontant = false;
                        if (this.InfoVente.Carte.TypeCarte.OptionCarte is TPoint)
                        {
                            boncadeau = ((TPoint)this.InfoVente.Carte.TypeCarte.OptionCarte).Cheque;
                            pointenmontant = true;
                        }
                        else if (this.InfoVente.Carte.TypeCarte.OptionCarte is TFidelite)
                        {
                            boncadeau = ((TFidelite)this.InfoVente.Carte.TypeCarte.OptionCarte).Cheque && !_DebitEncours.Cadeaux;
                        }

                        foreach (TLigVte.TInfoCadeaux C in _DebitEncours.ListCadeaux.Values)
                        {
                            // Creates one voucher per unit of a gift that has an amount, no
                            // article and vouchers allowed, unless the sale is a modification. Qte
                            // 3 makes three vouchers of that amount. Each is valid from the sale
                            // date plus NombreJours when that is positive, and is tied to the card
                            // and the clone's No_Interne.
                            if (C.Montant != 0 && C.No_Article == "" && boncadeau && !_DebitEncours.ModificationDebit)
                            {
                                for (int L = 0; L < C.Qte; L++)
                                {
                                    TBon Bon = new TBon();
                                    Bon.Date_Emis = InfoVente.Date_Vte;
                                    Bon.Libelle = LoadPack.StringFormat("Création sur fidélisation : {0:d}", Bon.Date_Emis);
                                    Bon.Montant = C.Montant;
                                    Bon.No_Monnaies = InfoVente.No_Monnaies;
                                    Bon.Type_Bon = TType_Bon.CHEQUE_CADEAU;
                                    TemplateObjet.ParamsControl.TypeParametre.OptionsBon prmbon = ParamVente.OptionVente.SelectParamBon(Bon.Type_Bon);
                                    if (prmbon.NombreJours > 0)
                                    {
                                        Bon.Date_Validite = InfoVente.Date_Vte.AddDays(prmbon.NombreJours);
                                    }
                                    Bon.SetCarte(InfoVente.Carte);
                                    Bon.No_LigVte = clonedebit.No_Interne;
                                    clonedebit.Bons.Add(Bon);
                                }
                            }

                            // Point cards without ResetPoint remove Point × Qte from the clone for
                            // each gift.
                            if (pointenmontant && !((TPoint)this.InfoVente.Carte.TypeCarte.OptionCarte).ResetPoint)
                            {
                                clonedebit.SetSubPoint(C.Point * C.Qte);
                            }
                        }

                        //enlève les points des articles en points crées
                        foreach (TDetVte D in _DebitEncours.DetVtes)
                        {
                            // Lines sold in points remove their PointCadeaux from the clone.
                            if (D.VenteEnPoint)
                            {
                                clonedebit.SetSubPoint(D.PointCadeaux);
                            }
                        }

                        // With ResetPoint and at least one gift, the clone's points are set to
                        // minus the card balance at the sale date: a balance of 340 gives -340.
                        if (pointenmontant && _DebitEncours.ListCadeaux.Values.Count > 0 && ((TPoint)this.InfoVente.Carte.TypeCarte.OptionCarte).ResetPoint)
                        {
                            clonedebit.SetPoint(-(this.InfoVente.Carte.GetNPoint(this.InfoVente.Date_Vte)));
                        }
                    }

                    // The clone is always saved as finished, never as pending.
                    clonedebit.DebitEnAttente = false;

                    if (this.InfoVente.Carte != null)
                    {
                        // The clone gets its own card, to which this sale's articles, visits,
                        // temporary points, sales and gift amount are added.
                        clonedebit.SetCarte((LCarte)this.InfoVente.Carte.Clone());
                        clonedebit.Carte.N_Article += clonedebit.N_Article;
                        clonedebit.Carte.N_Passage += clonedebit.N_Passage;
                        clonedebit.Carte.SetTempPoint(clonedebit.N_Point);
                        clonedebit.Carte.Vente += clonedebit.Vente;
                        clonedebit.Carte.Montant_Cadeaux += clonedebit.MontantCadeaux;
                    }
                    else
                        clonedebit.SetCarte(null);

                    // For each payment not in quarantine, four behaviour flags are masked. Only
                    // combinations that include RECEPTION, listed below, can produce or close a
                    // voucher.
                    foreach (TModReg m in clonedebit.ModRegs)
                    {
                        if (m.Quarantaine != TypeQuarantaine.QUARANTAINE)
                        {
                            ComportementReglement valcomp = m.Reglement.ComportementReglement & (ComportementReglement.RECEPTION | ComportementReglement.RECEPTION_SUR_FACTURE | ComportementReglement.CHEQUE | ComportementReglement.REMBOURSEMENT);

                            if (valcomp == (ComportementReglement.RECEPTION | ComportementReglement.RECEPTION_SUR_FACTURE)
                                || valcomp == (ComportementReglement.RECEPTION | ComportementReglement.CHEQUE)
                                || valcomp == (ComportementReglement.RECEPTION)
                                || valcomp == (ComportementReglement.RECEPTION | ComportementReglement.REMBOURSEMENT)
                                || valcomp == (ComportementReglement.RECEPTION | ComportementReglement.RECEPTION_SUR_FACTURE | ComportementReglement.REMBOURSEMENT))
                            {
                                // A generating payment reuses its emitted voucher if there is one,
                                // otherwise it creates a new one. The amount is the negated
                                // payment: Rg of -25 gives a voucher of 25.
                                if ((m.Reglement.ComportementReglement & ComportementReglement.GENERATE_BON) != 0)
                                {
                                    TBon Bon;
                                    if (m.BonEmit != null)
                                    {
                                        Bon = m.BonEmit;
                                    }
                                    else
                                    {
                                        Bon = new TBon();
                                    }
                                    Bon.Date_Emis = InfoVente.Date_Vte;
                                    Bon.Libelle = LoadPack.StringFormat("Création Automatique : {0:d}", Bon.Date_Emis);
                                    Bon.Montant = -m.Rg;
                                    Bon.No_Monnaies = InfoVente.No_Monnaies;
                                    Bon.Quarantaine = TypeQuarantaine.NORMAL;
                                    valcomp = m.Reglement.ComportementReglement & (ComportementReglement.RECEPTION | ComportementReglement.RECEPTION_SUR_FACTURE | ComportementReglement.CHEQUE | ComportementReglement.REMBOURSEMENT);
                                    // The masked flags choose the voucher type: RECEPTION with
                                    // REMBOURSEMENT gives AVOIR, RECEPTION with
                                    // RECEPTION_SUR_FACTURE gives FACTURE, and any other value
                                    // gives CHEQUE_CADEAU.
                                    switch (valcomp)
                                    {
                                        case (ComportementReglement.RECEPTION | ComportementReglement.REMBOURSEMENT):
                                            Bon.Type_Bon = TType_Bon.AVOIR;
                                            break;

                                        // RECEPTION | CHEQUE et RECEPTION valent RECEPTION | REMBOURSEMENT
                                        // (le type est un numéro) : le premier cas les prend (COUPON, MONNAIE).
                                        case (ComportementReglement.RECEPTION | ComportementReglement.RECEPTION_SUR_FACTURE):
                                            Bon.Type_Bon = TType_Bon.FACTURE;
                                            break;
                                        default:
                                            Bon.Type_Bon = TType_Bon.CHEQUE_CADEAU;
                                            break;
                                    }

                                    TemplateObjet.ParamsControl.TypeParametre.OptionsBon prmbon = ParamVente.OptionVente.SelectParamBon(Bon.Type_Bon);
                                    if (prmbon.NombreJours > 0)
                                    {
                                        Bon.Date_Validite = InfoVente.Date_Vte.AddDays(prmbon.NombreJours);
                                    }
                                    Bon.SetCarte(InfoVente.Carte);

                                    m.SetBonEmis(Bon);
                                }
                                else if ((m.Reglement.ComportementReglement & ComportementReglement.BON_RETOUR) != 0)
                                {
                                    // A payment that takes back a voucher records the sale date as
                                    // the voucher's return date.
                                    m.BonRetour.Date_Retour = InfoVente.Date_Vte;
                                }

                            }
                        }
                    }


                    // The process receives, in this order, the prepared clone, a copy of the gift
                    // list and a copy of the seller.
                    tfinvente.ContextData = new object[] {
                    clonedebit,
                    AutoObject.StaticClone(_DebitEncours.ListCadeaux),
                    InfoVente.Vendeur.Clone()
                    };
                    bool pvu = false;
                    bool pvt = false;
                    // pvu is set when a saved unit price exists and differs from the price. pvt is
                    // set when the price × quantity exceeds the line total in absolute value; for
                    // sale items, only if the planned sale price × quantity also differs from it.
                    // A price of 10 × 2 against a total of 18 sets pvt for a non-sale item.
                    foreach (TDetVte dv in clonedebit.DetVtes)
                    {
                        if (dv.Quarantaine != TypeQuarantaine.QUARANTAINE)
                        {
                            //jusqu'ici normal
                            if (dv.PV_Sauv != 0 && dv.PV_Sauv != dv.PV)
                            {
                                pvu = true;
                            }


                            if (Math.Abs(dv.PV * dv.QT_Vte) > Math.Abs(dv.PVT))
                            {
                                if (dv.EnSolde)
                                {
                                    if (Math.Abs(dv.PVSPLAN * dv.QT_Vte) != Math.Abs(dv.PVT))
                                    {
                                        pvt = true;
                                    }
                                }
                                else
                                {
                                    pvt = true;
                                }

                            }
                        }
                    }
                    // A changed unit price needs an authorization that covers the unit price and
                    // the below-target price rights. If it is refused, message 150994973 is shown
                    // at the search control.
                    if (pvu)
                    {
                        MsgLogin msgLogin = new MsgLogin();
                        msgLogin.Caisse = this.InfoVente.Caisse;
                        msgLogin.CodeMagasin = this.InfoVente.Code_Magasin;
                        msgLogin.Date = this.InfoVente.Date_Vte;
                        msgLogin.Nofication = true;

                        if ((!VBVerrou.Autorisation(CSTRights.MODULE_VENTE_OPT_VENTE_PRIX_UNITAIRE,
                        CSTRights.MODULE_VENTE_OPT_VENTE_PRIX_INFERIEUR_PRIX_CIBLE, _FenetreVente.GetForm(),
                        msgLogin,
                        new TemplateDelegateP<object>(ValidationPVU),
                        new TemplateDelegateP<object>(_CancelVente),
                        tfinvente, pvt, msgLogin, clonedebit)))
                        {
                            new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994973);
                        }
                    }
                    else
                    {
                        // Without a unit price change, the sale-plan check runs at once with pvt,
                        // the process and the clone.
                        _ControleSoldeFT(pvt, tfinvente, clonedebit);
                    }
                }
                else
                {
                    new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994987);
                }
            }
            else
            {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994987);
            }
            return false;
        }

        /// <summary>
        ///  protection des opérations de validation de la vente contre les abus de clics
        /// </summary>
        private void TraitmentFt_Canceling(object sender, System.EventArgs e)
        {
            // BeginInvoke queues the unlock on the sales form's thread instead of running it from
            // the canceling process.
            _FenetreVente.GetForm().BeginInvoke(new ThreadStart(() => { _VerrouSaisie(false); }));
        }

        /// <summary>
        /// Reached after the unit price is authorized. It reads index 0 as the process, index 1 as
        /// the pvt flag and index 2 as the sale, and goes on with the sale-plan check.
        /// </summary>
        private void ValidationPVU(params object[] Parametre)
        {
            //après avoir validé le prix unitaire la première fois il faut verrifier le soldeplanning
            _ControleSoldeFT((bool)Parametre[1], (DesignProgress.Traitment)Parametre[0], (TLigVte)Parametre[2]);
        }

        #endregion
    }
}
