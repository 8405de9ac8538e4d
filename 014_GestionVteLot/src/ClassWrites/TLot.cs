using System;
using System.Collections.Generic;
using GestionBase.ClassWrite;
using RepGestionBase.Replication;

namespace GestionVte.Lot.ClassWrites
{
    /// <summary>
    /// Un lot d'un plan (table lot) : Qte unités d'un critère de son modèle (Modele, écrit avec lui), ses prix par
    /// magasin et taille (LotPrixs) et le transfert du stock des composants vers le lot, une ligne de crédit par
    /// magasin (LigMvtCredits) et une ligne de débit par magasin et critère composant (LigMvtDebs). EntMvts : les
    /// entêtes de mouvement par magasin que ce lot a fait créer.
    /// </summary>
    public class TLot : TClassWrite
    {
        internal String _I_No_Lot = "";
        internal String _C_No_LotPlan = "";
        internal String _C_No_CritMod = "";
        internal int _C_Qte;

        [NonWrited]
        private PModele _Modele = new PModele();
        [NonWrited]
        private TLotPrixs _LotPrixs = new TLotPrixs();
        [NonWrited]
        private PLigMvts _LigMvtCredits = new PLigMvts();
        [NonWrited]
        private PLigMvts _LigMvtDebs = new PLigMvts();
        internal Dictionary<String, PLigMvt> _DicMvtCredits = new Dictionary<String, PLigMvt>();
        internal Dictionary<String, PLigMvt> _DicMvtDebs = new Dictionary<String, PLigMvt>();
        private Dictionary<String, PEntMvt> _EntMvts = new Dictionary<String, PEntMvt>();

        #region Proprietes

        public String No_LotPlan { get { return _C_No_LotPlan; } set { if (_C_No_LotPlan != value) { _Modifier = true; _C_No_LotPlan = value; } } }
        public String No_CritMod { get { return _C_No_CritMod; } set { if (_C_No_CritMod != value) { _Modifier = true; _C_No_CritMod = value; } } }
        public int Qte { get { return _C_Qte; } set { if (_C_Qte != value) { _Modifier = true; _C_Qte = value; } } }
        public PModele Modele { get { return _Modele; } }
        public TLotPrixs LotPrixs { get { return _LotPrixs; } }
        public PLigMvts LigMvtCredits { get { return _LigMvtCredits; } }
        public PLigMvts LigMvtDebs { get { return _LigMvtDebs; } }
        public Dictionary<String, PEntMvt> EntMvts { get { return _EntMvts; } }

        #endregion

        public void SetNoInterne(String No_Interne)
        {
            _I_No_Lot = No_Interne;
        }

        /// <summary>
        /// Le modèle, puis son critère sous lui (qui en reçoit la clé) et les articles sous le critère ; le lot (qui
        /// reçoit la clé du critère), ses prix sous lui ; enfin les lignes de mouvement, qui reçoivent la clé de
        /// l'entête de leur magasin (EntMvts), du critère (ligne de crédit) et de leurs articles.
        /// </summary>
        public override Instructions InstructionWrite()
        {
            Instructions Retour = new Instructions();
            Retour.Add(_Modele.InstructionWrite());
            Instructions CritMod = _Modele.CritMod.InstructionWrite();
            if (_Modele.Instruction != null) _Modele.Instruction.Instructions.Add(CritMod);
            else Retour.Add(CritMod);
            Retour.Add(base.InstructionWrite());
            if (_Modele.CritMod.Instruction != null && Instruction != null)
                _Modele.CritMod.Instruction.Liens.Add(Instruction.IdInsttruction);
            // Les prix (et leurs composants) sous le lot, qui leur donne sa clé.
            if (Instruction != null) Instruction.Instructions.Add(_LotPrixs.InstructionWrite());
            else Retour.Add(_LotPrixs.InstructionWrite());
            foreach (PLigMvts Lignes in new PLigMvts[] { _LigMvtCredits, _LigMvtDebs })
            {
                Retour.Add(Lignes.InstructionWrite());
                foreach (PLigMvt Ligne in Lignes)
                {
                    PEntMvt Ent;
                    if (Ligne.Instruction == null) continue;
                    if (_EntMvts.TryGetValue(Ligne.No_Magasin, out Ent) && Ent.Instruction != null)
                        Ent.Instruction.Liens.Add(Ligne.Instruction.IdInsttruction);
                    if (Lignes == _LigMvtCredits && _Modele.CritMod.Instruction != null)
                        _Modele.CritMod.Instruction.Liens.Add(Ligne.Instruction.IdInsttruction);
                }
            }
            return Retour;
        }
    }
}
