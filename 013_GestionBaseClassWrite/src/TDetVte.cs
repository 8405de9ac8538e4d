/*
 * Holds one line of a sale, with quantity, prices, taxes, status and linked article, variant,
 * seller and sub-family, and sets _Modifier whenever a setter really changes a value. The price
 * members depend on each other: PV is the unit price, PVS the effective unit price and PVT the
 * line total, and the setters of QT_Vte, PV, PVS and PVT recompute one another through
 * RoundTruncate. Construction derives _PVS after the base class fills the fields from a reader.
 * InstructionWrite builds the replication instructions, may add an InstMajDetvte, and may create a
 * TCP_Carte. AutoFields brings Statut in line with the prices before the base writes the fields,
 * then overrides StatutVte and pvt for promo and point lines.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;
using System.Data;
using RepCommon;
using RepGestionBase.Replication;
using torbeZo;

namespace GestionBase.ClassWrite
{
    public class TDetVte : TClassWrite
    {
        /// <summary>
        /// Three real values; Defaut equals Inconnue, and the two long names are aliases of Oui and
        /// Non.
        /// </summary>
        public enum TOptionCarte
        {
            Inconnue, Oui, Non,
            Defaut = Inconnue,
            autoriseLeDéclenchementDUnCadeauSurLigne = Oui,
            interdisLeDéclenchementDUnCadeauSurLigne = Non
        }

        internal int _C_QT_Vte = 0;
        internal decimal _C_PV = 0;
        internal decimal _C_PVT = 0;
        /// <summary>
        /// Bit field: bit 0x02 holds VenteEnPoint and bits 8 to 15 hold GroupeEdit.
        /// </summary>
        internal int _C_Flag = 0;
        internal RepCommon.TTypeVente _TypeVente = 0;
        internal decimal _C_Taxe1 = 0;
        internal decimal _C_Taxe2 = 0;
        internal decimal _C_Remise = 0;
        internal decimal _C_PAMP = 0;
        internal int _C_MAJ = 0;
        internal int _C_Quarantaine = 0;
        internal int _C_PointCadeaux = 0;
        internal int _C_StatutVte = 0;
        internal bool _C_Defectueux = false;
        /// <summary>
        /// Effective unit price; set by Construction, by the PVT setter, or by the PV setter while
        /// it is still zero.
        /// </summary>
        decimal _PVS = 0;

        internal string _I_No_DetVte = "";
        internal string _C_No_LigVte = "";
        internal string _C_No_Vendeur = "";
        /// <summary>
        /// "%nil%" marks an unset reference: IsVteRFS, SetArticle and SetCritmod test for it.
        /// </summary>
        internal string _C_Code = "%nil%";
        internal string _C_No_Critmod = "%nil%";
        internal string _C_No_Article = "%nil%";
        internal string _C_No_Sous_Famille = "%nil%";
        /// <summary>
        /// Kept as an SQL-formatted string stamped when the object is created; Heure converts it in
        /// both directions.
        /// </summary>
        internal string _U_Heure = RepCommon.StringSQL.FormatSQLDateTime(DateTime.Now);
        public string MessageDefectueux = "";

        /// <summary>
        /// MajAuto and Negatif feed only the InstMajDetvte that InstructionWrite builds.
        /// </summary>
        protected internal bool MajAuto = false;
        protected internal bool Negatif = false;
        protected internal TOptionCarte _OptionCarte = TOptionCarte.Inconnue;
        public decimal MontantCadeaux = 0;
        public int QteSauv = 0;
        /// <summary>
        /// Kept non-negative by RemiseAuto; subtracted from the total only while Promo is set.
        /// </summary>
        decimal remiseAuto = 0;
        public bool Promo = false;        
        public DonneeCarteInterne DonneeCarteInterne = null;
        /// <summary>Carte pré-payée que la ligne vend ou recharge (celle de DonneeCarteInterne).</summary>
        public string No_CP_Carte
        {
            get { return DonneeCarteInterne == null ? "" : DonneeCarteInterne.No_CP_Carte; }
            // Setting a card number creates DonneeCarteInterne if needed, which from then on
            // forces any QT_Vte change to 1.
            set { (DonneeCarteInterne ?? (DonneeCarteInterne = new DonneeCarteInterne())).No_CP_Carte = value; }
        }
        public string No_Profil = "";

        [NonWrited]
        internal VSous_Famille _Sous_Famille = new VSous_Famille();

        [NonWrited]
        internal LArticle _Article = new LArticle();

        [NonWrited]
        internal LCritmod _Critmod = new LCritmod();

        [NonWrited]
        internal LVendeur _Vendeur = new LVendeur();
        /// <summary>
        /// While true, InstructionWrite removes the "maj" field from the base update instruction.
        /// </summary>
        public bool NoMAJ = true;
        public int TypeMC = -1;

        RepGestionBase.Replication.Instruction _InsMaj = null;
        decimal _PV_Sauv = 0;
        internal TCP_Carte _Cp_Carte = null;
        public bool EnSolde = false;
        public decimal PVSPLAN = 0;

        /// <summary>
        /// Number of decimals that RoundTruncate and the Math.Round calls keep; read once, when the
        /// object is created.
        /// </summary>
        public int Round = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
        RepGestionBase.Replication.MagicNumber _MagicNumber = RepGestionBase.Replication.MagicNumber.CreateMagic();
        /// <summary>
        /// Last non-normal status given through Statut; OldStatutVte falls back to Statut while it
        /// is still VenteNormale.
        /// </summary>
        RepCommon.StatutVte _OldStatutVte = RepCommon.StatutVte.VenteNormale;

        public byte GroupeEdit
        {
            get
            {
                // Reads bits 8 to 15: with _C_Flag 0x0302, GroupeEdit is 3 and VenteEnPoint is
                // true.
                return (byte)((_C_Flag >> 8) & 0x0000ff);
            }
            set
            {
                if (GroupeEdit != value)
                {
                    // Clears bits 8 to 15 first, so adding value shifted by 8 acts like an OR;
                    // value 5 adds 0x0500.
                    _C_Flag &= ~0x0000ff00;
                    _C_Flag += value << 8;
                    _Modifier = true;
                }
            }
        }

        public bool VenteEnPoint
        {
            get
            {
                return (_C_Flag & 0x02) == 0x02;
            }
            set
            {
                if (VenteEnPoint != value)
                {
                    // The mask clears bit 1 and also bit 31, then bit 1 is added back when value
                    // is true.
                    _C_Flag &= 0x7FFFFFFD;
                    _C_Flag += value ? 0x02 : 0;
                    _Modifier = true;
                    // Turning the flag on makes the line a points sale: points are CalculPoint(PV)
                    // times quantity, the total becomes 0 and the status is written straight to
                    // VenteCadeaux. Turning it off restores neither the total nor the status.
                    if (VenteEnPoint)
                    {
                        PointCadeaux = CalculPoint(_C_PV) * _C_QT_Vte;
                        _C_PVT = 0;
                        _C_StatutVte = (int)RepCommon.StatutVte.VenteCadeaux;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one to the truncated price when it has a fraction, so 12.30 gives 13 and 12.00
        /// gives 12.
        /// </summary>
        public static int CalculPoint(decimal Pv)
        {
            if (Math.Truncate(Pv) == Pv)
                return (int)Pv;
            else
                return (int)Math.Truncate(Pv) + 1;
        }

        public bool IsVteRFS
        {
            get
            {
                // A line with no code (empty, null or "%nil%") counts as RFS.
                return _C_Code == "" || _C_Code == null || _C_Code == "%nil%";
            }
        }

        public bool Defectueux
        {
            get
            {
                return _C_Defectueux;
            }
            set
            {
                if (_C_Defectueux != value)
                {
                    _C_Defectueux = value;
                    _Modifier = true;
                }
            }
        }

        public RepCommon.StatutVte OldStatutVte
        {
            get
            {
                if (_OldStatutVte == RepCommon.StatutVte.VenteNormale)
                    return Statut;
                return _OldStatutVte;
            }
        }
        public RepCommon.StatutVte Statut
        {
            get
            {
                // Promo overrides the stored status only in the getter; _C_StatutVte keeps its own
                // value.
                if (Promo)
                {
                    return RepCommon.StatutVte.VentePromo;
                }
                else
                    return (RepCommon.StatutVte)_C_StatutVte;
            }
            set
            {
                if (_C_StatutVte != (int)value)
                {
                    // On a points line any requested change forces VenteCadeaux and returns
                    // without setting _Modifier or _OldStatutVte.
                    if (VenteEnPoint)
                    {
                        _C_StatutVte = (int)RepCommon.StatutVte.VenteCadeaux;
                        return;
                    }
                    _C_StatutVte = (int)value;
                    _Modifier = true;
                    // Only non-normal statuses are remembered, so a return to VenteNormale keeps
                    // the previous status for OldStatutVte.
                    if (_C_StatutVte != (int)RepCommon.StatutVte.VenteNormale)
                        _OldStatutVte = (RepCommon.StatutVte)_C_StatutVte;
                }
            }
        }

        public int PointCadeaux
        {
            get
            {
                return _C_PointCadeaux;
            }
            set
            {
                if (_C_PointCadeaux != value)
                {
                    _C_PointCadeaux = value;
                    _Modifier = true;
                }
            }
        }

        public TOptionCarte OptionCarte
        {
            get
            {
                return _OptionCarte;
            }
            set
            {
                _OptionCarte = value;
            }
        }

        public decimal PV_Sauv
        {
            get
            {
                return _PV_Sauv;
            }
            set
            {
                _PV_Sauv = value;
            }
        }

        public RepGestionBase.Replication.Instruction InsMaj
        {
            get
            {
                return _InsMaj;
            }
        }

        public RepCommon.TypeQuarantaine Quarantaine
        {
            get
            {
                return (RepCommon.TypeQuarantaine)_C_Quarantaine;
            }
            set
            {
                if (_C_Quarantaine != (int)value)
                {
                    _C_Quarantaine = (int)value;
                    _Modifier = true;
                }
            }
        }

        public RepCommon.OpMaj MAJ
        {
            get
            {
                return (RepCommon.OpMaj)_C_MAJ;
            }
            set
            {
                if (_C_MAJ != (int)value)
                {
                    _C_MAJ = (int)value;
                    _Modifier = true;
                }
            }
        }

        public decimal PVHT_Theo
        {
            get
            {
                // Taxe1 is a 1 + rate multiplier (see SetTaxes), so dividing strips the tax: PVT
                // 120 with Taxe1 1.2 gives 100. A zero multiplier returns 0 instead of dividing.
                if (_C_Taxe1 != 0)
                    return Math.Round(PVT / _C_Taxe1, Round);
                else
                    return 0;
            }
        }

        public decimal PVTTC_Theo
        {
            get
            {
                // Multiplies by the 1 + rate multiplier: PVT 100 with Taxe2 1.2 gives 120.
                return Math.Round(PVT * _C_Taxe2, Round);
            }
        }

        public decimal PVHT_Reel
        {
            get
            {
                // The real amounts take _C_Remise off the total before the tax is applied.
                if (_C_Taxe1 != 0)
                    return Math.Round((PVT - _C_Remise) / _C_Taxe1, Round);
                else
                    return 0;
            }
        }

        public decimal PVTTC_Reel
        {
            get
            {
                return Math.Round((PVT - _C_Remise) * _C_Taxe2, Round);
            }
        }

        public decimal Taxe_Theo
        {
            get
            {
                return PVTTC_Theo - PVHT_Theo;
            }
        }

        public decimal Taxe_Reel
        {
            get
            {
                return PVTTC_Reel - PVHT_Reel;
            }
        }

        public decimal P100Solde
        {
            get
            {
                // Share of discount against the undiscounted total: PV 10, quantity 3 and PVT 24
                // give 1 - 24/30 = 0.2. Abs keeps negative quantities working, and a zero base
                // returns 0.
                if (RoundTruncate(_C_PV * _C_QT_Vte) != 0)
                    return 1 - Math.Abs(PVT / RoundTruncate(_C_PV * _C_QT_Vte));
                else
                    return 0;
            }
        }

        public bool IsSoldeOrPromo
        {
            get
            {
                // True when the undiscounted total exceeds the current total in absolute value,
                // e.g. 30 against 24.
                return Math.Abs(RoundTruncate(_C_PV * _C_QT_Vte)) > Math.Abs(PVT);
            }
        }

        public decimal PVHS
        {
            get
            {
                // Undiscounted total, truncated to Round decimals.
                return RoundTruncate(_C_QT_Vte * _C_PV);
            }
        }

        public decimal PVS
        {
            get
            {
                return _PVS;
            }
            set
            {
                if (_PVS != value)
                {
                    _PVS = value;
                    // Writes _C_PVT directly, so RemiseAuto is not added back as it is in the PVT
                    // setter. PVS 8.333, quantity 3 and Round 2 give 24.999, truncated to 24.99.
                    _C_PVT = RoundTruncate(_PVS * _C_QT_Vte);
                    _Modifier = true;
                }
            }
        }

        public LVendeur Vendeur
        {
            get
            {
                return _Vendeur;
            }
        }

        public LArticle Article
        {
            get
            {
                return _Article;
            }
        }

        public VSous_Famille Sous_Famille
        {
            get
            {
                return _Sous_Famille;
            }
        }

        public LCritmod Critmod
        {
            get
            {
                return _Critmod;
            }
        }

        public decimal Taxe1
        {
            get
            {
                return _C_Taxe1;
            }
            set
            {
                if (_C_Taxe1 != value)
                {
                    _C_Taxe1 = value;
                    _Modifier = true;
                }
            }
        }

        public decimal Taxe2
        {
            get
            {
                return _C_Taxe2;
            }
            set
            {
                if (_C_Taxe2 != value)
                {
                    _C_Taxe2 = value;
                    _Modifier = true;
                }
            }
        }

        public decimal Remise
        {
            get
            {
                return _C_Remise;
            }
            set
            {
                if (_C_Remise != value)
                {
                    _C_Remise = value;
                    _Modifier = true;
                }
            }
        }

        public string No_LigVte
        {
            get
            {
                return _C_No_LigVte;
            }
            set
            {
                if (_C_No_LigVte != value)
                {
                    _C_No_LigVte = value;
                    _Modifier = true;
                }
            }
        }

        public string No_Article
        {
            get
            {
                return _C_No_Article;
            }
            set
            {
                if (_C_No_Article != value)
                {
                    _C_No_Article = value;
                    _Modifier = true;
                }
            }
        }

        public string No_Critmod
        {
            get
            {
                return _C_No_Critmod;
            }
            set
            {
                if (_C_No_Critmod != value)
                {
                    _C_No_Critmod = value;
                    _Modifier = true;
                }
            }
        }

        public string No_Vendeur
        {
            get
            {
                return _C_No_Vendeur;
            }
            set
            {
                if (_C_No_Vendeur != value)
                {
                    _C_No_Vendeur = value;
                    _Modifier = true;
                }
            }
        }

        public string No_Sous_Famille
        {
            get
            {
                return _C_No_Sous_Famille;
            }
            set
            {
                if (_C_No_Sous_Famille != value)
                {
                    _C_No_Sous_Famille = value;
                    _Modifier = true;
                }
            }
        }

        public int QT_Vte
        {
            get
            {
                return _C_QT_Vte;
            }
            set
            {
                if (_C_QT_Vte != value)
                {
                    _C_QT_Vte = value;
                    // A line that carries card data always keeps quantity 1.
                    if (DonneeCarteInterne != null)
                        _C_QT_Vte = 1;
                    _Modifier = true;
                    // Promo totals start from the full PV, since the PVT getter subtracts
                    // RemiseAuto; other lines use the effective price PVS.
                    if (Promo)
                        _C_PVT = RoundTruncate(_C_PV * _C_QT_Vte);
                    else
                        _C_PVT = RoundTruncate(_PVS * _C_QT_Vte);
                    if (VenteEnPoint)
                    {
                        PointCadeaux = CalculPoint(_C_PV) * _C_QT_Vte;
                        _C_PVT = 0;
                        _C_StatutVte = (int)RepCommon.StatutVte.VenteCadeaux;
                    }
                }
            }
        }

        public decimal PV
        {
            get
            {
                return _C_PV;
            }
            set
            {
                if (_C_PV != value)
                {
                    _C_PV = value;
                    _Modifier = true;
                    // PVS follows PV only while it is still zero; after that a new PV leaves PVS
                    // and the total as they are.
                    if (_PVS == 0)
                        PVS = _C_PV;
                    if (VenteEnPoint)
                    {
                        PointCadeaux = CalculPoint(_C_PV) * _C_QT_Vte;
                        _C_PVT = 0;
                        _C_StatutVte = (int)RepCommon.StatutVte.VenteCadeaux;
                    }
                }
            }
        }

        public decimal PVT
        {
            get
            {
                // In promo the discount is taken off at read time, truncated to Round decimals.
                if (Promo)
                    return RoundTruncate(_C_PVT - RemiseAuto);
                else
                    return _C_PVT;
            }
            set
            {
                if (_C_PVT != value)
                {
                    // Points lines keep a zero total; the write returns without setting _Modifier.
                    if (VenteEnPoint)
                    {
                        _C_PVT = 0;
                        return;
                    }
                    // Adds RemiseAuto back so that the promo getter returns the given value, then
                    // takes the sign from the quantity. Quantity -2 with value 15 and no discount
                    // stores -15, and quantity 0 stores 0.
                    _C_PVT = (_C_QT_Vte > 0) ? Math.Abs(value + RemiseAuto) : ((_C_QT_Vte < 0) ? (-Math.Abs(value + RemiseAuto)) : 0);
                    _Modifier = true;
                    // Re-derives the effective unit price from the new total: PV 10, quantity 3
                    // and PVT 24 give 10 * 24 / 30 = 8. This reads the PVT getter, so a promo line
                    // uses the total after RemiseAuto.
                    if (RoundTruncate(_C_PV * _C_QT_Vte) != 0)
                        _PVS = Math.Abs(_C_PV * PVT / RoundTruncate(_C_PV * _C_QT_Vte));
                    else
                        _PVS = RoundTruncate(_C_PV);
                }
            }
        }

        public string Code
        {
            get
            {
                return _C_Code;
            }
            set
            {
                if (_C_Code != value)
                {
                    _C_Code = value;
                    _Modifier = true;
                }
            }
        }

        public RepCommon.TTypeVente TypeVente
        {
            get
            {
                return _TypeVente;
            }
            set
            {
                if (_TypeVente != value)
                {
                    _TypeVente = value;
                    _Modifier = true;
                }
            }
        }

        public decimal PAMP
        {
            get
            {
                return _C_PAMP;
            }
            set
            {
                if (_C_PAMP != value)
                {
                    _C_PAMP = value;
                    _Modifier = true;
                }
            }
        }

        public DateTime Heure
        {
            get
            {
                return RepCommon.StringSQL.FromSQLDateTime(_U_Heure);
            }
            set
            {
                if (_U_Heure != RepCommon.StringSQL.FormatSQLDateTime(value))
                {
                    _U_Heure = RepCommon.StringSQL.FormatSQLDateTime(value);
                    _Modifier = true;
                }
            }
        }

        public decimal RoundTruncate(decimal valeur)
        {
            // Truncates toward zero at Round decimals: with Round 2, 12.349 becomes 1234.9, then
            // 1234, then 12.34, and -1.239 becomes -1.23.
            decimal val = ((decimal)Math.Pow(10, Round));
            return Math.Truncate(valeur * val) / val;
        }

        /// <summary>
        /// Identifier taken from the magic number created for each instance.
        /// </summary>
        public uint ID { get { return _MagicNumber.Magic; } }

        public decimal RemiseAuto
        {
            get
            {
                return remiseAuto;
            }
            set
            {
                remiseAuto = value;
                // Negative discounts are clamped to 0.
                if (remiseAuto < 0)
                    remiseAuto = 0;
            }
        }

        public TDetVte()
        {
            _Sous_Famille.AliasTable = "RFSV";
        }

        public void SetArticle(LArticle Article)
        {
            _Article = Article;
            // An article that reads correctly gives its internal number; otherwise the reference
            // falls back to "%nil%".
            if (_Article.ReadOk())
            {
                if (No_Article != _Article.No_Interne)
                {
                    No_Article = _Article.No_Interne;
                    _Modifier = true;
                }
            }
            else
            {
                if (No_Article != "%nil%")
                {
                    No_Article = "%nil%";
                    _Modifier = true;
                }
            }
        }

        public void SetCritmod(LCritmod Critmod)
        {
            // Same pattern as SetArticle: the variant's internal number when ReadOk, otherwise
            // "%nil%".
            _Critmod = Critmod;
            if (_Critmod.ReadOk())
            {
                if (No_Critmod != _Critmod.No_Interne)
                {
                    No_Critmod = _Critmod.No_Interne;
                    _Modifier = true;
                }
            }
            else
            {
                if (No_Critmod != "%nil%")
                {
                    No_Critmod = "%nil%";
                    _Modifier = true;
                }
            }
        }

        public void SetVendeur(LVendeur Vendeur)
        {
            _Vendeur = Vendeur;
            // Unlike SetArticle, no ReadOk check: the seller's internal number is copied as it is.
            if (No_Vendeur != Vendeur.No_Interne)
            {
                No_Vendeur = Vendeur.No_Interne;
                _Modifier = true;
            }
        }

        public void SetSousFamille(VSous_Famille Sous_Famille)
        {
            _Sous_Famille = Sous_Famille;
            // Copies the sub-family's internal number without a ReadOk check.
            if (No_Sous_Famille != _Sous_Famille.No_Interne)
            {
                No_Sous_Famille = _Sous_Famille.No_Interne;
                _Modifier = true;
            }
        }

        public void SetTaxes(LTaxes Taxes)
        {
            // Both multipliers start at 1, so with no matching tax they leave prices unchanged.
            // Each HT or TTC tax sets 1 + rate (rate 0.2 gives 1.2), the last one of a type wins,
            // and other types are ignored.
            Taxe1 = 1;
            Taxe2 = 1;
            foreach (LTaxe Taxe in Taxes)
            {
                switch (Taxe.TypeTaxe)
                {
                    case RepCommon.TypeTaxe.Type_HT:
                        Taxe1 = Taxe.TauxTaxe.Taux + 1;
                        break;
                    case RepCommon.TypeTaxe.Type_TTC:
                        Taxe2 = Taxe.TauxTaxe.Taux + 1;
                        break;
                }
            }
        }

        public override void Construction(IDataReader Reader, HashTableClone ListeChampRequete, List<ITClassWrites> ListSDs)
        {
            base.Construction(Reader, ListeChampRequete, ListSDs);
            // After the base load, PV cancels out, so PVS is PVT divided by quantity: PV 10,
            // quantity 4 and PVT 36 give 9. A zero PV or quantity falls back to PV.
            if ((_C_PV * _C_QT_Vte) != 0)
                _PVS = (_C_PV * _C_PVT) / (_C_PV * _C_QT_Vte);
            else
                _PVS = _C_PV;
        }

        public override bool IsCreateInstruction()
        {
            // A line whose MAJ is not Creation is written even when the base reports no change.
            return base.IsCreateInstruction() || MAJ != OpMaj.Creation;
        }

        public void SetNoInterne(string NoInterne)
        {
            _I_No_DetVte = NoInterne;
        }

        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            RepGestionBase.Replication.Instructions Inss = null;
            // Base instructions are built only when the base reports a change; otherwise the list
            // starts empty so the InstMajDetvte below can go first.
            if (base.IsCreateInstruction())
            {
                Inss = base.InstructionWrite();
                // With NoMAJ, the "maj" field is taken out of the update so the stored value is
                // not overwritten.
                if (NoMAJ && Inss[0] is RepGestionBase.Replication.InstructionUpdate)
                {
                    InstructionUpdate iu = (InstructionUpdate)Inss[0];
                    Field f = iu.Fields.ReturnObject("maj");
                    if (f != null)
                        iu.Fields.Remove(f);
                }
            }
            else
                Inss = new RepGestionBase.Replication.Instructions();
            // The update instruction is built only for lines with no quarantine. It becomes the
            // top-level instruction or a child of the first one, and is kept in InsMaj.
            if (MajAuto && Quarantaine == TypeQuarantaine.Aucune)
            {
                InstMajDetvte ins = new InstMajDetvte(_I_No_DetVte);
                ins.Negatif = Negatif;
                _InsMaj = ins;
                if (Inss.Count == 0)
                    Inss.Add(ins);
                else
                    Inss[0].Instructions.Add(ins);
            }
            // A card is created only for a single card line that has no card number yet; it is
            // kept in _Cp_Carte, marked sold, and not added to the returned list.
            if (DonneeCarteInterne != null && _C_QT_Vte == 1 && DonneeCarteInterne.No_CP_Carte == "")
            {
                _Cp_Carte = TCP_Carte.CreateCP_Carte(DonneeCarteInterne.Option,
                    DonneeCarteInterne.No_CP_Param,
                    DonneeCarteInterne.Montant, DonneeCarteInterne.Date_Vte,
                    DonneeCarteInterne.DateDeb,
                    DonneeCarteInterne.MotDePasse,
                    DonneeCarteInterne.No_Membre, DonneeCarteInterne.Code);
                _Cp_Carte.Vendue = true;
            }
            return Inss;
        }

        protected override void AutoRemplisage(IDataReader Reader, HashTableClone ListeChampRequete)
        {
            base.AutoRemplisage(Reader, ListeChampRequete);
            // Keeps the quantity as loaded, so later changes can be compared against it.
            QteSauv = _C_QT_Vte;
        }

        public override void AutoFields(RepGestionBase.Replication.Fields fields)
        {
            // Status follows the prices before the base writes the fields: a line with no discount
            // goes back to VenteNormale, and a discounted normal line becomes VentePromo (PV 10,
            // quantity 2, PVT 18).
            if (!IsSoldeOrPromo && Statut != RepCommon.StatutVte.VenteNormale)
                Statut = RepCommon.StatutVte.VenteNormale;
            if (IsSoldeOrPromo && Statut == RepCommon.StatutVte.VenteNormale)
                Statut = RepCommon.StatutVte.VentePromo;
            base.AutoFields(fields);
            // These overrides come after the base fills the fields. Promo writes the total minus
            // RemiseAuto with Math.Round rather than truncation, and the points block runs last,
            // so VenteCadeaux and a zero total win.
            if (Promo)
            {
                fields.ReturnObject("StatutVte").Value = ((int)RepCommon.StatutVte.VentePromo).ToString();
                fields.ReturnObject("pvt").Value = StringSQL.FormatSQLDecimal(Math.Round(_C_PVT - RemiseAuto, Round));
            }
            if (VenteEnPoint)
            {
                fields.ReturnObject("StatutVte").Value = ((int)RepCommon.StatutVte.VenteCadeaux).ToString();
                fields.ReturnObject("pvt").Value = StringSQL.FormatSQLDecimal(0);
            }

        }
    }
}
