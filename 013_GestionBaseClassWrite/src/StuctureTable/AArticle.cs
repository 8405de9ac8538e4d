using System;
using RepCommon;

namespace GestionBase.ClassWrite.StuctureTable
{
    /// <summary>
    /// Structure générée de la table article (prix et stock d'un critère/taille par magasin).
    /// </summary>
    public abstract class AArticle : TClassWrite
    {
        internal string _I_No_Article = "";
        internal DateTime _C_Derniere_Date_Vte;
        internal string _C_No_Critmod = "%nil%";
        internal string _C_No_LibTaille = "%nil%";
        internal string _C_No_Magasin = "%nil%";
        internal decimal _C_PA;
        internal decimal _C_PA_HC;
        internal decimal _C_PAMP;
        internal decimal _C_Premier_PA;
        internal DateTime _C_Premiere_Date_Vte;
        internal decimal _C_PV2;
        internal decimal _C_PVA;
        internal decimal _C_PVB;
        internal decimal _C_PVC;
        internal decimal _C_PVD;
        internal decimal _C_PVE;
        internal decimal _C_PVF;
        internal int _C_QLV;
        internal int _C_QSM;
        internal int _C_QTRAEM;
        internal TypeQuarantaine _C_Quarantaine;
        internal int _C_QVS;
        internal int _C_QVT;
        internal int _C_STD;
        internal int _C_Stock;
        internal decimal _C_Taxe1;
        internal decimal _C_Taxe2;
        internal int _C_Qrev;

        protected AArticle()
        {
        }

        public string No_Article { get { return _I_No_Article; } }
        public DateTime Derniere_Date_Vte { get { return _C_Derniere_Date_Vte; } set { Change(ref _C_Derniere_Date_Vte, value); } }
        public string No_Critmod { get { return _C_No_Critmod; } set { Change(ref _C_No_Critmod, value); } }
        public string No_LibTaille { get { return _C_No_LibTaille; } set { Change(ref _C_No_LibTaille, value); } }
        public string No_Magasin { get { return _C_No_Magasin; } set { Change(ref _C_No_Magasin, value); } }
        public decimal PA { get { return _C_PA; } set { Change(ref _C_PA, value); } }
        public decimal PA_HC { get { return _C_PA_HC; } set { Change(ref _C_PA_HC, value); } }
        public decimal PAMP { get { return _C_PAMP; } set { Change(ref _C_PAMP, value); } }
        public decimal Premier_PA { get { return _C_Premier_PA; } set { Change(ref _C_Premier_PA, value); } }
        public DateTime Premiere_Date_Vte { get { return _C_Premiere_Date_Vte; } set { Change(ref _C_Premiere_Date_Vte, value); } }
        public decimal PV2 { get { return _C_PV2; } set { Change(ref _C_PV2, value); } }
        public decimal PVA { get { return _C_PVA; } set { Change(ref _C_PVA, value); } }
        public decimal PVB { get { return _C_PVB; } set { Change(ref _C_PVB, value); } }
        public decimal PVC { get { return _C_PVC; } set { Change(ref _C_PVC, value); } }
        public decimal PVD { get { return _C_PVD; } set { Change(ref _C_PVD, value); } }
        public decimal PVE { get { return _C_PVE; } set { Change(ref _C_PVE, value); } }
        public decimal PVF { get { return _C_PVF; } set { Change(ref _C_PVF, value); } }
        public int QLV { get { return _C_QLV; } set { Change(ref _C_QLV, value); } }
        public int QSM { get { return _C_QSM; } set { Change(ref _C_QSM, value); } }
        public int QTRAEM { get { return _C_QTRAEM; } set { Change(ref _C_QTRAEM, value); } }
        public TypeQuarantaine Quarantaine { get { return _C_Quarantaine; } set { Change(ref _C_Quarantaine, value); } }
        public int QVS { get { return _C_QVS; } set { Change(ref _C_QVS, value); } }
        public int QVT { get { return _C_QVT; } set { Change(ref _C_QVT, value); } }
        public int STD { get { return _C_STD; } set { Change(ref _C_STD, value); } }
        public int Stock { get { return _C_Stock; } set { Change(ref _C_Stock, value); } }
        public decimal Taxe1 { get { return _C_Taxe1; } set { Change(ref _C_Taxe1, value); } }
        public decimal Taxe2 { get { return _C_Taxe2; } set { Change(ref _C_Taxe2, value); } }
        public int Qrev { get { return _C_Qrev; } set { Change(ref _C_Qrev, value); } }
    }
}
