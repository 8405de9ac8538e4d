using System.Collections.Generic;
using sydaZo.IPSIO;

namespace RepDaemon
{
    public partial class RepDaemon
    {
        /// <summary>Sites iCatalog écoutés par le service principal, de son démarrage à son arrêt</summary>
        private List<ipsSite> _SitesIPS = new List<ipsSite>();
    }
}
