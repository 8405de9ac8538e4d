/*
 * TCP_Param, marked Obsolete, maps a cp_param row whose ParamObject column holds XML for a
 * torbeZo.OptionCP. ParamObject and OptionCarte stay in step: setting OptionCarte serialises it
 * and assigns ParamObject, which parses the text back into _OptionCarte. Construction does the
 * same parse after the base fill from the reader and leaves OptionCarte non-null. InstructionWrite
 * deletes the cp_magasin links of a keyed parameter before the base write when CP_Magasins reports
 * IsCreateInstruction.
 */
using System;
using System.Collections.Generic;
using System.Data;


namespace GestionBase.ClassWrite
{
	[Obsolete]
	public class TCP_Param : TClassWrite
	{
		internal string _I_No_CP_Param = "";
		internal String _C_No_Critmod;
		internal String _C_ParamObject;
		internal String _C_Libelle;

		CP_Magasins _CP_Magasins = new CP_Magasins();
		private torbeZo.OptionCP _OptionCarte;

		public string No_Critmod
		{
			get { return _C_No_Critmod; }
			set
			{
				if (_C_No_Critmod != value)
				{
					_C_No_Critmod = value;
					_Modifier = true;
				}
			}
		}

		public string Libelle
		{
			get { return _C_Libelle; }
			set
			{
				if (_C_Libelle != value)
				{
					_C_Libelle = value;
					_Modifier = true;
				}
			}
		}

		public string ParamObject
		{
			get { return _C_ParamObject; }
			set
			{
				if (_C_ParamObject != value)
				{
					_C_ParamObject = value;
					_Modifier = true;
					// Every change of the XML re-parses it, so OptionCarte always reflects the
					// last ParamObject assigned, or default options when it cannot be parsed.
					torbeZo.OptionCPXml option = torbeZo.OptionCPXml.LoadFromXML(_C_ParamObject);
					_OptionCarte = option != null ? option.OptionCP : new torbeZo.OptionCP();
				}
			}
		}

		public torbeZo.OptionCP OptionCarte
		{
			get { return this._OptionCarte; }
			set
			{
				torbeZo.OptionCPXml v = new torbeZo.OptionCPXml();
				v.OptionCP = value;
				// OptionCarte then holds the object parsed from the new XML, not the instance
				// passed in. If the XML equals the current text, nothing changes.
				ParamObject = v.ToXml();
			}
		}

		public CP_Magasins CP_Magasins
		{
			get { return _CP_Magasins; }
		}

		public TCP_Param()
		{
			Jointure = "RIGHT";
		}

		public static TCP_Param CreateCP_Param(String No_CP_Param, RepGestionSQL.SQLDirectReader Source)
		{
			TCP_Param v = new TCP_Param();
			v.Traitment = Source;
			v.Read("cp_param.no_cp_param= '" + (No_CP_Param ?? "").Replace("'", "''") + "'");
			return v;
		}

		public override RepGestionBase.Replication.Instructions InstructionWrite()
		{
			AutoClean();
			// Commandes à executer 
			RepGestionBase.Replication.Instructions v_Instructions = new RepGestionBase.Replication.Instructions();

			if (_I_No_CP_Param.Length != 0 && _CP_Magasins.IsCreateInstruction())
				v_Instructions.Add(new RepGestionBase.Replication.InstDeleteLien("cp_magasin", _I_No_CP_Param, "No_CP_Param"));

			v_Instructions.Add(base.InstructionWrite());
			return v_Instructions;

		}

		/// <summary>
		/// Sets the key directly, without marking the object modified.
		/// </summary>
		public void SetNo_CP_Param(String No_CP_Param)
		{
			_I_No_CP_Param = No_CP_Param;
		}

		public override void Construction(IDataReader Reader, TemplateObjet.HashTableClone ListeChampRequete, List<ITClassWrites> ListSDs)
		{
			base.Construction(Reader, ListeChampRequete, ListSDs);
			try
			{
				// Parsing is skipped when ParamObject holds %nil% or an option is already built;
				// any exception from the parse is swallowed.
				if (_OptionCarte == null && _C_ParamObject != "%nil%")
				{
					torbeZo.OptionCPXml option = torbeZo.OptionCPXml.LoadFromXML(_C_ParamObject);
					if (option != null)
						this._OptionCarte = option.OptionCP;
				}
			}
			catch
			{
				// nothing todo
			}
			// From here on OptionCarte is not null, falling back to default options.
			if (_OptionCarte == null)
			{
				_OptionCarte = new torbeZo.OptionCP();
			}
		}
	}
}
