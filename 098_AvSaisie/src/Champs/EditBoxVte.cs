using System;
using System.Windows.Forms;
using AvControl;

namespace AvSaisie.Champs
{
    /// <summary>
    /// Saisie d'une cellule des listes de vente : une zone de texte (_Edit). Telle quelle, Donnee
    /// est le texte saisi ; les dérivés lisent et affichent leur type.
    /// </summary>
    public class EditBoxVte : UserControl, IControlSaisie, iDefaut
    {
        protected TextBox _Edit;
        private object _Texte = "";

        public EditBoxVte()
        {
            _Edit = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
            Controls.Add(_Edit);
            Height = _Edit.PreferredHeight;
        }

        public virtual object Donnee
        {
            get { return _Texte; }
            set
            {
                _Texte = value == null || value is DBNull ? "" : value;
                _Edit.Text = Convert.ToString(_Texte);
                _Edit.SelectAll();
            }
        }

        public virtual bool OnValidating()
        {
            _Texte = _Edit.Text;
            return true;
        }

        public virtual void Defaut()
        {
            Donnee = "";
        }

        public override string Text
        {
            get { return _Edit.Text; }
            set { _Edit.Text = value; }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            _Edit.Focus();
        }
    }
}
