/*
 * Builds the write instructions for stock receipt movements: headers (REntMvt) with their lines,
 * loaded in batches by REntMvts. Writing a header attaches extra instructions under each line's
 * own instruction: average purchase price updates and a pair of opposite purchase plan entries.
 * REntMvts then links the inserted headers to one anchor insert through Liens, and does the same
 * for the inserted lines with a separate anchor. ALigMvt and AEntMvt hold the column values; their
 * setters lower-case strings (Entmulti excepted) and set _Modifier only on a real change. ForceNew
 * and SetNoInterne let a caller write a header once and then send only its lines.
 */
using System;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	#region Lecture Ecriture des Mvt (Réception)

	/// <summary>
	/// Collection of receipt headers whose InstructionWrite post-processes the instructions of
	/// every header at once.
	/// </summary>
	public class REntMvts : TClassWrites<REntMvt>
	{
		/// <summary>
		/// Loads every header whose entmulti equals the given value, so one call can return several
		/// headers. Single quotes are doubled, so a value a'b becomes a''b inside the SQL literal.
		/// </summary>
		public static REntMvts CreateOnEntMulti(string EntMulti, SQLDirectReader Source)
		{
			REntMvts OResult = new REntMvts { Traitment = Source };
			OResult.Read("entmvt.entmulti = '" + EntMulti.Replace("'", "''") + "'");
			return OResult;
		}

		/// <summary>
		/// Same as CreateOnEntMulti but filtered on the no_entmvt column.
		/// </summary>
		public static REntMvts CreateOnNo_EntMvt(string No_EntMvt, SQLDirectReader Source)
		{
			REntMvts OResult = new REntMvts { Traitment = Source };
			OResult.Read("entmvt.no_entmvt = '" + No_EntMvt.Replace("'", "''") + "'");
			return OResult;
		}

		/// <summary>
		/// Takes the instructions the base collection produces and links the inserts together. The
		/// first header insert found becomes the anchor, and the IdAuto of the second
		/// auto-calculation of every later header insert is added to the anchor's Liens. Line
		/// inserts are handled the same way with a separate anchor. Example: three new headers H1,
		/// H2 and H3 give H1.AutoCalCuls[1].Liens = {H2 id, H3 id}.
		/// </summary>
		public override Instructions InstructionWrite()
		{
			Instructions OResult = new Instructions();

			Instructions OTemp = base.InstructionWrite();

			InstructionInsert TempInstruction1 = null;
			InstructionInsert TempInstruction2 = null;
			// Only instructions of this collection's own table are scanned. Updates of that table
			// are not anchored, but their children are still searched for line inserts.
			foreach (Instruction AnInstruction in OTemp)
			{
				if (AnInstruction.Table == GetAliasTable())
				{
					if (AnInstruction is InstructionInsert)
					{
						if (TempInstruction1 == null)
							TempInstruction1 = AnInstruction as InstructionInsert;
						else
							TempInstruction1.AutoCalCuls[1].Liens.Add((AnInstruction as InstructionInsert).AutoCalCuls[1].IdAuto);
					}
					// TempInstruction2 is passed by ref, so the line anchor found under the first
					// header stays the anchor for lines under all following headers and for the
					// top-level pass below.
					_CalCulAutoLigne(AnInstruction.Instructions, ref TempInstruction2);
				}
			}

			// A second pass over the top-level list picks up line inserts that are not nested
			// under a header instruction and joins them to the same anchor.
			_CalCulAutoLigne(OTemp, ref TempInstruction2);

			// The whole processed list is added as one entry; OResult holds nothing else.
			OResult.Add(OTemp);
			return OResult;
		}

		/// <summary>
		/// Remet les entêtes de la liste à l'état d'un enregistrement tout juste lu (lu, sans changement) : une fois
		/// l'entête écrite et son numéro reçu (SetNoInterne), les écritures suivantes n'envoient que les lignes.
		/// </summary>
		public void ForceNew()
		{
			// Only the header flags change; the lines in each LigMvts keep their own state.
			foreach (REntMvt EntMvt in this)
			{
				EntMvt._ReadOk = true;
				EntMvt._Modifier = false;
			}
		}

		/// <summary>
		/// Scans one level only, so instructions nested deeper than the given list are not visited.
		/// The anchor and each later insert must have at least two auto-calculations, since index 1
		/// is read without a check.
		/// </summary>
		private void _CalCulAutoLigne(Instructions Instructions, ref InstructionInsert Instruction2)
		{
			foreach (Instruction AnInstruction in Instructions)
			{
				if (AnInstruction.Table == DonneeDeRef.LigMvts.GetAliasTable() && AnInstruction is InstructionInsert)
				{
					if (Instruction2 == null)
						Instruction2 = AnInstruction as InstructionInsert;
					else
						Instruction2.AutoCalCuls[1].Liens.Add((AnInstruction as InstructionInsert).AutoCalCuls[1].IdAuto);
				}
			}
		}
	}

	public class REntMvt : AEntMvt
	{
		/// <summary>
		/// The low three bits of _C_Flag (mask 7) hold this value, so it runs from 0 to 7. The
		/// setter clears those bits and adds the new value, leaving the higher bits alone. Example:
		/// _C_Flag 26 (binary 11010) set to 3 gives (26 &amp; ~7) + 3 = 24 + 3 = 27.
		/// </summary>
		public RepCommon.TSaisieRecCde TSaisieRecCde { get { return (RepCommon.TSaisieRecCde)(_C_Flag & 7); } set { _C_Flag = (_C_Flag & ~7) + (int)value; } }

		[NonReaded]
		internal RLigMvts _LigMvts = new RLigMvts();

		public RLigMvts LigMvts { get { return _LigMvts; } }

		/// <summary>
		/// Plain field outside the property pattern: changing it never sets _Modifier.
		/// </summary>
		public string TagCde = "";

		public REntMvt()
		{
		}

		/// <summary>
		/// Writes the key field directly, bypassing the property pattern, so _Modifier is left
		/// untouched.
		/// </summary>
		public void SetNoInterne(string No_Interne)
		{
			_I_No_EntMvt = No_Interne;
		}

		/// <summary>
		/// Runs AutoClean, then the base write for the header, then appends extra instructions as
		/// children of each line's Instruction rather than to the returned list. Each line's
		/// Instruction must therefore already exist when this runs. Two independent blocks follow:
		/// average-price updates, skipped for AchatReassort and for type value 136, and purchase
		/// plan entries, written only when the type value is at most 255.
		/// </summary>
		public override Instructions InstructionWrite()
		{
			AutoClean();
			Instructions OResult = base.InstructionWrite();

            if (Flag_Type != RepCommon.TypeMvt.AchatReassort && (int)Flag_Type != 136)
            {
                foreach (RLigMvt ARLigMvt in LigMvts)
                {
                    if (ARLigMvt.PM) //Calcul du Pa moyen Article avec ou sans Taille
                    {
                        // Per-detail path: each detail updates the average for its own size,
                        // No_LibTaille.
                        foreach (RDetMvt ARDetMvt in ARLigMvt.DetMvts)
                        {
                            // Details that have an article id also push their PV into that
                            // article's pva column, with Erreur set to false on that update.
                            if (ARDetMvt.No_Article != "")
                            {
                                InstructionUpdate OInstruction = new InstructionUpdate("article",
                                                                                        new Field("pva", ARDetMvt.PV),
                                                                                        ARDetMvt.No_Article);
                                OInstruction.Erreur = false;
                                ARLigMvt.Instruction.Instructions.Add(OInstruction);
                            }
                            // A non-zero QteModif first takes the earlier quantity back out of the
                            // average at its old price PaModif by passing the quantity negated.
                            // The delivered quantity is added afterwards. Example: QteModif 2 at
                            // PaModif 9 posts -2 at 9, then Qt_Liv 5 at PA 10 posts +5 at 10.
                            if (ARDetMvt.QteModif != 0)
                            {
                                ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP(ARLigMvt.No_Critmod,
                                                                                       No_Magasin,
                                                                                       ARDetMvt.No_LibTaille,
                                                                                       ARDetMvt.PaModif,
                                                                                       -ARDetMvt.QteModif));
                                // The currency reversal needs a PaMonnaies with a non-empty
                                // No_Interne, the same test used for the currency update below.
                                if (ARDetMvt.PaMonnaies != null && ARDetMvt.PaMonnaies.No_Interne != "")
                                {
                                    ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP_M(ARLigMvt.No_Critmod,
                                                                                       No_Magasin, ARDetMvt.PaMonnaies.No_Monnaies,
                                                                                       ARDetMvt.No_LibTaille,
                                                                                       ARDetMvt.PaMonnaies.PaModif,
                                                                                       -ARDetMvt.QteModif));
                                }
                            }
                            //Mise à jour du Pa Moyen !
                            ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP(ARLigMvt.No_Critmod,
                                                                                   No_Magasin,
                                                                                   ARDetMvt.No_LibTaille,
                                                                                   ARDetMvt.PA,
                                                                                   ARDetMvt.Qt_Liv));

                            // The currency average receives Qt_Liv, like the main-currency update
                            // above.
                            if (ARDetMvt.PaMonnaies != null && ARDetMvt.PaMonnaies.No_Interne != "")
                            {
                                ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP_M(ARLigMvt.No_Critmod,
                                                                                   No_Magasin, ARDetMvt.PaMonnaies.No_Monnaies,
                                                                                   ARDetMvt.No_LibTaille,
                                                                                   ARDetMvt.PaMonnaies.Pa_HC,
                                                                                   ARDetMvt.Qt_Liv));
                            }
                        }
                    }
                    else
                    {//Calcul du Pa moyen Global avec ou sans Taille
                        // Aggregate path: quantities are summed over all details, but PA, PV,
                        // PA_HC and PaModif are overwritten on each pass, so the last detail's
                        // prices are the ones posted. Example: details (Qt_Liv 3, QteModif 1, PA
                        // 10) and (Qt_Liv 2, QteModif 0, PA 12) give OQte 5, OQteModifAll 1 and
                        // OPaDefault 12.
                        decimal OPaModifAll = 0;
                        decimal OPaDefault = 0, OPvDefault = 0, OPa_HCDefault = 0;
                        int OQte = 0, OQteModifAll = 0;
                        // Keeps the last detail that has a currency price; while it stays null, no
                        // currency instruction is added for this line.
                        TPaMonnaies PaMonnaies = null;
                        foreach (RDetMvt ARDetMvt in ARLigMvt.DetMvts)
                        {
                            OPaDefault = ARDetMvt.PA;
                            OPvDefault = ARDetMvt.PV;
                            OPa_HCDefault = ARDetMvt.PA_HC;
                            OQte += ARDetMvt.Qt_Liv;
                            OQteModifAll += ARDetMvt.QteModif;
                            OPaModifAll = ARDetMvt.PaModif;

                            if (ARDetMvt.PaMonnaies != null && ARDetMvt.PaMonnaies.No_Interne != "")
                            {
                                PaMonnaies = ARDetMvt.PaMonnaies;
                            }
                        }

                        // The reversal posts the summed modified quantity at the last detail's
                        // PaModif. Unlike the per-detail path, it passes no size argument.
                        if (OQteModifAll != 0)
                        {
                            ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP(ARLigMvt.No_Critmod,
                                                                                      No_Magasin,
                                                                                      OPaModifAll,
                                                                                      -OQteModifAll));

                            if (PaMonnaies != null)
                            {
                                // The currency reversal negates OQteModifAll, like the
                                // main-currency reversal above.
                                ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP_M(ARLigMvt.No_Critmod, No_Magasin, PaMonnaies.No_Monnaies,
                                                                                      PaMonnaies.PaModif,
                                                                                      -OQteModifAll));
                            }
                        }

                        //Mise à jour du Pa Moyen !
                        ARLigMvt.Instruction.Instructions.Add(new InstMajPrix(ARLigMvt.No_Critmod,
                                                                                   No_Magasin,
                                                                                   OPa_HCDefault,
                                                                                   OPaDefault,
                                                                                   OPvDefault, RepCommon.Tarification.Aucune));

                        // After the price update built from the last detail's PA_HC, PA and PV
                        // with Tarification.Aucune, the whole delivered quantity OQte is added to
                        // the average at the last detail's PA.
                        ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP(ARLigMvt.No_Critmod,
                                                                                   No_Magasin,
                                                                                   OPaDefault,
                                                                                   OQte));
                        // For a line with a currency detail, both the currency average and the
                        // currency price are updated from its Pa_HC. That value is passed for both
                        // price arguments of InstMajPrix_M.
                        if (PaMonnaies != null)
                        {
                            ARLigMvt.Instruction.Instructions.Add(new InstMajPAMP_M(ARLigMvt.No_Critmod,
                                                                              No_Magasin, PaMonnaies.No_Monnaies,
                                                                              PaMonnaies.Pa_HC,
                                                                              OQte));
                            ARLigMvt.Instruction.Instructions.Add(new InstMajPrix_M(ARLigMvt.No_Critmod,
                                                                              No_Magasin, PaMonnaies.Pa_HC, PaMonnaies.Pa_HC,
                                                                              PaMonnaies.No_Monnaies));
                        }
                    }
                }
            }

			// The purchase plan block is independent of the average-price block and also runs for
			// type value 136.
			if ((int)Flag_Type <= 255)
			{
				foreach (RLigMvt ARLigMvt in LigMvts)
				{
					// Each line gets two lists: net amounts per size, and the same amounts
					// negated.
					System.Collections.Generic.List<InstPlantAchat.NiveauTaille> NiveauxTailles = new System.Collections.Generic.List<InstPlantAchat.NiveauTaille>();
					System.Collections.Generic.List<InstPlantAchat.NiveauTaille> NiveauxTaillesReciproque = new System.Collections.Generic.List<InstPlantAchat.NiveauTaille>();

					foreach (RDetMvt ARDetMvt in ARLigMvt.DetMvts)
					{
						InstPlantAchat.NiveauTaille ANiveauTaille = new InstPlantAchat.NiveauTaille();
						ANiveauTaille.No_LibTaille = ARDetMvt.No_LibTaille;
						// Qte is the net quantity, and PA is a total amount rather than a unit
						// price: delivered value minus the value taken back. Example: Qt_Liv 5 at
						// PA 10 with QteModif 2 at PaModif 9 gives Qte 3 and PA 50 - 18 = 32.
						ANiveauTaille.Qte = ARDetMvt.Qt_Liv - ARDetMvt.QteModif;
						ANiveauTaille.PA = ARDetMvt.Qt_Liv * ARDetMvt.PA - ARDetMvt.QteModif * ARDetMvt.PaModif;
						// Sizes whose net quantity and amount are both zero are left out of both
						// lists, so a line with no net change writes no plan entry.
						if (ANiveauTaille.Qte != 0 || ANiveauTaille.PA != 0)
						{
							NiveauxTailles.Add(ANiveauTaille);
							//Création des NiveauTaille Reciproque
							InstPlantAchat.NiveauTaille ANiveauTailleReciproque = new InstPlantAchat.NiveauTaille();
							ANiveauTailleReciproque.No_LibTaille = ANiveauTaille.No_LibTaille;
							ANiveauTailleReciproque.Qte = -ANiveauTaille.Qte;
							ANiveauTailleReciproque.PA = -ANiveauTaille.PA;
							NiveauxTaillesReciproque.Add(ANiveauTailleReciproque);
						}
					}

					// An Entree plan with the net values and a Sortie plan with their negation are
					// both added for the same shop, model, collection and date Date_Ent.
					if (NiveauxTailles.Count > 0)
					{
						GenPlan AGenPlan = new GenPlan(new Field("no_magasin", No_Magasin),
                                                      new Field("no_critmod", ARLigMvt.No_Critmod),
																					new Field("no_collection", No_Collection),
																					new Field("date", Date_Ent), NiveauxTailles, InstPlantAchat.TypeMouvement.Entree);
						ARLigMvt.Instruction.Instructions.Add(AGenPlan);

						AGenPlan = new GenPlan(new Field("no_magasin", No_Magasin),
                                              new Field("no_critmod", ARLigMvt.No_Critmod),
																			new Field("no_collection", No_Collection),
																			new Field("date", Date_Ent), NiveauxTaillesReciproque, InstPlantAchat.TypeMouvement.Sortie);
						ARLigMvt.Instruction.Instructions.Add(AGenPlan);
					}
				}
			}

			return OResult;
		}
	}

	public class ALigMvt : TClassWrite
	{
		internal string _I_No_LigMvt = "";
		internal string _C_No_Entmvt;
		internal string _C_No_Critmod;
		internal string _C_No_Ligcde = "%nil%";
		internal string _C_Code_Ligne;
		internal string _C_Ligmulti;

		/// <summary>
		/// Setters compare against the lower-cased value, so assigning the same text in another
		/// case does not set _Modifier. A null value throws on ToLower.
		/// </summary>
		public string No_Entmvt { get { return _C_No_Entmvt; } set { if (_C_No_Entmvt != value.ToLower()) { _C_No_Entmvt = value.ToLower(); _Modifier = true; } } }
        public string No_Critmod { get { return _C_No_Critmod; } set { if (_C_No_Critmod != value.ToLower()) { _C_No_Critmod = value.ToLower(); _Modifier = true; } } }
		public string No_Ligcde { get { return _C_No_Ligcde; } set { if (_C_No_Ligcde != value.ToLower()) { _C_No_Ligcde = value.ToLower(); _Modifier = true; } } }
		public string Code_Ligne { get { return _C_Code_Ligne; } set { if (_C_Code_Ligne != value.ToLower()) { _C_Code_Ligne = value.ToLower(); _Modifier = true; } } }
		public string Ligmulti { get { return _C_Ligmulti; } set { if (_C_Ligmulti != value.ToLower()) { _C_Ligmulti = value.ToLower(); _Modifier = true; } } }

		public ALigMvt()
		{
			Jointure = "RIGHT";

			_AutoCalCul = new AutoCalCul[] { 	new RepGestionBase.Replication.AutoCode("code_ligne", "no_entmvt", "", ""),
																	new AutoMulti("ligmulti") };
		}
	}

	public class AEntMvt : TClassWrite
	{
		/// <summary>
		/// PVHT, PV and PA have no setter, and AutoFields drops their columns from the written
		/// fields.
		/// </summary>
		public decimal PVHT { get { return _C_Pvht; } }
		public decimal PV { get { return _C_Pv; } }
		public decimal PA { get { return _C_Pa; } }

		internal string _I_No_EntMvt = "";
		internal string _C_No_Collection;
		/// <summary>
		/// Link fields default to %nil% rather than to null or an empty string.
		/// </summary>
		internal string _C_No_Entcde = "%nil%";
		internal string _C_No_Double_Monnaie = "%nil%";
		internal string _C_No_Magasin;
		internal string _C_No_Fournisseur;
		internal string _C_No_Entech = "%nil%";
		internal string _C_Entmulti;
		internal string _C_Code_Ent;
		internal string _C_Libelle;
		internal DateTime _C_Date_Ent;
		internal decimal _C_Frais;
		internal bool _C_Multi;
		internal decimal _C_Parite;
		internal decimal _C_Coef_Pa;
		/// <summary>
		/// Starts at 1, so a new header has type value 1 until Flag_Type is set.
		/// </summary>
		internal int _C_Flag_Type = 1;
		internal int _C_MAJ;
		internal int _C_Flag;
		internal string _C_Tag = "";
		internal decimal _C_Pa, _C_Pv, _C_Pvht; //Variable nécessaire à l'affichage et à l'enregistrement des informations Sauf que lune est en lecture seul

		public string TagMvt { get { return _C_Tag; } set { if (_C_Tag != value.ToLower()) { _C_Tag = value.ToLower(); _Modifier = true; } } }
		public string No_Collection { get { return _C_No_Collection; } set { if (_C_No_Collection != value.ToLower()) { _C_No_Collection = value.ToLower(); _Modifier = true; } } }
		public string No_Magasin { get { return _C_No_Magasin; } set { if (_C_No_Magasin != value.ToLower()) { _C_No_Magasin = value.ToLower(); _Modifier = true; } } }
		public string No_Entcde { get { return _C_No_Entcde; } set { if (_C_No_Entcde != value.ToLower()) { _C_No_Entcde = value.ToLower(); _Modifier = true; } } }
		public string No_Double_Monnaie { get { return _C_No_Double_Monnaie; } set { if (_C_No_Double_Monnaie != value.ToLower()) { _C_No_Double_Monnaie = value.ToLower(); _Modifier = true; } } }
		public string No_Entech { get { return _C_No_Entech; } set { if (_C_No_Entech != value.ToLower()) { _C_No_Entech = value.ToLower(); _Modifier = true; } } }
		public string No_Fournisseur { get { return _C_No_Fournisseur; } set { if (_C_No_Fournisseur != value.ToLower()) { _C_No_Fournisseur = value.ToLower(); _Modifier = true; } } }
		/// <summary>
		/// The only string setter here that keeps the value's case; it also accepts null.
		/// </summary>
		public string Entmulti { get { return _C_Entmulti; } set { if (_C_Entmulti != value) { _C_Entmulti = value; _Modifier = true; } } }
		public string Code_Ent { get { return _C_Code_Ent; } set { if (_C_Code_Ent != value.ToLower()) { _C_Code_Ent = value.ToLower(); _Modifier = true; } } }
		public string Libelle { get { return _C_Libelle; } set { if (_C_Libelle != value.ToLower()) { _C_Libelle = value.ToLower(); _Modifier = true; } } }
		public DateTime Date_Ent { get { return _C_Date_Ent; } set { if (_C_Date_Ent != value) { _C_Date_Ent = value; _Modifier = true; } } }
		/// <summary>
		/// Stored as an int, so any int value cast to the enum is kept, including values outside
		/// its named members.
		/// </summary>
		public RepCommon.TypeMvt Flag_Type { get { return (RepCommon.TypeMvt)_C_Flag_Type; } set { if (_C_Flag_Type != (int)value) { _C_Flag_Type = (int)value; _Modifier = true; } } }
		public decimal Frais { get { return _C_Frais; } set { if (_C_Frais != value) { _C_Frais = value; _Modifier = true; } } }
		public bool Multi { get { return _C_Multi; } set { if (_C_Multi != value) { _C_Multi = value; _Modifier = true; } } }
		public decimal Parite { get { return _C_Parite; } set { if (_C_Parite != value) { _C_Parite = value; _Modifier = true; } } }
		public decimal Coef_Pa { get { return _C_Coef_Pa; } set { if (_C_Coef_Pa != value) { _C_Coef_Pa = value; _Modifier = true; } } }
		public int MAJ { get { return _C_MAJ; } set { if (_C_MAJ != value) { _C_MAJ = value; _Modifier = true; } } }
        
		public AEntMvt()
		{
			Jointure = "RIGHT";

			_AutoCalCul = new AutoCalCul[] { 	new RepGestionBase.Replication.AutoCode("code_ent", "no_collection", "", ""),
																	new AutoMulti("entmulti") };
		}

		public override void AutoFields(RepGestionBase.Replication.Fields fields)
		{
			base.AutoFields(fields);

			//Enlever Pa, Pv, Pvht afin d'éviter les erreurs pour les Entmvt sans Ligmvt !
			fields.Remove(fields.ReturnObject("pa"));
			fields.Remove(fields.ReturnObject("pv"));
			fields.Remove(fields.ReturnObject("pvht"));
		}
	}

	#endregion Lecture Ecriture des Mvt (Réception)
}
