// Utilisé par SaisieCodePostal (050).
using System.ComponentModel;
using RepCommon;

namespace LienSGBDM.UIs
{
    /// <summary>
    /// Composant qui désigne la table dont les SchemaTextBox saisissent une colonne
    /// </summary>
    public class FileSchema : Component
    {
        private string _Table = "";

        public FileSchema() { }

        public FileSchema(IContainer container)
        {
            container.Add(this);
        }

        /// <summary>
        /// Nom de la table décrite
        /// </summary>
        [Description("Nom de la table décrite"), Category("Comportement"), Browsable(true)]
        public string Table
        {
            get { return _Table; }
            set { _Table = value ?? ""; }
        }

        /// <summary>
        /// Description de la colonne nommée, lue dans le schéma de la base (null si inconnue)
        /// </summary>
        public DescriptionChamp Champ(string Nom)
        {
            InfoTable Info = SGBDM.ListeConnexions.BaseSchema[_Table];
            return Info == null ? null : Info.Champs[Nom];
        }
    }
}
