/*
 * Represents a size grid with its size labels and a list of compatible sizes. Its write combines
 * an insert or update of the grid row with the label writes. The label writes are nested under the
 * grid instruction when the grid itself needs writing, and each compatible size's instructions are
 * appended at the end.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class TGrille_Taille : TClassWrite
	{	
		/// <summary>
		/// 
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; }
			set 
			{
				// Only lowercasing is applied, with no trim, so "M " and "m" count as different
				// labels.
				if (_C_Libelle != value.ToLower())
				{
					_C_Libelle = value.ToLower();
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Grille_Taille = "";
        public string No_Grille_Taille
        {
            get { return _I_No_Grille_Taille; }
        }

        internal string _C_Libelle = "";

        [NonWrited]
        private TLibTailles _LibTailles = new TLibTailles();
		/// <summary>
		/// 
		/// </summary>
		public TLibTailles LibTailles
		{
			get { return _LibTailles; }
		}

        [NonWrited]
        public List<TLibTaille> CompatibiliteTaille = new List<TLibTaille>();

		/// <summary>
		/// 
		/// </summary>
		public TGrille_Taille():base()
		{}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Grille_Taille"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static TGrille_Taille CreateGrille_Taille(string No_Grille_Taille, SQLDirectReader Source)
		{
			TGrille_Taille UneGrille_Taille = new TGrille_Taille();
			UneGrille_Taille.Traitment = Source;
			UneGrille_Taille.Read("grille_taille.no_grille_taille = '"+("" + No_Grille_Taille).Replace("'", "''")+"'");
			
			return UneGrille_Taille;
		}

		/// <summary>
		/// 
		/// </summary>
		public override Instructions InstructionWrite() 
		{
			AutoClean();
			Instructions Inst = new Instructions ();
			if (IsCreateInstruction()) 
			{
				Fields Champs = new Fields();
                AutoFields(Champs);

			
				
				Instruction tInstruction = null;
				// An empty No_Interne means insert. Otherwise the number is added under the name
				// of the first entry in _ListChamps, and the row is updated on that number.
				if (No_Interne.Length == 0)
				{		
					tInstruction = new InstructionInsert (GetNameTable(), Champs);
				}
				else 
				{
					Champs.Add(new Field(_ListChamps[0].Name, No_Interne));
					tInstruction = new InstructionUpdate (GetNameTable (), Champs, No_Interne);
				}
				Inst.Add (tInstruction);
				ListLib (tInstruction.Instructions);
			}
			else 
			{
				// When the grid row itself is unchanged, the label instructions go at the top
				// level of the returned list.
				ListLib (Inst);
			}

            // Compatible sizes are written at the top level in every case, after the grid and its
            // labels.
            foreach (TLibTaille UnLibTaille in CompatibiliteTaille)
            {
                Inst.Add(UnLibTaille.InstructionWrite());
            }

			return Inst;
		}

		private void ListLib (Instructions List) 
		{

			// First pass: each already numbered label that will write gets its Ordre set to
			// "%nil%". Only after all those resets does the second pass add each label's own
			// write.
			foreach (TLibTaille itLib in _LibTailles) 
			{
				if (itLib._I_No_LibTaille.Length != 0 && itLib.IsCreateInstruction()) 
				{
					List.Add (new InstUpdateNoInterne("LibTaille", new Field[]{new Field("Ordre", "%nil%")}, itLib._I_No_LibTaille));
				}
			}

			foreach (TLibTaille itLib in _LibTailles) 
			{
				if (itLib.IsCreateInstruction ()) 
				{
					List.Add (itLib.InstructionWrite ());
				}
			}
		}

		/// <summary>
		/// Utiliser que du l'agent
		/// </summary>
		/// <param name="No_Grille_Taille"></param>
		public void SetNo_Grille_Taille(string No_Grille_Taille)
		{
			// Sets the number without flagging the record modified.
			_I_No_Grille_Taille = No_Grille_Taille;
		}
	}
}
