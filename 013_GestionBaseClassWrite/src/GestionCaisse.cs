/*
 * Maps gestioncaisse rows to LGestionCaisse objects and groups them in LGestionCaisses. The only
 * factory reads every row for one no_entvte, doubling single quotes in the key and using an empty
 * key for null. The properties store No_Monnaies, No_EntVte, FondCaisse and RemiseEspece, and set
 * _Modifier only when a value differs.
 */
using System;

using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	public class LGestionCaisses : TClassWrites<LGestionCaisse>
	{
		/// <summary>
		/// Example: a null No_EntVte yields the condition gestioncaisse.no_entvte = ''.
		/// </summary>
		public static LGestionCaisses CreateGestionCaissesOnEntVte(string No_EntVte, RepGestionSQL.SQLDirectReader Source)
		{
			LGestionCaisses lgc = new LGestionCaisses();
			lgc.Traitment = Source;
			lgc.Read("gestioncaisse.no_entvte = '" + (No_EntVte ?? "").Replace("'", "''") + "'");
			return lgc;
		}
	}

	public class LGestionCaisse : TClassWrite
	{
		internal String _I_No_GestionCaisse = "";
		internal String _C_No_Monnaies = "";
		internal String _C_No_EntVte = "";

        /// <summary>
        /// Both amounts start at zero and the key strings start empty, not at %nil%.
        /// </summary>
        internal decimal _C_FondCaisse = 0;
        internal decimal _C_RemiseEspece = 0;

		#region Propriétés
		public String No_Monnaies
		{
			get { return _C_No_Monnaies; }
			set
			{
				if (_C_No_Monnaies != value)
				{
					_C_No_Monnaies = value;
					_Modifier = true;
				}
			}
		}

		public string No_EntVte
		{
			get { return _C_No_EntVte; }
			set
			{
				if (_C_No_EntVte != value)
				{
					_C_No_EntVte = value;
					_Modifier = true;
				}
			}
		}

		public decimal FondCaisse
		{
			get { return _C_FondCaisse; }
			set
			{
				if (_C_FondCaisse != value)
				{
					_C_FondCaisse = value;
					_Modifier = true;
				}
			}
		}

        public decimal RemiseEspece
        {
            get { return _C_RemiseEspece; }
            set
            {
                if (_C_RemiseEspece != value)
                {
                    _C_RemiseEspece = value;
                    _Modifier = true;
                }
            }
        }

		#endregion

	}
}
