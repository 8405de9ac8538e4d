using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using TemplateObjet;
using Parametre;

namespace MelnoBex
{
    /// <summary>
    ///  Controle permettant de personnaliser les couleurs du controle --&gt; textbox
    /// </summary>
    public class VTextBox : TextBox, IHotModifiableCtrl, IUpdateIU
    {
        /// <summary>
        /// Selectionne tous les caractères de la zone texte
        /// </summary>
        public void SelectToCorrect()
        {
            SelectAll();
        }
        /// <summary>
        /// Opération à effectuer afin de signaler l'événement du controle
        /// </summary>
        public void OnDataChanged()
        {
            if (DataChanged != null)
                DataChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Autorise la modification du couleur du texte
        /// </summary>
        [Description("Autorise la modification manuelle de la couleur"), Category("Comportement"), Browsable(true)]
        public bool ForceColor
        {
            get { return _ForceColor; }
            set { _ForceColor = value; }
        }
        private bool _ForceColor = false;

        public bool SupportTransparency
        {
            get { return _SupportTransparency; }
            set
            {
                _SupportTransparency = value;
                if (value)
                    SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                else SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            }
        }
        private bool _SupportTransparency = false;

        /// <summary>
        /// Texte/Message à l'interieur du texte box 
        /// </summary>
        [Description("Texte à l'interieur de la saisie"), Category("Comportement"), Browsable(true)]
        public string TextInterieur
        {
            get { return _TextInterieur; }
            // Setting the placeholder recomputes the paint mode at once, so an empty box shows or
            // hides it without waiting for a text change.
            set { _TextInterieur = value; CalculText(); }
        }
        private string _TextInterieur = "";

        /// <summary>
        /// evénement déclencher lorsque la valeur textuelle du controle change
        /// </summary>
        [Description("Evénement produit lorsque la valeur principale du contrôle change"), Category("Polaris Event"), Browsable(true)]
        public event System.EventHandler DataChanged = null;

        /// <summary>
        /// Hashset contennat tous les caractères interdijts dans la TextBox
        /// </summary>
        public HashSet<char> ForbidenChars = null;

        [Description("Retourne ou définit l'événement se produisant après la frappe de la touche Tab"), Category("Comportement"), Browsable(true), DefaultValue(false)]
        public event System.EventHandler<EventArgTab> PressTabKey = null;

        /// <summary>
        /// Constructeur
        /// </summary>
        public VTextBox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            InitializeComponent();
            // Transparent background support is off by default and is switched on only through
            // SupportTransparency.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.CacheText, false);
            TextChanged += new EventHandler(VTextBox_TextChanged);
        }

        /// <summary>
        /// Evénement lancé lors du rendu du controle 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The placeholder is drawn only while the box is empty, and this override only runs
            // while CalculText has switched UserPaint on.
            if (_TextInterieur != "" && Text == "")
            {
                // A new italic font and gray brush are created on every paint and never disposed.
                Font font = new Font(Font, FontStyle.Italic);
                StringFormat format = new StringFormat();
                format.LineAlignment = StringAlignment.Center;
                format.Alignment = StringAlignment.Near;
                format.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap;
                // Drawing into ClipRectangle means a partial repaint places the placeholder
                // relative to the invalidated area rather than the whole box.
                e.Graphics.DrawString(_TextInterieur, font, new SolidBrush(Color.Gray), e.ClipRectangle, format);
            }
        }

