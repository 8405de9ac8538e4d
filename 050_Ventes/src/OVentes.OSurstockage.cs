/*
 * Runs when the sales window's loading job finishes. If it finished without error, it reads the
 * returned context array into the sale settings in InfoVente and into the _Promo and
 * _CartePrePayee fields. It then hooks the window's fields, the two lists (sale details and
 * payments), their context menus and keyboard handling to the sale logic. Only after all handlers
 * are attached does it show the window. It then either displays an existing debit being modified,
 * rebuilding its gift list, or starts a new one. The nested classes are small data holders with no
 * behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using AvForm;
using AvSaisie;
using AvSaisie.Lieur;
using AvTextBox;
using MelnoBex;
using RepCommon;
using Browse;
using DesignProgress;
using Listes;

using LienSGBDM;
using RepGestionSQL;
using GestionVte;
using GestionVte.Lot.GestionPromo;
using GestionBase.ClassWrite;
using torbeZo;

using quaveZa;
using ImpressionDirect.Afficheur;
using GestionVteBis.Cartepaiement;
using static norteRo.Metier.Vente.MetierTicketService;
using ComportementReglement = RepCommon.ComportementReglement;

namespace Ventes
{
    public partial class OVentes : IOVentes
    {
        /// <summary>
        /// Data holder only; every field starts as an empty string, zero or DateTime.MinValue, so
        /// an instance that was never filled still has those defaults.
        /// </summary>
        private class InfoDebit
        {
            public string No_LigVte = "";
            public int Caisse = 0;
            public DateTime Date_Vte = DateTime.MinValue;
            public string No_Magasin = "";
            public string No_Pays = "";
            public int Code_Magasin = 0;
        }

        /// <summary>
        /// Pairs a decimal value with a type code, where -1 means no type ; remiseValeur, remisePrix
        /// et remiseDonnee : remise de carte d'une sous-famille (valeur, pourcentage, quantité cumulée).
        /// </summary>
        private class TypeSA
        {
            /// <summary>
            /// Donnee carries the value and type says how to read it; the three remise fields are
            /// filled independently of them.
            /// </summary>
            public decimal Donnee;
            public int type = -1;
            public decimal remiseValeur;
            public decimal remisePrix;
            public decimal remiseDonnee;
        }

        /// <summary>
        /// Adds an amount and two string keys to the base search code; the strings default to empty
        /// rather than null, so they can be compared without a null check.
        /// </summary>
        private class RechercheCodeMontant : evroBex.RechercheCode
        {
            public decimal Montant;
            public string No_CP_Carte = "";
            public string No_Membre = "";
        }

        /// <summary>
        /// Initialisation des controles
        /// </summary>
        private void OVentesFormLoad(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            // On error nothing is set up and the window is never shown, because both ShowOwned and
            // the debit display sit inside this branch.
            if (Error == null)
            {
                // Slot 0 may legitimately be null, and SDMonnaie is then cleared.
                if (((object[])Source.ContextReturnDatas)[0] == null)
                    InfoVente.SDMonnaie = null;
                else
                    InfoVente.SDMonnaie = ((object[])Source.ContextReturnDatas)[0] as LMonnaies;

                // The context array is positional: slots 5 and 6 are read only in modification
                // mode further down. Each cast uses as, so a slot of the wrong type becomes null
                // here and fails later when used, not at this point.
                InfoVente.TaxeDefaut = ((object[])Source.ContextReturnDatas)[1] as LGroupe_Taxe;
                InfoVente.ReglementES = ((object[])Source.ContextReturnDatas)[2] as TReglement;
                InfoVente.ReglementRF = ((object[])Source.ContextReturnDatas)[3] as TReglement;
                InfoVente.ReglementRA = ((object[])Source.ContextReturnDatas)[7] as TReglement;
                InfoVente.ParamChAuto = ((object[])Source.ContextReturnDatas)[4] as TParamChAuto;
                InfoVente.Monnaie = ((object[])Source.ContextReturnDatas)[8] as LMonnaies;
                // These two objects are kept on the form rather than in InfoVente; _Promo is bound
                // to the debit later with SetDebit when a sale is reopened.
                _Promo = ((object[])Source.ContextReturnDatas)[9] as PromFE;
                _CartePrePayee = ((object[])Source.ContextReturnDatas)[10] as CartePrePayeeFE;
                InfoVente.ReglementCPP = ((object[])Source.ContextReturnDatas)[11] as TReglement;
                InfoVente.ReglementRGC = ((object[])Source.ContextReturnDatas)[12] as TReglement;
                InfoVente.ReglementAC = ((object[])Source.ContextReturnDatas)[13] as TReglement;
                InfoVente.ReglementAR = ((object[])Source.ContextReturnDatas)[14] as TReglement;
                InfoVente.MetierTicketServiceGestionVente = ((object[])Source.ContextReturnDatas)[15] as norteRo.Metier.Vente.MetierTicketService.GestionVente;


                // The controller is handed to the window before any handler is attached. In the
                // title, {0:d} formats the sale date as a short date.
                _FenetreVente.SetOVentes(this);
                _FenetreVente.Titre = LoadResources.LoadPack.StringFormat(
                    "Journée de vente du {0:d} dans caisse {1} du magasin {2}",
                    InfoVente.Date_Vte,
                    InfoVente.Caisse,
                    ProcedureFormatage.NomMagasin(Parametre.CurrentUser.Params, null, InfoVente.Code_Magasin.ToString(), InfoVente.NomMagasin, InfoVente.VilleMagasin, InfoVente.NomSociete));
                _FenetreVente.ControlRecherche.PressTabKey += ControlRecherche_PressTabKey;
                // Each time the search field gets focus, _ControleFT(false) runs and the _VerrouFT
                // lock is released.
                _FenetreVente.ControlRecherche.Enter += (sender, e) =>
                {
                    _ControleFT(false);
                    _VerrouFT = false;
                };
                _FenetreVente.ControlNDebit.PressTabKey += ControlNDebit_PressTabKey;
                // F3 in the debit number field and the list button both open the same debit
                // search.
                _FenetreVente.ControlNDebit.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == Keys.F3)
                        RechercherDebit();
                };
                _FenetreVente.RechercheParListeDebit.Click += (sender, e) =>
                {
                    RechercherDebit();
                };
                _FenetreVente.ControlNDebit.Validated += new EventHandler(ControlNDebit_Validated);
                // A non-empty cashier value records the seller and starts the sale. An empty value
                // re-enables and refocuses the field, so the sale cannot start without a cashier.
                _FenetreVente.ControlCaissier.Validated += (sender, e) =>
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
                };

                // The text is selected only when the AutoVendeur option is on and a search was
                // pulled. The flag is reset on every search end, so the selection happens once per
                // pull.
                _FenetreVente.ControlCaissier.EvFinRecherche += (sender, e) =>
                {
                    if (InfoVente.OptionsVente.AutoVendeur && _PullsRecherche)
                        _FenetreVente.ControlCaissier.SelectAll();
                    _PullsRecherche = false;
                };

                // Rows of the detail list are built and checked through these delegates; _Action
                // handles list actions.
                _FenetreVente.ListDetvte.AppelLigneParLigne = _ConstructionDetvte;
                _FenetreVente.ListDetvte.ControleLigneParLigne = _ControleLigneDetvte;
                _FenetreVente.ListDetvte.Action = _Action;
                AutoFormat.ForceFormat(_FenetreVente.Vendeur, FormatHeaderType.String_Trim, "");
                _FenetreVente.Qte.FormatChamp = ColumnCasing.StringMetrique;
                _FenetreVente.Qte.procStyle = ProcedureFormatage.PSaisieMetrique;
                _FenetreVente.PVU.FormatChamp = ColumnCasing.StringMetrique;
                // The price is converted with ReturnDouble, and that text is converted back to
                // decimal. If the round trip changes the value, the raw value is shown with the n4
                // format instead. For example, 1.23456 would then show as 1.2346, and n4 also adds
                // group separators.
                _FenetreVente.PVU.procStyle = (ps, dt, ds) =>
                {
                    string temp = BListView.ReturnDouble(ds[0]);
                    if (Convert.ToDecimal(BListView.ReturnDouble(temp)) != Convert.ToDecimal(ds[0]))
                        return Convert.ToDecimal(ds[0]).ToString("n4");
                    else
                        return temp;
                };
                // Totals are reset after each list generation so the row callbacks can add them up
                // again from zero.
                _FenetreVente.ListDetvte.ApresGenerationList += (sender, e) =>
                {
                    TotalDetVte = 0;
                    TotalQte = 0;
                };

                _FenetreVente.ListDetvte.ApresConstructionListe += ListDetvte_ApresConstructionListe;
                _FenetreVente.ListDetvte.SelectEdit += ListDetvte_SelectEdit;
                _FenetreVente.ListDetvte.CanEditLine += ListDetvte_CanEditLine;
                _FenetreVente.ListDetvte.ValideEdit += ListDetvte_ValideEdit;
                _FenetreVente.ListDetvte.LostFocus += ListDetvte_LostFocus;
                _FenetreVente.ListDetvte.EvColonneEdit += ListDetvte_EvColonneEdit;

                // For a valid selection, the quantity editor takes the unit and sale size of the
                // article model when Critmod reads. Otherwise it falls back to no metric system
                // and a size of 1. LecturePhoto runs on every selection change, even when no row
                // is valid.
                _FenetreVente.ListDetvte.SelectedIndexChanged += (sender, e) =>
                {
                    if (_FenetreVente.ListDetvte.SelectValide())
                    {
                        TDetVte Detail = _FenetreVente.ListDetvte.ChampDeReference as TDetVte;
                        if (Detail.Critmod.ReadOk())
                        {
                            _EditBoxQte.SystemeMetrique = Detail.Critmod.Modele.Unite;
                            _EditBoxQte.Taille = Detail.Critmod.Modele.TailleEnVente;
                            _EditBoxQte.TailleConvert = Detail.Critmod.Modele.TailleEnVente;
                        }
                        else
                        {
                            _EditBoxQte.SystemeMetrique = SystemeMetrique.Aucun;
                            _EditBoxQte.Taille = 1;
                            _EditBoxQte.TailleConvert = 1;
                        }
                    }
                    LecturePhoto();
                };

                // Except for detail deletion, each menu entry sends the same key combination as
                // its shortcut through ActionKey. Menu and keyboard therefore share one code path.
                VMenuItem MenuSepare = new VMenuItem("-");
                _SuppListDetvte = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du détail vente CTRL + S)"));
                _SuppClient1 = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du client du débit (CTRL + C)"));
                _ModificationOptionCarte = new VMenuItem(LoadResources.LoadPack.Translate("Modification de la carte pré-payée (CTRL + P)"));
                _ModificationDefectueux = new VMenuItem(LoadResources.LoadPack.Translate("Motif de l'article défectueux (CTRL + D)"));
                _SuppListDetvte.Click += (sender, e) => SuppressionDetVte();
                _SuppClient1.Click += (sender, e) => ActionKey(Keys.C | Keys.Control);
                _ModificationOptionCarte.Click += (sender, e) => ActionKey(Keys.P | Keys.Control);
                _ModificationDefectueux.Click += (sender, e) => ActionKey(Keys.D | Keys.Control);

                // The entries are appended after the list's existing menu items, with a separator
                // in front.
                _FenetreVente.ListDetvte.MBrowse.MenuItems.AddRange(new MenuItem[] { MenuSepare, _SuppListDetvte, _SuppClient1, _ModificationOptionCarte, _ModificationDefectueux });
                _FenetreVente.ListDetvte.MBrowse.Popup += new EventHandler(MBrowse_PopupListDetvte);

                _FenetreVente.ListDetvte.ControlSaisies.Add(_EditBoxQte);
                _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxP100());
                _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxReg());
                _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxVendeur());
                _FenetreVente.ListDetvte.ControlSaisies.Add(new AvRControlComboBoxEnum(typeof(StatutVte)));
                _FenetreVente.ListDetvte.ControlSaisies.Add(new AvRControlComboBoxEnum(typeof(CarteDefaut)));

                // Every editor added above, including the quantity editor, shares the list's
                // LostFocus handler. Leaving an inline editor is therefore treated like leaving
                // the list.
                for (int i = 0; i < _FenetreVente.ListDetvte.ControlSaisies.Count; i++)
                    ((Control)_FenetreVente.ListDetvte.ControlSaisies[i]).LostFocus += ListDetvte_LostFocus;

                _FenetreVente.ListDetvte.SmallImageList = _ImageList;
                _FenetreVente.ListDetvte.StyleCase.Add(_bErr);
                _FenetreVente.ListDetvte.StyleCase.Add(_bOk);


                // The payments list follows the same pattern: TotalReg is reset before its rows
                // are rebuilt, and rows are built and checked by delegates.
                _FenetreVente.ListReglement.ApresGenerationList += (sender, e) =>
                {
                    TotalReg = 0;
                };
                _FenetreVente.ListReglement.SelectEdit += ListReglement_SelectEdit;
                _FenetreVente.ListReglement.ValideEdit += ListReglement_ValideEdit;
                _FenetreVente.ListReglement.CanEditLine += ListReglement_CanEditLine;
                _FenetreVente.ListReglement.ApresConstructionListe += ListReglement_ApresConstructionListe;
                _FenetreVente.ListReglement.AppelLigneParLigne = _ConstructionModreg;
                _FenetreVente.ListReglement.ControleLigneParLigne = _ControleLigneModreg;
                _FenetreVente.DonneeReg.procStyle = EditBoxDonneeReg.PTDonneeReg;
                _FenetreVente.DonneeReg.FormatChamp = ColumnCasing.All;

                _FenetreVente.ListReglement.ControlSaisies.Add(new EditBoxReg());
                _FenetreVente.ListReglement.ControlSaisies.Add(new EditBoxDonneeReg());
                VMenuItem TSepare = new VMenuItem("-");
                _SuppListReglement = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du mode de règlement sélectionné (CTRL + N)"));
                _SuppClient2 = new VMenuItem(LoadResources.LoadPack.Translate("Suppression du client du débit (CTRL + C)"));
                _SuppListReglement.Click += (sender, e) => SuppressionReglement();
                _SuppClient2.Click += (sender, e) => ActionKey(Keys.C | Keys.Control);

                // Payment deletion calls SuppressionReglement directly, while client removal goes
                // through ActionKey like the detail list menu.
                _FenetreVente.ListReglement.MBrowse.MenuItems.AddRange(new MenuItem[] { TSepare, _SuppListReglement, _SuppClient2 });
                _FenetreVente.ListReglement.MBrowse.Popup += new EventHandler(MBrowse_PopupListReglement);

                _FenetreVente.ActivationCarte.CheckedChanged += (sender, e) => ActivationCarte_CheckedChanged(sender, e);
                _FenetreVente.GetForm().ControlFermeture += new FormClosingEventHandler(OVentes_FormClosing);
                _FenetreVente.GetForm().FormClosed += new FormClosedEventHandler(OVentes_FormClosed);

                // Every command key reaches ActionKey; its boolean result decides whether the key
                // counts as handled.
                _FenetreVente.EventProcessCmdKey += (sender, e) =>
                {
                    e.Traiter = ActionKey(e.Keys);
                };
                _FenetreVente.GetForm().ApresParentReactive += (sender, e) =>
                {
                    // Evenement appelé quand la fenêtre fils enfant est fermé
                    if (_ListeParent != null)
                        // Appel de la fenêtre de recherche
                        _ListeParent.GeneListe();
                    else
                        // Appel de la fenêtre de maintenace
                        _Owner.Close();
                };

                // The note is copied into the debit's label on every change, so _DebitEncours must
                // already be set when the user edits the note.
                _FenetreVente.ControlNote.DataChanged+= delegate
                {
                    _DebitEncours.Libelle = _FenetreVente.Note;
                };
                // Tab from the note field returns focus to the search field.
                _FenetreVente.ControlNote.PressTabKey += delegate
                {
                    _FenetreVente.ControlRecherche.Focus();
                };
                // The on-screen keyboard is opened at load only if the option is set; later
                // changes arrive through ChangementDeClavier.
                if (ParamVente.OptionVente.OpenClavier)
                {
                    OpenClavierTactile();
                }

                ParamVente.ChangementDeClavier += new EventHandler(ParamVente_ChangementDeClavier);

                // On récupère TLigVte concerné
                if (EnModif)
                {
                    // In modification mode, slot 5 holds the existing sale line and slot 6 holds
                    // the seller.
                    _DebitEncours = ((object[])Source.ContextReturnDatas)[5] as TLigVte;

                    // Messages still queued for the customer display are dropped before the
                    // reopened sale is shown.
                    if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                        GestionAfficheur.AfficheurEnCours.QueueVente.Clear();

                    // The cancellation flags are cleared on the debit and on its previous version,
                    // if there is one.
                    _DebitEncours.Annulation = false;
                    if (_DebitEncours.LigVteAvant != null)
                        _DebitEncours.LigVteAvant.Annulation = false;
                    InfoVente.Vendeur = ((object[])Source.ContextReturnDatas)[6] as LVendeur;
                    InfoVente.No_Caissier = InfoVente.Vendeur.No_Interne;
                    // Both branches bind the promotion engine to the debit first. A debit on hold
                    // has its card checked again through _NouvelleCarte, while a completed debit
                    // keeps its card as is. The membre lookup that follows needs Carte to be
                    // non-null.
                    if (_DebitEncours.DebitEnAttente)
                    {
                        // Control de la carte
                        _Promo.SetDebit(_DebitEncours);
                        _NouvelleCarte(_DebitEncours.Carte);
                    }
                    else
                    {
                        _Promo.SetDebit(_DebitEncours);
                        InfoVente.Carte = _DebitEncours.Carte;
                    }
                    InfoVente.Membre = _DebitEncours.Carte.Membre;

                    // The gift list is emptied and rebuilt from two sources: the gift-card payment
                    // below and the detail lines after it.
                    _DebitEncours.ListCadeaux.Clear();

                    // The previous version is kept in _CloneDebit for later comparison.
                    _CloneDebit = _DebitEncours.LigVteAvant;
                    // This applies only to a readable gift-type card on a debit that has a
                    // previous version. It looks for a payment that has all of the listed
                    // behaviours.
                    if (InfoVente.Carte != null && InfoVente.Carte.ReadOk() && _DebitEncours.LigVteAvant != null && InfoVente.Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.Cadeau)
                    {
                        TModReg ModReg = _DebitEncours.ModRegs.RechercherRemise(ComportementReglement.RembourserUneRemise | ComportementReglement.UtiliserToutePointEnExcédent | ComportementReglement.ModifierLeReglement | ComportementReglement.EchangerChequeCadeau | ComportementReglement.CalculerPointLors_de_Echange | ComportementReglement.AjouterCadeauxSelonLeReglement);
                        // When such a payment exists, points are reset and one entry is added,
                        // keyed by the payment amount as text. Its points are the previous points
                        // negated. For example, Rg 50 with 120 previous points gives key "50",
                        // Point -120 and Qte 1.
                        if (ModReg != null)
                        {
                            _DebitEncours.SetNPoint(0, null);
                            TLigVte.TInfoCadeaux tmp = new TLigVte.TInfoCadeaux();
                            tmp.No_Article = "";
                            tmp.Montant = ModReg.Rg;
                            tmp.Point = -_DebitEncours.LigVteAvant.N_Point;
                            tmp.Qte = 1;
                            _DebitEncours.ListCadeaux.Add(tmp.Montant.ToString(), tmp);
                        }
                        // The card figures are recalculated after the gift entry is added, using
                        // the user's decimal size.
                        _DebitEncours.CalCulCarte(InfoVente.Carte, InfoVente.No_Magasin, InfoVente.Date_Vte, InfoVente.ReglementRF, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                    }
                    // Each detail line that is not consigned to quarantine and has non-zero gift
                    // points adds an entry keyed by its article number, with its quantity.
                    foreach (TDetVte DetVte in _DebitEncours.DetVtes)
                    {
                        if (DetVte.Quarantaine != TypeQuarantaine.Consigner && DetVte.PointCadeaux != 0)
                        {
                            TLigVte.TInfoCadeaux temp = new TLigVte.TInfoCadeaux();
                            temp.No_Article = DetVte.No_Article;
                            temp.Point = DetVte.PointCadeaux;
                            temp.Qte = DetVte.QT_Vte;
                            _DebitEncours.ListCadeaux.Add(DetVte.No_Article, temp);
                        }
                    }
                }
                // The window is shown only after all wiring is done, so no event can fire on an
                // unhooked control.
                _FenetreVente.ShowOwned(_Owner);
                // A reopened debit is displayed with its number field enabled; otherwise a new
                // debit starts from an empty string.
                if (EnModif)
                {
                    _FenetreVente.ControlNDebit.Enabled = true;
                    AfficheDebit(_DebitEncours);
                }
                else
                {
                    InitNewDebit("");
                }
                // Tactile(0) is always the last step of a successful load.
                Tactile(0);
            }
        }
    }
}
