using System;
using TemplateObjet;

namespace torbeZo
{
    /// <summary>Enveloppe XML d'OptionCP (cp_param.paramobject).</summary>
    [Serializable]
    public class OptionCPXml : SerializableXml<OptionCPXml>
    {
        public OptionCP OptionCP = new OptionCP();

        /// <summary>Sans XML (paramobject NULL, lu ""), les options par défaut, comme TCP_Param.Construction.</summary>
        public static new OptionCPXml LoadFromXML(string Xml)
        {
            return string.IsNullOrEmpty(Xml) ? new OptionCPXml() : SerializableXml<OptionCPXml>.LoadFromXML(Xml);
        }
    }
}
