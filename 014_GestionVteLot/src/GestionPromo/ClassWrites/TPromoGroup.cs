/*
 * Models a lot plan's promotion group as a writable record, with its percentage, fixed price and
 * option flags, and holds the promotion units under it. Each setter raises _Modifier only when the
 * new value differs, so an unchanged assignment leaves the record clean. CreatePromoGroup loads a
 * group by number through the given reader. Delete returns the instruction that either removes a
 * group outright or moves it to quarantine, chosen from a string flag.
 */
using System;
using RepGestionSQL;
using LienSGBDM;
using GestionBase;
using GestionBase.ClassWrite;


namespace GestionVte.Lot.GestionPromo.ClassWrites
{
    /// <summary>
    /// Classe maitre 
    /// </summary>
    public class TPromoGroup : TClassWrite 
    {

        internal string _C_No_LotPlan;
        internal decimal _C_Pourcentage = 0;
        internal string _C_Libelle;
        internal bool _C_Solde = false;
        internal bool _C_IsNonLimite = false;
        internal bool _C_IsFixe = false;
        internal decimal _C_PvFixe = 0;
        internal bool _C_IsDernier = false;
        internal String _I_No_PromoGroup = "";
        internal bool _C_VteRFS = true;
        internal bool _C_IsRoundEuro = false;
        private TPromoUnites _PromoUnites = new TPromoUnites();
        #region Proprietes

        /// <summary>
        /// Units belonging to this group, exposed read-only so the list itself is never replaced.
        /// </summary>
        public TPromoUnites PromoUnites { get { return _PromoUnites; } }
        public bool IsRoundEuro { get { return _C_IsRoundEuro; } set { if (_C_IsRoundEuro != value) { _C_IsRoundEuro = value; _Modifier = true; } } }
        public bool IsNonLimite { get { return _C_IsNonLimite; } set { if (_C_IsNonLimite != value) { _C_IsNonLimite = value; _Modifier = true; } } }
        public bool IsFixe { get { return _C_IsFixe; } set { if (_C_IsFixe != value) { _C_IsFixe = value; _Modifier = true; } } }
        public bool IsDernier { get { return _C_IsDernier; } set { if (_C_IsDernier != value) { _C_IsDernier = value; _Modifier = true; } } }
        public decimal PvFixe { get { return _C_PvFixe; } set { if (_C_PvFixe != value) { _C_PvFixe = value; _Modifier = true; } } }
        public string Libelle { get { return _C_Libelle; } set { if (_C_Libelle != value) { _C_Libelle = value; _Modifier = true; } } }
        public string No_LotPlan { get { return _C_No_LotPlan; } set { if (_C_No_LotPlan != value) { _C_No_LotPlan = value; _Modifier = true; } } }
        public decimal Pourcentage { get { return _C_Pourcentage; } set { if (_C_Pourcentage != value) { _C_Pourcentage = value; _Modifier = true; } } }
        public bool VteRFS { get { return _C_VteRFS; } set { if (_C_VteRFS != value) { _C_VteRFS = value; _Modifier = true; } } }
        public bool Solde { get { return _C_Solde; } set { if (_C_Solde != value) { _C_Solde = value; _Modifier = true; } } }

        #endregion

        #region Static

        /// <summary>
        /// Reads the group whose no_promogroup equals the given number, with single quotes doubled;
        /// a null number gives an empty literal in the filter.
        /// </summary>
        public static TPromoGroup CreatePromoGroup(String No_PromoGroup, SQLDirectReader Source)
        {
            TPromoGroup Retour = new TPromoGroup();
            Retour.Traitment = Source;
            Retour.Read(String.Format("promogroup.no_promogroup = '{0}'", No_PromoGroup == null ? null : No_PromoGroup.Replace("'", "''")));
            return Retour;
        }

        /// <summary>
        /// A Quarantaine of exactly "0" gives a plain deletion; any other value, including null or
        /// an empty string, gives quarantine.
        /// </summary>
        public static RepGestionBase.Replication.InstructionDelete Delete(String numero, String Quarantaine)
        {
            RepCommon.TypeQuarantaine type = RepCommon.TypeQuarantaine.Suppression;
            if (Quarantaine != "0") { type = RepCommon.TypeQuarantaine.Quarantaine; }
            return new RepGestionBase.Replication.InstructionQuarantaine("promogroup", numero, type);
        }
        #endregion
    }

    public class TPromoUnites : TClassWrites<TPromoUnite> {}

    /// <summary>
    /// Unit of a promotion group with a quantity and an XML filter; its properties are internal, so
    /// only this assembly can set them.
    /// </summary>
    public class TPromoUnite : TClassWrite
    {
        internal string _I_No_PromoUnite = "";
        internal string _C_No_PromoGroup;
        /// <summary>
        /// The quantity starts at 1 until it is set.
        /// </summary>
        internal int _C_Qte = 1;
        internal string _C_FiltreXML;
        internal int _C_Quarantaine;

        #region Propri‚t‚s

        internal string No_PromoGroup { get { return _C_No_PromoGroup; } set { if (_C_No_PromoGroup != value) { _C_No_PromoGroup = value; _Modifier = true; } } }
        /// <summary>
        /// Stored as an int and exposed as RepCommon.TypeQuarantaine; the setter compares the int
        /// values, as TLotPlan does for Maj.
        /// </summary>
        internal RepCommon.TypeQuarantaine Quarantaine { get { return (RepCommon.TypeQuarantaine)_C_Quarantaine; } set { if (_C_Quarantaine != (int)value) { _C_Quarantaine = (int)value; _Modifier = true; } } }
        internal int Qte { get { return _C_Qte; } set { if (_C_Qte != value) { _C_Qte = value; _Modifier = true; } } }
        internal string FiltreXML { get { return _C_FiltreXML; } set { if (_C_FiltreXML != value) { _C_FiltreXML = value; _Modifier = true; } } }
        #endregion

    }

}
