/*
 * Models order headers (TEntCde), grouped in TEntCdes, with each header holding its TLigCdes order
 * lines. The static Create helpers attach a SQLDirectReader and read rows by store, by header
 * number or by a shared entmulti value; each helper quotes the filter value and doubles its single
 * quotes. TEntCde.InstructionWrite appends, to each line's instruction, a GenPlan built from the
 * open quantity and amount of each detail row. TEntCdes.InstructionWrite first writes the optional
 * SModele. It then ties the auto-calculated values of header inserts, and separately those of line
 * inserts, to the first insert found.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace GestionBase.ClassWrite
{
    public class TEntCdes : TClassWrites<TEntCde>
    {
        /// <summary>
        /// Set through SetModele or the Modele property; InstructionWrite writes it before any
        /// header.
        /// </summary>
        [NonReaded]
        [NonWrited]
        internal SModele _Modele;

        /// <summary>
        /// Returns the first header whose No_Magasin equals the argument exactly, or null if none
        /// does. The setter stores lowercase, so a mixed-case argument won't match values that were
        /// set through it.
        /// </summary>
        public TEntCde GetEntByMag(string No_Magasin)
        {
            foreach (TEntCde entCde in this)
            {
                if (entCde.No_Magasin == No_Magasin)
                    return entCde;
            }
            return null;
        }
        public SModele Modele
        {
            get { return _Modele; }
            set { _Modele = value; }
        }

        /// <summary>
        /// A null argument becomes an empty string, and single quotes are doubled, so a'b gives the
        /// filter entcde.entmulti = 'a''b'.
        /// </summary>
        public static TEntCdes CreateEntCdeEntsMulti(string entMulti, RepGestionSQL.SQLDirectReader Source)
        {
            TEntCdes EntsCommandes = new TEntCdes();
            EntsCommandes.Traitment = Source;
            EntsCommandes.Read(string.Format("entcde.entmulti = '{0}'", (entMulti ?? "").Replace("'", "''")));
            return EntsCommandes;
        }
        public static TEntCdes CreateEntCdeNoEntCde(string no_entcde, RepGestionSQL.SQLDirectReader Source)
        {
            TEntCdes EntCommandes = new TEntCdes();
            EntCommandes.Traitment = Source;
            EntCommandes.Read(string.Format("entcde.no_entcde = '{0}'", (no_entcde ?? "").Replace("'", "''")));
            return EntCommandes;
        }
        /// <summary>
        /// Unlike CreateEntCdeNoEntCde, which returns only the header with that number, this
        /// returns every header that shares that header's entmulti value.
        /// </summary>
        public static TEntCdes CreateEntCdesNoEntCde(string no_entcde, RepGestionSQL.SQLDirectReader Source)
        {
            TEntCdes EntsCommandes = new TEntCdes();
            EntsCommandes.Traitment = Source;
            EntsCommandes.Read(string.Format("entcde.entmulti IN (SELECT entmulti FROM entcde WHERE no_entcde = '{0}')", (no_entcde ?? "").Replace("'", "''")));
            return EntsCommandes;
        }

        public void SetModele(SModele modele)
        {
            _Modele = modele;

        }

        /// <summary>
        /// Among the base instructions for this table, the first InstructionInsert becomes the
        /// anchor. Each later insert adds its AutoCalCuls[1] id to the anchor's AutoMulti links, so
        /// with three new headers the first one's links receive the ids of the second and third.
        /// Line inserts are gathered the same way under a separate anchor.
        /// </summary>
        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            RepGestionBase.Replication.Instructions tempInst = new RepGestionBase.Replication.Instructions();
            if (_Modele != null)
                tempInst.Add(_Modele.InstructionWrite());

            RepGestionBase.Replication.Instructions instBase = base.InstructionWrite();

            RepGestionBase.Replication.InstructionInsert instInsertEntCder = null;
            RepGestionBase.Replication.InstructionInsert instInsertEntCdel = null;

            foreach (RepGestionBase.Replication.Instruction inst in instBase)
            {
                if (inst.Table == GetAliasTable())
                {
                    // The else binds to the inner null check, so only inserts after the first are
                    // linked. Instructions that are not inserts skip linking, but their child
                    // instructions are still scanned for line inserts.
                    if (inst is RepGestionBase.Replication.InstructionInsert)
                        if (instInsertEntCder == null)
                            instInsertEntCder = inst as RepGestionBase.Replication.InstructionInsert;
                        else
                            (instInsertEntCder.AutoCalCuls[1] as RepGestionBase.Replication.AutoMulti).Liens.Add((inst as RepGestionBase.Replication.InstructionInsert).AutoCalCuls[1].IdAuto);

                    // The line anchor is passed by ref and shared across all headers, so lines of
                    // different headers link to the same first line insert. The extra pass over
                    // instBase after the loop also catches line inserts listed at top level.
                    _CalCulAutoLigne(inst.Instructions, ref instInsertEntCdel);
                }
            }
            _CalCulAutoLigne(instBase, ref instInsertEntCdel);
            tempInst.Add(instBase);
            return tempInst;
        }
        /// <summary>
        /// Scans one level only, without descending into nested instructions. The first line insert
        /// found is kept in Instruction2, and later ones join its AutoMulti links. That insert's
        /// AutoCalCuls[1] must therefore be an AutoMulti, or the as cast yields null and Liens
        /// throws.
        /// </summary>
        void _CalCulAutoLigne(RepGestionBase.Replication.Instructions Instructions, ref RepGestionBase.Replication.InstructionInsert Instruction2)
        {
            foreach (RepGestionBase.Replication.Instruction inst in Instructions)
            {
                if (inst.Table == DonneeDeRef.LigCdes.GetAliasTable())
                    if (inst is RepGestionBase.Replication.InstructionInsert)
                        if (Instruction2 == null)
                            Instruction2 = inst as RepGestionBase.Replication.InstructionInsert;
                        else
                            (Instruction2.AutoCalCuls[1] as RepGestionBase.Replication.AutoMulti).Liens.Add((inst as RepGestionBase.Replication.InstructionInsert).AutoCalCuls[1].IdAuto);
            }
        }
    }

    public class TEntCde : TClassWrite
    {
        /// <summary>
        /// Starts empty and is excluded from reading; the LigCdes property exposes this same
        /// instance.
        /// </summary>
        [NonReaded]
        internal TLigCdes _LigCdes = new TLigCdes();
        internal string _I_No_EntCde = "";
        internal string _C_No_Collection;
        internal string _C_No_Magasin;
        internal string _C_No_Double_Monnaie = "%nil%";
        internal string _C_No_Fournisseur;
        internal string _C_Entmulti;
        internal string _C_Code_Ent;
        internal string _C_Libelle;
        internal DateTime _C_Date_Ent;
        internal int _C_Flag_Type = 256;
        internal bool _C_Multi;
        internal decimal _C_Parite;
        internal decimal _C_Coef_Pa;
        internal int _C_MAJ;

        /// <summary>
        /// These four amounts have plain setters that never raise _Modifier, and AutoFields strips
        /// their pa, pv, pvht and patheo_ann fields.
        /// </summary>
        [NonWrited]
        internal decimal _C_Pa;
        [NonWrited]
        internal decimal _C_Pv;
        [NonWrited]
        internal decimal _C_PaTheo_Ann;
        [NonWrited]
        internal decimal _C_Pvht;
        internal string _C_Tag = "";
        public decimal PVHT
        {
            get { return _C_Pvht; }
            set { _C_Pvht = value; }
        }
        public decimal PA_Theo_Ann
        {
            get { return _C_PaTheo_Ann; }
            set { _C_PaTheo_Ann = value; }
        }
        public decimal PV
        {
            get { return _C_Pv; }
            set { _C_Pv = value; }
        }
        public decimal PA
        {
            get { return _C_Pa; }
            set { _C_Pa = value; }
        }
        /// <summary>
        /// Lowercases the value before comparing it, so a null value throws and a case-only change
        /// leaves _Modifier unset. The other string setters here do the same, except Entmulti.
        /// </summary>
        public string Tag
        {
            get { return _C_Tag; }
            set
            {
                if (_C_Tag != value.ToLower())
                {
                    _C_Tag = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        public TLigCdes LigCdes
        {
            get { return _LigCdes; }
        }

        public string No_Collection
        {
            get { return _C_No_Collection; }
            set
            {
                if (_C_No_Collection != value.ToLower())
                {
                    _C_No_Collection = value.ToLower();
                    _Modifier = true;
                }
            }
        }
        public string No_Magasin
        {
            get { return _C_No_Magasin; }
            set
            {
                if (_C_No_Magasin != value.ToLower())
                {
                    _C_No_Magasin = value.ToLower();
                    _Modifier = true;
                }
            }
        }
        public string No_Double_Monnaie
        {
            get { return _C_No_Double_Monnaie; }
            set
            {
                if (_C_No_Double_Monnaie != value.ToLower())
                {
                    _C_No_Double_Monnaie = value.ToLower();
                    _Modifier = true;
                }
            }
        }
        public string No_Fournisseur
        {
            get { return _C_No_Fournisseur; }
            set
            {
                if (_C_No_Fournisseur != value.ToLower())
                {
                    _C_No_Fournisseur = value.ToLower();
                    _Modifier = true;
                }
            }
        }
        /// <summary>
        /// Unlike the other string setters, this one keeps the value's case.
        /// </summary>
        public string Entmulti
        {
            get { return _C_Entmulti; }
            set
            {
                if (_C_Entmulti != value)
                {
                    _C_Entmulti = value;
                    _Modifier = true;
                }
            }
        }
        public string Code_Ent
        {
            get { return _C_Code_Ent; }
            set
            {
                if (_C_Code_Ent != value.ToLower())
                {
                    _C_Code_Ent = value.ToLower();
                    _Modifier = true;
                }
            }
        }
        public string Libelle
        {
            get { return _C_Libelle; }
            set
            {
                if (_C_Libelle != value.ToLower())
                {
                    _C_Libelle = value.ToLower();
                    _Modifier = true;
                }
            }
        }
        public DateTime Date_Ent
        {
            get { return _C_Date_Ent; }
            set
            {
                if (_C_Date_Ent != value)
                {
                    _C_Date_Ent = value;
                    _Modifier = true;
                }
            }
        }
        /// <summary>
        /// Stored as the enum's integer value. Casting any stored integer back to TypeCde succeeds,
        /// even when no member has that value.
        /// </summary>
        public RepCommon.TypeCde Flag_Type
        {
            get { return (RepCommon.TypeCde)_C_Flag_Type; }
            set
            {
                if (_C_Flag_Type != (int)value)
                {
                    _C_Flag_Type = (int)value;
                    _Modifier = true;
                }
            }
        }
        public bool Multi
        {
            get { return _C_Multi; }
            set
            {
                if (_C_Multi != value)
                {
                    _C_Multi = value;
                    _Modifier = true;
                }
            }
        }
        public decimal Parite
        {
            get { return _C_Parite; }
            set
            {
                if (_C_Parite != value)
                {
                    _C_Parite = value;
                    _Modifier = true;
                }
            }
        }
        /// <summary>
        /// Zero is never kept. The setter turns 0 into 1, and the getter replaces a stored 0 with 1
        /// and raises _Modifier, so merely reading Coef_Pa on a fresh header marks it modified.
        /// </summary>
        public decimal Coef_Pa
        {
            get
            {
                if (_C_Coef_Pa == 0)
                {
                    _C_Coef_Pa = 1;
                    _Modifier = true;
                }
                return _C_Coef_Pa;
            }

            set
            {
                if (value == 0)
                    value = 1;
                if (_C_Coef_Pa != value)
                {
                    _C_Coef_Pa = value;
                    _Modifier = true;
                }
            }
        }

        public int MAJ
        {
            get { return _C_MAJ; }
            set
            {
                if (_C_MAJ != value)
                {
                    _C_MAJ = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// The AutoMulti on entmulti must stay at index 1, because TEntCdes.InstructionWrite casts
        /// AutoCalCuls[1] of header inserts to AutoMulti.
        /// </summary>
        public TEntCde()
        {
            Jointure = "RIGHT";
            _AutoCalCul = new RepGestionBase.Replication.AutoCalCul[]{
                new RepGestionBase.Replication.AutoCode("code_ent", "no_collection", "", ""), 
                new RepGestionBase.Replication.AutoMulti("entmulti")
            };
        }
        /// <summary>
        /// Reads into a single header object rather than into a TEntCdes collection.
        /// </summary>
        public static TEntCde CreateEntCde(string No_Magasin, RepGestionSQL.SQLDirectReader Source)
        {
            TEntCde EntCommande = new TEntCde();
            EntCommande.Traitment = Source;
            // No_Magasin is quoted and escaped, like the other readers.
            EntCommande.Read(string.Format("entcde.no_magasin = '{0}'", (No_Magasin ?? "").Replace("'", "''")));
            return EntCommande;
        }

        /// <summary>
        /// Assigns the internal number directly, without raising _Modifier.
        /// </summary>
        public void SetNoInterne(string no_interne)
        {
            _I_No_EntCde = no_interne;
        }
        /// <summary>
        /// Starts from the base instructions, then adds a GenPlan under each order line that has at
        /// least one detail row with something left open.
        /// </summary>
        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            RepGestionBase.Replication.Instructions tempInst = base.InstructionWrite();

            foreach (TLigCde LigneCdes in LigCdes)
            {
                List<RepGestionBase.Replication.InstPlantAchat.NiveauTaille> NiveauTailles = new List<RepGestionBase.Replication.InstPlantAchat.NiveauTaille>();
                foreach (TDetCde DetailLigneCdes in LigneCdes.DetCdes)
                {
                    RepGestionBase.Replication.InstPlantAchat.NiveauTaille NiveauTaille = new RepGestionBase.Replication.InstPlantAchat.NiveauTaille();
                    NiveauTaille.No_LibTaille = DetailLigneCdes.No_LibTaille;
                    // With Qt_Cde 10, Qt_Liv 3, Qt_Ann 1, QteModif 2, PA 5 and PaModif 4: Qte is
                    // 10-3-1-2 = 4, and PA is (10-3-1)*5 - 2*4 = 22.
                    NiveauTaille.Qte = DetailLigneCdes.Qt_Cde - DetailLigneCdes.Qt_Liv - DetailLigneCdes.Qt_Ann - DetailLigneCdes.QteModif;
                    NiveauTaille.PA = ((DetailLigneCdes.Qt_Cde - DetailLigneCdes.Qt_Liv - DetailLigneCdes.Qt_Ann) * DetailLigneCdes.PA) - (DetailLigneCdes.QteModif * DetailLigneCdes.PaModif);
                    // Detail rows whose quantity and amount both come to zero are left out, and a
                    // line with no remaining rows gets no plan.
                    if (NiveauTaille.Qte != 0 || NiveauTaille.PA != 0)
                        NiveauTailles.Add(NiveauTaille);
                }
                if (NiveauTailles.Count != 0)
                {
                    RepGestionBase.Replication.GenPlan Plan = new RepGestionBase.Replication.GenPlan(
                        new RepGestionBase.Replication.Field[] {
                            new RepGestionBase.Replication.Field("no_magasin", No_Magasin),
                            new RepGestionBase.Replication.Field("no_critmod", LigneCdes.No_Critmod), 
                            new RepGestionBase.Replication.Field("no_collection", No_Collection),
                            new RepGestionBase.Replication.Field("date", Date_Ent)}, NiveauTailles, RepGestionBase.Replication.InstPlantAchat.TypeMouvement.Indifferent);
                    // A line's CritMod that is being inserted gets the plan's id in its links.
                    if (LigneCdes._CritMod != null && LigneCdes._CritMod._Instruction is RepGestionBase.Replication.InstructionInsert)
                        (LigneCdes._CritMod._Instruction as RepGestionBase.Replication.InstructionInsert).Liens.Add(Plan.IdInsttruction);
                    // Relies on each line's Instruction being non-null here; base.InstructionWrite
                    // runs before this loop.
                    LigneCdes.Instruction.Instructions.Add(Plan);
                }
            }
            return tempInst;
        }

        /// <summary>
        /// Lets the base build the field list, then drops the four amounts that this class keeps
        /// out of writing.
        /// </summary>
        public override void AutoFields(RepGestionBase.Replication.Fields fields)
        {
            base.AutoFields(fields);
            fields.Remove(fields.ReturnObject("pa"));
            fields.Remove(fields.ReturnObject("pv"));
            fields.Remove(fields.ReturnObject("pvht"));
            fields.Remove(fields.ReturnObject("patheo_ann"));
        }
    }

    public class TLigCdes : TClassWrites<TLigCde>
    {
    }
}
