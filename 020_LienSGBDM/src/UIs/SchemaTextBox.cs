// Utilisé par les écrans de 003, 011 et 050 (SaisieCodePostal).
using System.ComponentModel;

namespace LienSGBDM.UIs
{
    /// <summary>
    /// Zone de saisie liée à une colonne (Champs) du schéma de la base
    /// </summary>
    public class SchemaTextBox : MelnoBex.VTextBox
    {
        private string _Champs = "";

        /// <summary>
        /// Nom de la colonne saisie
        /// </summary>
        [Description("Nom de la colonne saisie"), Category("Comportement"), Browsable(true)]
        public string Champs
        {
            get { return _Champs; }
            set { _Champs = value ?? ""; }
        }

        /// <summary>
        /// Table dont la colonne est saisie : sa taille limite la saisie
        /// </summary>
        [Description("Table dont la colonne est saisie"), Category("Comportement"), Browsable(true)]
        public FileSchema FileSchema { get; set; }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            if (DesignMode || FileSchema == null || _Champs == "") return;
            RepCommon.DescriptionChamp Champ = FileSchema.Champ(_Champs);
            if (Champ != null && Champ.Taille > 0) MaxLength = Champ.Taille;
        }
    }
}
