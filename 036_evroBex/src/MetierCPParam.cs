/*
 * Holds one cp_param record. Its settings are stored as XML-serialized OptionCP in the paramobject
 * column, and its child cp_magasin rows list the linked shops. After a load, the settings are
 * deserialized from that XML, falling back to defaults on any failure. Before each update they are
 * serialized back, so changes made through OptionCP are saved. The static factories load the
 * record and a map from shop to currency read from the magasin table. ListCheckData uses that map
 * to require every linked shop to exist in it and to share one currency. SetMagasin brings the
 * child rows in line with a given list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepMetier;
using TemplateObjet.ParamsControl;
using RepCommon;
using TemplateObjet;
using RepGestionSQL;
using RepGestionBase;
using torbeZo;

namespace evroBex
{
    public class MetierCPParam : CMetier
    {

        /// <summary>
        /// Kept internal so that MetierCPCarte can link its own child table to this row.
        /// </summary>
        internal TClassTable _CPParam;                           // CP_Param
        /// <summary>
        /// Maps no_magasin to no_monnaies. Only LoadMagasinMonnaies fills it, and while it is
        /// empty, check 10 fails for any linked shop.
        /// </summary>
        private Dictionary<long, long> DicMagasinMonnaies = new Dictionary<long, long>();
        /// <summary>
        /// The OptionCP property hands out this same instance, so edits made through it are what
        /// the update event serializes.
        /// </summary>
        private OptionCP _OptionCP = new OptionCP();

        public long GetCPParamNoCPParam() { return (long)(_CPParam["no_cp_param"]); }
        public long GetCPParamNoCritMod() { return (long)(_CPParam["no_critmod"]); }
        public string GetCPParamLibelle() { return (string)(_CPParam["libelle"]); }

        /// <summary>
        /// Stored in lower case; a null argument throws.
        /// </summary>
        public void SetCPParamLibelle(string Libelle) { _CPParam["libelle"] = Libelle.ToLower(); }
        public void SetCPParamNoCritMod(long? No_CritMod) { _CPParam["no_critmod"] = No_CritMod; }

        public OptionCP OptionCP { get { return _OptionCP; } }
        /// <summary>
        /// Registers the load and update handlers; the other constructor chains to this one so it
        /// gets them too.
        /// </summary>
        internal MetierCPParam() 
        {
            EvApresLoad += delegate(object sender, ContexteMetierForLoadEventArgs e)
            {
                try
                {
                    // Any exception, including null or malformed XML, is swallowed and replaced by
                    // a default OptionCP.
                    OptionCPXml OptionCPXml = SerializableXml<OptionCPXml>.LoadFromXML((string)(_CPParam["paramobject"]));
                    _OptionCP = OptionCPXml.OptionCP;
                }
                catch { _OptionCP = new OptionCP(); }
            };

            EvMiseAjourVariable += delegate(object sender, MetierEventArgs e)
            {
                OptionCPXml OptionCPXml = new OptionCPXml();
                OptionCPXml.OptionCP = _OptionCP;
                _CPParam["paramobject"] = OptionCPXml.ToXml();
            };
        }

        /// <summary>
        /// Wraps a table that is already loaded, as LoadFromCPCarte does, and parses the settings
        /// straight away. DicMagasinMonnaies stays empty.
        /// </summary>
        internal MetierCPParam(TClassTable CPParam): this()
        {
            _CPParam = CPParam;
            try
            {
                OptionCPXml OptionCPXml = SerializableXml<OptionCPXml>.LoadFromXML((string)(_CPParam["paramobject"]));
                _OptionCP = OptionCPXml.OptionCP;
            }
            catch { _OptionCP = new OptionCP(); }
        }

        #region Control des donnees
        /// <summary>
        /// Error codes: 1 empty libelle, 2 missing no_critmod, 3 and 4 an incomplete validity rule,
        /// 5 start date after end date, 6 to 9 a bonus, cap, code format or recognition code that
        /// is enabled but unset, and 10 a shop or currency problem.
        /// </summary>
        public override List<Int32> ListCheckData(IParamsValues IParamsValues)
        {
            List<Int32> ListErr = new List<Int32>();
            if (GetCPParamLibelle() == null || GetCPParamLibelle() == "") ListErr.Add(1);          // Libelle
            if (_CPParam["no_critmod"] == null) ListErr.Add(2);                                    // No_CritMod
            switch (_OptionCP.TypeValidite)
            {
                 
                case Validite.Date:
                    if (_OptionCP.ScriptDate == "") ListErr.Add(3);                                 // ScriptDate
                    break;

                case Validite.Vente:
                case Validite.Depart:
                    if (_OptionCP.NombreDeJour <= 0) ListErr.Add(4);                                // Nb de jour
                    break;
            }
            if (_OptionCP.ADateDebut == true && _OptionCP.ADateFin == true && _OptionCP.DateDebut > _OptionCP.DateFin) ListErr.Add(5);   // DateDebut > DateFin
            if (_OptionCP.ActiverBonus && _OptionCP.P100 <= 0) ListErr.Add(6);                      // P100
            if (_OptionCP.ValeurMax && _OptionCP.MaxValue <= 0) ListErr.Add(7);                     // MaxValue
            if (_OptionCP.EncodageDefaut == false && _OptionCP.FormatCode == "") ListErr.Add(8);    // FormatCode
            if (_OptionCP.CodePre && _OptionCP.CodeDeReconnaissance == "") ListErr.Add(9);                 // CodeDeReconnaissance

            // Verif monnaie
            long? M = null;
            if (GetMagasins().Count == 0) ListErr.Add(10);
            else
            {
                foreach (long No_Magasin in GetMagasins())
                {
                    if (DicMagasinMonnaies.ContainsKey(No_Magasin) == false) { ListErr.Add(10); break; }
                    else if (M == null)
                    {
                        M = DicMagasinMonnaies[No_Magasin];
                        continue;
                    }
                    if (M != DicMagasinMonnaies[No_Magasin]) { ListErr.Add(10); break; }
                }
            }

            return ListErr;
        }
        #endregion

        #region table Definition
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _CPParam = new TClassTable(Parent, new Ref_CP_Param(), ContexteCMetier);
            return new TClassTable[] { _CPParam };
        }

        /// <summary>
        /// The map is cleared first so it can be reloaded. Dictionary.Add throws if a no_magasin
        /// appears twice.
        /// </summary>
        private void LoadMagasinMonnaies(ContexteMetier ContexteMetier)
        {
            DicMagasinMonnaies.Clear();

            ContexteMetier.SQLReader(@"SELECT no_magasin, no_monnaies FROM magasin", delegate(SQLReaderResult data)
            {
                DicMagasinMonnaies.Add(data.DataReader.GetInt64(0), data.DataReader.GetInt64(1));
            });
        }

        /// <summary>
        /// Loads the cp_param row by id and then the currency map, so ListCheckData can run on the
        /// result.
        /// </summary>
        public static MetierCPParam LoadFromCPParam(ContexteMetier ContexteMetier, long No_CP_Param)
        {
            MetierCPParam CPParam = new MetierCPParam();
            CPParam.Load(ContexteMetier, new ChampWhere("cp_param", "cp_param.no_cp_param = " + No_CP_Param.ToString(), "", ""));
            CPParam.LoadMagasinMonnaies(ContexteMetier);

            return CPParam;
        }
        /// <summary>
        /// A null context leaves the currency map empty, so check 10 then fails whenever any shop
        /// is linked.
        /// </summary>
        public static MetierCPParam CreateFromCPParam(ContexteMetier ContexteMetier)
        {
            MetierCPParam CPParam = new MetierCPParam();
            if (ContexteMetier != null)
            {
                CPParam.LoadMagasinMonnaies(ContexteMetier);
            }

            return CPParam;
        }


        /// <summary>
        /// GetMagasins and GetSMagasins enumerate A_Afficher, whereas IsMagasin and SetMagasin
        /// enumerate the cp_magasin collection itself.
        /// </summary>
        public List<long> GetMagasins()
        {
            List<long> No_Magasins = new List<long>();
            foreach (TClassTable t in ((TClassTable)_CPParam.GetTables("cp_magasin")).A_Afficher)
            {
                No_Magasins.Add((long)(t["no_magasin"]));
            }
            return No_Magasins;
        }

        public List<string> GetSMagasins()
        {
            List<string> No_Magasins = new List<string>();
            foreach (TClassTable t in ((TClassTable)_CPParam.GetTables("cp_magasin")).A_Afficher)
            {
                No_Magasins.Add((t["no_magasin"]).ToString());
            }
            return No_Magasins;
        }

        public void SetMagasin(List<string> No_Magasins)
        {
            List<long> N = new List<long>();
            foreach (string n in No_Magasins) N.Add(Convert.ToInt64(n));
            SetMagasin(N);
        }

        /// <summary>
        /// Rows whose shop is null or not in the list are deleted, and matching rows are restored
        /// so that a row deleted earlier comes back instead of being duplicated. Rows are then
        /// added for numbers that were not found. With rows 1 and 2 and the list [2, 3], row 1 is
        /// deleted, row 2 kept and row 3 added.
        /// </summary>
        public void SetMagasin(List<long> No_Magasins)
        {
            HashSet<long> hash = new HashSet<long>();
            HashSet<long> existing = new HashSet<long>();

            foreach (long l in No_Magasins) hash.Add(l);

            TClassTables cpmagasins = _CPParam.GetTables("cp_magasin");
            foreach (TClassTable t in (TClassTable)cpmagasins)
            {
                if (t["no_magasin"] == null || !hash.Contains((long)(t["no_magasin"]))) t.Delete();
                else
                {
                    t.Restore();
                    existing.Add((long)(t["no_magasin"]));
                }
            }
            foreach (long m in No_Magasins)
            {
                if (!existing.Contains(m))
                {
                    TClassTable tr = cpmagasins.AddNewClassTable();
                    tr["no_magasin"] = m;
                }
            }

        }

        /// <summary>
        /// Casts no_magasin to long, so a row with a null shop throws here.
        /// </summary>
        public bool IsMagasin(long No_Magasin)
        {
            foreach (TClassTable t in (TClassTable)_CPParam.GetTables("cp_magasin"))
            {
                if ((long)(t["no_magasin"]) == No_Magasin) return true;
            }
            return false;
        }

        /// <summary>
        /// True when any of the four options asks for input from the user.
        /// </summary>
        public bool IsDonnerUtilisateur
        {
            get
            {
                return OptionCP.LierAvecAcheteur || OptionCP.DemanderDateDeb || OptionCP.DemanderLePW || OptionCP.ForceBarre;
            }
        }

        #endregion
        #region Table definitions
        /// <summary>
        /// Read-write by default, while MetierCPCarte builds it read-only. The same mode is passed
        /// down to the cp_magasin child.
        /// </summary>
        internal class Ref_CP_Param : TRefTable
        {
            public Ref_CP_Param(TypeRW TypeRW = TypeRW.ReadWrite) : base("cp_param", TypeRW)
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    TClassTables ClassCP_Magasin = new TClassTables(e.Parent, new Ref_CP_Magasin(TypeRW));
                    return;
                };
            }
        }

        private class Ref_CP_Magasin : TRefTable
        {
            public Ref_CP_Magasin(TypeRW TypeRW = TypeRW.ReadWrite) : base("cp_magasin", TypeRW)
            {
                TypeInsWrite = TypeInsWrite.InsDel;
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    TClassTable MagasinClasse = new TClassTable(e.Parent, new Ref_Magasin());
                    return;
                };
            }
        }

        /// <summary>
        /// magasin is joined read-only, with every column set to NA except no_magasin, which stays
        /// readable.
        /// </summary>
        private class Ref_Magasin : TRefTable
        {
            public Ref_Magasin()
                : base("magasin")
            {
                TypeRW = TypeRW.Read;
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    e.Parent.Comportement.ForceAll(TypeRW.NA);
                    e.Parent.Comportement.Force(TypeRW.Read, "no_magasin");
                    return;
                };
            }
        }

        #endregion
    }
}
