using System;
using AvControl;
using MelnoBex;

namespace AvTextBox
{
    /// <summary>
    /// Saisie d'une valeur d'énumération dans une cellule de liste ; Donnee est la valeur choisie.
    /// </summary>
    public class AvRControlComboBoxEnum : AvComboBoxEnum, IControlSaisie
    {
        public AvRControlComboBoxEnum(Type EnumType)
        {
            this.EnumType = EnumType;
        }

        public object Donnee
        {
            get { return SelectedItem; }
            set { SelectedItem = value == null || value is DBNull ? null : Enum.ToObject(EnumType, value); }
        }

        public bool OnValidating()
        {
            return SelectedItem != null;
        }
    }
}
