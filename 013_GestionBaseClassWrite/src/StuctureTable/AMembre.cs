using System;
using RepCommon;

namespace GestionBase.ClassWrite.StuctureTable
{
    /// <summary>
    /// Structure générée de la table membre.
    /// </summary>
    public abstract class AMembre : TClassWrite
    {
        internal string _I_No_Membre = "";
        internal int _C_AA1;
        internal int _C_AA2;
        internal int _C_AA3;
        internal bool _C_Chef;
        internal string _C_Cle;
        internal int _C_Crit1;
        internal int _C_Crit2;
        internal int _C_Crit3;
        internal int _C_Flag;
        internal string _C_Ident;
        internal int _C_JJ1;
        internal int _C_JJ2;
        internal int _C_JJ3;
        internal string _C_Mail;
        internal string _C_Memo;
        internal int _C_MM1;
        internal int _C_MM2;
        internal int _C_MM3;
        internal string _C_MotDePasse;
        internal string _C_No_FamilleClient = "%nil%";
        internal string _C_Nom;
        internal string _C_Prenom;
        internal TypeQuarantaine _C_Quarantaine;
        internal Sexe _C_Sexe;
        internal string _C_Tel1;
        internal string _C_Tel2;

        protected AMembre()
        {
        }

        public string No_Membre { get { return _I_No_Membre; } }
        public int AA1 { get { return _C_AA1; } set { Change(ref _C_AA1, value); } }
        public int AA2 { get { return _C_AA2; } set { Change(ref _C_AA2, value); } }
        public int AA3 { get { return _C_AA3; } set { Change(ref _C_AA3, value); } }
        public bool Chef { get { return _C_Chef; } set { Change(ref _C_Chef, value); } }
        public string Cle { get { return _C_Cle; } set { Change(ref _C_Cle, value); } }
        public int Crit1 { get { return _C_Crit1; } set { Change(ref _C_Crit1, value); } }
        public int Crit2 { get { return _C_Crit2; } set { Change(ref _C_Crit2, value); } }
        public int Crit3 { get { return _C_Crit3; } set { Change(ref _C_Crit3, value); } }
        public int Flag { get { return _C_Flag; } set { Change(ref _C_Flag, value); } }
        public string Ident { get { return _C_Ident; } set { Change(ref _C_Ident, value); } }
        public int JJ1 { get { return _C_JJ1; } set { Change(ref _C_JJ1, value); } }
        public int JJ2 { get { return _C_JJ2; } set { Change(ref _C_JJ2, value); } }
        public int JJ3 { get { return _C_JJ3; } set { Change(ref _C_JJ3, value); } }
        public string Mail { get { return _C_Mail; } set { Change(ref _C_Mail, value); } }
        public string Memo { get { return _C_Memo; } set { Change(ref _C_Memo, value); } }
        public int MM1 { get { return _C_MM1; } set { Change(ref _C_MM1, value); } }
        public int MM2 { get { return _C_MM2; } set { Change(ref _C_MM2, value); } }
        public int MM3 { get { return _C_MM3; } set { Change(ref _C_MM3, value); } }
        public string MotDePasse { get { return _C_MotDePasse; } set { Change(ref _C_MotDePasse, value); } }
        public string No_FamilleClient { get { return _C_No_FamilleClient; } set { Change(ref _C_No_FamilleClient, value); } }
        public string Nom { get { return _C_Nom; } set { Change(ref _C_Nom, value); } }
        public string Prenom { get { return _C_Prenom; } set { Change(ref _C_Prenom, value); } }
        public TypeQuarantaine Quarantaine { get { return _C_Quarantaine; } set { Change(ref _C_Quarantaine, value); } }
        public Sexe Sexe { get { return _C_Sexe; } set { Change(ref _C_Sexe, value); } }
        public string Tel1 { get { return _C_Tel1; } set { Change(ref _C_Tel1, value); } }
        public string Tel2 { get { return _C_Tel2; } set { Change(ref _C_Tel2, value); } }
    }
}
