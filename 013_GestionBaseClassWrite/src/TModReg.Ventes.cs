namespace GestionBase.ClassWrite
{
	/// <summary>Ce que l'écran de vente (OVentes) pose sur un règlement.</summary>
	public partial class TModReg
	{
		internal string _C_No_SiEntCdeCli = "%nil%";

		/// <summary>Commande client réglée (acompte ou arrhes d'une réservation).</summary>
		public string No_SiEntCdeCli { get { return _C_No_SiEntCdeCli; } set { Change(ref _C_No_SiEntCdeCli, value); } }

		/// <summary>Le règlement accompagne la vente d'une carte pré-payée (il la crée à la validation).</summary>
		[NonWrited]
		[NonReaded]
		public bool CreationCarte;

		/// <summary>Valeur du titre réglé (carte pré-payée lue) ; null sans titre.</summary>
		public decimal? ValeurTicketResto
		{
			get { return _CP_Carte != null && _CP_Carte.ReadOk() ? _CP_Carte.Valeur : (decimal?)null; }
		}

		/// <summary>Prend la carte pré-payée réglée : son numéro devient celui du règlement.</summary>
		public void SetCP_Carte(TCP_Carte Carte)
		{
			_CP_Carte = Carte ?? new TCP_Carte();
			No_CP_Carte = Carte == null ? "%nil%" : Carte.No_Interne;
		}

		public void SetSi_EntCdeCli(string No_SiEntCdeCli)
		{
			this.No_SiEntCdeCli = string.IsNullOrEmpty(No_SiEntCdeCli) ? "%nil%" : No_SiEntCdeCli;
		}

		/// <summary>Bon émis par ce règlement (remboursement en bon, bon d'achat).</summary>
		public void SetBonEmis(TBon Bon)
		{
			_BonEmit = Bon;
		}

		/// <summary>Le TPE a validé le règlement : il ne se modifie plus.</summary>
		public void ActiveVerrouTPE()
		{
			VerrouTPE = true;
		}
	}
}
