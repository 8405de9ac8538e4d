using System;
using RepCommon;

namespace GestionBase.ClassWrite.StuctureTable
{
    /// <summary>
    /// Structure générée de la table sous_famille ; la table est celle de la classe qui en dérive (VSous_Famille, TSous_Famille).
    /// </summary>
    public abstract class ASous_Familles : TClassWrite
    {
        internal string _I_No_Sous_Famille = "";
        internal string _C_Code_Rfs;
        internal string _C_Libelle;
        internal string _C_No_Famille = "%nil%";
        internal string _C_No_Groupe_Taxe = "%nil%";
        internal TypeQuarantaine _C_Quarantaine;

        protected ASous_Familles()
        {
        }

        public string No_Sous_Famille { get { return _I_No_Sous_Famille; } }
        public string Code_Rfs { get { return _C_Code_Rfs; } set { Change(ref _C_Code_Rfs, value); } }
        public string Libelle { get { return _C_Libelle; } set { Change(ref _C_Libelle, value); } }
        public string No_Famille { get { return _C_No_Famille; } set { Change(ref _C_No_Famille, value); } }
        public string No_Groupe_Taxe { get { return _C_No_Groupe_Taxe; } set { Change(ref _C_No_Groupe_Taxe, value); } }
        public TypeQuarantaine Quarantaine { get { return _C_Quarantaine; } set { Change(ref _C_Quarantaine, value); } }
    }
}
