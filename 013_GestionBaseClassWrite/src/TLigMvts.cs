using System;
using GestionBase.ClassWrite.Jointures;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
    #region TLigMvts

    public class TLigMvts : TClassWrites<TLigMvt>
    {
        /// <summary>
        /// Loads every line that shares the given ligmulti value. Quotes are doubled, and a null
        /// value reads as empty.
        /// </summary>
        public static TLigMvts CreateLigMvts(string LigMulti, SQLDirectReader Source)
        {
            TLigMvts Objs = new TLigMvts();
            Objs.Traitment = Source;
            Objs.Read(String.Format("ligmvt.no_ligmvt IN(SELECT no_ligmvt FROM ligmvt WHERE ligmulti = '{0}')", (LigMulti ?? "").Replace("'", "''")));
            return Objs;
        }
    }
    #endregion
    #region TLigMvt

    /// <summary>
    /// Représente la class de gestion pour l'écriture de ligne de mouvement
    /// </summary>
    public class TLigMvt : ALigMvt
    {
        #region Variables

        /// <summary>
        /// Never null; details are added to this list rather than replacing it.
        /// </summary>
        internal TDetMvts _DetMvts = new TDetMvts();

        #region Transit
        // référentiel interne système
        [NonWrited]
        [NonReaded]
        internal SCritMod _CritMod = null;

        #endregion
        #endregion

        #region Méthodes

        /// <summary>
        /// Renvoi sur la liste des détails de mouvements
        /// </summary>
        public TDetMvts DetMvts { get { return _DetMvts; } }
        /// <summary>
        /// Renvoi sur le critmod rattaché issu du système interne
        /// </summary>
        public SCritMod CritMod { get { return _CritMod; } }

        /// <summary>
        /// Initialise une nouvelle instance de l'objet TLigMvt
        /// </summary>
        public TLigMvt()
        { }
        /// <summary>
        /// Spécifie le numero interne de cette ligne de mouvement.
        /// </summary>
        /// <param name="no_interne">Numéro interne.</param>
        public void SetNoInterne(string no_interne)
        {
            _I_No_LigMvt = no_interne;
        }

        /// <summary>
        /// Loads a line by critmod number, with quotes doubled and a null number read as empty.
        /// </summary>
        public static TLigMvt CreateLigMvt(string No_Critmod, SQLDirectReader Source)
        {
            TLigMvt Objs = new TLigMvt();
            Objs.Traitment = Source;
            Objs.Read(String.Format("ligmvt.no_critmod = '{0}'", (No_Critmod ?? "").Replace("'", "''")));
            return Objs;
        }

        /// <summary>
        /// Spécifie le critmod associé
        /// </summary>
        /// <param name="CritMod">Critmod associé.</param>
        public void SetCritMod(SCritMod CritMod)
        {
            // A null CritMod throws. The object is kept even when the number already matches; only
            // a different number marks the line modified.
            _CritMod = CritMod;
            if (No_Critmod != _CritMod.No_Interne)
            {
                No_Critmod = _CritMod.No_Interne;
                _Modifier = true;
            }
        }

        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            // The base write comes first because it sets _Instruction, which the critmod link
            // below uses.
            RepGestionBase.Replication.Instructions Instruction = base.InstructionWrite();
            // dépendance au critère
            if (_CritMod != null && _CritMod._Instruction != null && _CritMod._Instruction is RepGestionBase.Replication.InstructionInsert)
                (_CritMod._Instruction as RepGestionBase.Replication.InstructionInsert).Liens.Add(_Instruction.IdInsttruction);

            // On an update, nested inserts into the detail table are flagged ForceUpdateMaster.
            // Table names are compared case-insensitively.
            if (this.Instruction is RepGestionBase.Replication.InstructionUpdate)
                foreach (RepGestionBase.Replication.Instruction Inst in this.Instruction.Instructions)
                    if (Inst is RepGestionBase.Replication.InstructionInsert && Inst.Table.ToLower() == DetMvts.GetNameTable().ToLower())
                        (Inst as RepGestionBase.Replication.InstructionIU).ForceUpdateMaster = true;
            return Instruction; }
        #endregion
    }
    #endregion
}
