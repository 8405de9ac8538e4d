/*
 * Holds a country and a province as lowercase strings for a record written through TClassWrite.
 * Each setter lowercases its input and sets _Modifier only when the stored text changes, so
 * assigning "FR" after "fr" leaves the record unmodified.
 */
using System;
using RepCommon;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    namespace StuctureTable
    {
        public abstract class APays : TClassWrite
        {
            internal string _C_Pays;
            internal string _C_Province;
            internal string _I_No_Pays = "";
            
            protected APays()
            {
            }

            public string Pays
            {
                set
                {
                    // The comparison uses the lowercased value, so a change of letter case alone
                    // is not a change; a null value throws here because ToLower is called on it.
                    if (_C_Pays != value.ToLower())
                    {
                        _C_Pays = value.ToLower();
                        _Modifier = true;
                    }
                }
                get { return _C_Pays; }
            }

            public string Province
            {
                set
                {
                    if (_C_Province != value.ToLower())
                    {
                        _C_Province = value.ToLower();
                        _Modifier = true;
                    }
                }
                get { return _C_Province; }
            }
        }
    }
}
