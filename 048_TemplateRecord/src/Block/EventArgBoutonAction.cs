using System;

namespace TemplateRecord.Block
{
    /// <summary>
    /// Action d'un bouton de la fiche (enregistrer, créer, supprimer...).
    /// </summary>
    public enum BoutonAction
    {
        Aucun,
        Enregistrer,
        Creer,
        Supprimer,
    }

    /// <summary>
    /// Bouton de la fiche pressé : un bloc peut changer l'action (Aucun l'annule).
    /// </summary>
    public class EventArgBoutonAction : EventArgs
    {
        public BoutonAction BoutonAction;

        public EventArgBoutonAction(BoutonAction BoutonAction)
        {
            this.BoutonAction = BoutonAction;
        }
    }
}
