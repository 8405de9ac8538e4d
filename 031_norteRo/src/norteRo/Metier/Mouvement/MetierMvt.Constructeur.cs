/*
 * Keeps the in-memory state of a stock movement: a header (_MvtEnt) whose mvtmagasin rows each tie
 * one store to a movement type, plus mvtcde order rows and mvtlig/mvtdet lines. The constructor
 * attaches four handlers in save order: after load it builds the store and order indexes; before
 * save it prunes empty new rows and pairs emission with reception headers; after save but before
 * commit it writes and sends the link rows; after save it clears pending links. ListCheckData
 * returns error codes that DescriptionError turns into translated text. The remaining methods read
 * header and store-row fields, mostly through the type cached at load.
 */
using System;
using System.Collections.Generic;
using RepGestionBase;
using RepMetier;
using RepGestionBase.Replication;
using TemplateObjet.ParamsControl;
using TemplateObjet.ParamsControl.TypeParametre;
using RepGestionSQL;
using LoadResources;
using RepCommon;
using Constantes = RepCommon.Constantes;


namespace norteRo.Metier.Mouvement
{
	public partial class MetierMvt : CMetier, IOptionOArondi
	{
		/// <summary>
		/// Store info keyed by store number. Every key gets ActifPlan reset on load, and the
		/// price-policy options of the receiving store are read from here.
		/// </summary>
		private Dictionary<long, InfoMagasin> _DicNomMagasins = new Dictionary<long, InfoMagasin>();
		/// <summary>
		/// Every store seen in mvtmagasin rows, counting both no_magasin and a non-null
		/// no_magasinlien. If it is empty, ListCheckData reports ErreurCodeNoMagasin.
		/// </summary>
		private HashSet<long> _HashMagasin = new HashSet<long>();
		/// <summary>
		/// mvtcde rows keyed by no_entcde. When a number repeats, the first row is kept. The keys
		/// drive the entcde lookup run before save.
		/// </summary>
		private Dictionary<long, TClassTable> _DicCde = new Dictionary<long, TClassTable>();
		private List<long> _Magasins = new List<long>();
		/// <summary>
		/// ListCheckData checks ReceptionStock rows against this set; a store that is absent raises
		/// ErreurCodeNoMagasinReception.
		/// </summary>
		private HashSet<long> _HashMagRecept = new HashSet<long>();
		/// <summary>
		/// ListCheckData checks CommandeInterne, EmissionStock, Devis, CommmandeClient and
		/// VenteClient rows against this set; a store that is absent raises
		/// ErreurCodeNoMagasinEmission.
		/// </summary>
		private HashSet<long> _HashMagEmis = new HashSet<long>();
		/// <summary>
		/// Keyed "emitter-receiver". It is rebuilt in each before-save pass and holds only pairs
		/// that have both an emission and a reception header. The pre-commit handler reads it under
		/// the same lock.
		/// </summary>
		private Dictionary<string, InfomagasinLien> _DicMagasinLien = new Dictionary<string, InfomagasinLien>();
		private Dictionary<long, List<TClassTable>> _DicMagasinExist = new Dictionary<long, List<TClassTable>>();
		private Dictionary<string, TClassTable> _DicDispo = new Dictionary<string, TClassTable>();
		/// <summary>
		/// Links requested through AddLien. Keys are "no-{value}" or "ma-{MagicID}". The map is
		/// emptied after each save and by NewClass.
		/// </summary>
		private Dictionary<string, MagicField> _LienMvt = new Dictionary<string, MagicField>();
		private Arrondi _Arrondi = Arrondi.Empty();
		/// <summary>
		/// Defaults to today's date. On load it is overwritten by the first store row of a real
		/// movement type, and GetMvtEntDateValeur returns it instead of a header field.
		/// </summary>
		private DateTime _DateValeur = DateTime.Now.Date;
		private bool _Negatif = true;
		/// <summary>
		/// Maps the key from _CleMag (store, sens, linked store) to that row's MagicNumber. For a
		/// duplicate key the first row is kept.
		/// </summary>
		private Dictionary<string, MagicNumber> _DicMvtMagasin = new Dictionary<string, MagicNumber>();
		private Dictionary<string, TClassTable> _DicMvtLig = new Dictionary<string, TClassTable>();
		private Dictionary<uint, Dictionary<long, Dictionary<int, Dictionary<int, Dictionary<long, TClassTable>>>>> _DicMvtDet = new Dictionary<uint, Dictionary<long, Dictionary<int, Dictionary<int, Dictionary<long, TClassTable>>>>>();
		private Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>> _DicMagasinPosTailleArticle = new Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>>();
		private Dictionary<long, Dictionary<int, int>> _DicCritModPosTailleQteCde = new Dictionary<long, Dictionary<int, int>>();
		private Dictionary<long, Dictionary<long, Dictionary<int, int>>> _DicCritModMagPosTailleQteCde = new Dictionary<long, Dictionary<long, Dictionary<int, int>>>();
		private bool _ReloadMonnaies = true;
		/// <summary>
		/// When true, ListCheckData also requires a header supplier for order receptions by
		/// transfer, but only if a receiving store is set.
		/// </summary>
		private bool _OneFournisseurEnCde = true;

