using System;

namespace ProtConcert
{
    public class EventArgsTPE : EventArgs
    {
        public StatTpe CodeTpe;
        /// <summary>Montant rendu par le TPE.</summary>
        public decimal Montant;
        /// <summary>Champ Rep de la réponse (numéro de carte masqué, autorisation...), "" sinon.</summary>
        public string Reponse = "";
        /// <summary>Message à montrer au caissier.</summary>
        public string Message = "";

        public EventArgsTPE(StatTpe CodeTpe)
        {
            this.CodeTpe = CodeTpe;
        }
    }

    public delegate void PEventTpe(object sender, EventArgsTPE e);
}
