using System;
using IOLicence;

namespace PlugIns
{
    /// <summary>
    /// Comportement ajouté par un plug-in : un IPluggable lancé avec un environnement
    /// où il peut laisser une réponse (NoReturns).
    /// </summary>
    public class PluginComportement : PluginEntry
    {
        public class PluginComportementEnvironment
        {
            public readonly object Source;
            /// <summary>
            /// Réponse du comportement à l'appelant (ex : "Attendre").
            /// </summary>
            public string NoReturns = "";

            public PluginComportementEnvironment(object Source)
            {
                this.Source = Source;
            }
        }

        public PluginComportement(string Name, Type CallEntry, params CSTRights[] Rights)
            : base(Name, Name, "", CallEntry, Rights)
        {
        }

        public override object Launch(object Param)
        {
            IPluggable plug = (IPluggable)CreateCallEntry();
            plug.RunPlug(this, Param);
            return plug;
        }
    }
}
