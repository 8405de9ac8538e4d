using System;

namespace TemplateRecord.Block
{
    /// <summary>
    /// Fiche qui porte un objet métier, pour les blocs de saisie qu'elle contient.
    /// </summary>
    public interface IGetMetier
    {
        RepMetier.CMetier Metier { get; }

        /// <summary>
        /// Levé quand l'objet métier est posé (création) ou relu (modification).
        /// </summary>
        event EventHandler<EventArgData> EvMetierInit;

        /// <summary>
        /// Pose la référence de l'enregistrement (numéro donné par la sauvegarde).
        /// </summary>
        void SetNo(string No);
    }
}
