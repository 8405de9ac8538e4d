using RepCommon;

namespace GestionBase.ClassWrite
{
	/// <summary>Nature de remise d'un mode de règlement, lue par l'écran de vente.</summary>
	public partial class TReglement
	{
		/// <summary>Remise posée par les promotions (type Promotion) : elle ne se supprime pas à la main.</summary>
		public bool IsRemiseAuto
		{
			get { return (ComportementReglement & ComportementReglement.MasqueType) == (ComportementReglement.Promotion & ComportementReglement.MasqueType); }
		}

		/// <summary>Remise saisie au débit (un type de remise, FlagRemise), hors remise automatique.</summary>
		public bool IsRemiseManuel
		{
			get { return (ComportementReglement & ComportementReglement.FlagRemise) == ComportementReglement.FlagRemise && !IsRemiseAuto; }
		}
	}
}
