/*
 * Loads movement headers by entmulti, by header key, or as every header that shares the given
 * header's entmulti. InstructionWrite puts the attached model's instructions first and the
 * collection's own instructions after them. It then chains auto-calculations: the first inserted
 * header with no entmulti collects the IdAuto of every later one. Likewise, the first inserted
 * line across all headers collects the IdAuto of every later inserted line.
 */
using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	public class TEntMvts : TClassWrites<TEntMvt>
	{
		[NonReaded()]
		[NonWrited()]
		internal SModele _Modele;

		/// <summary>
		/// Returns the first header whose No_Magasin matches exactly, or null if none does.
		/// </summary>
		public TEntMvt GetEntByMag(string No_Magasin)
		{
			foreach (var E in this)
			{
				if (E.No_Magasin == No_Magasin) return E;
			}
			return null;
		}
		public SModele Modele { get { return _Modele; } set { _Modele = value; } }

		public static TEntMvts CreateOnEntMulti(string EntMulti, SQLDirectReader Source)
		{
			var RCfgColor = new TEntMvts { Traitment = Source };
			RCfgColor.Read(string.Format("entmvt.entmulti = '{0}'", SqlTexte.Protege(EntMulti)));
			return RCfgColor;
		}
		public static TEntMvts CreateOnNo_EntMvt(string No_Entmvt, SQLDirectReader Source)
		{
			var RCfgColor = new TEntMvts { Traitment = Source };
			RCfgColor.Read(string.Format("entmvt.no_entmvt = '{0}'", SqlTexte.Protege(No_Entmvt)));
			return RCfgColor;
		}

		public static TEntMvts CreateEntMvtsNoEntMvt(string no_entmvt, SQLDirectReader Source)
		{
			var RCfgColor = new TEntMvts { Traitment = Source };
			// The result includes the given header itself, along with every header that has the
			// same entmulti.
			RCfgColor.Read(string.Format("entmvt.entmulti IN (SELECT entmulti FROM entmvt WHERE no_entmvt = '{0}')", SqlTexte.Protege(no_entmvt)));
			return RCfgColor;
		}

		public void SetModele(SModele modele)
		{
			_Modele = modele;
		}

		public override Instructions InstructionWrite()
		{
			var res = new Instructions();
			if(_Modele != null)
			{
				res.Add(_Modele.InstructionWrite());
			}
			// The loop below reads each header's Instruction only after base.InstructionWrite has
			// run.
			var ins = base.InstructionWrite();
			InstructionInsert FirstInsentmvt = null;
			InstructionInsert FirstInsligmvt = null;
			foreach (TEntMvt EntMvt in this)
			{
				if (EntMvt.Instruction != null && EntMvt.Instruction is InstructionInsert)
				{
					// Only inserted headers with a null or empty entmulti take part in the header
					// chain.
					if (EntMvt.Entmulti == null || EntMvt.Entmulti == "")
					{
						if (FirstInsentmvt == null)
						{
							FirstInsentmvt = EntMvt.Instruction as InstructionInsert;
						}
						else
						{
							(FirstInsentmvt.AutoCalCuls[1] as AutoCalCul).Liens.Add(
								(((EntMvt.Instruction as InstructionInsert).AutoCalCuls[1] as AutoCalCul).IdAuto));
						}
					}
				}
				// FirstInsligmvt is shared by ref across all headers, so the line chain spans the
				// whole collection. With headers A and B each holding two new lines, A's first
				// line collects the ids of the other three.
				_CalCulAutoLigne(EntMvt, ref FirstInsligmvt);
			}
			res.Add(ins);
			return res;
		}

		private void _CalCulAutoLigne(TEntMvt entmvt, ref InstructionInsert Instruction2)
		{
			foreach (var LigMvt in entmvt.LigMvts)
			{
				if (LigMvt.Instruction != null && LigMvt.Instruction is InstructionInsert)
				{
					if (Instruction2 == null)
					{
						Instruction2 = LigMvt.Instruction as InstructionInsert;
					}
					else
					{
						(Instruction2.AutoCalCuls[1] as AutoCalCul).Liens.Add(
							(((LigMvt.Instruction as InstructionInsert).AutoCalCuls[1] as AutoCalCul).IdAuto));
					}
				}
			}
		}
	}
}
