/*
 * Base for a customer-family record that holds a store number, an address key, a creation date, a
 * packed flag, a quarantine state, a sector and six read-only totals. Each setter sets _Modifier
 * only when the value really changes, and the lowercase rule applies only to the store number.
 * _C_Flag is shared by three properties: Flag reads and writes it whole, TCompte works on bit 0
 * and TClient on bits 1 to 4. InstructionWrite builds the base write instruction and then strips
 * the total columns from it, so this class never writes the totals.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite.StuctureTable
{
    public abstract class AFamilleClient : TClassWrite
    {
        internal string _C_No_Magasin;
        internal string _C_No_Adresses;
        internal DateTime _C_Date_Create;
        internal int _C_Flag;
        internal int _C_Quarantaine;
        internal string _I_No_FamilleClient = "";
        /// <summary>
        /// Starts as the literal "%nil%" rather than null or empty, so a new record carries that
        /// text until a sector is assigned.
        /// </summary>
        internal string _C_No_SecteurCom = "%nil%";
        [NonWrited] internal TAdresses _Adresses = new TAdresses();
        /// <summary>
        /// The six totals have getters only; they are filled through these internal fields, and
        /// InstructionWrite removes their columns before writing.
        /// </summary>
        internal decimal _C_t_TotalAvoir;
        internal decimal _C_t_TotalCredit;
        internal decimal _C_t_TotalArrhes;
        internal decimal _C_t_TotalAcompte;
        internal decimal _C_t_TotalBonCad;
        internal decimal _C_t_TotalChCad;

        protected AFamilleClient()
        {
        }

        public decimal TotalAvoir
        {
            get { return _C_t_TotalAvoir; }
        }

        public decimal TotalCredit
        {
            get { return _C_t_TotalCredit; }
        }

        public decimal TotalArrhes
        {
            get { return _C_t_TotalArrhes; }
        }

        public decimal TotalAcompte
        {
            get { return _C_t_TotalAcompte; }
        }

        public decimal TotalBonCad
        {
            get { return _C_t_TotalBonCad; }
        }

        public decimal TotalChCad
        {
            get { return _C_t_TotalChCad; }
        }

        public TypeQuarantaine Quarantaine
        {
            set
            {
                // Compares the enum's integer value with the stored int, so setting the same state
                // again does not mark the record modified.
                if (_C_Quarantaine != (int) value)
                {
                    _C_Quarantaine = (int) value;
                    _Modifier = true;
                }
            }
            get { return (TypeQuarantaine) _C_Quarantaine; }
        }

        public string No_Adresses
        {
            set
            {
                if (_C_No_Adresses != value)
                {
                    _C_No_Adresses = value;
                    _Modifier = true;
                }
            }
            get { return _C_No_Adresses; }
        }

        public string No_SecteurCom
        {
            set
            {
                if (_C_No_SecteurCom != value)
                {
                    _C_No_SecteurCom = value;
                    _Modifier = true;
                }
            }
            get { return _C_No_SecteurCom; }
        }

        public int Flag
        {
            set
            {
                if (_C_Flag != value)
                {
                    _C_Flag = value;
                    _Modifier = true;
                }
            }
            get { return _C_Flag; }
        }

        public TypeCompte TCompte
        {
            set
            {
                // Only bit 0 is compared; the value must be 0 or 1 for the addition to leave the
                // other bits intact. Example: flag 6 with TCompte set to 1 gives 6 & 1 = 0, which
                // differs from 1, and then (6 & -2) + 1 = 7, so the client-type bits 6 are kept.
                if ((_C_Flag & 1) != (int) value)
                {
                    _C_Flag = (_C_Flag & -2) + (int) value;
                    _Modifier = true;
                }
            }
            get { return (TypeCompte) (_C_Flag & 1); }
        }

        public string No_Magasin
        {
            set
            {
                // Stored lowercase; a null value throws on ToLower.
                if (_C_No_Magasin != value.ToLower())
                {
                    _C_No_Magasin = value.ToLower();
                    _Modifier = true;
                }
            }
            get { return _C_No_Magasin; }
        }

        public DateTime Date_Create
        {
            set
            {
                if (_C_Date_Create != value)
                {
                    _C_Date_Create = value;
                    _Modifier = true;
                }
            }
            get { return _C_Date_Create; }
        }

        public TypeClient TClient
        {
            set
            {
                // Mask 30 covers bits 1 to 4 and -31 clears exactly those bits. Example: flag 7
                // with TClient 8 gives 7 & 30 = 6, which differs from 8, then (7 & -31) + 8 = 1 +
                // 8 = 9; the getter then returns 9 & 30 = 8 and TCompte still reads bit 0 as 1.
                if ((_C_Flag & 30) != (int) value)
                {
                    _C_Flag = (_C_Flag & -31) + (int) value;
                    _Modifier = true;
                }
            }
            get { return (TypeClient) (_C_Flag & 30); }
        }

        public TAdresses Adresses
        {
            get { return _Adresses; }
        }

        public string No_FamilleClient
        {
            get { return _I_No_FamilleClient; }
        }

        public override Instructions InstructionWrite()
        {
            // The base call leaves the record's Instruction set. When that instruction is an
            // insert or an update, the six total columns are removed from its field list, so a
            // write never sends the totals back.
            var I = base.InstructionWrite();

            if (Instruction != null && Instruction is InstructionIU)
            {
                var IU = Instruction as InstructionIU;
                IU.Fields.Remove(IU.Fields.ReturnObject("t_totalavoir"));
                IU.Fields.Remove(IU.Fields.ReturnObject("t_totalcredit"));
                IU.Fields.Remove(IU.Fields.ReturnObject("t_totalarrhes"));
                IU.Fields.Remove(IU.Fields.ReturnObject("t_totalacompte"));
                IU.Fields.Remove(IU.Fields.ReturnObject("t_totalboncad"));
                IU.Fields.Remove(IU.Fields.ReturnObject("t_totalchcad"));
            }
            return I;
        }
    }
}
