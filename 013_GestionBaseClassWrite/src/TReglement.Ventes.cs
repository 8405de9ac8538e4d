using System;
using RepCommon;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>Nature de remise d'un mode de règlement, lue par l'écran de vente.</summary>
	public partial class TReglement
	{
		/// <summary>Le premier règlement en service dont les bits de Masque sont ceux de CR.</summary>
		public static TReglement CreateOnCR(ComportementReglement CR, ComportementReglement Masque, DateTime Date_Vte, SQLDirectReader Source)
		{
			var Reglement = new TReglement { Traitment = Source };
			Reglement._Monnaies.Parites.Date_Ref = Date_Vte;
			Reglement.Read(string.Format("(reglement.flag & {0}) = {1} AND reglement.quarantaine = 0", (int)Masque, (int)CR & (int)Masque));
			return Reglement;
		}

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
