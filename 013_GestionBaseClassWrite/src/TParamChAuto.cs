/*
 * Holds a paramchauto record, its store links and its selector lines, and turns them into
 * replication instructions. TParamChAuto loads either by its own number or by a store number, and
 * on construction rebuilds its TOptionChAuto from the XML kept in ParamObject. When the record
 * already has a number, its write puts a delete of its store links ahead of its own instructions.
 * TParamChAutoMagasin emits one link insert per call, and TParamChAutoMagasins answers store
 * membership with a linear search.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;
using RepGestionSQL;
using System.Data;
using GestionBase.ClassWrite.Jointures;
using torbeZo;

namespace GestionBase.ClassWrite
{
    #region TParamChAutoMagasins
    
    /// <summary>
    /// Liste des magasins rattachés à une lrémise de chéque autobutant
    /// </summary>
    public class TParamChAutoMagasins : TClassWrites<TParamChAutoMagasin>
    {
        /// <summary>
        /// Scans in list order and stops at the first item whose No_Interne equals the argument,
        /// using exact, case-sensitive string comparison; an empty collection gives false.
        /// </summary>
        public bool MagasinExist(string No_Magasin)
        {
            foreach (TParamChAutoMagasin Obj in this)
                if (Obj.No_Interne == No_Magasin)
                    return true;
            return false;
        }
    }
    #endregion
    
    #region TParamChAutoMagasin
    /// <summary>
    /// Du magasin rattachés
    /// </summary>
    public class TParamChAutoMagasin : TClassWrite
    {
        internal string _C_No_ParamChAuto;
		internal string _I_No_Magasin;	
	
        public string No_ParamChAuto
        {
            get { return _C_No_ParamChAuto; }
            set
            {
                if (_C_No_ParamChAuto != value)
                {
                    _C_No_ParamChAuto = value;
                    _Modifier = true;
                }
            }
        }

        public string No_Magasin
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
        
        public TParamChAutoMagasin()
        {
            Jointure = "RIGHT";
        }
        
        /// <summary>
        /// There is no IsCreateInstruction test here: every call, modified or not, returns one link
        /// insert built from the two key fields, so writing the same object twice yields two
        /// inserts.
        /// </summary>
        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            RepGestionBase.Replication.Instructions Res = new RepGestionBase.Replication.Instructions();
            {//Tous les liens avec esc sont un cas particulier de creation seulement
                Res.Add(new RepGestionBase.Replication.InstInsLien(GetNameTable(),
                        new RepGestionBase.Replication.Field("No_ParamChAuto", _C_No_ParamChAuto),
                        new RepGestionBase.Replication.Field("No_Magasin", _I_No_Magasin)));
            }
            return Res;
        }
    }
    #endregion
    
    #region TParamChAuto

    /// <summary>
    /// Reprsente la class de gestion pour l'criture des chques autobutants
    /// </summary>
    public class TParamChAuto : TClassWrite
    {
        #region Variables

		internal string _I_No_ParamChAuto							="";
		internal string _C_Libelle										="";
		internal string _C_ParamObject									="";
        internal TParamChAutoMagasins _ParamChAutoMagasins              =new TParamChAutoMagasins();
        internal TSelecteurChAutos _SelecteurChAutos                    =new TSelecteurChAutos();
        
        public string ParamObject
        {
            get { return _C_ParamObject; }
            set
            {
                if (_C_ParamObject != value)
                {
                    _C_ParamObject = value;
                    _Modifier = true;
                }
            }
        }

        private TOptionChAuto _OptionChAuto;
        public TOptionChAuto OptionChAuto
        {
            get { return _OptionChAuto; }
        }

        public TSelecteurChAutos SelecteurChAutos
        {
            get { return _SelecteurChAutos; }
        }

        public TParamChAutoMagasins ParamChAutoMagasins
        {
            get { return _ParamChAutoMagasins; }
        }

        public string Libelle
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
	
        #endregion

        #region Methodes

        public TParamChAuto()
        {
            Jointure = "RIGHT";
        }

        public static TParamChAuto CreateToParamChAuto(string No_ParamChAuto, SQLDirectReader Source)
        {
            TParamChAuto Res = new TParamChAuto();
            Res.Traitment = Source;
            // Single quotes in the number are doubled so it stays inside the SQL literal; null is
            // treated as an empty string.
            Res.Read("paramchauto.no_paramchauto = '" + (No_ParamChAuto ?? "").Replace("'", "''") + "'");
            return Res;
        }

        public static TParamChAuto CreateToMagasin(string No_Magasin, SQLDirectReader Source)
        {
            TParamChAuto Res = new TParamChAuto();
            Res.Traitment = Source;
            // Selects the record whose quarantaine column is '0' and which has at least one
            // paramchautomagasin row for the given store. Quotes in the store number are doubled,
            // as in CreateToParamChAuto.
            Res.Read(String.Format("paramchauto.quarantaine = '0' AND paramchauto.no_paramchauto IN (SELECT no_paramchauto FROM paramchautomagasin WHERE no_magasin = '{0}')", (No_Magasin ?? "").Replace("'", "''")));
            return Res;
        }

        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            // The link delete is added only for a record that already has a number and whose store
            // collection reports pending instructions. It is placed ahead of the base output, so
            // the old links go before anything the base write emits.
            RepGestionBase.Replication.Instructions Inst = new RepGestionBase.Replication.Instructions();
            //Effacement des anciennes liaisons d'abord
            if (_I_No_ParamChAuto.Length != 0)
                if (_ParamChAutoMagasins.IsCreateInstruction())
                    Inst.Add(new RepGestionBase.Replication.InstDeleteLien("paramchautomagasin", _I_No_ParamChAuto, "No_ParamChAuto"));
            Inst.Add(base.InstructionWrite());
            return Inst;
        }

        public override void Construction(IDataReader Reader, TemplateObjet.HashTableClone ListeChampRequete, System.Collections.Generic.List<ITClassWrites> ListSDs)
        {
            base.Construction(Reader, ListeChampRequete, ListSDs);
            try
            {
                // Parsing happens only while no option exists yet, so a second Construction keeps
                // the first option, and the "%nil%" marker skips parsing. Any failure while
                // loading is swallowed and leaves the field null.
                if (_OptionChAuto == null && _C_ParamObject != "%nil%")
                    _OptionChAuto = SerializableXml<TOptionChAuto>.LoadFromXML(_C_ParamObject);
            }
            catch { }
            // Later changes to ParamObject don't refresh OptionChAuto, which has no setter, and
            // the default built here is not written back into ParamObject.
            if (_OptionChAuto == null) //Créer un option si besoin, mais seulement pour eviter les nullRef
                _OptionChAuto = new TOptionChAuto();
        }
        #endregion
    }
    #endregion
}
