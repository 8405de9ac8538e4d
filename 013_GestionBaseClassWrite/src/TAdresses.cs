/*
 * Maps one adresses row to TAdresses, with a linked TPays kept out of writes by NonWrited. Most
 * text setters lower-case the value before comparing and storing it, so a change of case alone
 * does not mark the object modified; Adresse1 to Adresse3 and No_Membre are stored as given.
 * EnPrincipale reads an address and, when it belongs to a member, returns the writes of that
 * member's family and of the address that the family's ChangeAdresses returns.
 */
using System;


using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepCommon;

namespace GestionBase.ClassWrite
{
	public class TAdresses : TClassWrite
	{
		internal String _I_No_Adresses = "";
		internal String _C_No_Membre = "%nil%";
		internal String _C_Libelle = "";
		internal String _C_Adresse1 = "";
		internal String _C_Adresse2 = "";
		internal String _C_Adresse3 = "";
		internal String _C_Code_Postal = "";
		internal String _C_Ville = "";
		internal String _C_RaisonSociale = "";
		internal String _C_Memo = "";
		internal String _C_No_Pays;
		internal String _C_Tel1 = "";
		internal String _C_Fax = "";

		internal int _C_TypeAdresse;

		#region liens
		[NonWrited]
		internal TPays _Pays = new TPays();
		#endregion

		#region Propriétés
		public TPays Pays
		{
			get
			{
				return _Pays;
			}
		}


		public String No_Membre
		{
			get { return _C_No_Membre; }
			set
			{
				if (_C_No_Membre != value)
				{
					_C_No_Membre = value;
					_Modifier = true;
				}
			}
		}

		/// <summary>
		/// The value must not be null, since ToLower is called on it. Example: with paris stored,
		/// setting PARIS compares paris with paris and leaves _Modifier unchanged.
		/// </summary>
		public String Libelle
		{
			get { return _C_Libelle; }
			set
			{
				if (_C_Libelle != value.ToLower())
				{
					_C_Libelle = value.ToLower();
					_Modifier = true;
				}
			}
		}

		public String RaisonSociale
		{
			get { return _C_RaisonSociale; }
			set
			{
				if (_C_RaisonSociale != value.ToLower())
				{
					_C_RaisonSociale = value.ToLower();
					_Modifier = true;
				}
			}
		}

		/// <summary>
		/// Kept as an int and cast to TypeAdresses.
		/// </summary>
		public TypeAdresses TypeAdresse
		{
			get { return (TypeAdresses)_C_TypeAdresse; }
			set
			{
				if (_C_TypeAdresse != (int)value)
				{
					_C_TypeAdresse = (int)value;
					_Modifier = true;
				}
			}
		}

		public String Memo
		{
			get { return _C_Memo; }
			set
			{
				if (_C_Memo != value.ToLower())
				{
					_C_Memo = value.ToLower();
					_Modifier = true;
				}
			}
		}

		public String No_Pays
		{
			get { return _C_No_Pays; }
			set
			{
				if (_C_No_Pays != value.ToLower())
				{
					_C_No_Pays = value.ToLower();
					_Modifier = true;
				}
			}
		}

		/// <summary>
		/// The address lines keep their case, unlike the other text fields.
		/// </summary>
		public String Adresse1
		{
			get { return _C_Adresse1; }
			set
			{
				if (_C_Adresse1 != value)
				{
					_C_Adresse1 = value;
					_Modifier = true;
				}
			}
		}

		public String Adresse2
		{
			get { return _C_Adresse2; }
			set
			{
				if (_C_Adresse2 != value)
				{
					_C_Adresse2 = value;
					_Modifier = true;
				}
			}
		}

		public String Adresse3
		{
			get { return _C_Adresse3; }
			set
			{
				if (_C_Adresse3 != value)
				{
					_C_Adresse3 = value;
					_Modifier = true;
				}
			}
		}

		public String Code_Postal
		{
			get { return _C_Code_Postal; }
			set
			{
				if (_C_Code_Postal != value.ToLower())
				{
					_C_Code_Postal = value.ToLower();
					_Modifier = true;
				}
			}
		}

		public String Ville
		{
			get { return _C_Ville; }
			set
			{
				if (_C_Ville != value.ToLower())
				{
					_C_Ville = value.ToLower();
					_Modifier = true;
				}
			}
		}

		public String Tel1
		{
			get { return _C_Tel1; }
			set
			{
				if (_C_Tel1 != value.ToLower())
				{
					_C_Tel1 = value.ToLower();
					_Modifier = true;
				}
			}
		}

		public String Fax
		{
			get { return _C_Fax; }
			set
			{
				if (_C_Fax != value.ToLower())
				{
					_C_Fax = value.ToLower();
					_Modifier = true;
				}
			}
		}
		#endregion

		/// <summary>
		/// Reads one address by key; quotes are doubled and null is read as an empty key.
		/// </summary>
		public static TAdresses CreateAdresses(String No_Adresses, SQLDirectReader Source)
		{
			TAdresses o = new TAdresses();
			o.Traitment = Source;
			o.Read("adresses.no_adresses = '" + (No_Adresses ?? "").Replace("'", "''") + "'");
			return o;
		}

		/// <summary>
		/// Met dans principal de la famille pour 
		/// </summary>
		/// <param name="No_Adresses"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		static public Instructions EnPrincipale(String No_Adresses, SQLDirectReader Source)
		{
			Instructions v = new Instructions();
			
			// Indirection memebre
			TAdresses vadr = TAdresses.CreateAdresses(No_Adresses, Source);
			// An address whose No_Membre is still %nil% yields an empty batch.
			if (vadr.No_Membre != "%nil%")
			{
				TFamilleClient vfam = TFamilleClient.CreateFamilleClientToMembre(vadr.No_Membre, Source);
				TAdresses vadrprinc = vfam.ChangeAdresses(vadr);
	
				// The family's instructions are added before those of the address returned by
				// ChangeAdresses.
				v.Add(vfam.InstructionWrite());
				v.Add(vadrprinc.InstructionWrite());
			}
			return v;
		}
	}
}
