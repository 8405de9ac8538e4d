using System.Collections.Generic;

namespace Port
{
    /// <summary>
    /// Demande d'étiquettes de bons, passée telle quelle au module nommé EtiquetteBons : une étiquette par bon.
    /// </summary>
    public class OptionBons
    {
        public List<long> No_Bons = new List<long>();
    }

    /// <summary>
    /// Demande d'étiquettes clients, passée telle quelle au module nommé EtiquetteClient : une étiquette par client.
    /// </summary>
    public class OptionClients
    {
        public List<long> No_Membres = new List<long>();
    }
}
