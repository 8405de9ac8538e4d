using System;

using RepGestionBase;
using TemplateObjet;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	public class TCodeCartes : TClassWrites<TCodeCarte>
	{ 
		public TCodeCartes()
		{
		}
	}

	/// <summary>
	/// Link between a card and one of its barcodes.
	/// </summary>
	public class TCodeCarte : TClassWrite
	{
		internal string _I_No_Code = "";
		internal string _C_No_Carte;
		internal TCode _Code = new TCode();
		#region Propriétés
		public TCode Code
		{
			get { return _Code; }
		}

		public String No_Code
		{
			get { return _I_No_Code; }
			set
			{
				if (_I_No_Code != value)
				{
					_I_No_Code = value;
					_Modifier = true;
				}
			}
		}

		public String No_Carte
		{
			get { return _C_No_Carte; }
			set
			{
				if (_C_No_Carte != value)
				{
					_C_No_Carte = value;
					_Modifier = true;
				}
			}
		}
		#endregion

		public TCodeCarte()
		{

		}

		/// <summary>
		/// Replaces the held code and takes its key; the dirty flag is set only when the key
		/// changes.
		/// </summary>
		public void SetCode(TCode Code)
		{
			_Code = Code;
			if (_I_No_Code != Code.No_Interne)
			{
				_I_No_Code = Code.No_Interne;
				_Modifier = true;
			}
		}

		public override Instructions InstructionWrite()
		{
			Instructions v_Instructions;

			v_Instructions = new Instructions();
			// Code sans clé ni instruction (pas écrit par la carte) : pas de lien.
			if ((_I_No_Code == null || _I_No_Code == "" || _I_No_Code == "%nil%") && _Code.Instruction == null)
				return v_Instructions;
			// On crée le lien des deux côtés
			InstInsLien oInstruction = new InsCodeLienClient(new Field[] { new Field("No_Carte", _C_No_Carte), new Field("No_Code", _I_No_Code) });
			// On informe le code que l'on lui a associé un lien si nécessaire
			if (_I_No_Code == null || _I_No_Code == "" || _I_No_Code == "%nil%")
				_Code.Instruction.Liens.Add(oInstruction.IdInsttruction);

			v_Instructions.Add(oInstruction);

			return v_Instructions;
		}
	}
}