		///<summary>
		/// Constructeur
		///</summary>
		protected internal MetierMvt(IParamsValues ParamsValues, TypeRealMvt TypeRealMvt = TypeRealMvt.Aucune) : base(false)
		{
			this._ParamsValues = ParamsValues;
			NewMetier(); 
			this.TransactionClient = true;
			// This priority goes with every instruction block that the pre-commit handler sends
			// through SendToReplicateur.
			RepPriorities = Constantes.RepPriorities.Echange;

            // Rebuilds the order and store indexes from the loaded rows. The store loops depend on
            // _DicNomMagasins already holding every store they meet.
            EvApresLoad += (sender, e) =>
            {
                foreach (TClassTable MvtCde in (TClassTable)_MvtEnt.GetTables("mvtcde"))
                {
                    if (!_DicCde.ContainsKey((long)MvtCde["no_entcde"]))
                    {
                        _DicCde.Add((long)MvtCde["no_entcde"], MvtCde);
                    }
                    // Called once per order row in turn, so the receiving store and the purchase
                    // coefficient come from the order rows themselves.
                    SetMagasinReception((long)MvtCde["no_magasinrec"]);
                    this.SetMvtCdeCoefPa((decimal)MvtCde["coefpa"]);
                }

                //les magasins
                foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                {
                    // Only the first row that is neither a temporary reception nor Aucune sets the
                    // date, configuration type and subtype; the break stops the scan there. If no
                    // row qualifies, the previous values stay.
                    if (((TypeRealMvt)MvtMagasin["typeent"] != TypeRealMvt.TmpReception) &&
                        (TypeRealMvt)MvtMagasin["typeent"] != TypeRealMvt.Aucune)
                    {
                        _DateValeur  = (DateTime)MvtMagasin["datevaleur"];

                        _TypeRealMvtConfiguration = (TypeRealMvt)MvtMagasin["typeent"];

                        _SousType = (TypeUniversalMvt)MvtMagasin["soustype"];
                        break;
                    }
                }

                // A second pass over all rows, whatever their type, gathers every store, including
                // linked stores, and indexes the rows by their composite key.
                foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                {
                    long No_magasin = (long)MvtMagasin["no_magasin"];
                    if (!_HashMagasin.Contains(No_magasin))
                    {
                        _HashMagasin.Add(No_magasin);
                    }

                    Object OLienMag = MvtMagasin["no_magasinlien"];
                    // no_magasinlien can be null on rows without a partner store, so it is cast
                    // only when present.
                    if (OLienMag != null)
                    {
                        long No_magasinLien = (long)OLienMag;
                        if (!_HashMagasin.Contains(No_magasinLien))
                        {
                            _HashMagasin.Add(No_magasinLien);
                        }
                    }
                    _AddExist(MvtMagasin);
                    String cle = _CleMag(No_magasin, (int)MvtMagasin["sens"], MvtMagasin["no_magasinlien"]);
                    if (!_DicMvtMagasin.ContainsKey(cle))
                    {
                        _DicMvtMagasin.Add(cle, MvtMagasin.MagicNumber);
                    }
                }
                // First clears ActifPlan on every known store, then sets it only for stores used
                // by this movement. The indexer throws KeyNotFoundException if a used store is
                // missing from _DicNomMagasins.
                foreach (KeyValuePair<long, InfoMagasin> Elt in _DicNomMagasins)
                {
                    Elt.Value.ActifPlan = false;
                }

                foreach (long IDMag in _HashMagasin)
                {
                    _DicNomMagasins[IDMag].ActifPlan = true;
                }
            };


            // Runs before the write. It stores the configuration type, drops lines and details
            // that are new and empty, pairs emission and reception headers, deletes unused new
            // headers, sorts the rows and refreshes the order rows from entcde.
            EvAvantSauvegarde += (sender, e) =>
            {
				// The configuration type is kept in optionent as its integer value, taken from
				// what the load handler or the caller set.
				_MvtEnt["optionent"] = (int)_TypeRealMvtConfiguration;
                //on vérifie qu'il ne reste pas ligne mvt à créatio-sans mouvement
                List<TClassTable> _LogpluvitenSuppr = new List<TClassTable>();
                List<TClassTable> _MvtDetSuppr = new List<TClassTable>();
                // A new detail with qt_cde 0 is deleted. A line is deleted only if it is new and
                // no detail survived. For example, new details with quantities 0 and 0 remove the
                // line too, while 0 and 5 keep it. A detail that already existed keeps the line
                // even at quantity 0, and a line with no mvtdet table counts as empty.
                foreach (TClassTable MvtLig in _DicMvtLig.Values)
                {

                    Boolean _SaufTitre = false;
                    // Reset for each line, so only this line's empty details are deleted.
                    _MvtDetSuppr = new List<TClassTable>();

                    TClassTables _TabMvtDet = MvtLig.GetTables("mvtdet");
                    if (_TabMvtDet != null)
                    {
                        foreach (TClassTable Mvtdet in (TClassTable)_TabMvtDet)
                        {
                            if ((int)Mvtdet["qt_cde"] == 0 && Mvtdet.IsCreation)
                            {
                                _MvtDetSuppr.Add(Mvtdet);
                            }
                            else
                            {
                                _SaufTitre = true;
                            }
                        }
                    }
                    // Deletion happens after the scan of mvtdet has finished, not inside it.
                    foreach (TClassTable Mvtdet in _MvtDetSuppr)
                    {
                        Mvtdet.Delete();
                    }
                    if (!_SaufTitre && MvtLig.IsCreation)
                    {
                        _LogpluvitenSuppr.Add(MvtLig);
                    }
                }

                foreach (TClassTable First in _LogpluvitenSuppr)
                {
                    First.Delete();
                }

                // The same lock guards the pre-commit handler's read of _DicMagasinLien.
                lock (_DicMagasinLien)
                {
                    List<TClassTable> _EntMvtMagasinSuppr = new List<TClassTable>();
                    _DicMagasinLien.Clear();
                    foreach (TClassTable MvtEnt in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                    {
                        // Only headers without no_mvtmagasin, meaning headers not yet in the
                        // database, are candidates for deletion or pairing.
                        if (MvtEnt["no_mvtmagasin"] == null)
                        {
                            Int32 NoMvtLig = 0;
                            // Stops at the first line not marked for deletion, so NoMvtLig is only
                            // 0 or 1: it works as a presence test, not a count.
                            foreach (TClassTable MvtLigTMp in (TClassTable)MvtEnt.GetTables("mvtlig"))
                            {
                                if (!MvtLigTMp.A_Supprimer)
                                {
                                    NoMvtLig++;
                                    break;
                                }
                            }
                            // A new header with no live line is deleted unless _ForceSauveEntete
                            // asks to keep it.
                            if (NoMvtLig == 0 && !_ForceSauveEntete)
                            {
                                _EntMvtMagasinSuppr.Add(MvtEnt);
                            }
                            else
                            {
                                MvtEnt.Restore();
                                TypeRealMvt _TypeRealMvt = GetMvtMagasinsTypeEnt(MvtEnt.MagicNumber);
                                // Both sides use the key "emitter-receiver", so the two headers of
                                // one transfer meet under the same key. For example, an emission
                                // from store 3 to store 7 (no_magasin 3, lien 7) and its reception
                                // (no_magasin 7, lien 3) both give "3-7".
                                if (_TypeRealMvt == TypeRealMvt.EmissionStock) //Emission
                                {
                                    String cle = String.Format("{0}-{1}", MvtEnt["no_magasin"], MvtEnt["no_magasinlien"]);
                                    if (!_DicMagasinLien.ContainsKey(cle))
                                    {
                                        _DicMagasinLien.Add(cle, new InfomagasinLien());
                                    }
                                    _DicMagasinLien[cle].MvtMagasinE = MvtEnt;
                                }
                                else if (_TypeRealMvt == TypeRealMvt.ReceptionStock) //Reception
                                {
                                    String cle = String.Format("{0}-{1}", MvtEnt["no_magasinlien"], MvtEnt["no_magasin"]);
                                    if (!_DicMagasinLien.ContainsKey(cle))
                                    {
                                        _DicMagasinLien.Add(cle, new InfomagasinLien());
                                    }
                                    _DicMagasinLien[cle].MvtMagasinR = MvtEnt;
                                }
                            }
                        }
                    }
                    // The force flag lasts for a single save pass.
                    _ForceSauveEntete = false;
                    List<String> _CleLienIncomplet = new List<String>();
                    // Keys are collected first and removed after the loop, so the dictionary is
                    // not changed while it is being enumerated. Any pair missing a side is
                    // dropped, and so gets no link row after save.
                    foreach (KeyValuePair<String, InfomagasinLien> EltLien in _DicMagasinLien)
                    {
                        if (EltLien.Value.MvtMagasinE == null || EltLien.Value.MvtMagasinR == null)
                        {
                            _CleLienIncomplet.Add(EltLien.Key);
                        }
                    }
                    foreach (String CleLien in _CleLienIncomplet)
                    {
                        _DicMagasinLien.Remove(CleLien);
                    }
                    foreach (InfomagasinLien MagasinLien in _DicMagasinLien.Values)
                    {
                        // This ties the reception header to the emission header of the same store
                        // pair for automatic calculation. Only entries with both sides are kept here.
                        MagasinLien.MvtMagasinR.SetPointeurMemoireAutoCalcul(MagasinLien.MvtMagasinE, 0, 64.ToString());
                    }

                    foreach (TClassTable MvtEnt in _EntMvtMagasinSuppr)
                    {
                        MvtEnt.Delete();
                    }
                    ((TClassTable)_MvtEnt.GetTables("mvtmagasin")).Sort(new SortCreateMvtMagasin(this));

                    // For each loaded order number it reads the order's store from entcde, then
                    // writes that store, the current receiving store and the coefficient into the
                    // matching mvtcde row. Numbers that entcde does not return leave their row as
                    // it was.
                    e.ContexteMetier.SQLReader(
                        String.Format("SELECT no_magasin, no_entcde FROM entcde WHERE no_entcde IN({0})",
                                      StringSQL.GenerationIN(_DicCde.Keys)), data =>
                                          {
                                              long No_magasin = data.DataReader.GetInt64(0);
                                              long No_entcde = data.DataReader.GetInt64(1);

                                              if (_DicCde.ContainsKey(No_entcde))
                                              {
                                                  _DicCde[No_entcde]["no_magasin"] = No_magasin;
                                                  _DicCde[No_entcde]["no_magasinrec"] = _no_magasinreception;
                                                  _DicCde[No_entcde]["coefpa"] = _no_coefpaception;
                                              }
                                          });
                }
            };



			// Runs after the rows are written but before commit, so the no_mvtmagasin values that
			// were just set can be linked inside the same transaction.
			EvApresSauvegardeAvantCommit += (sender, e) =>
			{
                //Gestion des mouvement magasins jusmélés
                lock (_DicMagasinLien) 
                {
                    foreach (InfomagasinLien MagLien in _DicMagasinLien.Values)
                    {
                        // One mvtmagasinlien row per complete pair. no_mvtmagasinref points to the
                        // emission header's no_mvtmagasin.
                        TClassTable MvtMagasinLien = new TClassTable(new Ref_MvtMagasinLien(), _ContexteCMetier);
                        MvtMagasinLien.SetPointeurMemoire(MagLien.MvtMagasinE, "no_mvtmagasinref", "no_mvtmagasin");
                        TypeRealMvt _TypeRealMvt = GetMvtEntTypeEntConfiguration();
                        // The reception side is linked only when the configuration type is
                        // EmissionStock or ReceptionStock; for other types only the ref side is
                        // set.
                        if (_TypeRealMvt == TypeRealMvt.EmissionStock || _TypeRealMvt == TypeRealMvt.ReceptionStock) 
                        {
                            MvtMagasinLien.SetPointeurMemoire(MagLien.MvtMagasinR, "no_mvtmagasinvers", "no_mvtmagasin");
                        }
                        // Each instruction block of the written link is sent with both store
                        // numbers as keys. The returned values are gathered in e.NoReturns.
                        BlockInstructions Bloc = MvtMagasinLien.Write(e.ContexteDeSauvegarde);
                        String[] Cles = new[] { ((long)MagLien.MvtMagasinE["no_magasin"]).ToString(), 
                                            ((long)MagLien.MvtMagasinR["no_magasin"]).ToString()};
                        foreach (BlockInstructions.InformationBlock Elt in Bloc)
                        {
                            e.NoReturns.Add(e.ContexteMetier.SendToReplicateur(Elt.GetInstuctions(), RepPriorities, JobTypes, Cles, false));
                        }
                    }
                }
                //Liens demandés dans mvtent
                lock (_LienMvt)
                {
                    foreach (MagicField Lien in _LienMvt.Values)
                    {
                        // A link carries a Tag of [store, type] when it came from
                        // GetMvtMagasinsMagicField. Otherwise its Value is taken as a
                        // no_mvtmagasin and the store and type are read from the database.
                        TypeRealMvt typerealmvt = TypeRealMvt.Aucune;
                        Int64 no_magasinlien = 0;
                        if (Lien.Tag != null)
                        {
                            no_magasinlien = Convert.ToInt64(((Object[])Lien.Tag)[0]);
                            typerealmvt = (TypeRealMvt)((Object[])Lien.Tag)[1];
                        }
                        else
                        {
                            Int64 no_mvtmagasin;
                            // If Value does not parse as a number, the type stays Aucune, so only
                            // store rows of type Aucune are linked.
                            if (Int64.TryParse(Convert.ToString(Lien.Value), out no_mvtmagasin))
                            {
                                e.ContexteMetier.SQLReader(String.Format("SELECT no_magasin, typeent FROM mvtmagasin WHERE no_mvtmagasin = {0}",
                                                                     no_mvtmagasin), data =>
                                                                                    {
                                                                                        no_magasinlien = data.DataReader.GetInt64(0);
                                                                                        typerealmvt = (TypeRealMvt)data.DataReader.GetInt32(1);
                                                                                    });
                            }
                        }

                        foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                        {

                            // Every store row of the linked type receives a mvtmagasinlien insert:
                            // the requested movement is the ref and this row is the target, sent
                            // keyed by this row's store.
                            if ((TypeRealMvt)MvtMagasin["typeent"] == typerealmvt)
                            {

                                Instructions Instru = new Instructions();
                                MagicField _MFCLe = MvtMagasin.GetMagicField("no_mvtmagasin");


                                Instru.Add(new InstInsertLienMagic("mvtmagasinlien",
                                                                   new Field[]
                            {
                                new MagicField("no_mvtmagasinref", Lien.Value,
                                               Lien.GetMagicNumber()),
                                new MagicField("no_mvtmagasinvers", _MFCLe.Value,
                                               _MFCLe.GetMagicNumber())
                            }));

                                String[] Cles = new[] { ((long)MvtMagasin["no_magasin"]).ToString()};
                                e.NoReturns.Add(e.ContexteMetier.SendToReplicateur(Instru, RepPriorities, JobTypes, Cles, false));
                            }
                        }
                    }
                }
			};

			EvApresSauvegarde += (sender, e) => 
			{
				// The requested links are inserted only once; the next save starts with none.
				lock (_LienMvt)
				{
					_LienMvt.Clear();
				}
			};
		}

		/// <summary>
		/// Clears the per-movement link and store-row indexes, the subtype and the rounding, then
		/// creates an empty header in the default collection from
		/// LocalComportement.CollectionDefaut. The header is returned as the only root table.
		/// </summary>
		protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
		{
			_InitMagasin(true);
			_LienMvt.Clear();
			_DicMagasinLien.Clear();
            _DicMvtMagasin.Clear();
            _DicMagasinExist.Clear();
            _SousType = TypeUniversalMvt.Aucun;
            _Arrondi = Arrondi.Empty();
			this._MvtEnt = new TClassTable(Parent, new Ref_MvtEnt(Convert.ToInt64(_ParamsValues.LocalComportement.CollectionDefaut)), ContexteCMetier);	
			return new[]{_MvtEnt};
        }		

		/// <summary>
		/// Returns error codes in the order they are found; an empty list means no error. If the
		/// configuration type is Aucune, all checks are skipped. The order-reception codes are
		/// added at most once each, thanks to the IndexOf guards.
		/// </summary>
		public override List<int> ListCheckData(IParamsValues IParamsValues)
		{
			if (GetMvtEntTypeEntConfiguration() == TypeRealMvt.Aucune)
			{
				return new List<int>();
			}
            List<int> _RetourD = new List<int>();
            Boolean _ErreurEmis = false;
            Boolean _ErreurRec = false;

            foreach (TClassTable MvtMagasin in (TClassTable) _MvtEnt.GetTables("mvtmagasin"))
            {
                // Only ReceptionStock and the emission-like types are checked against the allowed
                // store sets; every other type passes.
                switch (GetMvtMagasinsTypeEnt(MvtMagasin.MagicNumber))
                {
                    case TypeRealMvt.TmpReception:
                        break;
                    case TypeRealMvt.ReceptionStock:
                        if (!_HashMagRecept.Contains((Int64)MvtMagasin["no_magasin"]))
                        {
                            _ErreurRec = true;
                        }
                        break;
                    case TypeRealMvt.ReceptionParent:
                        break;
                    case TypeRealMvt.ReceptionParentBRL:
                        break;
                    case TypeRealMvt.ReceptionParBRL:
                        break;
                    case TypeRealMvt.ReceptionFournisseur:
                        break;
                    case TypeRealMvt.CommandeInterneRapide:
                        break;
                    case TypeRealMvt.VenteParentAJ:
                        break;
                    case TypeRealMvt.CommandeInterne:
                    case TypeRealMvt.EmissionStock:
                    case TypeRealMvt.Devis:
                    case TypeRealMvt.CommmandeClient:
                    case TypeRealMvt.VenteClient:
                        if (!_HashMagEmis.Contains((Int64)MvtMagasin["no_magasin"]))
                        {
                            _ErreurEmis = true;
                        }
                        break;
                    case TypeRealMvt.FactureSansMouvement:
                        break;
                    case TypeRealMvt.CommandeFournis:
                        break;
                    case TypeRealMvt.VenteStat:
                        break;
                    case TypeRealMvt.AjustementStock:
                        break;
                    case TypeRealMvt.PointageStock:
                        break;
                }

                // Order reception by transfer, tested per row, requires at least one order and a
                // receiving store.
                if (IsRecCdeParTra(MvtMagasin.MagicNumber))
                {
                    if (GetNoCdes().Count == 0 && _RetourD.IndexOf((int)ErreurSaveData.ErreurCodeNoCde) < 0)
                    {
                        _RetourD.Add((int)ErreurSaveData.ErreurCodeNoCde);
                    }
                    if (!GetMagasinReception().HasValue && _RetourD.IndexOf((int)ErreurSaveData.ErreurCodeNoMagReception) < 0)
                    {
                        _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMagReception);
                    }
                }
            }

            // The same test at header level, with null in place of a row. When a receiving store
            // is set, a header supplier may also be required.
            if (IsRecCdeParTra(null))
            {
                if (GetNoCdes().Count == 0 && _RetourD.IndexOf((int)ErreurSaveData.ErreurCodeNoCde) < 0)
                {
                    _RetourD.Add((int)ErreurSaveData.ErreurCodeNoCde);
                }
                if (!GetMagasinReception().HasValue && _RetourD.IndexOf((int)ErreurSaveData.ErreurCodeNoMagReception) < 0)
                {
                    _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMagReception);
                }
                else if (_OneFournisseurEnCde)
                {
                    if (!GetMvtEntNoFournisseur().HasValue)
                    {
                        _RetourD.Add((int)ErreurSaveData.ErreurAucunFournisseur);
                    }
                }
            }

