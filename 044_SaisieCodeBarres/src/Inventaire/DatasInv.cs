/*
 * Holds the header values of a barcode inventory entry and turns them into replication
 * instructions through GestionBase. GetInstructionAdd builds an add for one scanned code and
 * quantity, and GetInstructionUpdate rewrites the existing header. IsSame compares header fields
 * so that edits can be detected.
 */
using System;

using RepGestionBase;
using RepGestionBase.Replication;
using LienSGBDM;

namespace SaisieCodeBarres.Inventaire
{
    public class DatasInv
    {

        private string _Reference = "";
        private string _No_Inventaire = "";
        private string _No_Magasin = "";
        private string _Libelle = "";
        /// <summary>
        /// Defaults to the moment the object is created.
        /// </summary>
        private DateTime _Date = DateTime.Now;
        private ListeSaisie _ToRefresh;

        public 	string		Reference								
		{
			get
			{
				return 	_Reference;
			}
			set
			{
				_Reference = value;
			}
		}
        public 	string		No_Inventaire								
		{
			get
			{
				return 	_No_Inventaire;
			}
			set
			{
				_No_Inventaire = value;
			}
		}
        public 	string		No_Magasin								
		{
			get
			{
				return 	_No_Magasin;
			}
			set
			{
				_No_Magasin = value;
			}
		}
		public 	string		Libelle								
		{
			get
			{
				return 	_Libelle;
			}
			set
			{
				_Libelle = value;
			}
		}
		public 	DateTime		Date								
		{
			get
			{
				return 	_Date;
			}
			set
			{
				_Date = value;
			}
		}
        public 	ListeSaisie		ToRefresh								
		{
			get
			{
				return 	_ToRefresh;
			}
			set
			{
				_ToRefresh = value;
			}
		}
        /// <summary>
        ///Retourner instruction ajout
        /// </summary>
        public Instruction GetInstructionAdd(string Code, int Qty)
        {
            // When _No_Inventaire is empty, the literal %nil% is sent in its place. Any other
            // value is passed unchanged.
            string no_inv = "%nil%";
            if (_No_Inventaire != "") { no_inv = _No_Inventaire; }

            return GestionBase.Add.EntInvBar(_Libelle,
                no_inv,
                _No_Magasin,
                _Date,
                Code,
                Qty);
        }

        public Instruction GetInstructionUpdate()
        {
            string no_inv = "%nil%";
            if (_No_Inventaire != "") { no_inv = _No_Inventaire; }

           // Passes _Reference where GetInstructionAdd passes the code and quantity.
           return GestionBase.Update.EntInvBar(_Libelle,
                no_inv, 
                _No_Magasin,
                _Date,
                _Reference);
        }


        /// <summary>
        /// This public flag is neither read nor set inside this class.
        /// </summary>
        public bool bHasBeenModified;
        /// <summary>
        /// Compares five fields and ignores ToRefresh and bHasBeenModified. The string comparisons
        /// are ordinal and case-sensitive, and dates must match to the tick.
        /// </summary>
        public bool IsSame(DatasInv Other)
        {
            if (_Reference != Other._Reference) { return false; }
            if (_No_Inventaire != Other._No_Inventaire) { return false; }
            if (_No_Magasin != Other._No_Magasin) { return false; }
            if (_Libelle != Other.Libelle) { return false; }
            if (_Date != Other.Date) { return false; }                       

            return true;  
        }

    }
}
