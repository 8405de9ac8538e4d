using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Liste déroulante des valeurs d'une énumération (EnumType) : SelectedItem est la valeur
    /// choisie ; DataChanged est levé à chaque changement de choix.
    /// </summary>
    public class AvComboBoxEnum : ComboBox, IHotModifiableCtrl
    {
        private Type _EnumType;

        public event EventHandler DataChanged;

        public AvComboBoxEnum()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        /// <summary>
        /// Énumération proposée : l'affectation remplit la liste de ses valeurs, chacune une fois (un alias n'en ajoute pas).
        /// </summary>
        [DefaultValue(null)]
        public Type EnumType
        {
            get { return _EnumType; }
            set
            {
                _EnumType = value;
                Items.Clear();
                if (value != null)
                    foreach (object v in Enum.GetValues(value))
                        if (!Items.Contains(v))
                            Items.Add(v);
            }
        }

        /// <summary>
        /// Choisir une valeur d'une autre énumération (ou avant EnumType) fixe l'énumération proposée.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                if (value is Enum && value.GetType() != _EnumType)
                    EnumType = value.GetType();
                base.SelectedItem = value;
            }
        }

        public void SelectToCorrect()
        {
            Focus();
            SelectAll();
        }

        public void OnDataChanged()
        {
            if (DataChanged != null)
                DataChanged(this, EventArgs.Empty);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            OnDataChanged();
        }
    }
}
