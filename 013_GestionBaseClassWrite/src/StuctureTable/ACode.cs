using System;
using RepCommon;

namespace GestionBase.ClassWrite.StuctureTable
{
    /// <summary>
    /// Structure générée de la table code (codes barres).
    /// </summary>
    public abstract class ACode : TClassWrite
    {
        internal string _I_No_Code = "";
        internal string _C_Code = ""; // vide : le code est calculé à l'écriture (AutoCodeBarres)
        internal int _C_Type;

        protected ACode()
        {
        }

        public string No_Code { get { return _I_No_Code; } }
        public string Code { get { return _C_Code; } set { Change(ref _C_Code, value); } }
        public TTypeDeCode Type { get { return (TTypeDeCode)_C_Type; } set { Change(ref _C_Type, (int)value); } }
    }
}
