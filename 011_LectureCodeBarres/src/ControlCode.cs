/*
 * Text box that searches for what the user typed when Tab or Enter is pressed, then reports the
 * chosen result. Enter is turned into Tab, and a non-empty Tab holds focus and hands a query
 * prefixed by the TypeRecherche token to QueVeuxTuTA, whose completion calls
 * _Traitment_TraitmentComplete_Add. One result moves focus on and raises EvRechercheTerminee,
 * several open Ambiguite, which raises it through ambiguite_EventSelect, and none shows an error
 * hotspot and sets _Erreur. Validating reads that flag to keep focus in the box; otherwise it
 * clears the text unless KeepDisplay is set.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using MelnoBex;
using DesignProgress;

namespace LectureCodeBarres
{
    public class ControlCode : LienSGBDM.UIs.SchemaTextBox
    {
        MelnoBex.VTooltip vTooltip1;
        private bool _Erreur = false;
        private bool _KeepDisplay = false;

        #region Event

        /// <summary>
        /// Raised with the single result or with the one picked in Ambiguite; it is not raised when
        /// nothing is found.
        /// </summary>
        [Description("Se produit à la fin de la recherche"),
        Category("Polaris Event"),
        Browsable(true)]
        public event EventHandler<norteRo.EventArgsSelect> EvRechercheTerminee;

        #endregion

        #region Propriétés

        /// <summary>
        /// Conserver le code barres à l'affichage dans le contrôle après validation
        /// </summary>
        [Description("Conserve le code barres à l'affichage dans le contrôle après validation"),
        Category("Comportement"),
        Browsable(true)]
        public bool KeepDisplay
        {
            get { return _KeepDisplay; }
            set { _KeepDisplay = value; }
        }

        TypeRecherche _TypeRecherche;
        /// <summary>
        /// Type de recherche
        /// </summary>
        [Description("Type de recherche"), Category("Type de recherche"), Browsable(true),
        DefaultValue(TypeRecherche.Toute)]
        public TypeRecherche TypeRecherche
        {
            get { return _TypeRecherche; }
            // Only the tooltip changes here, and RechercheParCode reads the stored value later.
            // Toute and MajMouvement share the generic tooltip.
            set
            {
                _TypeRecherche = value;
                switch (_TypeRecherche)
                {
                    case TypeRecherche.Article:
                        this.vTooltip1.SetToolTip(this, LoadResources.LoadPack.Translate("Taper dans ce champ le code barres ou le code modèle recherché"));
                        break;
                    case TypeRecherche.Client:
                        this.vTooltip1.SetToolTip(this, LoadResources.LoadPack.Translate("Taper dans ce champ le code barres ou le nom du client recherché"));
                        break;
                    case TypeRecherche.Bon:
                        this.vTooltip1.SetToolTip(this, LoadResources.LoadPack.Translate("Taper dans ce champ le code barres du bon recherché"));
                        break;
                    default:
                        this.vTooltip1.SetToolTip(this, LoadResources.LoadPack.Translate("Taper dans ce champ le code barres ou ce que vous recherchez"));
                        break;
                }
            }
        }

        #endregion
        public ControlCode()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.vTooltip1 = new MelnoBex.VTooltip();
            this.SuspendLayout();
            // 
            // vTooltip1
            // 
            this.vTooltip1.AutoPopDelay = 5000;
            this.vTooltip1.ToolTipTitle = "";
            // 
            // ControlCode
            //
            this.Champs = "code";
            this.TextInterieur = "Rechercher par codes...";
            this.vTooltip1.SetToolTip(this, "");
            this.Validating += new System.ComponentModel.CancelEventHandler(this.ControlCode_Validating);
            this.PressTabKey += new EventHandler<VTextBox.EventArgTab>(ControlCode_PressTabKey);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// When Error is set nothing is done here, so _Erreur and the text stay as they were.
        /// </summary>
        void _Traitment_TraitmentComplete_Add(DesignProgress.Traitment Source, System.Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                QueVeuxTuTA Dossier = (QueVeuxTuTA)((TemplateObjet.ProgressTraitment)Source).ContextReturnData;

                if (Dossier.Informations.Count > 1)
                {
                    Ambiguite formSearch = new Ambiguite(Dossier.Informations);
                    formSearch.EventSelect += new EventHandler<norteRo.EventArgsSelect>(ambiguite_EventSelect);
                    // The progress window is closed and focus is returned to the box before the
                    // choice dialog opens, owned by this form.
                    Source.CloseProgressWindow();
                    Dossier._Control.Focus();
                    formSearch.ShowOwned(this.FindForm());
                }
                else if (Dossier.Informations.Count == 1)
                {
                    ((AvForm.VForm)this.FindForm()).ProcessTabKey();
                    // Focus is moved on here because the Tab was cancelled at key press; then the
                    // single result is published.
                    if (EvRechercheTerminee != null)
                        EvRechercheTerminee(this, new norteRo.EventArgsSelect(Dossier.Informations[0]));
                }
                else
                {
                    // Only the part after the last '*' is put back in the box, e.g. "X*12345"
                    // becomes "12345"; a query with no '*' is kept whole.
                    string[] listeinfo = Dossier.CEstMoiQueTuRecherche.Split(new char[] { '*' });
                    this.Text = listeinfo[listeinfo.Length - 1];
                    // Vérification de la clé si demandée dans le paramètrage du poste
                    if (Parametre.CurrentUser.Params.LocalComportement.ParamCodeBarres.VerifeCle && TemplateObjet.API.FormatString.IsNumeric(Text))
                    {

                        // When the station asks for key checking and the text is numeric, a wrong
                        // EAN-13 key shows an error carrying the key computed from every digit
                        // except the last; otherwise the plain not-found message is shown.
                        if (!TemplateObjet.API.Ean13.VerificationKey(Text))
                            new AvForm.VCtrlHotSpot(this,
                                new logger.UEG_Error(150994960, TemplateObjet.API.Ean13.CalCulKey(Text.Substring(0, Text.Length - 1)).ToString()));
                        else
                            new AvForm.VCtrlHotSpot(this, 150994959);
                    }
                    else
                        new AvForm.VCtrlHotSpot(this, 150994959);
                    // Makes the coming Validating cancel once, so the user stays in the box.
                    _Erreur = true;
                    Dossier._Control.Focus();
                }
            }
        }

        void ambiguite_EventSelect(object sender, norteRo.EventArgsSelect e)
        {
            ((AvForm.VForm)this.FindForm()).ProcessTabKey();
            if (EvRechercheTerminee != null)
                EvRechercheTerminee(this, new norteRo.EventArgsSelect(e.Parametre));
        }

        void ControlCode_PressTabKey(object sender, MelnoBex.VTextBox.EventArgTab e)
        {
            if (Text.Trim() != "")
            {
                // Holds the Tab while the search runs; focus moves on later through ProcessTabKey
                // once a result is found.
                e.Cancel = true;
                _Erreur = false;
                RechercheParCode(Text.Trim());

            }
            else
                _Erreur = false;
        }
        /// <summary>
        /// Permet de forcer la recherche à partir du code
        /// </summary>
        public void RechercheParCode(string Code)
        {
            string NoCode = Code.Trim();
            if (NoCode != "")
            {
                QueVeuxTuTA Dossier = new QueVeuxTuTA();
                switch (_TypeRecherche)
                {
                    case TypeRecherche.Article:
                        // The query is the type token, then the separator, then the code; Toute
                        // sends the bare code.
                        Dossier.Rechercher(this, _Traitment_TraitmentComplete_Add, Dossier.ArticleModele.ToString() + Dossier.Separateur.ToString() + NoCode);
                        break;
                    case TypeRecherche.Client:
                        Dossier.Rechercher(this, _Traitment_TraitmentComplete_Add, Dossier.Client.ToString() + Dossier.Separateur.ToString() + NoCode);
                        break;
                    case TypeRecherche.Bon:
                        Dossier.Rechercher(this, _Traitment_TraitmentComplete_Add, Dossier.Bon.ToString() + Dossier.Separateur.ToString() + NoCode);
                        break;
                    case TypeRecherche.MajMouvement:
                        Dossier.Rechercher(this, _Traitment_TraitmentComplete_Add, Dossier.Mvt.ToString() + Dossier.Separateur.ToString() + NoCode);
                        break;
                    default:
                        Dossier.Rechercher(this, _Traitment_TraitmentComplete_Add, NoCode);
                        break;
                }
            }
        }

        #region Validating
        private void ControlCode_Validating(object sender, CancelEventArgs e)
        {
            // A pending error with text still present cancels the leave once. Because _Erreur is
            // reset below, the next attempt leaves and clears the text unless KeepDisplay is set.
            if (Text.Trim() != "" && _Erreur)
                e.Cancel = true;
            else
            {
                if (!_KeepDisplay)
                    Text = "";
            }
            _Erreur = false;
        }
        #endregion
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Return)
            {
                // Enter is replaced by a Tab key press and consumed, so it takes the same
                // PressTabKey search path.
                SendKeys.Send("{TAB}");
                return true;
            }
            else
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
