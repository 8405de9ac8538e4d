/*
 * TLigVteCdeCli pairs a No_Si_EntCdeCli key with a No_LigVte key, and TLigVteCdeClis is its
 * collection. Its InstructionWrite does not call the base write; it produces a single
 * InstMajCdeCli built from the two keys. Both setters set _Modifier only when the value changes.
 */
using System;

using RepGestionBase.Replication;
using TemplateObjet;
using RepGestionSQL;
using RepCommon;
using RepGestionBase;

namespace GestionBase.ClassWrite
{
	public class TLigVteCdeClis : TClassWrites<TLigVteCdeCli> 
	{

        public TLigVteCdeClis()
        {
        }
    
	}

    public class TLigVteCdeCli : TClassWrite
    {
        internal String _I_No_Si_EntCdeCli = "";
        internal String _C_No_LigVte = "";

        #region Propriétés

        public String No_Si_EntCdeCli
        {
            get { return _I_No_Si_EntCdeCli; }
            set
            {
                if (_I_No_Si_EntCdeCli != value)
                {
                    _Modifier = true;
                    _I_No_Si_EntCdeCli = value;
                }
            }
        }
        
        public String No_LigVte
        {
            get { return _C_No_LigVte; }
            set
            {
                if (_C_No_LigVte != value)
                {
                    _Modifier = true;
                    _C_No_LigVte = value;
                }
            }
        }

        #endregion 


        public TLigVteCdeCli()
        {
        }

        public override Instructions InstructionWrite()
        {
            AutoClean();

            Instructions v_Instructions = new Instructions();
            // The instruction is kept in _Instruction as well as returned, so each call replaces
            // the one built before.
            _Instruction = new InstMajCdeCli(_I_No_Si_EntCdeCli, _C_No_LigVte);
            
            v_Instructions.Add(_Instruction);
            
            return v_Instructions;
        }
    }
}
