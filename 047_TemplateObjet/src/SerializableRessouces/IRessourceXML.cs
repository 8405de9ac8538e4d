namespace TemplateObjet.SerializableRessouces
{
    #region Using Directives

    using System.Windows.Forms;
    using System.Xml.Serialization;

    #endregion

    /// <summary>
    /// Interface pour la lecture des fichiers XML.
    /// </summary>
    public interface IRessourceXML
    {
        /// <summary>
        /// Nom associé à la ressource.
        /// </summary>
        string Name { get; }
    }

    /// <summary>
    /// Interface requise pour la lecture des ressources XML.
    /// </summary>
    public interface ILecteurXML
    {
        /// <summary>
        /// Retourne le message d'erreur généré par le lecteur.
        /// </summary>
        string MessageErr
        {
            // Only a getter is required, so implementations decide when the error message is set
            // or cleared. The contract itself declares no read method.
            get;
        }
    }
}
