using System;
using RepGestionBase;
using TemplateObjet;
using RepGestionBase.Replication;
using RepGestionSQL;


namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Shops where a card type may be used.
	/// </summary>
	public class TCarteMagasins : TClassWrites<TCarteMagasin>
	{
		
		/// <summary>
		/// Renvois Vrai si le magasin appartient à la liste des magasin d'utilisation de la carte
		/// </summary>
		/// <param name="No_Magasin">
		/// Nom de l'entité à vérifier
		/// </param>
		public bool MagasinExist(string No_Magasin)
		{
			foreach (TCarteMagasin carteMag in this)
			{
				// Compares against No_Magasin; an empty list returns false.
				if (carteMag.No_Magasin == No_Magasin)
				{
					return true;
				}
			}
			return false;
		}
		
	}

	public class TCarteMagasin : TClassWrite
	{
		internal string _C_No_TypeCarte;
		internal string _I_No_Magasin;

		public TCarteMagasin()
		{
			Jointure = "RIGHT";
		}

		#region Propriétés
		public String No_TypeCarte
		{
			get { return _C_No_TypeCarte; }
			set
			{
				if (_C_No_TypeCarte != value)
				{
					_C_No_TypeCarte = value;
					_Modifier = true;
				}
			}
		}

		public String No_Magasin
		{
			get { return _I_No_Magasin; }
			set
			{
				if (_I_No_Magasin != value)
				{
					_I_No_Magasin = value;
					_Modifier = true;
				}
			}
		}
		#endregion

		public override Instructions InstructionWrite()
		{
			AutoClean();
			// Commandes à executer 
			Instructions voInstructions = new Instructions();
			// Writing always emits a link insert, whatever the dirty state, built from the two
			// keys.
			voInstructions.Add(
				new InstInsLien(GetNameTable(), new Field[] { new Field("No_TypeCarte", _C_No_TypeCarte), new Field("No_Magasin", _I_No_Magasin) })
			);

			return voInstructions;
		}
		 
	}
}
