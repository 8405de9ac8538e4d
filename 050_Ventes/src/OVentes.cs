/*
 * Drives a point-of-sale sale screen: it fills the sale-line and payment lists of the window in
 * _FenetreVente from the current debit, and keeps running totals, net stock and an HTML
 * information panel in step with them. AfficheDebit binds a debit's lines and payments to the two
 * lists and rebuilds both, detail list first. The list callbacks accumulate totals that the
 * after-build handlers and StringTotal later display. Touch keypads are read from the
 * clavierstactile table inside a background treatment and then laid into split containers, and a
 * few input handlers start the sale or add scanned items.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

using AvControl;
using AvForm;
using AvSaisie.Lieur;
using AvTextBox;
using AvSaisie;
using DesignProgress;
using GestionBase.ClassWrite;
using GestionBase.ClassWrite.StuctureTable;
using GestionVte.Lot.GestionPromo;
using GestionVte.Tactile;
using GestionVteBis.Cartepaiement;
using Listes;
using LoadResources;
using logger;
using LienSGBDM;
using LectureCodeBarres;
using Parametre;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.API;
using MelnoBex;
using DesignProgress;
using logger;
using Ventes.HtmlFormat;


namespace Ventes
{



    public partial class OVentes : IOVentes
    {
        #region Variable
        public const string CalculMaxDebit = "SELECT CASE WHEN max(l.n_debit & ~{0}) + {2} is null THEN {1} ELSE max(l.n_debit & ~{0})+ {1} END FROM ligvte AS l WHERE (l.n_debit & {0} = {2}) AND l.no_entvte = {3}";
        /// <summary>
        /// Keeps only the type bits of a payment's behaviour flags, so _ConstLigneReglement can
        /// compare the type for equality while ignoring the other flag bits.
        /// </summary>
        private const ComportementReglement MasqueTypeReglement = ComportementReglement.MasqueType;
        private Form _Owner;//Form parent
        private IVentes _FenetreVente;
        /// <summary>
        /// Matches the column index at which _ConstructionDetvte stores the remaining stock.
        /// </summary>
        private const int PosStock = 7;
        /// <summary>
        /// Debit currently on screen; its payment lines are recalculated by AfficheDebit and its
        /// label and number feed the payment list and the HTML panel.
        /// </summary>
        internal TLigVte _DebitEncours;
        /// <summary>
        /// Sum of payment amounts, added to through TotalReg by _ConstructionModreg for each
        /// payment row built.
        /// </summary>
        private decimal _TotalReg = 0;
        /// <summary>
        /// Sum of line totals (PVT), added to through TotalDetVte by _ConstructionDetvte;
        /// _CalculP100Remise divides by it.
        /// </summary>
        private decimal _TotalDetVte = 0;
        private decimal _TotalDebit;
        private decimal _RenduMonnaies;
        /// <summary>
        /// Sum of sold quantities, added to for each detail row and written to the quantity column
        /// of the total row after the list is built.
        /// </summary>
        private int TotalQte;
        private VMenuItem _SuppListReglement;
        private VMenuItem _SuppListDetvte;
        private VMenuItem _ModificationOptionCarte;
        private VMenuItem _ModificationDefectueux;
        private VMenuItem _SuppClient1;
        private VMenuItem _SuppClient2;
    private ListeAvecBouton _ListeParent;

        /// <summary>
        /// Compared with PhaseDeVente.Vente by StringTotal to choose between showing the debit
        /// total and the previous change given.
        /// </summary>
        internal PhaseDeVente _PhaseDeVente;

        /// <summary>
        /// On-screen keyboard process, created once and restarted by OpenClavierTactile whenever it
        /// has exited.
        /// </summary>
        private Process _ProcessClaviers;

        /// <summary>
        /// Bottom and right keypad layouts with their sizes, filled by the background read in
        /// Tactile(SQLDirectReader) and used to build the keypad controls; they stay null when the
        /// option is off or no row is found.
        /// </summary>
        private ToucheTactiles _TactileDeBas;
        private int _TailleTactileDeBas;
        private ToucheTactiles _TactileDeDroite;
        private int _TailleTactileDeDroite;

        #region Flags
        /// <summary>
        /// When set, validating the debit number field disables that field and the debit list
        /// search.
        /// </summary>
        private bool _ControlNouveauDebit = false;
        /// <summary>
        /// One-shot request: after the detail list is rebuilt, focus returns to the search box and
        /// the flag is cleared.
        /// </summary>
        private bool _FocusGeneDetail = false;







        #endregion Flags


        private TLigVte _CloneDebit;
        private bool _Verrou;
        private bool _ModificationClient = false;
        private bool _Correction = false;
        private bool _Validation = false;



        private CartePrePayeeFE _CartePrePayee = null;

        private bool _VerrouFT = false;
        private bool _ModifDetail;


        private PromFE _Promo = null;

        private bool _PullsRecherche = false;

        #endregion

        #region Format de ligne

        /// <summary>
        /// Formate la description de la ligne de vent
        /// </summary>
        private string _FormatDescriptif(TDetVte DetVte)
        {
            // Defaults to the ticket layout, which puts the formatted barcode in brackets in front
            // of the description.
            return _FormatDescriptif(DetVte, true);
        }

        /// <summary>
        /// Formate la description de la ligne de vte
        /// </summary>
        /// <param name="DetVte">Information</param>
        /// <param name="Type">true:formatage pour ticket = DetVte.Code</param>
        private string _FormatDescriptif(TDetVte DetVte, bool Type)
        {
            // A null code or the "%nil%" marker means the line is not tied to an article, so the
            // text comes from the sub-family instead; a real code with an unreadable Critmod gives
            // the "Article inexistant" text.
            if (DetVte.Code != null && DetVte.Code.Trim() != "%nil%")
            {
                // Each piece is empty unless its TypeAffichageVte flag is set (the barcode piece
                // depends on Type instead); the array goes to FormatString.SansChaineVide.
                // Example: with Type true and only _Modele and _Taille set, the pieces are
                // "[barcode]", the model code in upper case and "(SIZE)", and the three others are
                // "".
                if (DetVte.Critmod.ReadOk()) return FormatString.SansChaineVide(new[]
                                                 {
                                                     (Type)
                                                         ? "[" + FormatString.FormatageCodeBarre(DetVte.Code) + "]"
                                                         : "",
                                                     ((quaveZa.ParamVente.OptionVente.TypeAffichageVte & TypeAffichageVteLibelle._Modele) != 0)
                                                         ? ((AModele)DetVte.Critmod.Modele).Code_Modele.ToUpper()
                                                         : "",
                                                     ((quaveZa.ParamVente.OptionVente.TypeAffichageVte & TypeAffichageVteLibelle._LibelleModele) != 0)
                                                         ? FormatString.Style(((AModele)DetVte.Critmod.Modele).Libelle)
                                                         : "",
                                                     ((quaveZa.ParamVente.OptionVente.TypeAffichageVte & TypeAffichageVteLibelle._UtilisationNiveaux) != 0)
                                                         ? FormatString.SansChaineVide(new[]
                                                               {
                                                                   FormatString.Style(DetVte.Critmod.Niveau1.Libelle),
                                                                   FormatString.Style(DetVte.Critmod.Niveau2.Libelle),
                                                                   FormatString.Style(DetVte.Critmod.Niveau3.Libelle),
                                                                   FormatString.Style(DetVte.Critmod.Niveau4.Libelle)
                                                               })
                                                         : "",
                                                     (quaveZa.ParamVente.OptionVente.TypeAffichageVte & TypeAffichageVteLibelle._Critmod) != 0
                                                         ? FormatString.Style(((ACritmod)DetVte.Critmod).Libelle)
                                                         : "",
                                                     ((quaveZa.ParamVente.OptionVente.TypeAffichageVte & TypeAffichageVteLibelle._Taille) != 0)
                                                         ? "(" + DetVte.Article.LibTaille.Libelle.ToUpper() + ")"
                                                         : "",
                                                 });
                // Reached when the line has a code but its Critmod could not be read.
                return LoadPack.StringFormat("[{0}] Article inexistant", new object[] { FormatString.FormatageCodeBarre(DetVte.Code) });
            }
            // Lines without an article code are described by their sub-family code and label,
            // formatted with the current user's parameters.
            return ProcedureFormatage.PSousFamille(Parametre.CurrentUser.Params, null, new object[]
                                                                {
                                                                    DetVte.Sous_Famille.Code_Rfs,
                                                                    DetVte.Sous_Famille.Libelle
                                                                });
        }

        #endregion

        #region Info debit en HTML

        /// <summary>
        /// Rebuilds the whole HTML information panel in a fixed order: debit number, salesperson,
        /// alerts, vouchers, member, card, then payments; each section is added only when its data
        /// is present and readable.
        /// </summary>
        internal void InformationHtml()
        {
            if (_FenetreVente != null)
            {
                MiniHtmlWriter Information = new MiniHtmlWriter { Titre = "Information" };
                // The debit number is shown only for a debit that is not a pending creation, or
                // while it is being modified.
                if (_DebitEncours != null)
                    if (!_DebitEncours.IsCreateInstruction() || EnModif)
                        Information.Body.AddRange(_HTMLCodeDebit.Generation(Convert.ToInt64(_DebitEncours.N_Debit), _DebitEncours.DebitEnAttente));
                if (InfoVente.Vendeur != null && InfoVente.Vendeur.ReadOk())
                    Information.Body.AddRange(_HTMLVendeur.Generation(InfoVente.Vendeur));
                // Each generator adds its CSS to the shared page before its body is added, so the
                // final page carries every style used.
                _HTMLAlerte.AddCSS(Information.CSS);
                Information.Body.AddRange(_HTMLAlerte.Generation(InfoVente.Carte, InfoVente.OComptes, InfoVente, _DebitEncours, _TotalDetVte));
                if (InfoVente.OBons != null && InfoVente.OBons.Count > 0)
                {
                    _HTMLBons.AddCSS(Information.CSS);
                    Information.Body.AddRange(_HTMLBons.Generation(InfoVente.OBons, InfoVente));
                }

                // Invoicing is allowed only when a readable member is attached to the sale;
                // otherwise CanFacture is reset to false on each rebuild.
                if (InfoVente.Membre != null && InfoVente.Membre.ReadOk())
                {
                    _FenetreVente.CanFacture = true;
                    Information.Body.AddRange(_HTMLClient.Generation(InfoVente.Membre));
                }
                else
                    _FenetreVente.CanFacture = false;

                if (InfoVente.Carte != null && InfoVente.Carte.ReadOk())
                {
                    _HTMLCarte.AddCSS(Information.CSS);
                    _HTMLClient.AddCSS(Information.CSS);
                    Information.Body.AddRange(_HTMLCarte.Generation(InfoVente.Carte, InfoVente, _DebitEncours));
                }
                if (InfoVente.OComptes != null && InfoVente.OComptes.Count > 0)
                {


                    _HTMLReglement.AddCSS(Information.CSS);
                    Information.Body.AddRange(_HTMLReglement.Generation(InfoVente.OComptes, InfoVente));
                }
                string Info = Information.GenerationHtml();

                // The window receives the finished HTML string in one assignment.
                _FenetreVente.InfoHtml = Info;
            }
        }

        #endregion

        #region Total

        /// <summary>
        /// Text for the total display, with as many decimals as TailleDecimal. Outside the Vente
        /// phase, a non-zero RenduMonnaies is shown negated as the previous change: with 2 decimals
        /// and RenduMonnaies -3.5 the text is "Précédent rendu :" followed by 3.50 and the currency
        /// symbol. Otherwise the debit total is shown.
        /// </summary>
        public string StringTotal()
        {
            if (_PhaseDeVente != PhaseDeVente.Vente && RenduMonnaies != decimal.Zero) return string.Format("Précédent rendu :\n {0:n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal + "} {1}",
                                                 -RenduMonnaies,
                                                 InfoVente.SymboleMonetaire);
            return string.Format("{0:n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal + "} {1}", TotalDebit, InfoVente.SymboleMonetaire);
        }

        #endregion

        #region Gestion du stock


        /// <summary>
        /// Rebuilds _DicStock as the unsaved quantity change per article number: the sum of QT_Vte
        /// - QteSauv over lines with a readable article that are not marked for deletion. Example:
        /// lines of one article with 3 sold (1 saved) and 2 sold (0 saved) give 4. It must run
        /// before the rows are built so that the stock column reflects pending changes.
        /// </summary>
        private void _Action(TClassWrites ClassWrites)
        {
            _DicStock.Clear();
            foreach (TClassWrite ClassWrite in ClassWrites)
            {
                TDetVte DetVte = ClassWrite as TDetVte;
                if (DetVte.Article.ReadOk() && DetVte.MAJ != OpMaj.Supprimer)
                {

                    if (_DicStock.ContainsKey(DetVte.Article.No_Interne))
                        _DicStock[DetVte.Article.No_Interne] += DetVte.QT_Vte - DetVte.QteSauv;
                    else _DicStock.Add(DetVte.Article.No_Interne, DetVte.QT_Vte - DetVte.QteSauv);
                }
            }
        }

        #endregion

        #region Gestion Detvte



        /// <summary>
        /// Hides lines held in detaxe quarantine from the sale list.
        /// </summary>
        private void _ControleLigneDetvte(TClassWrites ClassWrites,TClassWrite ClassWrite,ref bool AfficherLigne)
        {
            if(((TDetVte)ClassWrite).Quarantaine==TypeQuarantaine.Detaxe)AfficherLigne=false;
        }



        /// <summary>
        /// Fills the twelve columns of one sale row and adds its total and quantity to the running
        /// sums that ListDetvte_ApresConstructionListe then reads.
        /// </summary>
        private void _ConstructionDetvte(TClassWrites ClassWrites, TClassWrite ClassWrite, BListViewItem Ligne)
        {
            TDetVte DetVte = ClassWrite as TDetVte;
            decimal PvConvert = 0;
            // The converted price stays 0 when no secondary currency is set.
            if (InfoVente.SDMonnaie != null)
            {
                PvConvert = InfoVente.SDMonnaie.ToConvert(DetVte.PVT, InfoVente.Monnaie, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
            }

            // The salesperson column takes code, last name, first name and internal number as one
            // array.
            Ligne.data[0].donnee = new object[]
                                       {
                                           DetVte.Vendeur.Code_Vendeur,
                                           DetVte.Vendeur.Nom,
                                           DetVte.Vendeur.Prenom,
                                           DetVte.Vendeur.No_Interne
                                       };
            Ligne.data[1].donnee = _FormatDescriptif(DetVte);

            // Without a readable Critmod the quantity is shown as pieces with a sale size of 1.
            SystemeMetrique Unite = SystemeMetrique.Piece;
            int TailleEnVente = 1;
            if (DetVte.Critmod.ReadOk())
            {
                Unite = ((AModele)DetVte.Critmod.Modele).Unite;
                TailleEnVente = ((AModele)DetVte.Critmod.Modele).TailleEnVente;
            }

            // The quantity column holds the raw value and the text formatted for the model's unit.
            Ligne.data[2].donnee = new object[] { DetVte.QT_Vte,ConvertionMetrique.AfficheQte(Unite, (decimal)DetVte.QT_Vte, TailleEnVente) };
            Ligne.data[3].donnee = DetVte.PV;
            Ligne.data[4].donnee = DetVte.P100Solde;
            Ligne.data[5].donnee = DetVte.PVT;
            Ligne.data[6].donnee = DetVte.PVHS;
            // Displayed stock is the article stock less the unsaved change from _DicStock: stock
            // 10 with a pending 4 shows 6.
            int stock = 0;
            if (_DicStock.ContainsKey(DetVte.Article.No_Interne))
            {
                stock = DetVte.Article.Stock - _DicStock[DetVte.Article.No_Interne];
            }
            else
            {
                stock = DetVte.Article.Stock;
            }
            Ligne.data[7].donnee = stock;
            // The line status is shown only when quantity times unit price exceeds the line total
            // in absolute value, that is when a reduction applies: 2 × 50 = 100 against a total of
            // 80 shows the status, while an equal total shows Normal.
            if (Math.Abs(DetVte.QT_Vte* DetVte.PV) > Math.Abs(DetVte.PVT))
            {
                Ligne.data[8].donnee = new object[] { DetVte.Statut };
            }
            else
            {
                Ligne.data[8].donnee = new object[] { StatutVte.Normal };
            }
            if (DetVte.Defectueux)
            {
                Ligne.data[9].donnee = new object[] { CarteDefaut.Defectueux };
            }
            else
            {
                Ligne.data[9].donnee = new object[] { CarteDefaut.BonEtat };
            }
            Ligne.data[10].donnee = DetVte.PVTTC_Theo;
            Ligne.data[11].donnee = PvConvert;
            // These sums also feed the discount percentage of the payment list, so the detail list
            // has to be built before it.
            TotalDetVte += DetVte.PVT;
            TotalQte += DetVte.QT_Vte;
            // The label cell's style is picked by whether the line is marked for deletion.
            if (DetVte.MAJ == OpMaj.Supprimer)
                Ligne.data[1].Apparence = _FenetreVente.ListDetvte.StyleCase.IndexOf(_bOk);
            else Ligne.data[1].Apparence = _FenetreVente.ListDetvte.StyleCase.IndexOf(_bErr);
        }
        /// <summary>
        /// Evenement sur la fin de construction de la liste de ventes
        /// </summary>
        private void ListDetvte_ApresConstructionListe(object sender, EventBrowseArgs e)
        {
            // The overall discount rate is 1 - PVT / PVHS: a list total of 150 against 200 before
            // discount gives 0.25; a zero PVHS gives 0 instead of dividing by zero.
            decimal PVHS = _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.PVTHS.Index].Decimal,
                                    PvTotal = _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.PVT.Index].Decimal;
            if (PVHS != decimal.Zero)
            {
                _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.RemSolde.Index].donnee = (decimal.One - PvTotal / PVHS);
            }
            else
            {
                _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.RemSolde.Index].donnee = decimal.Zero;
            }

            _FenetreVente.TotalDebit = StringTotal();

            _ModifDetail = false;
            // Column 2 of the total row is the quantity column, filled with the raw value and its
            // text as in the detail rows.
            _FenetreVente.ListDetvte.donneeTotal.data[2].donnee = new object[] { TotalQte, TotalQte.ToString() };
            if (_FocusGeneDetail)
            {
                _FenetreVente.ControlRecherche.Focus();

            }
            _FocusGeneDetail = false;
        }

        #endregion

        #region Gestion Modreg

        /// <summary>
        /// Hides payments held in detaxe quarantine, as is done for sale lines.
        /// </summary>
        private void _ControleLigneModreg(TClassWrites ClassWrites, TClassWrite ClassWrite, ref bool AfficherLigne)
        {
            if (((TModReg)ClassWrite).Quarantaine == TypeQuarantaine.Detaxe) AfficherLigne = false;
        }

        /// <summary>
        /// Builds the payment row's cells, then adds its amount to the payment total.
        /// </summary>
        private void _ConstructionModreg(TClassWrites LigneReglement, TClassWrite ClassWrite, BListViewItem Ligne)
        {
            TModReg ModReg = ClassWrite as TModReg;
            _ConstLigneReglement(LigneReglement, ClassWrite, Ligne, InfoVente.SDMonnaie, _DebitEncours, TotalDetVte);
            TotalReg += ModReg.Rg;
        }

        /// <summary>
        /// The label is the upper-case payment type, a dash and the payment label with the currency
        /// name put into its format slot, or the translated "Inconnue" when no currency is read.
        /// The second cell is chosen by the first test that matches, so the order matters when
        /// several flags are set: discount value, deferred date, the debit's comment, return
        /// voucher code, gift card barcode, the discount percentage, or else empty. The third cell
        /// is always the amount.
        /// </summary>
        private void _ConstLigneReglement(TClassWrites ClassWrites, TClassWrite ClassWrite, BListViewItem Ligne, LMonnaies SDMonnaie, TLigVte DebitEncours, decimal TotalDetVte)
        {
            TModReg ModReg = ClassWrite as TModReg;
            ComportementReglement ComportementReglement = ModReg.Reglement.ComportementReglement;
            if (SDMonnaie != null && SDMonnaie.ReadOk())
                Ligne.data[0].donnee = ModReg.Reglement.Type_Reg.ToUpper() + "-" + FormatString.Style(string.Format(ModReg.Reglement.Libelle, SDMonnaie.Nom));
            else
                Ligne.data[0].donnee = ModReg.Reglement.Type_Reg.ToUpper() + "-" + FormatString.Style(string.Format(ModReg.Reglement.Libelle, LoadPack.Translate("Inconnue")));


            if ((ComportementReglement & (ComportementReglement.Remise | ComportementReglement.RemisePourcent)) != 0)
            {
                Ligne.data[1].donnee = new object[] { ModReg.ValeurDevise, ComportementReglement };
            }
            else if ((ComportementReglement & ComportementReglement.Differe) != 0)
            {
                Ligne.data[1].donnee = new object[] { ModReg.Date_Dif, ComportementReglement };
            }
            else if ((ComportementReglement & MasqueTypeReglement) == ComportementReglement.Commentaire)
            {
                Ligne.data[1].donnee = new object[] { DebitEncours.Libelle, ModReg.Reglement.ComportementReglement };
            }
            else if ((ComportementReglement & MasqueTypeReglement) == (ComportementReglement.CB_CBAccompagat | ComportementReglement.Service)
                     || (ComportementReglement & MasqueTypeReglement) == (ComportementReglement.Cheque_CB | ComportementReglement.Service)
                     || (ComportementReglement & MasqueTypeReglement) == (ComportementReglement.CBTelecommande | ComportementReglement.Service)
                     || (ComportementReglement & MasqueTypeReglement) == (ComportementReglement.Bon | ComportementReglement.Service)
                     || (ComportementReglement & MasqueTypeReglement) == (ComportementReglement.CBSaisie | ComportementReglement.Service))
            {
                if (ModReg.BonRetour.ReadOk())
                    Ligne.data[1].donnee = new object[] { ModReg.BonRetour.Code.Code, ModReg.Reglement.ComportementReglement };
                else Ligne.data[1].donnee = new object[] { "", ModReg.Reglement.ComportementReglement };
            }
            else if (((ComportementReglement & MasqueTypeReglement) == (ComportementReglement.BonCadeau | ComportementReglement.Service)
                || (ComportementReglement & MasqueTypeReglement) == (ComportementReglement.BonCadeau)))
            {
                Ligne.data[1].donnee = new object[] { ModReg.CP_Carte.CodeBarre.Code, ModReg.Reglement.ComportementReglement };
            }
            else if ((ComportementReglement & ComportementReglement.RemiseAuSolden) == ComportementReglement.RemiseAuSolden && (ComportementReglement & ComportementReglement.RemiseAuSoldenTtc) != ComportementReglement.RemiseAuSoldenTtc)
            {
                _CalculP100Remise(Ligne, ModReg, TotalDetVte);
            }
            else Ligne.data[1].donnee = new object[] { "", ModReg.Reglement.ComportementReglement };
            Ligne.data[2].donnee = ModReg.Rg;
        }

        /// <summary>
        /// The rate is |Rg / TotalDetVte|: a payment of -15 against lines totalling 150 gives 0.1;
        /// a zero line total gives 0 instead of dividing.
        /// </summary>
        private void _CalculP100Remise(BListViewItem Ligne, TModReg ModReg, decimal TotalDetVte)
        {
            if (TotalDetVte != 0)
                Ligne.data[1].donnee = new object[] { Math.Abs(ModReg.Rg / TotalDetVte), ModReg.Reglement.ComportementReglement };
            else Ligne.data[1].donnee = new object[] { 0d, ModReg.Reglement.ComportementReglement };
        }

        /// <summary>
        /// Refreshes the total text once the payment list has been rebuilt.
        /// </summary>
        private void ListReglement_ApresConstructionListe(object sender, EventBrowseArgs e)
        {
            _FenetreVente.TotalDebit = StringTotal();

        }

        #endregion

        #region Modification du débit





        /// <summary>
        /// Shows a debit by recalculating its detaxe service payments, binding its lines and
        /// payments to the two lists, refreshing the card controls, the HTML panel and the note,
        /// then rebuilding both lists synchronously.
        /// </summary>
        public void AfficheDebit(TLigVte LigVte)
        {
            // The card service payment gets +_CalCulDetaxe() and the detaxe service payment gets
            // the negated amount, so the two cancel out. With the DetaxeFlottant option a non-zero
            // amount already entered is kept.
            TModReg ModReg = _DebitEncours.ModRegs.RechercherReg(ComportementReglement.Service, ComportementReglement.Carte);
            if (ModReg != null)
            {
                if (!quaveZa.ParamVente.OptionVente.DetaxeFlottant || ModReg.Rg == 0)
                {
                    ModReg.Rg = _CalCulDetaxe();
                    // Setting the quarantine back to Normal makes the row visible again, since the
                    // list filters hide detaxe quarantine.
                    ModReg.Quarantaine = TypeQuarantaine.Normal;
                }
            }
            ModReg = _DebitEncours.ModRegs.RechercherReg(ComportementReglement.Service, ComportementReglement.Detaxe);
            if (ModReg != null)
            {
                if (!quaveZa.ParamVente.OptionVente.DetaxeFlottant || ModReg.Rg == 0)
                {
                    ModReg.Rg = -_CalCulDetaxe();
                    ModReg.Quarantaine = TypeQuarantaine.Normal;
                }
            }
            _FenetreVente.ControlCaissier.FixeValeur(LigVte.No_Vendeur,ProcedureFormatage.NomVendeur(Parametre.CurrentUser.Params, null, new[] { LigVte.Vendeur.Code_Vendeur.ToString(), LigVte.Vendeur.Nom, LigVte.Vendeur.Prenom }));

            _FenetreVente.ListDetvte.ClassWrites = LigVte.DetVtes;
            _FenetreVente.ListReglement.ClassWrites = LigVte.ModRegs;
            _ListeControleCarte();
            InformationHtml();
            _FenetreVente.Note = LigVte.Libelle;
            // The detail list is generated first so that the line total is ready when the payment
            // rows compute their percentage.
            _FenetreVente.ListDetvte.GeneListeNonThread();
            _FenetreVente.ListReglement.GeneListeNonThread();
          
        }

        #endregion

        #region Gestion photo
        /// <summary>
        /// Gestion de la photo
        /// </summary>
        public void LecturePhoto()
        {
            // When photos are enabled, the slideshow follows the selected line's photo sequence;
            // no selection, no Critmod, an empty or "%nil%" sequence, or a value that does not
            // parse as a number reset it to 0.
            if (_FenetreVente.Photo)
            {
                if (_FenetreVente.ListDetvte.SelectValide() && ((TDetVte)_FenetreVente.ListDetvte.ChampDeReference).Critmod != null)
                {
                    TDetVte dv = ((TDetVte)_FenetreVente.ListDetvte.ChampDeReference);
                    if (dv.Critmod != null && dv.Critmod.ReadOk() && dv.Critmod.No_SequencePhoto != null && dv.Critmod.No_SequencePhoto != "" && dv.Critmod.No_SequencePhoto != "%nil%")
                    {
                        try
                        {
                            long No_Seq = Convert.ToInt64(dv.Critmod.No_SequencePhoto);
                            // The slideshow number is assigned only when it differs, which avoids
                            // reloading the same photo.
                            if (_FenetreVente.Diaporama != null && No_Seq != _FenetreVente.Diaporama.NoDiaporama) _FenetreVente.Diaporama.NoDiaporama = No_Seq;
                            else if (No_Seq != _FenetreVente.Diaporama.NoDiaporama) _FenetreVente.Diaporama.NoDiaporama = 0;
                        }
                        catch
                        {
                            if (_FenetreVente.Diaporama != null) _FenetreVente.Diaporama.NoDiaporama = 0;
                        }
                    }
                    else if (_FenetreVente.Diaporama != null) _FenetreVente.Diaporama.NoDiaporama = 0;
                }
                else if (_FenetreVente.Diaporama != null) _FenetreVente.Diaporama.NoDiaporama = 0;
            }
        }
        #endregion

        #region Clavier tactile
        /// <summary>
        /// Starts the Windows on-screen keyboard in the user's home folder the first time and
        /// restarts the same process once it has exited; a failure is only logged as a warning and
        /// the sale goes on.
        /// </summary>
        public void OpenClavierTactile()
        {
            try
            {
                if (_ProcessClaviers == null)
                {
                    _ProcessClaviers = new Process();
                    ProcessStartInfo Info = new ProcessStartInfo();
                    Info.FileName = "osk.exe";
                    Info.WorkingDirectory = Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                    _ProcessClaviers.StartInfo = Info;
                    _ProcessClaviers.Start();
                }
                else
                {
                    if (_ProcessClaviers.HasExited)
                    {
                        _ProcessClaviers.Start();
                    }
                }
            }
            catch (Exception e)
            {
                ULog.AppLog.Warning(new UEG_Exception(e, 16777264));
            }
        }

        /// <summary>
        /// Runs inside the background read: for each enabled keypad it loads the XML layout from
        /// the first matching clavierstactile row, stores it and its size, and leaves the previous
        /// values when no row is found. A disabled keypad has its panel collapsed on the main
        /// window's thread through BeginInvoke.
        /// </summary>
        private void Tactile(SQLDirectReader Source)
        {
            if (quaveZa.ParamVente.OptionVente.TactileBas)
            {
                // Quotes in the keypad number are doubled before it is placed in the SQL text.
                SQLDirectReader ClavierBas = new SQLDirectReader(Source.SQLConnection, string.Format("SELECT donnees FROM clavierstactile WHERE no_clavierstactile = '{0}'", Convert.ToString((object)quaveZa.ParamVente.OptionVente.No_TactileBas).Replace("'", "''")));
                ClavierBas.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    if (!SqlDataResult.DataReader.Read())
                    {
                        return;
                    }
                    Reader.CancelCheck();
                    ToucheTactilesXML Xml = SerializableXml<ToucheTactilesXML>.LoadFromXML(SqlDataResult.DataReader.GetString(0));
                    _TactileDeBas = Xml.GetToucheTactiles();
                    _TailleTactileDeBas = Xml.Taille;
                };
                ClavierBas.Execute(Source);
            }
            else
            {
                AvForm.WindowsManager.Manager.MainWindow.BeginInvoke((ThreadStart)_CacheBas);
            }
            if (quaveZa.ParamVente.OptionVente.TactileDroite)
            {
                SQLDirectReader ClavierDroite = new SQLDirectReader(Source.SQLConnection, string.Format("SELECT donnees FROM clavierstactile WHERE no_clavierstactile = '{0}'", Convert.ToString((object)quaveZa.ParamVente.OptionVente.No_TactileDroite).Replace("'", "''")));
                ClavierDroite.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    if (!SqlDataResult.DataReader.Read())
                    {
                        return;
                    }
                    Reader.CancelCheck();
                    ToucheTactilesXML Xml = SerializableXml<ToucheTactilesXML>.LoadFromXML(SqlDataResult.DataReader.GetString(0));
                    _TactileDeDroite = Xml.GetToucheTactiles();
                    _TailleTactileDeDroite = Xml.Taille;
                };
                ClavierDroite.Execute(Source);
            }
            else
            {
                AvForm.WindowsManager.Manager.MainWindow.BeginInvoke((ThreadStart)_CacheDroite);
            }
        }

        /// <summary>
        /// Hides the bottom keypad panel when its split container exists.
        /// </summary>
        private void _CacheBas()
        {
            if (_FenetreVente.SplitContainerBas != null)
            {
                _FenetreVente.SplitContainerBas.Panel2Collapsed = true;
            }
        }
        /// <summary>
        /// Hides the right keypad panel when its split container exists.
        /// </summary>
        private void _CacheDroite()
        {
            if (_FenetreVente.SplitContainerDroite != null)
            {
                _FenetreVente.SplitContainerDroite.Panel2Collapsed = true;
            }
        }

        /// <summary>
        /// Reloads both keypads in a background treatment, then on completion builds each keypad
        /// whose panel is still shown and moves the splitter so the keypad fills the far side.
        /// </summary>
        private void ParamVente_ChangementDeClavier(object sender, EventArgs e)
        {
            Traitment Tt = new Traitment();
            Tt.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
                                    {
                                        SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions);
                                        Reader.ContextData = Source.ContextData;
                                        Reader.RawTraitement += delegate(SQLDirectReader SqlReader)
                                                                    {
                                                                        Tactile(SqlReader);
                                                                    };
                                        Reader.Execute(Source);
                                        Source.ContextReturnData = Reader.ContextReturnData;
                                    };
            Tt.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
                                        {
                                            if (!_FenetreVente.SplitContainerDroite.Panel2Collapsed && _FenetreVente.TactileDroite != null && _TactileDeDroite != null)
                                            {
                                                _FenetreVente.TactileDroite.Build(_TactileDeDroite, _TailleTactileDeDroite, true);
                                                // Splitter distance is the container size less the
                                                // keypad size, the splitter width and a 2-pixel
                                                // margin: width 1000, keypad 200 and splitter 4 give
                                                // 794.
                                                _FenetreVente.SplitContainerDroite.SplitterDistance = _FenetreVente.SplitContainerDroite.Width - _FenetreVente.TactileDroite.Width - _FenetreVente.SplitContainerDroite.SplitterWidth-2;
                                            }
                                            if (!_FenetreVente.SplitContainerBas.Panel2Collapsed && _FenetreVente.TactileBas != null && _TactileDeBas != null)
                                            {
                                                _FenetreVente.TactileBas.Build(_TactileDeBas, _TailleTactileDeBas, false);
                                                _FenetreVente.SplitContainerBas.SplitterDistance = _FenetreVente.SplitContainerBas.Height - _FenetreVente.TactileBas.Height - _FenetreVente.SplitContainerBas.SplitterWidth -2;
                                            }

                                        };
            Tt.BeginExecute((Form)_FenetreVente.GetForm());
        }
        /// <summary>
        /// Rebuilds loaded keypads without a database read: niveau 0 rebuilds both, 1 only the
        /// right one, 2 only the bottom one; other values do nothing.
        /// </summary>
        private void Tactile(int niveau = 0)
        {
            if (_FenetreVente.SplitContainerDroite != null && _FenetreVente.TactileDroite != null && _TactileDeDroite != null)
            {
                if (niveau == 0 || niveau == 1)
                {
                    _FenetreVente.TactileDroite.Build(_TactileDeDroite, _TailleTactileDeDroite, true);
                    int sDroite = _FenetreVente.SplitContainerDroite.Width - _FenetreVente.TactileDroite.Width - _FenetreVente.SplitContainerDroite.SplitterWidth -2;
                    // A keypad larger than its container would give a zero or negative distance,
                    // so the splitter is set to 10 instead.
                    if (sDroite <= 0) sDroite = 10;
                    _FenetreVente.SplitContainerDroite.SplitterDistance = sDroite;
                    if (_FenetreVente.SplitContainerDroite.Panel2Collapsed) _FenetreVente.SplitContainerDroite.Panel2Collapsed = false;
                }
            }
            if (_FenetreVente.SplitContainerBas != null && _FenetreVente.TactileBas != null && _TactileDeBas != null)
            {
                if (niveau == 0 || niveau == 2)
                {
                    _FenetreVente.TactileBas.Build(_TactileDeBas, _TailleTactileDeBas, false);
                    int sBas = _FenetreVente.SplitContainerBas.Height - _FenetreVente.TactileBas.Height - _FenetreVente.SplitContainerBas.SplitterWidth -2;
                    if (sBas <= 0) sBas = 10;
                    _FenetreVente.SplitContainerBas.SplitterDistance = sBas;
                    if (_FenetreVente.SplitContainerBas.Panel2Collapsed) _FenetreVente.SplitContainerBas.Panel2Collapsed = false;
                }
            }
        }
        #endregion

        #region Evenement ihm

        /// <summary>
        /// Tab with text in the search box adds that text as an item and stops the focus from
        /// moving; the box is cleared before Add runs. With an empty box, Tab moves the list's
        /// selected column to the quantity column.
        /// </summary>
        private void ControlRecherche_PressTabKey(object sender, VTextBox.EventArgTab e)
        {
            if (_FenetreVente.ValeurRecherche != "")
            {
                e.Cancel = true;
                string txt = _FenetreVente.ValeurRecherche;
                _FenetreVente.ValeurRecherche = "";
                Add(txt, (Control)sender, 0);
            }
            else
            {
                _FenetreVente.ListDetvte.ColSelect = _FenetreVente.Qte.PosIndex;
            }
            // Processes pending keystrokes before the handler returns.
            SendKeys.Flush();
        }

        /// <summary>
        /// A chosen salesperson's number and displayed name are kept and the sale is started for
        /// them; an empty choice re-enables the field and gives it focus again so a salesperson
        /// must be picked.
        /// </summary>
        private void ControlCaissier_Validated(object sender, EventArgs e)
        {
            if (_FenetreVente.ValeurCaissier != "")
            {
                _No_Vendeur = _FenetreVente.ValeurCaissier;
                _VendeurName = _FenetreVente.ControlCaissier.Text;
                DebutDeLaVente(_FenetreVente.ValeurCaissier);
            }
            else
            {
                _FenetreVente.ControlCaissier.Enabled = true;
                _FenetreVente.ControlCaissier.Focus();
            }
        }

        /// <summary>
        /// Once a new debit is being entered, validating its number locks the number field and the
        /// debit list search.
        /// </summary>
        private void ControlNDebit_Validated(object sender, EventArgs e)
        {
            if (_ControlNouveauDebit)
            {
                _FenetreVente.ControlNDebit.Enabled = false;
                _FenetreVente.RechercheParListeDebit.Enabled = false;
            }
        }
        #endregion

    }



}
