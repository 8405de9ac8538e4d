using System;
using System.Linq;
using System.Windows.Forms;
using logger;

namespace AvForm
{
    /// <summary>
    /// Marque d'erreur sur un contrôle : une icône à côté de lui, dont la bulle donne le texte de
    /// l'erreur. Elle disparaît à la modification du contrôle, à sa destruction ou par Close.
    /// </summary>
    public class VCtrlHotSpot
    {
        private Control _Control;
        private ErrorProvider _Marque;

        public VCtrlHotSpot(Control Control, int IdErr) : this(Control, new UEG_Error(IdErr))
        {
        }

        public VCtrlHotSpot(Control Control, UEG_Error Erreur)
        {
            _Control = Control;
            this.Erreur = Erreur;
            _Marque = new ErrorProvider { BlinkStyle = ErrorBlinkStyle.NeverBlink };
            _Marque.SetIconAlignment(Control, ErrorIconAlignment.MiddleRight);
            // Un contrôle qui remplit son parent (la recherche des écrans de vente) n'a pas de place à sa droite :
            // l'icône se met dans son bord droit, devant lui.
            bool Dedans = Control.Parent != null && Control.Right + _Marque.Icon.Width > Control.Parent.ClientSize.Width;
            if (Dedans)
                _Marque.SetIconPadding(Control, -(_Marque.Icon.Width + 4));
            _Marque.SetError(Control, Erreur.ErrorDescription);
            if (Dedans)
                Control.Parent.Controls.OfType<Control>().Where(c => c.GetType().DeclaringType == typeof(ErrorProvider)).ToList().ForEach(c => c.BringToFront());
            Control.TextChanged += Control_Modifie;
            Control.Click += Control_Modifie;
            Control.Disposed += Control_Modifie;
        }

        /// <summary>
        /// Erreur montrée.
        /// </summary>
        public UEG_Error Erreur { get; private set; }

        /// <summary>
        /// Vrai tant que la marque est montrée.
        /// </summary>
        public bool Visible
        {
            get { return _Marque != null; }
        }

        private void Control_Modifie(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Retire la marque.
        /// </summary>
        public void Close()
        {
            if (_Marque == null)
                return;
            _Control.TextChanged -= Control_Modifie;
            _Control.Click -= Control_Modifie;
            _Control.Disposed -= Control_Modifie;
            if (!_Control.IsDisposed)
                _Marque.SetError(_Control, "");
            _Marque.Dispose();
            _Marque = null;
        }
    }
}
