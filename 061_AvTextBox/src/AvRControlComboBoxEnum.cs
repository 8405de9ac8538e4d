using System;
using AvControl;
using MelnoBex;

namespace AvTextBox
{
    /// <summary>
    /// Saisie d'une valeur d'énumération dans une cellule de liste ; Donnee est la cellule des écrans de vente,
    /// la valeur choisie dans un tableau (new object[] { valeur }).
    /// </summary>
    public class AvRControlComboBoxEnum : AvComboBoxEnum, IControlSaisie
    {
        public AvRControlComboBoxEnum(Type EnumType)
        {
            this.EnumType = EnumType;
        }

        public object Donnee
        {
            get { return new object[] { SelectedItem }; }
            set
            {
                object v = value is object[] ? ((object[])value)[0] : value;
                SelectedItem = v == null || v is DBNull ? null : Enum.ToObject(EnumType, v);
            }
        }

        public bool OnValidating()
        {
            return SelectedItem != null;
        }
    }
}