        /// <summary>
        /// Evènement lancé lorsque le texte de la textbox change
        /// </summary>
        /// <param name="sender">Objet generant l'evènement</param>
        /// <param name="e">données en rapport avce l'événement</param>
        private void VTextBox_TextChanged(object sender, EventArgs e)
        {
            // The UserPaint style is recomputed before DataChanged is raised, so handlers see the
            // box in its final paint mode.
            CalculText();
            if (DataChanged != null)
                DataChanged(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Initialisation des composants (crée par le designer)
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Enter += new System.EventHandler(this.VTextBox_Enter);
            this.KeyPress += new KeyPressEventHandler(VTextBox_KeyPress);
            this.Leave += new System.EventHandler(this.VTextBox_Leave);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Mise à jour de l'IU <--> couplet IUpdateIU --->signature doit correspondre <--
        /// </summary>
        /// <param name="UserConfort"></param>
        public virtual void UpdateIU(UserConfort UserConfort)
        {
            // Nothing is applied in design mode, so the designer keeps the colours set on the
            // form.
            if (Params.DesignMode)
                return;
            // The theme's input colour overrides ForeColor unless ForceColor is set, which keeps a
            // manually chosen colour across theme updates.
            if (!_ForceColor)
                ForeColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurSaisie;
            CalculText();
            if (EvUpdateIU != null)
                EvUpdateIU(this, EventArgs.Empty);
        }

        /// <summary>
        /// Processes a command key.
        /// </summary>
        /// <param name="msg">A System.Windows.Forms.Message, passed by reference, that represents the window message to process.</param>
        /// <param name="keyData">One of the System.Windows.Forms.Keys values that represents the key to process.</param>
        /// <returns>true if the keystroke was processed and consumed by the control; otherwise, false to allow further processing.</returns>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Only the key-code bits of the message's WParam are kept, so a Tab reaching this
            // point is detected whatever modifier flags keyData carries.
            Keys keyCode = (Keys)msg.WParam.ToInt32() & ((Keys)Convert.ToInt32(Keys.KeyCode));
            if (keyCode == Keys.Tab)
            {
                EventArgTab e = new EventArgTab();
                if (PressTabKey != null)
                {
                    PressTabKey(this, (EventArgTab)e);
                }
                // A handler that sets Cancel consumes the Tab, so focus does not move to the next
                // control; without handlers Cancel stays false and normal processing runs.
                if (e.Cancel)
                { return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #region fonctions de gestion d'IU
        public event EventHandler EvUpdateIU = null;

        private void VTextBox_Enter(object sender, EventArgs e)
        {
            // Entering while the placeholder is shown turns user painting off so the native edit
            // draws the caret and typed text.
            if (GetStyle(ControlStyles.UserPaint))
            {
                SetStyle(ControlStyles.UserPaint, false);
                Font f = Font;
                // The font is set to the default and then to a copy, so the native control
                // receives a real font change and picks up the font again after UserPaint is
                // switched off.
                Font = DefaultFont;
                Font = new Font(f.Name, f.Size, f.Style, f.Unit);
            }
        }

        private void VTextBox_Leave(object sender, EventArgs e)
        {
            CalculText();
        }        
        #endregion

        /// <summary>
        /// Calcul le texte à afficher
        /// </summary>
        private void CalculText()
        {
            // UserPaint is on only when a placeholder exists and Text is empty; in every other
            // case the native control draws itself.
            if (_TextInterieur != "")
            {
                if (Text == "")
                {
                    SetStyle(ControlStyles.UserPaint, true);
                }
                else
                {
                    SetStyle(ControlStyles.UserPaint, false);
                }
            }
            else
            {
                SetStyle(ControlStyles.UserPaint, false);
            }
        }

        /// <summary>
        /// Evenement lancé à chaque fois qu'une touche du clavier est pressée
        /// </summary>
        /// <param name="sender">Objet qui a generer l'evenement</param>
        /// <param name="e">données relatives a l'evenement</param>
        private void VTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // A null ForbidenChars blocks nothing; a contained character is swallowed before it
            // reaches the text.
            if (ForbidenChars != null && ForbidenChars.Contains(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Données de l'événement de frappe de la touche Tab
        /// </summary>
        public class EventArgTab : EventArgs
        {
            public bool Cancel = false;

            public EventArgTab()
            { }
        }
    }
}
