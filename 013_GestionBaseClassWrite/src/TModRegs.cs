using System;
using System.Collections.Generic;
using GestionBase.ClassWrite.StuctureTable;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;

namespace GestionBase.ClassWrite
{
	public class TModRegs : TClassWrites<TModReg>
	{
		// Masque des bits du type de comportement
		private const int MasqueType = 0x7F80000;
		private const int FlagRemise = 0x1000;
		private const int FlagRemiseRepartie = 0x800;
		private const int TypeRemiseGlobale = 0x580000;

		public TModReg RechercherRegPlus(ComportementReglement RC)
		{
			foreach (var _ModReg in this)
			{
				// Recherche les valeurs plus avec en valeur de comportement ce que l'on recherche
				if (((int)_ModReg._Reglement.ComportementReglement & MasqueType) == (int)RC
					&& _ModReg.Rg >= 0) return _ModReg;
			}
			return null;
		}

		/// <summary>
		/// ATTENTION PROCEDURE DANGEREUSE LA COHESION DE SYSTEMES DEPEND
		/// </summary>
		public TModReg RechercherRegMoins(ComportementReglement RC)
		{
			foreach (var _ModReg in this)
			{
				// Recherche les valeurs moins avec en valeur de comportement ce que l'on recherche
				if (((int)_ModReg._Reglement.ComportementReglement & MasqueType) == (int)RC
					&& _ModReg.Rg <= 0) return _ModReg;
			}
			return null;
		}

		public TModReg RechercherReg(ComportementReglement RC, ComportementReglement autre)
		{
			foreach (var _ModReg in this)
			{
				// Recherche les valeurs plus avec en valeur de comportement ce que l'on recherche
				if (((int)_ModReg._Reglement.ComportementReglement & MasqueType) == (int)RC
					&& (_ModReg._Reglement.ComportementReglement & autre) == autre) return _ModReg;
			}
			return null;
		}

		public TModReg RechercherReg(ComportementReglement RC)
		{
			foreach (var _ModReg in this)
			{
				// Recherche les valeurs avec en valeur de comportement ce que l'on recherche
				if (((int)_ModReg._Reglement.ComportementReglement & MasqueType) == (int)RC) return _ModReg;
			}
			return null;
		}

		public TModReg RechercherReg(string Type)
		{
			foreach (var _ModReg in this)
			{
				// Recherche les valeurs avec en valeur de comportement ce que l'on recherche
				if (_ModReg._Reglement._C_Type_Reg == Type) return _ModReg;
			}
			return null;
		}

		public decimal RechercherRemise(bool RbRemise)
		{
			decimal remise = 0M;
			foreach (var _ModReg in this)
			{
				// Only entries whose quarantine is not OkValid are summed.
				if (_ModReg.Quarantaine != TypeQuarantaine.OkValid)
				{
					// Recherche les remises (les numéros sont dans les commentaires des comportements) ou les remise caisses si renvoyer globale désactivée a sa valeur
					if (((int)_ModReg._Reglement.ComportementReglement & FlagRemise) == FlagRemise || (((int)_ModReg._Reglement.ComportementReglement & MasqueType) == TypeRemiseGlobale && RbRemise))
						remise += _ModReg.Rg;
				}
			}
			return remise;
		}

		public decimal RechercherRemiseCaisse()
		{
			decimal remise = 0M;
			foreach (var _ModReg in this)
			{
				if (_ModReg.Quarantaine != TypeQuarantaine.OkValid)
				{
					// Recherche les remises non réparties
					if (((int)_ModReg._Reglement.ComportementReglement & FlagRemise) == FlagRemise && ((int)_ModReg._Reglement.ComportementReglement & FlagRemiseRepartie) != FlagRemiseRepartie)
						remise += _ModReg.Rg;
				}
			}
			return remise;
		}

		public TModReg RechercherRemise(ComportementReglement Remise)
		{
			// A behaviour without the discount flag returns null without any search. Otherwise the
			// first entry of the same type is returned.
			if (((int)Remise & FlagRemise) != FlagRemise)
				return null;
			TModReg res = null;
			foreach (var _ModReg in this)
			{
				if (((int)_ModReg._Reglement.ComportementReglement & MasqueType) == ((int)Remise & MasqueType))
				{
					res = _ModReg;
					break;
				}
			}
			return res;
		}

		/// <summary>
		/// Liste les remises
		/// </summary>
		public List<TModReg> RechercherRemises(bool SansAuto = false)
		{
			var res = new List<TModReg>();
			foreach (var _ModReg in this)
			{
				if (((int)_ModReg._Reglement.ComportementReglement & FlagRemise) == FlagRemise)
				{
					// With SansAuto, distributed discounts are left out.
					if(!SansAuto) res.Add(_ModReg);
					else  if(((int)_ModReg._Reglement.ComportementReglement & FlagRemiseRepartie) != FlagRemiseRepartie) res.Add(_ModReg);
				}
			}
			return res;
		}
	}
}
