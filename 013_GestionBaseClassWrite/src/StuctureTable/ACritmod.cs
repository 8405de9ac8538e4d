using System;
using RepCommon;

namespace GestionBase.ClassWrite.StuctureTable
{
    /// <summary>
    /// Structure générée de la table critmod (critère d'un modèle).
    /// </summary>
    public abstract class ACritmod : TClassWrite
    {
        internal string _I_No_CritMod = "";
        internal string _C_Libelle;
        internal string _C_No_Collection = "%nil%";
        internal string _C_No_Modele;
        internal string _C_No_Niveau1 = "%nil%";
        internal string _C_No_Niveau2 = "%nil%";
        internal string _C_No_Niveau3 = "%nil%";
        internal string _C_No_Niveau4 = "%nil%";
        internal string _C_No_SequencePhoto;
        internal bool _C_Pm;
        internal TypeQuarantaine _C_Quarantaine;
        internal int _C_T_N_ArtEnStock;
        internal string _C_No_Saison = "%nil%";

        protected ACritmod()
        {
        }

        public string No_Critmod { get { return _I_No_CritMod; } }

        /// <summary>
        /// Clé du critère en base ("" : un critère à insérer).
        /// </summary>
        public void SetNoInterne(string No_Interne)
        {
            _I_No_CritMod = No_Interne;
        }
        public string Libelle { get { return _C_Libelle; } set { Change(ref _C_Libelle, value); } }
        public string No_Collection { get { return _C_No_Collection; } set { Change(ref _C_No_Collection, value); } }
        public string No_Modele { get { return _C_No_Modele; } set { Change(ref _C_No_Modele, value); } }
        public virtual string No_Niveau1 { get { return _C_No_Niveau1; } set { Change(ref _C_No_Niveau1, value); } }
        public virtual string No_Niveau2 { get { return _C_No_Niveau2; } set { Change(ref _C_No_Niveau2, value); } }
        public virtual string No_Niveau3 { get { return _C_No_Niveau3; } set { Change(ref _C_No_Niveau3, value); } }
        public virtual string No_Niveau4 { get { return _C_No_Niveau4; } set { Change(ref _C_No_Niveau4, value); } }
        public string No_SequencePhoto { get { return _C_No_SequencePhoto; } set { Change(ref _C_No_SequencePhoto, value); } }
        public bool Pm { get { return _C_Pm; } set { Change(ref _C_Pm, value); } }
        public TypeQuarantaine Quarantaine { get { return _C_Quarantaine; } set { Change(ref _C_Quarantaine, value); } }
        public int T_N_ArtEnStock { get { return _C_T_N_ArtEnStock; } set { Change(ref _C_T_N_ArtEnStock, value); } }
        public string No_Saison { get { return _C_No_Saison; } set { Change(ref _C_No_Saison, value); } }
    }
}
