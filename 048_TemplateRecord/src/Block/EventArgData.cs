using System;

namespace TemplateRecord.Block
{
    /// <summary>
    /// Événement d'un bloc de saisie portant une donnée (null quand l'événement n'en a pas).
    /// </summary>
    public class EventArgData : EventArgs
    {
        public readonly object Data;

        public EventArgData(object Data)
        {
            this.Data = Data;
        }
    }
}
