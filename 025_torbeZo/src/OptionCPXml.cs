using System;
using TemplateObjet;

namespace torbeZo
{
    /// <summary>Enveloppe XML d'OptionCP (cp_param.paramobject).</summary>
    [Serializable]
    public class OptionCPXml : SerializableXml<OptionCPXml>
    {
        public OptionCP OptionCP = new OptionCP();
    }
}