            if (_HashMagasin.Count == 0)
            {
                _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMagasin);
            }

            if (_ErreurEmis)
            {
                _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMagasinEmission);
            }

            if (_ErreurRec)
            {
                _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMagasinReception);
            }

            // Only Devis, CommmandeClient and VenteClient require a client (no_membre) on the
            // header.
            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.TmpReception:
                    break;
                case TypeRealMvt.ReceptionStock:
                    break;
                case TypeRealMvt.ReceptionParent:
                    break;
                case TypeRealMvt.ReceptionParentBRL:
                    break;
                case TypeRealMvt.ReceptionParBRL:
                    break;
                case TypeRealMvt.ReceptionFournisseur:
                    break;
                case TypeRealMvt.CommandeInterneRapide:
                    break;
                case TypeRealMvt.VenteParentAJ:
                    break;
                case TypeRealMvt.CommandeInterne:
                    break;
                case TypeRealMvt.EmissionStock:
                    break;
                case TypeRealMvt.Devis:
                    if (_MvtEnt["no_membre"] == null)
                    {
                        _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMembre);
                    }
                    break;
                case TypeRealMvt.CommmandeClient:
                    if (_MvtEnt["no_membre"] == null)
                    {
                        _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMembre);
                    }
                    break;
                case TypeRealMvt.VenteClient:
                    if (_MvtEnt["no_membre"] == null)
                    {
                        _RetourD.Add((int)ErreurSaveData.ErreurCodeNoMembre);
                    }
                    break;
                case TypeRealMvt.FactureSansMouvement:
                    break;
                case TypeRealMvt.CommandeFournis:
                    break;
                case TypeRealMvt.VenteStat:
                    break;
                case TypeRealMvt.AjustementStock:
                    break;
                case TypeRealMvt.PointageStock:
                    break;
            }

            // Equals(0L) matches only a boxed Int64 zero, so a null or zero collection raises
            // ErreurCodeNoCollection.
            if (_MvtEnt["no_collection"] == null || _MvtEnt["no_collection"].Equals(0L))
            {
                _RetourD.Add((int)ErreurSaveData.ErreurCodeNoCollection);
            }
            // The date is the cached _DateValeur, so a date before 1900-01-01 loaded from a store
            // row is reported as wrong.
            if (GetMvtEntDateValeur() < new DateTime(1900,1,1))
            {
                _RetourD.Add((int)ErreurSaveData.ErreurCodeDateErrone);
            }

            // GetMvtEntPolitiquePrixCession returns Aucune when politiqueprixcession is null, or
            // when the stored value is Aucune for the types that return it as is.
            if (GetMvtEntPolitiquePrixCession() == PolitiquePrixCession.Aucune)
            {
                _RetourD.Add((int)ErreurSaveData.ErreurCodePolitiquePrixCession);
            }
			return _RetourD;
		}

		/// <summary>
		/// Maps this class's save error codes to translated messages. Any other code goes to the
		/// base class.
		/// </summary>
		public override string DescriptionError(int Error)
		{
            switch ((ErreurSaveData)Error)
            {
                case ErreurSaveData.ErreurCodeNoMagasinEmission :					
                    return LoadPack.Translate("Un des magasins n'est pas autorisé au niveau des émissions");
                case ErreurSaveData.ErreurCodeNoMagasinReception :
                    return LoadPack.Translate("Un des magasins n'est pas autorisé au niveau des réceptions");
                case ErreurSaveData.ErreurCodeNoMagasin :
                    return LoadPack.Translate("Aucun magasin de sélectionné");
                case ErreurSaveData.ErreurCodeNoMembre :
					return LoadPack.Translate("Aucun client de sélectionné");
                case ErreurSaveData.ErreurCodeNoCollection :
					return LoadPack.Translate("Aucune collection de sélectionnée");
                case ErreurSaveData.ErreurCodeDateErrone: 
					return LoadPack.Translate("Date erronée");
                case ErreurSaveData.ErreurCodeNoCde: 
					return LoadPack.Translate("Aucune commande de sélectionnées");
                case ErreurSaveData.ErreurCodeNoMagReception: 
					return LoadPack.Translate("Le magasin de réception n'est pas défini pour une réception de commande fournisseur par élactement de transfert");
                case ErreurSaveData.ErreurAucunFournisseur:
                    return LoadPack.Translate("La réception sur commande par transfert a plus d'un fournisseur");
				case ErreurSaveData.ErreurCodePolitiquePrixCession:
					return LoadPack.Translate("Vous n'avez pas le droit d'utiliser les tarifications");
            }
            return base.DescriptionError(Error);
		}

		#region Méthode public

		/// <summary>
		/// A header without no_mvtent has not been saved yet.
		/// </summary>
		public bool IsCreationMvtEnt()
		{
			return _MvtEnt["no_mvtent"] == null;
		}

        /// <summary>
        /// Wraps each id as a MagicField named no_mvtmagasin with its value as text, then hands
        /// over to the MagicField overload. A null list does nothing.
        /// </summary>
        public void AddLien(List<Int64> No_MvtMagasins)
        {
            if (No_MvtMagasins != null)
            {
                List<MagicField> _MVNoMvtMagasin = new List<MagicField>();
                foreach (Int64 ID in No_MvtMagasins)
                {
                    _MVNoMvtMagasin.Add(new MagicField("no_mvtmagasin", ID.ToString()));
                }
                AddLien(_MVNoMvtMagasin);
            }
        }

        /// <summary>
        /// Dedupes by key: a field with a value gives "no-{value}" (id 42 gives "no-42"), otherwise
        /// "ma-{MagicID}". For a repeated key the first field is kept.
        /// </summary>
        public void AddLien(List<MagicField> No_MvtMagasins)
        {
            if (No_MvtMagasins != null)
            {
                foreach (MagicField _MF in No_MvtMagasins)
                {
                    String cle = "";
                    if (_MF.Value != "")
                    {
                        cle = String.Format("no-{0}", _MF.Value);
                    }
                    else
                    {
                        cle = String.Format("ma-{0}", _MF.MagicID);
                    }
                    if (!_LienMvt.ContainsKey(cle))
                    {
                        _LienMvt.Add(cle, _MF);
                    }
                }
            }
        }

		public PolitiqueDeSaisie GetMvtEntPolitiqueDeSaisie()
		{
			return (PolitiqueDeSaisie) _MvtEnt["politiquedesaisie"];
		}

		/// <summary>
		/// Returns Aucune when the field is null. ReceptionStock, CommandeInterne, EmissionStock,
		/// Devis, CommmandeClient and VenteClient return the stored value, AjustementStock always
		/// returns Pamp, and every other type returns Pcf.
		/// </summary>
		public PolitiquePrixCession GetMvtEntPolitiquePrixCession()
		{
			if (_MvtEnt["politiqueprixcession"] == null)
			{
				return PolitiquePrixCession.Aucune;
			}
            switch (GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.TmpReception:
                    break;
                case TypeRealMvt.ReceptionStock:
                    return (PolitiquePrixCession)_MvtEnt["politiqueprixcession"];
                case TypeRealMvt.ReceptionParent:
                    break;
                case TypeRealMvt.ReceptionParentBRL:
                    break;
                case TypeRealMvt.ReceptionParBRL:
                    break;
                case TypeRealMvt.ReceptionFournisseur:
                    break;
                case TypeRealMvt.CommandeInterneRapide:
                    break;
                case TypeRealMvt.VenteParentAJ:
                    break;
                case TypeRealMvt.CommandeInterne:
                    return (PolitiquePrixCession)_MvtEnt["politiqueprixcession"];
                case TypeRealMvt.EmissionStock:
                    return (PolitiquePrixCession)_MvtEnt["politiqueprixcession"];
                case TypeRealMvt.Devis:
                    return (PolitiquePrixCession)_MvtEnt["politiqueprixcession"];
                case TypeRealMvt.CommmandeClient:
                    return (PolitiquePrixCession)_MvtEnt["politiqueprixcession"];
                case TypeRealMvt.VenteClient:
                    return (PolitiquePrixCession)_MvtEnt["politiqueprixcession"];
                case TypeRealMvt.FactureSansMouvement:
                    break;
                case TypeRealMvt.CommandeFournis:
                    break;
                case TypeRealMvt.VenteStat:
                    break;
                case TypeRealMvt.AjustementStock:
                    return PolitiquePrixCession.Pamp;
                case TypeRealMvt.PointageStock:
                    break;
            }
            return PolitiquePrixCession.Pcf;
        }
		
		/// <summary>
		/// Finds the store row by MagicNumber and resolves its policy through the row-based
		/// overload.
		/// </summary>
		public PolitiquePrixCession GetMvtMvtMagasinPolitiquePrixCession(MagicNumber MagicMagasin)
		{
			return GetMvtMvtMagasinPolitiquePrixCession(((TClassTable) _MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]);
		}

        /// <summary>
        /// Identifies the emitter and the receiver from the row's type. For ReceptionStock,
        /// no_magasin is the receiver and no_magasinlien the emitter; CommandeInterne and
        /// EmissionStock reverse the roles. Other types use the header policy. On those three paths
        /// no_magasinlien must be non-null for the Int64 cast.
        /// </summary>
        PolitiquePrixCession GetMvtMvtMagasinPolitiquePrixCession(TClassTable mvtmagasin)
        {
            GetMvtEntPolitiquePrixCession();
            TypeRealMvt typeRealMvt = GetMvtMagasinsTypeEnt(mvtmagasin.MagicNumber);
            switch (typeRealMvt)
            {
                case TypeRealMvt.TmpReception:
                    break;
                case TypeRealMvt.ReceptionStock:
                    Int64 noMagR1 = (Int64)mvtmagasin["no_magasin"];
                    Int64 noMagE1 = (Int64)mvtmagasin["no_magasinlien"];
                    return GetMvtMvtMagasinPolitiquePrixCession(noMagE1, noMagR1);
                case TypeRealMvt.ReceptionParent:
                    break;
                case TypeRealMvt.ReceptionParentBRL:
                    break;
                case TypeRealMvt.ReceptionParBRL:
                    break;
                case TypeRealMvt.ReceptionFournisseur:
                    break;
                case TypeRealMvt.CommandeInterneRapide:
                    break;
                case TypeRealMvt.VenteParentAJ:
                    break;
                case TypeRealMvt.CommandeInterne:
                    Int64 noMagE = (Int64)mvtmagasin["no_magasin"];
                    Int64 noMagR = (Int64)mvtmagasin["no_magasinlien"];
                    return GetMvtMvtMagasinPolitiquePrixCession(noMagE, noMagR);
                case TypeRealMvt.EmissionStock:
                    Int64 noMagE2 = (Int64)mvtmagasin["no_magasin"];
                    Int64 noMagR2 = (Int64)mvtmagasin["no_magasinlien"];
                    return GetMvtMvtMagasinPolitiquePrixCession(noMagE2, noMagR2);
                case TypeRealMvt.Devis:
                    break;
                case TypeRealMvt.CommmandeClient:
                    break;
                case TypeRealMvt.VenteClient:
                    break;
                case TypeRealMvt.FactureSansMouvement:
                    break;
                case TypeRealMvt.CommandeFournis:
                    break;
                case TypeRealMvt.VenteStat:
                    break;
                case TypeRealMvt.AjustementStock:
                    break;
                case TypeRealMvt.PointageStock:
                    break;
            }
            return GetMvtEntPolitiquePrixCession();
        }

        /// <summary>
        /// Only the receiving store's options count. With OptionsPolitiquePrixCessionVteLocal on, a
        /// store policy other than Tarification keeps its low byte and takes the high byte from the
        /// header policy: a store 0x0012 with header 0x0300 gives 0x0312. A store policy of
        /// Tarification is returned as is. With the option off, the header policy is used.
        /// </summary>
        PolitiquePrixCession GetMvtMvtMagasinPolitiquePrixCession(Int64 NoMagE, Int64 NoMagR) 
        {
            if (_DicNomMagasins[NoMagR].OptionsPolitiquePrixCessionVteLocal)
            {
                PolitiquePrixCession _pol2 = GetMvtEntPolitiquePrixCession();
                if (_DicNomMagasins[NoMagR].OptionsPolitiquePrixCessionVteMagasin != PolitiquePrixCession.Tarification)
                {
                    return (PolitiquePrixCession)(((Int32)_DicNomMagasins[NoMagR].OptionsPolitiquePrixCessionVteMagasin & (Int32)0x00FF) +
                                       ((Int32)_pol2 & (Int32)0xFF00));
                }
                return PolitiquePrixCession.Tarification;
            }
            return GetMvtEntPolitiquePrixCession();
        }

        public PolitiquePrixBoutique GetMvtEntPolitiquePrixBoutique()
        {
            return (PolitiquePrixBoutique)_MvtEnt["politiqueprixboutique"];
        }

        public Int64 GetMvtEntNoMvtEnt()
		{
			return (Int64) _MvtEnt["no_mvtent"];		
		}

		public String GetMvtEntLibelle()
		{
			return (String) _MvtEnt["libelle"];		
		}

		/// <summary>
		/// Returns 0 when no collection is set.
		/// </summary>
		public Int64 GetMvtEntNoCollection()
		{
			if (_MvtEnt["no_collection"] == null)
			{
				return 0;
			}
			return (Int64) _MvtEnt["no_collection"];		
		}

        /// <summary>
        /// Null when the header has no supplier. ListCheckData relies on this null.
        /// </summary>
        public Int64? GetMvtEntNoFournisseur()
        {
            return (Int64?)_MvtEnt["no_fournisseur"]; 
        }

        public Int64? GetMvtEntNoMembre()
		{
			return (Int64?) _MvtEnt["no_membre"]; 			
		}

		public DateTime GetMvtEntDateValeur()
		{
			return _DateValeur;
		}

		public Decimal GetMvtEntCoefPa()
		{
            return (Decimal)_MvtEnt["coef_pa"];	
		}

		public Decimal GetMvtEntFrais()
		{
            return (Decimal)_MvtEnt["frais"];		
		}

		/// <summary>
		/// Removes carriage returns and then splits on line feeds: "a\r\nb" gives ["a", "b"].
		/// </summary>
		public String[] GetMvtEntTextInfo()
		{
            return ((String)_MvtEnt["textinfo"]).Replace("\r", "").Split(new char[] { '\n' });		
		}

        public Tarification GetMvtEntTarification()
        {
            return (Tarification)_MvtEnt["tarification"];
        }

        /// <summary>
        /// Reads the type of the store row found by its MagicNumber.
        /// </summary>
        public TypeRealMvt GetMvtMagasinsTypeEnt(MagicNumber MagicMagasin)
		{
			return (TypeRealMvt) ((TClassTable) _MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["typeent"];		
		}

        public Decimal GetMvtMagasinCoefPa(MagicNumber MagicMagasin)
        {
            return (Decimal)((TClassTable)_MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["coef_pa"]; 
        }

        Decimal GetMvtMagasinCoefPa(TClassTable MvtMagasin)
        {
            return (Decimal)MvtMagasin["coef_pa"];
        }

        /// <summary>
        /// Aucune means all types. Rows not yet saved (null no_mvtmagasin) are skipped.
        /// </summary>
        public List<Int64> GetMvtMagasinsNoMvtMagasins(TypeRealMvt TypeRealMvt = TypeRealMvt.Aucune)
        {
            List<Int64> _Retour = new List<long>();
            foreach (TClassTable _MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                if (TypeRealMvt == TypeRealMvt.Aucune || (TypeRealMvt)_MvtMagasin["typeent"] == TypeRealMvt)
                {
                    Object _Ido = _MvtMagasin["no_mvtmagasin"];
                    if (_Ido != null)
                    {
                        _Retour.Add((Int64)_Ido);
                    }
                }
            }
            return _Retour;
        }

        /// <summary>
        /// The Tag [no_magasin, typeent] set here lets the pre-commit link handler skip its
        /// database lookup when these fields are passed back through AddLien.
        /// </summary>
        public List<MagicField> GetMvtMagasinsMagicField()
        {
            List<MagicField> _Retour = new List<MagicField>();
            foreach (TClassTable _MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                MagicField _MF = _MvtMagasin.GetMagicField("no_mvtmagasin");
                _MF.Tag = new object[] { _MvtMagasin["no_magasin"], _MvtMagasin["typeent"] };
                _Retour.Add(_MF);
            }
            return _Retour;
        }

        /// <summary>
        /// True as soon as one store row has a non-null maj that is not OpMaj.Aucune.
        /// </summary>
        public Boolean IsMaj()
        {
            foreach (TClassTable _MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                Object _OMaj = (Object)_MvtMagasin["maj"];
                if (_OMaj != null)
                {
                    if ((OpMaj)_OMaj != OpMaj.Aucune)
                    {
                        return true;
                    }
                }

            }
            return false;
        }

        public TypeUniversalMvt GetMvtMagasinsSousType(MagicNumber MagicMagasin)
        {
            return (TypeUniversalMvt)((TClassTable)_MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["soustype"];
        }


		/// <summary>
		/// Returns the type cached on load or set elsewhere in the class, not a header field read.
		/// The before-save handler writes it into optionent.
		/// </summary>
		public TypeRealMvt GetMvtEntTypeEntConfiguration()
		{
			return _TypeRealMvtConfiguration;
		}

	

		#endregion

	}
}
