/*
 * Drives a point-of-sale sale window around the current sale held in _MetierDebit and the window
 * in _FenetreVente. Search results are routed by type to add or change calls. Closing a sale runs
 * in a fixed order: data checks, an optional required-client check, a rights authorisation, then a
 * background close and save, and printing only once the save succeeds. Line and payment totals are
 * kept consistent under a shared lock and shown in the window, on an HTML information panel and on
 * an optional customer display. Touch keyboard layouts are loaded from the database and laid out
 * in split panels.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using AvSaisie.Lieur;
using System.Resources;
using LoadResources;
using MelnoBex;
using AvForm;
using RepGestionBase;
using torbeZo;
using evroBex;
using RepCommon;
using static norteRo.QueVeuxTu;
using RepMetier;
using IOLicence;
using AvTextBox;
using LostLinks = AvForm.VCtrlHotSpot;
using logger;
using TemplateObjet;
using System.Threading;
using ImpressionDirect;
using Listes;
using RepGestionSQL;
using System.Diagnostics;
using DesignProgress;
using Ventes.GestionVente;
using AvControl;
using ImpressionDirect.Afficheur;
using RepMetier.MsgLog;
using PlugIns;
using GestionVte;
using LienSGBDM;
using Ventes.HtmlFormat;
using GestionVte.Tactile;

namespace Ventes
{
    public partial class OVentesNF525 : IOVentesNF525
    {
        #region Attributs publics

        /// <summary>
        /// Mot qui designe la fin de la saisie du client.
        /// </summary> 
        public string FinTransaction = "FT";
        private long _MaxNDebit = 1;
        /// <summary>
        /// Va contenir les information necesaire dans le cadre des vente.
        /// </summary>
        [Obsolete]
        public readonly InfoVente InfoVente = new InfoVente();

        /// <summary>
        /// One generator per section of the information panel, created once and reused by
        /// InformationHtml on every refresh.
        /// </summary>
        private HTMLVendeur _HTMLVendeur = new HTMLVendeur();
        private HTMLClient _HTMLClient = new HTMLClient();
        private HTMLCodeDebit _HTMLCodeDebit = new HTMLCodeDebit();
        private HTMLCarte _HTMLCarte = new HTMLCarte();
        private HTMLAlerte _HTMLAlerte = new HTMLAlerte();
        private HTMLReglement _HTMLReglement = new HTMLReglement();
        private HTMLBons _HTMLBons = new HTMLBons();

        /// <summary>
        /// Lock shared by the TotalReg and TotalDetVte setters, so that _TotalDebit is always
        /// recomputed from a matching pair of values; the getters read without taking it.
        /// </summary>
        private readonly object _Mutex = new object();
        /// <summary>
        /// Images are added in the constructor in a fixed order, so index 0 is the success icon and
        /// index 1 the error icon; _bOk and _bErr pick their icon by those indexes.
        /// </summary>
        private ImageList _ImageList = new ImageList();
        private BStyle _bErr = new BStyle();
        private BStyle _bOk = new BStyle();
        private Dictionary<string, int> _DicStock = new Dictionary<string, int>();

        public bool ActionModification = true;

        // nom ou prenom en cours de saisie dans le control recherche.
        private string _No_Vendeur = "";
        private string _VendeurName = "";

        internal EditBoxQte _EditBoxQte = new EditBoxQte();

        #endregion Attributs publics

        #region Constructeur

        /// <summary>
        /// 
        /// </summary>
        public OVentesNF525()
        {
            // Construction fails at once when no default sales tax is configured, before any image
            // or style is set up.
            if (quaveZa.ParamVente.OptionVente.TaxeVenteDefaut == "")
            {
                throw new UEG_Exception(150994989, LoadPack.Translate("la taxe par défaut"));
            }
            _ImageList.ColorDepth = ColorDepth.Depth32Bit;
            _ImageList.ImageSize = new Size(32, 32);
            _ImageList.TransparentColor = Color.Transparent;
            // The order of these two Add calls fixes the ImageIndex values used by _bErr (1) and
            // _bOk (0) below.
            _ImageList.Images.Add(LoadPack.Images("MiseJourOK"));
            _ImageList.Images.Add(LoadPack.Images("MiseJourErr"));

            // The _bErr and _bOk styles are identical except for their ImageIndex, which selects
            // the error or success icon.
            _bErr.BackColor = Color.White;
            _bErr.CadreColor = Color.Black;
            _bErr.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            _bErr.ForeColor = SystemColors.ControlText;
            _bErr.IconPackImg = null;
            _bErr.IconSize = 32;
            _bErr.ImageIndex = 1;
            _bErr.SelectBackColor = SystemColors.Highlight;
            _bErr.SelectFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            _bErr.SelectForeColor = SystemColors.ControlText;

            _bOk.BackColor = Color.White;
            _bOk.CadreColor = Color.Black;
            _bOk.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            _bOk.ForeColor = SystemColors.ControlText;
            _bOk.IconPackImg = null;
            _bOk.IconSize = 32;
            _bOk.ImageIndex = 0;
            _bOk.SelectBackColor = SystemColors.Highlight;
            _bOk.SelectFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            _bOk.SelectForeColor = SystemColors.ControlText;
        }

        /// <summary>
        /// Tab in the search box submits any typed value instead of moving focus; with an empty box
        /// it moves the detail list's selection to the quantity column.
        /// </summary>
        private void ControlRecherche_PressTabKey(object sender, VTextBox.EventArgTab e)
        {
            if (_FenetreVente.ValeurRecherche != "")
            {
                // Cancelling the Tab keeps focus in the search box while the value is processed.
                e.Cancel = true;
                // The value is copied and the box emptied before Add runs, so the box is already
                // clear when the entry is handled.
                string clearValue = _FenetreVente.ValeurRecherche;
                _FenetreVente.ValeurRecherche = "";

                Add(clearValue, (Control)sender, 0);
            }
            else
            {
                _FenetreVente.ListDetvte.ColSelect = _FenetreVente.ListDetvte.Qte.PosIndex;
            }
            // Processes the keystrokes still waiting in the queue before the handler returns.
            SendKeys.Flush();
        }
        #endregion Constructeur

        #region Ajouter

        /// <summary>
        /// Dispatches a search result by its TypeInformation; each case casts Params to the
        /// matching Retour subtype, so a result whose runtime type does not match its
        /// TypeInformation throws InvalidCastException. A nonzero p100 forces
        /// TAction.AccepterSansFacturé for an article instead of the returned action; articles are
        /// always added with a quantity of 1.
        /// </summary>
        private void Add(norteRo.QueVeuxTu.RetourRecherche Params, decimal p100 = 0)
        {
            switch (Params.TypeInformation)
            {
                case TypeInformation.Article:
                    {
                        RetourArticle Retour = (RetourArticle)Params;
                        if (p100 != 0)
                            AddArticle(Retour.No_CritMod, Retour.No_LibTaille, Retour.Code, TAction.AccepterSansFacturé
                                            , 1, null, Params.Tag, Retour.Stock, Retour.Quarantaine);
                        else
                            AddArticle(Retour.No_CritMod, Retour.No_LibTaille, Retour.Code, Retour.Action
                                            , 1, null, Params.Tag, Retour.Stock, Retour.Quarantaine);
                    }
                    break;
                case TypeInformation.Bon:
                    {
                        RetourBon Retour = (RetourBon)Params;
                        AddBon(Convert.ToInt64(Retour.No_Bon));
                    }
                    break;
                case TypeInformation.CarteInterne:
                    {
                        RetourCarteInterne Retour = (RetourCarteInterne)Params;
                        AddCarteInterne(Retour);
                    }
                    break;
                case TypeInformation.Client:
                    {
                        RetourClient Retour = (RetourClient)Params;
                        // The member number wins; only a null or empty member number falls back to
                        // changing the card by its card number.
                        if (Retour.No_Membre != null && Retour.No_Membre != "")
                            ChangeClient(Convert.ToInt64(Retour.No_Membre));
                        else
                            ChangeCarte(Convert.ToInt64(Retour.No_Carte));
                    }
                    break;
                case TypeInformation.Reglement:
                    {
                        RetourReglement Retour = (RetourReglement)Params;
                        AddReglement(Convert.ToInt64(Retour.No_Reglement), null, null);
                    }
                    break;
                case TypeInformation.SousFamille:
                    {
                        RetourSousFamille Retour = (RetourSousFamille)Params;
                        AddSousFamille(Retour.No_Sous_Famille);
                    }
                    break;
                case TypeInformation.Vendeur:
                    {
                        RetourVendeur Retour = (RetourVendeur)Params;
                        ChangeVendeur(Convert.ToInt64(Retour.No_Vendeur));
                    }
                    break;
                case TypeInformation.Action:
                    {
                        RetourAction Retour = (RetourAction)Params;
                        // The action results below are cast to more specific types
                        // (RetourMultiplicateur, RetourRegAuto, RetourCommandeCaisse), so each
                        // action code must arrive with the matching subtype.
                        switch (Retour.Action)
                        {
                            // Every multiplier-style action goes to ChangeSolde, together with the
                            // action itself so that ChangeSolde can tell which multiplier applies.
                            case TAction.Groupe:
                            case TAction.Multiplicateur1:
                            case TAction.Multiplicateur2:
                            case TAction.Multiplicateur3:
                            case TAction.MultiplicateurQte:
                                    RetourMultiplicateur retourMult = (RetourMultiplicateur)Params;
                                    ChangeSolde(retourMult.Facteur, Retour.Action);
                                break;
                            case TAction.Tout:
                                    RetourMultiplicateur retourMul = (RetourMultiplicateur)Params;
                                    ChangeFactorisation(retourMul.Facteur);
                                    break;
                            // A zero amount or percentage is passed as null, for example Montant 0
                            // and Pourcentage 10 gives AddReglement(code, null, 10).
                            case TAction.RegAutorise:
                            case TAction.RegDefaut:
                                RetourRegAuto retourRegAuto = (RetourRegAuto)Params;
                                AddReglement(retourRegAuto.CodeReglement
                                                    , retourRegAuto.Montant == 0 ? default(decimal?) : retourRegAuto.Montant
                                                    , retourRegAuto.Pourcentage == 0 ? default(decimal?) : retourRegAuto.Pourcentage);
                                break;
                            case TAction.Commande:
                                // The command runs inside SGBDM.Action with its connection c. Its
                                // result must be a RetourRegAuto or null; null adds nothing, and
                                // the completion callback is empty.
                                RetourCommandeCaisse ret = (RetourCommandeCaisse)Params;
                                SGBDM.Action(_FenetreVente.GetForm(), c =>
                                {
                                    RetourRegAuto retourRegAutoCmd = (RetourRegAuto)QtuCmdGestionPerso.QTACtionPerso(c, ret.Commande);
                                    if (retourRegAutoCmd != null)
                                    {
                                        if (retourRegAutoCmd.ModifiableSVP)
                                        {
                                            AddReglement(retourRegAutoCmd.CodeReglement
                                                    , retourRegAutoCmd.Montant == 0 ? default(decimal?) : retourRegAutoCmd.Montant
                                                    , retourRegAutoCmd.Pourcentage == 0 ? default(decimal?) : retourRegAutoCmd.Pourcentage);

                                        }
                                        else
                                        {
                                            AddReglement(retourRegAutoCmd.CodeReglement
                                                    , retourRegAutoCmd.Montant == 0 ? default(decimal?) : retourRegAutoCmd.Montant
                                                    , retourRegAutoCmd.Pourcentage == 0 ? default(decimal?) : retourRegAutoCmd.Pourcentage);
                                        }
                                    }
                                }
                                , t => { }
                                );
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }

        }
        #endregion Ajouter

        #region Metier Debit

        /// <summary>
        /// Doubles each single quote and turns null into an empty string, for example O'Neil
        /// becomes O''Neil, so the value can be placed between quotes in a SQL string.
        /// </summary>
        private static string EchapperSql(object valeur)
        {
            return valeur == null ? "" : valeur.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Switches to a vendor's pending sales. The first lambda gets a connection: it pauses the
        /// sale being entered, looks up the vendor number by code and asks for that vendor's
        /// pending sale along with a count (cpt). The second lambda then picks the outcome: a list
        /// to choose from when cpt is over 1, resuming the single pending sale, or starting a new
        /// sale.
        /// </summary>
        private void _DebitEnAttenteVendeur(string nom)
        {
            if (_MetierDebit != null)
            {
                Int64? no_vendeur = null;
                int cpt = 0;
                MetierDebit metierdebit = null;
                // recherche du vendeur en attente.
                SGBDM.Action(_FenetreVente.GetForm(), c =>
                {
                    // Pausing the sale being entered comes before the lookup, so the current entry
                    // is set aside before another sale is resumed or created.
                    if (_MetierDebit.IsSaisie())
                    {
                        _MetierDebit.Pause(c);
                    }
                    string requete = string.Format("SELECT no_vendeur From vendeur WHERE code_vendeur = '{0}'", EchapperSql(nom));
                    c.SQLReader(requete, data =>
                    {
                        // no_vendeur stays null unless the reader callback runs, and a null vendor
                        // number is then passed to GetMetierDebit and to InitNewDebit.
                        no_vendeur = data.DataReader.GetInt64(0);
                    });
                    metierdebit = _MetierJourneeVente.GetMetierDebit(c, no_vendeur, ref cpt);
                }
                , t => // uniquement en thread
                {
                    if (cpt > 1)
                    {
                        ListeDebitAttenteNF525 ld = new ListeDebitAttenteNF525(_MetierJourneeVente);
                        ld.SetVendeur(no_vendeur);
                        // The chosen sale is resumed only after the list window closes and its
                        // parent is active again; closing the list without a choice leaves
                        // ld.MetierDebit null and nothing is resumed.
                        ld.ApresParentReactive += (ab, oo) =>
                        {
                            if (ld.MetierDebit != null)
                            {
                                _RepriseDebit(ld.MetierDebit);
                            }
                        };
                        ld.ShowOwned(_FenetreVente.GetForm());

                    }
                    else if (metierdebit != null)
                    {
                        _RepriseDebit(metierdebit);
                    }
                    else
                    {
                        //Debit disponible pour ce vendeur
                        InitNewDebit(no_vendeur);

                    }
                }
                );
            }
        }

        /// <summary>
        /// First step of closing a sale: nothing happens while input is locked or no sale exists.
        /// CheckData reports an error code through the callback, and each known code shows a
        /// message anchored to the search box; codes 3, 4 and 5 share one message. A false result
        /// stops the close.
        /// </summary>
        private void FinDeDebit()
        {
            if (_Verrou || _MetierDebit == null) { return; }

            if (!_MetierDebit.CheckData(Parametre.CurrentUser.Params, (sender, e) =>
            {
                switch (e.Erreur)
                {
                    case 1:
                        new LostLinks(_FenetreVente.ControlRecherche, 150994968);
                        break;
                    case 2:
                        new LostLinks(_FenetreVente.ControlRecherche, 150994963);
                        break;
                    case 3:
                        new LostLinks(_FenetreVente.ControlRecherche, 150994995);
                        break;
                    case 4:
                        new LostLinks(_FenetreVente.ControlRecherche, 150994995);
                        break;
                    case 5:
                        new LostLinks(_FenetreVente.ControlRecherche, 150994995);
                        break;
                    default:
                        break;
                }
            }))
            { return; }

            //Si il n'y a pas de client, on le notifie.
            if (quaveZa.ParamVente.OptionVente.ForceLaSaisieDUnClient && !_MetierDebit.IsCarte())
            {
                new LostLinks(_FenetreVente.ControlRecherche, new UEG_Error(150995057));
                return;
            }

            // The sale is captured in a local, so the success delegate validates the sale that was
            // current when the close started, even if _MetierDebit changes before authorisation
            // answers.
            MetierDebit metierdebit = _MetierDebit;
            List<QDroit> ldroit = _MetierDebit.GetDroit();
            // Authorises the rights returned by GetDroit; only the first delegate (success)
            // continues to validation, and the second (refusal) does nothing.
            VBVerrouNext.Autorisation(new ContexteFrontEnd(new Traitment()), ldroit, _FenetreVente.GetForm(),
                _MetierJourneeVente.GetUMsgLogEntVte()
                , delegate()
                {
                    // The search box text is cleared when it is too wide to leave room for "FT ".
                    // For example, with a 200 px box and "FT " measuring 20 px, any text wider
                    // than 180 px is cleared.
                    string etat = "FT ";
                    //Cas exeptionnel qui est apparu avec un terminal en 1024.
                    //On gere le fait qu'il y ai un suplement de texte mis en trop.
                    //Ce n'est pas obligatoire une fois le probleme de la resolution regle.
                    using (Graphics g = _FenetreVente.ControlRecherche != null
                                        ? _FenetreVente.ControlRecherche.CreateGraphics()
                                        : new Label().CreateGraphics())
                    {
                        if (_FenetreVente.ControlRecherche != null)
                        {
                            SizeF sizeLib = g.MeasureString(_FenetreVente.ControlRecherche.Text, _FenetreVente.ControlRecherche.Font, _FenetreVente.ControlRecherche.Size.Width);
                            SizeF sizeMot = g.MeasureString(etat, _FenetreVente.ControlRecherche.Font, _FenetreVente.ControlRecherche.Size.Width);
                            if (sizeLib.Width > (_FenetreVente.ControlRecherche.Size.Width - sizeMot.Width))
                            {
                                _FenetreVente.ControlRecherche.Text = "";
                            }
                        }
                    }
                    _ValidationDebit(metierdebit);
                }
                , delegate { return; });
        }

        /// <summary>
        /// Valide le débit : fermeture puis écriture par le réplicateur sur un fil de travail, relu ensuite (son
        /// numéro est calculé par le réplicateur) ; une fois écrit, IOVente.Print imprime et ouvre le débit suivant. En cas d'erreur la saisie est rendue.
        /// </summary>
        private void _ValidationDebit(MetierDebit MetierDebit)
        {
            // Input is locked for the whole background run; it is released both in
            // TraitmentComplete and in TraitmentFt_Canceling, so a cancelled run does not leave
            // the window locked.
            _VerrouSaisie(true);
            Traitment TraitmentFt = new Traitment();
            TraitmentFt.TraitmentProc += delegate (Traitment Source, ProgressStats Stats)
            {
                ContexteFrontEnd Contexte = new ContexteFrontEnd(Source);
                // Cloture runs before Sauvegarde on the worker, so the sale is closed before it is
                // written.
                MetierDebit.Cloture(Contexte);
                MetierDebit.Sauvegarde(Contexte, true);
            };
            TraitmentFt.Canceling += TraitmentFt_Canceling;
            TraitmentFt.TraitmentComplete += delegate (Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                // The unlock happens whether or not an error occurred; printing, which also opens
                // the next sale, runs only when Error is null.
                _VerrouSaisie(false);
                if (Error == null) ((IOVente)this).Print();
            };
            TraitmentFt.BeginExecute(_FenetreVente.GetForm());
        }

        /// <summary>
        /// The cancel notification may arrive off the UI thread, so the unlock is posted to the
        /// form's thread with BeginInvoke.
        /// </summary>
        void TraitmentFt_Canceling(object sender, EventArgs e)
        {
            _FenetreVente.GetForm().BeginInvoke(new ThreadStart(
                () => { _VerrouSaisie(false); }
                ));
        }

        /// <summary>
        /// Queues a sale line for the customer display, followed by an updated total; nothing is
        /// queued when no display port is configured.
        /// </summary>
        private void _AddAfficheur(MetierDebit.DetVte DetVte)
        {
            if (_IsAfficheur())
            {
                GestionAfficheur.AfficheurEnCours.ModeVente = true;
                DonneeVente dv = new DonneeVente();
                dv.Qte = DetVte.QT_Vte;
                dv.Symbole = _MetierJourneeVente.GetSymboleMonnaire();
                dv.Prix = DetVte.PV;
                dv.PrixTotal = DetVte.PVT;
                dv.Text = DetVte.FormatDescriptif();
                GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(dv);
                _AddAfficheurTotal();
            }
        }
        private void _AddAfficheurTotal()
        {
            if (_IsAfficheur() && TotalDetVte != 0)
            {
                GestionAfficheur.AfficheurEnCours.ModeVente = true;
                DonneeVente ddv = new DonneeVente();
                ddv.Total = true;
                ddv.Symbole = _MetierJourneeVente.GetSymboleMonnaire();
                decimal Remise = 0;
                if (_MetierDebit != null)
                {
                    Remise = _MetierDebit.RechercherRemise();
                }
                ddv.PrixTotal = TotalDetVte - Remise;
                ddv.RestTotal = TotalDetVte - TotalReg;
                ddv.Text = LoadPack.Translate("Total du debit");
                GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(ddv);
            }
        }
        /// <summary>
        /// This check has a side effect: the display queue is emptied once it holds more than 10
        /// items, even when no port is configured. It returns true only for a configured port whose
        /// type is not Aucun.
        /// </summary>
        private bool _IsAfficheur()
        {
            if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 10)
            {
                GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
            }
            return (ParamIDirect.OptionIDirect.PortAfficheur != null &&
                                                ParamIDirect.OptionIDirect.PortAfficheur.TypeDePort != Port.TypeDePort.Aucun);
        }
        #endregion MetierDebit

        #region Generation Html

        /// <summary>
        /// Rebuilds the information panel HTML from the current sale. The order of the AddRange
        /// calls is the order of the sections on the page. The sale code and vendor sections appear
        /// only once the sale is past creation, while the alert, voucher and payment sections
        /// always appear.
        /// </summary>
        internal void InformationHtml()
        {
            if (_FenetreVente != null && _MetierDebit != null)
            {
                MiniHtmlWriter ht = new MiniHtmlWriter();
                ht.Titre = "Information";
                if (!_MetierDebit.IsCreation())
                {
                    ht.Body.AddRange(_HTMLCodeDebit.Generation(_MetierDebit.GetLigVteNDebit(), _MetierDebit.GetLigVteDebitEnAttente()));
                    ht.Body.AddRange(_HTMLVendeur.Generation(_MetierDebit.GetCaissier()));
                }
                _HTMLAlerte.AddCSS(ht.CSS);
                ht.Body.AddRange(_HTMLAlerte.Generation(_MetierDebit));
                _HTMLBons.AddCSS(ht.CSS);
                ht.Body.AddRange(_HTMLBons.Generation(_MetierDebit));
                // The member check also drives CanFacture, so invoicing is enabled only while the
                // sale has a member.
                if (_MetierDebit.IsMembre())
                {
                    _FenetreVente.CanFacture = true;
                    ht.Body.AddRange(_HTMLClient.Generation(_MetierDebit.MetierCarteClient));
                }
                else
                    _FenetreVente.CanFacture = false;

                // The card section is added only when a card is attached to the sale.
                if (_MetierDebit.IsCarte())
                {
                    _HTMLCarte.AddCSS(ht.CSS);
                    _HTMLClient.AddCSS(ht.CSS);
                    ht.Body.AddRange(_HTMLCarte.Generation(_MetierDebit));
                }

                _HTMLReglement.AddCSS(ht.CSS);
                ht.Body.AddRange(_HTMLReglement.Generation(_MetierDebit));

                string html = ht.GenerationHtml();
                _FenetreVente.InfoHtml = html;
            }
            else
                _FenetreVente.InfoHtml = "";
        }
        #endregion Generation Html

        #region Publics

        public bool Validation { get { return _Validation; } set { _Validation = value; } }
        public decimal TotalReg
        {
            get { return _TotalReg; }
            set
            {
                lock (_Mutex)
                {
                    _TotalReg = value;
                    _TotalDebit = _TotalDetVte - _TotalReg;
                }
            }
        }
        public decimal TotalDetVte
        {
            get { return _TotalDetVte; }
            set
            {
                lock (_Mutex)
                {
                    _TotalDetVte = value;
                    _TotalDebit = _TotalDetVte - _TotalReg;
                }
            }
        }
        public decimal TotalDebit { get { return _TotalDebit; } }
        public decimal RenduMonnaies { get { return _RenduMonnaies; } }

        /// <summary>
        /// Outside the Vente phase, a nonzero change amount is shown as the previous change with
        /// its sign reversed; otherwise the amount still due is shown. Both use TailleDecimal
        /// decimals, so with 2 decimals a RenduMonnaies of -3.5 displays as 3.50 followed by the
        /// currency symbol.
        /// </summary>
        public string StringTotal()
        {
            if (_PhaseDeVente != PhaseDeVente.Vente && RenduMonnaies != 0) // Pour un affichage correcte du rendu monnaie.
                return string.Format("Précédent rendu :\n {0:n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal + "} {1}", -RenduMonnaies, _MetierJourneeVente.GetSymboleMonnaire());
            else
                return string.Format("{0:n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal + "} {1}", TotalDebit, _MetierJourneeVente.GetSymboleMonnaire());
        }
        #endregion Publics

        #region Liste

        /// <summary>
        /// After the detail list is rebuilt, the totals are recomputed and the modification flag is
        /// cleared. Focus returns to the search box only when _FocusGeneDetail was set, and that
        /// flag is reset so it acts once.
        /// </summary>
        private void ListDetvte_ApresConstructionListe(object sender, EventBrowseArgs e)
        {
            CalculTotalDetail();
            _ModifDetail = false;
            if (_FocusGeneDetail)
            { _FenetreVente.ControlRecherche.Focus(); }
            _FocusGeneDetail = false;
        }

        /// <summary>
        /// The payment list drives the displayed total text, so the text is refreshed each time
        /// that list is rebuilt.
        /// </summary>
        private void ListReglement_ApresConstructionListe(object sender, EventBrowseArgs e)
        {
            _FenetreVente.TotalDebit = StringTotal();
        }

        #endregion Liste

        #region OAfficheDebit

        /// <summary>
        /// Without a sale, both lists and the note are emptied and rebuilt synchronously. With a
        /// sale, the lists, note, cashier control and information panel are all loaded from it.
        /// </summary>
        public void AfficheDebit()
        {
            if (_MetierDebit == null)
            {
                _FenetreVente.ListDetvte.Liste.Clear();
                _FenetreVente.ListReglement.Liste.Clear();
                _FenetreVente.Note = "";
                _FenetreVente.ListDetvte.GeneListeNonThread();
                _FenetreVente.ListReglement.GeneListeNonThread();
                return;
            }
            else
            {
                MetierDebit.Vendeur vd = _MetierDebit.GetCaissier();

                _FenetreVente.ListDetvte.Liste = _MetierDebit.GetDetVtes();
                _FenetreVente.ListReglement.Liste = _MetierDebit.GetModRegs();
                _FenetreVente.Note = _MetierDebit.GetLigVteLibelle();

                _FenetreVente.ListDetvte.GeneListeNonThread();
                _FenetreVente.ListReglement.GeneListeNonThread();

                (_FenetreVente.ControlCaissier as AvRechFile).FixeValeur(vd.No_Vendeur.ToString()
                                                 , ProcedureFormatage.NomVendeur(Parametre.CurrentUser.Params, null
                                                         , vd.Code_Vendeur.ToString(), vd.Nom, vd.Prenom)
                                                 );           
                InformationHtml();
            }
        }

        /// <summary>
        /// Only acts when photos are enabled. The slideshow follows the selected line's photo
        /// sequence number; a line without one, no selection or an exception during the update sets
        /// the number to 0.
        /// </summary>
        public void LecturePhoto()
        {
            if (_FenetreVente.Photo) //Condition pour voir si la prop photo a été activer dans le fil
            {
                if (_FenetreVente.ListDetvte.SelectValide())//Condition pour voir si l'on est bien a selectionner une ligne de vente
                    {
                        MetierDebit.DetVte Detvente =
                            (MetierDebit.DetVte)_FenetreVente.ListDetvte.ChampDeReference;
                        if (Detvente.GetNoSequencePhoto() != null)
                        {
                            try
                            {
                                long noDiaporama = Detvente.GetNoSequencePhoto().Value;
                                // The number is assigned only when it differs from the slideshow's
                                // current one.
                                if (_FenetreVente.Diaporama != null && noDiaporama != _FenetreVente.Diaporama.NoDiaporama)
                                    {
                                        _FenetreVente.Diaporama.NoDiaporama = noDiaporama;
                                    }
                                    else if (noDiaporama != _FenetreVente.Diaporama.NoDiaporama)
                                    {
                                        _FenetreVente.Diaporama.NoDiaporama = 0;
                                    }
                            }
                            catch // Nothing en cas d'erreur tant pis.
                            {
                                if (_FenetreVente.Diaporama != null)
                                    _FenetreVente.Diaporama.NoDiaporama = 0;
                            }
                        }
                        else if (_FenetreVente.Diaporama != null)
                        {
                            _FenetreVente.Diaporama.NoDiaporama = 0;
                        }
                    }
                    else if(_FenetreVente.Diaporama != null)
                    {
                        _FenetreVente.Diaporama.NoDiaporama = 0;
                    }               
            }
        }
        #endregion OAfficheDebit

        #region Clavier tactile
        /// <summary>
        /// Starts the on-screen keyboard (osk.exe) once and keeps the Process, with the user's home
        /// folder, built from the HOMEDRIVE and HOMEPATH variables, as its working directory. An
        /// exited process is restarted and a running one is left alone. Any failure is logged as a
        /// warning and not rethrown.
        /// </summary>
        public void OpenClavierTactile()
        {
            try
            {
                if (_ProcessClaviers == null)
                {
                    _ProcessClaviers = new Process();
                    ProcessStartInfo processStartInfo = new ProcessStartInfo();
                    processStartInfo.FileName = "osk.exe";
                    processStartInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                    _ProcessClaviers.StartInfo = processStartInfo;
                    _ProcessClaviers.Start();
                }
                else if (_ProcessClaviers.HasExited)
                {
                    _ProcessClaviers.Start();
                }
            }
            catch (Exception ex)
            {
                ULog.AppLog.Warning(new UEG_Exception(ex, 16777264));
            }
        }

        /// <summary>
        /// Panels for disabled keyboards are collapsed first. The enabled layouts are then read as
        /// XML on the connection and applied by Tactile in the completion callback. A disabled side
        /// leaves its layout field null, so Tactile skips it and its panel stays collapsed.
        /// </summary>
        private void ParamVente_ChangementDeClavier(object sender, EventArgs e)
        {
            if (quaveZa.ParamVente.OptionVente.TactileBas == false)
            {
                if (_FenetreVente.SplitContainerBas != null)
                { _FenetreVente.SplitContainerBas.Panel2Collapsed = true; }
            }
            if (quaveZa.ParamVente.OptionVente.TactileDroite == false)
            {
                if (_FenetreVente.SplitContainerDroite != null)
                { _FenetreVente.SplitContainerDroite.Panel2Collapsed = true; }
            }

            ToucheTactilesXML ttBas = null;
            ToucheTactilesXML ttDroit = null;
            SGBDM.Action(_FenetreVente.GetForm(), c =>
            {
                if (quaveZa.ParamVente.OptionVente.TactileBas == true)
                {
                    c.SQLReader(string.Format("SELECT donnees FROM clavierstactile WHERE no_clavierstactile = '{0}'"
                        , EchapperSql(quaveZa.ParamVente.OptionVente.No_TactileBas))
                        , data =>
                        {
                            ttBas = ToucheTactilesXML.LoadFromXML(data.DataReader.GetString(0));
                        }
                        );
                }
                if (quaveZa.ParamVente.OptionVente.TactileDroite == true)
                {
                    c.SQLReader(string.Format("SELECT donnees FROM clavierstactile WHERE no_clavierstactile = '{0}'"
                        , EchapperSql(quaveZa.ParamVente.OptionVente.No_TactileDroite))
                        , data =>
                        {
                            ttDroit = ToucheTactilesXML.LoadFromXML(data.DataReader.GetString(0));
                        }
                        );
                }
            }
            , t =>
            {
                if (ttBas != null)
                {
                    _TactileDeBas = ttBas.GetToucheTactiles();
                    _TailleTactileDeBas = ttBas.Taille;
                }
                else
                { _TactileDeBas = null; }
                if (ttDroit != null)
                {
                    _TactileDeDroite = ttDroit.GetToucheTactiles();
                    _TailleTactileDeDroite = ttDroit.Taille;
                }
                else
                { _TactileDeDroite = null; }

                Tactile();
            }
            );
        }

        /// <summary>
        /// niveau 0 builds both keyboards, 1 only the right one and 2 only the bottom one. A side
        /// is built only when its split container, its keyboard control and its layout are all
        /// present.
        /// </summary>
        private void Tactile(int niveau = 0)
        {
            if (_FenetreVente.SplitContainerDroite != null && _FenetreVente.TactileDroite != null && _TactileDeDroite != null)
            {
                if ((niveau == 0 || niveau == 1))
                {
                    _FenetreVente.TactileDroite.Build(_TactileDeDroite, _TailleTactileDeDroite, true);
                    // The splitter is placed so that the keyboard fits in panel 2; for example,
                    // width 1024 with a 300 px keyboard and a 4 px splitter gives 1024 - 300 - 4 -
                    // 2 = 718, and a result of zero or less is set to 10.
                    int e = _FenetreVente.SplitContainerDroite.Width - _FenetreVente.TactileDroite.Width - _FenetreVente.SplitContainerDroite.SplitterWidth - 2;
                    if (e <= 0) { e = 10; }
                    _FenetreVente.SplitContainerDroite.SplitterDistance = e;
                    if (_FenetreVente.SplitContainerDroite.Panel2Collapsed == true)
                    {
                        _FenetreVente.SplitContainerDroite.Panel2Collapsed = false;
                    }
                }
            }
            if (_FenetreVente.SplitContainerBas != null && _FenetreVente.TactileBas != null && _TactileDeBas != null)
            {
                if (niveau == 0 || niveau == 2)
                {
                    _FenetreVente.TactileBas.Build(_TactileDeBas, _TailleTactileDeBas, false);
                    // Same placement rule as the right side, using heights, for the bottom
                    // keyboard.
                    int e = _FenetreVente.SplitContainerBas.Height - _FenetreVente.TactileBas.Height - _FenetreVente.SplitContainerBas.SplitterWidth - 2;
                    if (e <= 0) { e = 10; }
                    _FenetreVente.SplitContainerBas.SplitterDistance = e;
                    if (_FenetreVente.SplitContainerBas.Panel2Collapsed == true)
                    {
                        _FenetreVente.SplitContainerBas.Panel2Collapsed = false;
                    }
                }
            }
        }
        #endregion
    }
}
