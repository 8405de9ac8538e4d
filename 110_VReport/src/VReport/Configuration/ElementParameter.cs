using VReport.Constantes;

namespace VReport.Configuration
{
    /// <summary>
    /// Partie commune des colonnes et des niveaux d'un rapport.
    /// </summary>
    public abstract class ElementParameter
    {
        /// <summary>Identifiant de l'élément, que nomment les conditions et les tris ("{UID}").</summary>
        public string UID = "";
        public int Order;
        public ElementFieldType Type = ElementFieldType.ftDef;
        public readonly MultiLangString Title = new MultiLangString();
        public readonly MultiLangString Name = new MultiLangString();
        public readonly MultiLangString Legend = new MultiLangString();
        public bool Visible = true;
    }
}
