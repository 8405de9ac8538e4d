using AvSaisie;
using AvSaisie.Lieur;

namespace Ventes
{
	#region OVente

    public partial class OVentes : AvSaisie.Lieur.IOVentes
	{
    }

    #endregion
}
