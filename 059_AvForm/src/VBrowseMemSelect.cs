using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LoadResources;

namespace AvForm
{
    /// <summary>
    /// Choix d'une valeur dans une liste en mémoire : chaque entrée est un couple (libellé affiché,
    /// valeur). SelectionChanged est levé à chaque changement de la ligne choisie ; la fenêtre se
    /// ferme par « Fermer ».
    /// </summary>
    public class VBrowseMemSelect : VForm
    {
        private readonly Label _Message = new Label();
        private readonly ListBox _Liste = new ListBox();
        private readonly Button _Fermer = new Button();
        private List<Tuple<string, object>> _Entrees = new List<Tuple<string, object>>();

        public event EventHandler SelectionChanged;

        public VBrowseMemSelect(string Message)
        {
            Text = Message;
            ClientSize = new System.Drawing.Size(360, 300);
            _Message.Text = Message;
            _Message.SetBounds(8, 8, 344, 20);
            _Liste.SetBounds(8, 32, 344, 224);
            _Liste.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _Liste.DisplayMember = "Item1";
            _Liste.SelectedIndexChanged += (s, e) => { if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); };
            _Fermer.Text = LoadPack.Translate("&Fermer");
            _Fermer.SetBounds(272, 264, 80, 26);
            _Fermer.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _Fermer.Click += (s, e) => Close();
            CancelButton = _Fermer;
            Controls.AddRange(new Control[] { _Message, _Liste, _Fermer });
        }

        /// <summary>Entrées proposées, dans l'ordre d'affichage.</summary>
        public List<Tuple<string, object>> Liste
        {
            get { return _Entrees; }
            set
            {
                _Entrees = value ?? new List<Tuple<string, object>>();
                _Liste.Items.Clear();
                foreach (Tuple<string, object> t in _Entrees)
                    _Liste.Items.Add(t);
            }
        }

        /// <summary>
        /// Entrée choisie (null sans choix). Affecter une entrée égale à l'une de la liste la choisit ;
        /// une entrée absente laisse la liste sans choix.
        /// </summary>
        public object Selected
        {
            get { return _Liste.SelectedItem; }
            set { _Liste.SelectedIndex = value == null ? -1 : _Entrees.IndexOf(value as Tuple<string, object>); }
        }
    }
}
