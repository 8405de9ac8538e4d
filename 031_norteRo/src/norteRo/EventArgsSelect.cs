/*
 * Event arguments that hand one QueVeuxTu.RetourRecherche value to handlers through the public
 * Parametre field.
 */
using System;

namespace norteRo
{
    public class EventArgsSelect : EventArgs
    {
        public QueVeuxTu.RetourRecherche Parametre;
        public EventArgsSelect(QueVeuxTu.RetourRecherche Parametre)
        {
            this.Parametre = Parametre;

        }
    }
}
