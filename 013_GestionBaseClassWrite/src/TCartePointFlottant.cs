/*
 * TCartePointFlottant holds a point count tied to one No_LigVte. Both setters set _Modifier only
 * when the value changes.
 */
using System;
using TemplateObjet;
using RepGestionSQL;
using RepGestionBase.Replication;
using RepCommon;

namespace GestionBase.ClassWrite
{
	public class TCartePointFlottant : TClassWrite
	{
		internal String _I_No_CartePointFlottant = "";
		internal String _C_No_LigVte = "";
		/// <summary>
		/// The key starts empty and Point starts at zero.
		/// </summary>
		internal int _C_Point = 0;

		public TCartePointFlottant()
		{
		}

		#region Propriétés
		public String No_LigVte
		{
			get { return _C_No_LigVte; }
			set
			{
				if (_C_No_LigVte != value)
				{
					_C_No_LigVte = value;
					_Modifier = true;
				}
			}
		}
		public int Point
		{
			get { return _C_Point; }
			set
			{
				if (_C_Point != value)
				{
					_C_Point = value;
					_Modifier = true;
				}
			}
		}
		#endregion
	}
}
