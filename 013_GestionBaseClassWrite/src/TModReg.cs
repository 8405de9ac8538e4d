using System;
using RepCommon;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Règlement d'une ligne de vente (table modreg) : montant (Rg), mode de règlement joint, bon repris (BonRetour,
	/// lu par no_bon), bon émis (BonEmit, chargé à part) et carte prépayée débitée (CP_Carte, lue par no_cp_carte).
	/// </summary>
	public partial class TModReg : TClassWrite
	{
		internal string _I_No_ModReg = "";
		internal string _C_No_LigVte = "";
		internal string _C_No_Reglement = "";
		internal decimal _C_Rg;
		internal decimal _C_ValeurDevise;
		internal DateTime _C_Date_Dif = DateTime.MinValue;
		internal int _C_Quarantaine;
		internal string _C_No_Bon = "%nil%";
		internal string _C_No_Cp_Carte = "%nil%";
		internal bool _C_VerrouTPE;

		[NonWrited]
		internal TReglement _Reglement = new TReglement();
		[NonWrited]
		internal TBon _BonRetour = new TBon();
		[NonWrited]
		internal TCP_Carte _CP_Carte = new TCP_Carte();
		[NonWrited]
		[NonReaded]
		internal TBon _BonEmit = null;
		/// <summary>
		/// Profil qui a saisi le règlement (repris dans le journal du débit).
		/// </summary>
		public string No_Profil = "";
		/// <summary>
		/// Gain de fidélité (Fidelisa) consommé par ce règlement.
		/// </summary>
		public norroZo.Utilitaire.FidelisaApi.Gain Gain = null;

		public string No_ModReg { get { return _I_No_ModReg; } }
		public string No_LigVte { get { return _C_No_LigVte; } set { Change(ref _C_No_LigVte, value); } }
		public string No_Reglement { get { return _C_No_Reglement; } set { Change(ref _C_No_Reglement, value); } }
		public decimal Rg { get { return _C_Rg; } set { Change(ref _C_Rg, value); } }
		public decimal ValeurDevise { get { return _C_ValeurDevise; } set { Change(ref _C_ValeurDevise, value); } }
		public DateTime Date_Dif { get { return _C_Date_Dif; } set { Change(ref _C_Date_Dif, value); } }
		public TypeQuarantaine Quarantaine { get { return (TypeQuarantaine)_C_Quarantaine; } set { Change(ref _C_Quarantaine, (int)value); } }
		public string No_Bon { get { return _C_No_Bon; } set { Change(ref _C_No_Bon, value); } }
		public string No_CP_Carte { get { return _C_No_Cp_Carte; } set { Change(ref _C_No_Cp_Carte, value); } }
		/// <summary>
		/// Verrou du terminal de paiement : le règlement a été validé par le TPE.
		/// </summary>
		public bool VerrouTPE { get { return _C_VerrouTPE; } set { Change(ref _C_VerrouTPE, value); } }

		public TReglement Reglement { get { return _Reglement; } }
		public TBon BonRetour { get { return _BonRetour; } }
		public TBon BonEmit { get { return _BonEmit; } }
		public TCP_Carte CP_Carte { get { return _CP_Carte; } }

		/// <summary>
		/// Prend le mode de règlement : son numéro devient celui du règlement.
		/// </summary>
		public void SetReglement(TReglement Reglement)
		{
			_Reglement = Reglement;
			No_Reglement = Reglement.No_Interne;
		}

		/// <summary>
		/// Prend le bon repris par le règlement (null : aucun) : son numéro devient celui du règlement.
		/// </summary>
		public void SetBonRetour(TBon Bon)
		{
			_BonRetour = Bon ?? new TBon();
			No_Bon = Bon == null ? "%nil%" : Bon.No_Interne;
		}

		/// <summary>
		/// Un règlement comptant (Date_Dif non donnée) s'écrit à la date 0001-01-01 et non NULL : ZCaisse et les
		/// lectures des règlements différés lisent modreg.date_dif ainsi.
		/// </summary>
		public override void AutoFields(Fields Fields)
		{
			base.AutoFields(Fields);
			Field DateDif = Fields.ReturnObject("date_dif");
			if (DateDif != null && DateDif.Value == DBNull.Value) DateDif.Value = DateTime.MinValue;
		}
	}
}
