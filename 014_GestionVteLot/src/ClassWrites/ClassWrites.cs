/*
 * Builds the replication instructions that turn price and quantity input into sale lots. The
 * output covers a lot plan, its lots, models, criteria, articles, lot prices and components, plus
 * the stock movement headers and lines that move stock from the models into the lots.
 * TLotPlan.GenerationInstruction drives the work: it groups input rows by lot quantity, creates
 * one TLot per quantity, fills it with prices, articles and movement lines, then gathers the
 * instructions of the headers, the plan and every lot. The writer classes keep a _Modifier flag
 * that their setters raise only when a value really changes. Several InstructionWrite overrides
 * add ids to the Liens of instructions already produced, so those links exist only once the target
 * instruction has been written. The loading helpers build their SQL filters by doubling single
 * quotes in the given number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GestionBase.ClassWrite;
using GestionBase.ClassWrite.StuctureTable;
using GestionBase.ClassWrite.Jointures;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionVte.Lot.ClassWrites
{
    #region Ligne Mouvements

    public class PLigMvts : TClassWrites<PLigMvt> {}

    /// <summary>
    /// Movement line that also carries its store number; GenerationInstruction fills it for both
    /// credit and debit lines and keys those lines by store.
    /// </summary>
    public class PLigMvt : TLigMvt 
    { 
        private string _No_Magasin = "";
        public string No_Magasin { get { return _No_Magasin; } set { _No_Magasin = value; } }
    }

    #endregion

    #region CritMod

    public class PCritMods : TClassWrites<PCritMod> {}

    /// <summary>
    /// Criteria record that owns the articles created for it; GenerationInstruction adds each new
    /// article through Articles.
    /// </summary>
    public class PCritMod : ACritmod
    {
        #region Proprietes

        public RArticles Articles { get { return _Articles; } }
     
        #endregion

        #region Membres

        internal RArticles _Articles = new RArticles();
 
        #endregion


        /// <summary>
        /// Only a new record gets an insert: when IsCreateInstruction holds and No_Interne is
        /// empty, it builds an InstInsNotExist from the fields gathered by AutoFields and keeps it
        /// as _Instruction. It returns that instruction and passes the insert's nested instruction
        /// list to OnInstructionsRenderer and InsertList.
        /// </summary>
        public override Instructions InstructionWrite()
        {
            AutoClean();
            Instructions Retour = new Instructions();
            if (IsCreateInstruction())
            {
                
                Fields AField = new Fields();
                AutoFields(AField);
                Instruction inst = null;
                if (No_Interne.Length == 0)
                {
                    inst = new InstInsNotExist(GetNameTable(), AField, _AutoCalCul);
                    _Instruction = inst;
                    Retour.Add(inst);
                    OnInstructionsRenderer(inst.Instructions);
                    InsertList(inst.Instructions);
                }
                else
                {
                    
                    // A record that already has an internal number produces no insert of its own;
                    // the still empty result list goes through the same hooks, so anything
                    // returned comes from them.
                    OnInstructionsRenderer(Retour);
                    InsertList(Retour);
                }
            }
            else
            {
                
                OnInstructionsRenderer(Retour);
                InsertList(Retour);
            }            
            return Retour;
        }
    }
    #endregion

    #region Entmvt
    
    /// <summary>
    /// Collection of movement headers whose write also chains together the inserts of headers that
    /// have no Entmulti.
    /// </summary>
    public class PEntMvts :  TClassWrites<PEntMvt> 
    {
        public override Instructions InstructionWrite()
        {
            Instructions Retour = new Instructions();
            Retour.Add(base.InstructionWrite());
            // Headers that produced an InstructionInsert and have a null or empty Entmulti are
            // chained after the base write. The first becomes Prec, and each later one's IdAuto
            // from its auto-calculation at index 1 is added to the Liens of Prec's own index 1.
            // With qualifying headers A, B and C, A's list receives the ids of B and C; headers
            // with an Entmulti are left out.
            InstructionInsert Prec = null;
            foreach (PEntMvt PEntmvt in this)
            {
                if ( PEntmvt.Instruction != null && PEntmvt.Instruction is InstructionInsert)
                {
                    if (PEntmvt.Entmulti == null || PEntmvt.Entmulti == "")
                    {
                        if (Prec == null) { Prec = (PEntmvt.Instruction as InstructionInsert); }
                        else { Prec.AutoCalCuls[1].Liens.Add((PEntmvt.Instruction as InstructionInsert).AutoCalCuls[1].IdAuto); }
                    }
                }
            }
            return Retour;
        }

        /// <summary>
        /// Loads every header that shares the entmulti of the header numbered No_Entmvt, through
        /// the subquery in the filter; single quotes are doubled, and a null number gives an empty
        /// literal.
        /// </summary>
        public static PEntMvts CreateOnNo_EntMvt(String No_Entmvt, SQLDirectReader Source)
        {
            PEntMvts Retour = new PEntMvts();
            Retour.Traitment = Source;
            Retour.Read(String.Format("entmvt.entmulti IN (SELECT entmulti FROM entmvt WHERE no_entmvt = '{0}')", No_Entmvt == null ? null : No_Entmvt.Replace("'", "''")));
            return Retour;
        }

    }

    public class PEntMvt : AEntMvt { }


    #endregion

    #region PModele

    /// <summary>
    /// Model record that owns its criteria record; its write follows the same rule as PCritMod,
    /// with an InstInsNotExist only for a record without an internal number.
    /// </summary>
    public class PModele : AModele 
    {
        #region Proprietes

        public PCritMod CritMod { get { return _CritMod; } }

        #endregion

        #region Membres
      
        private PCritMod _CritMod = new PCritMod();

        #endregion

        #region Instructions


        public override Instructions InstructionWrite()
        {
            AutoClean();
            Instructions Retour = new Instructions();
            if (IsCreateInstruction())
            {

                Fields AField = new Fields();
                AutoFields(AField);
                Instruction inst = null;
                if (No_Interne.Length == 0)
                {
                    inst = new InstInsNotExist(GetNameTable(), AField, _AutoCalCul);
                    _Instruction = inst;
                    Retour.Add(inst);
                    OnInstructionsRenderer(inst.Instructions);
                    InsertList(inst.Instructions);
                }
                else
                {

                    OnInstructionsRenderer(Retour);
                    InsertList(Retour);
                }
            }
            else
            {

                OnInstructionsRenderer(Retour);
                InsertList(Retour);
            }  
            return Retour;
        }
        #endregion
    }
    #endregion

    #region TLotComposant

    public class TLotComposants : TClassWrites<TLotComposant> { }

    /// <summary>
    /// Component of a lot price: a criteria, a size and the quantity used, tied to a TLotPrix
    /// through No_LotPrix. Each setter raises _Modifier only on an actual change.
    /// </summary>
    public class TLotComposant : TClassWrite
    {
        internal String _I_No_LotComposant = "";
        internal String _C_No_LotPrix;
        internal String _C_No_CritMod;
        /// <summary>
        /// Defaults to the same %nil% value that GenerationInstruction gives to No_SequencePhoto
        /// and No_Fournisseur.
        /// </summary>
        internal String _C_No_LibTaille = "%nil%";
        internal int _C_Qte;

        #region Proprietes

        public string No_LotPrix { get { return _C_No_LotPrix; } set { if (_C_No_LotPrix != value) { _Modifier = true; _C_No_LotPrix = value; } } }
        public String No_CritMod { get { return _C_No_CritMod; } set { if (No_CritMod != value) { _Modifier = true; _C_No_CritMod = value; } } }
        public String No_LibTaille { get { return _C_No_LibTaille; } set { if (_C_No_LibTaille != value) { _Modifier = true; _C_No_LibTaille = value; } } }
        public int Qte { get { return _C_Qte; } set { if (_C_Qte != value) { _Modifier = true; _C_Qte = value; } } }

        #endregion


        #region Methodes
        /// <summary>
        /// Sets the internal number without raising _Modifier; GenerationInstruction passes an
        /// empty string when no number is known for the store and size.
        /// </summary>
        public void SetNoInterne(String No_Interne)
        {
            _I_No_LotComposant = No_Interne;
        }

        #endregion

    }
    #endregion

    #region TLotPlan

    /// <summary>
    /// Lot plan heading its lots, with its stores, plus the Collection and Entmulti copied onto the
    /// movement headers it creates.
    /// </summary>
    public class TLotPlan : TClassWrite
    {
        #region Membres
        internal String _I_No_LotPlan = "";
        internal int _C_Maj;
        internal DateTime _C_DateDebut = DateTime.MinValue;
        internal DateTime _C_DateFin = DateTime.MinValue;
        internal String _C_Libelle = "";
        public String No_Collection = "";
        public String Entmulti = "";
        private TLotPlanMagasins _LotPlanMagasins = new TLotPlanMagasins();
        #endregion

        #region Proprietes

        public TLotPlanMagasins LotPlanMagasins { get { return _LotPlanMagasins; } }
        /// <summary>
        /// Stored as an int and exposed as RepCommon.OpMaj; the setter compares the int values.
        /// </summary>
        public RepCommon.OpMaj Maj { get { return (RepCommon.OpMaj)_C_Maj; } set { if (_C_Maj != (int)value) { _C_Maj = (int)value; _Modifier = true; } } }
        public System.DateTime DateDebut { get { return _C_DateDebut; } set { if (_C_DateDebut != value) { _C_DateDebut = value; _Modifier = true; } } }
        public System.DateTime DateFin { get { return _C_DateFin; } set { if (_C_DateFin != value) { _C_DateFin = value; _Modifier = true; } } }
        public String Libelle { get { return _C_Libelle; } set { if (_C_Libelle != value) { _C_Libelle = value; _Modifier = true; } } }
        #endregion

        /// <summary>
        /// When the plan has an internal number and _LotPlanMagasins.IsCreateInstruction() is true,
        /// it first emits a delete of every LotPlanMagasin row linked by No_LotPlan, then the
        /// plan's own write. Each TLotPlanMagasin always emits an insert, so the links are
        /// rewritten rather than duplicated.
        /// </summary>
        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            RepGestionBase.Replication.Instructions Retour = new RepGestionBase.Replication.Instructions();
            if (_I_No_LotPlan.Length != 0 && _LotPlanMagasins.IsCreateInstruction())
            {
                Retour.Add(new RepGestionBase.Replication.InstDeleteLien("LotPlanMagasin", _I_No_LotPlan, "No_LotPlan"));
            }
            Retour.Add(base.InstructionWrite());
            return Retour;
        }

        #region Static

        /// <summary>
        /// Loads the plan whose no_lotplan equals the given number, with single quotes doubled; a
        /// null number becomes an empty literal.
        /// </summary>
        public static TLotPlan CreateLotPlan (String No_LotPlan, SQLDirectReader Source)
        {
            TLotPlan Retour = new TLotPlan();
            Retour.Traitment = Source;

            Retour.Read("lotplan.no_lotplan = '" + (No_LotPlan == null ? "" : No_LotPlan.Replace("'", "''")) + "'");
            return Retour;
        }
        #endregion

        public void SetNoInterne(String No_Interne)
        {
            _I_No_LotPlan = No_Interne;
        }

        #region Gestion Instructions

        /// <summary>
        /// Turns the entered rows into lots and returns the instructions to run. ListSaisieQte
        /// holds rows carrying a store, a size and component articles, and DicSaisieQte holds price
        /// and quantity input keyed store-quantity-size. DicEnt maps a store to its movement header
        /// and EntMvts collects those headers; both are filled in place, so the caller sees new
        /// headers. Quantitatif switches to quantity lots, whose model codes get a -x suffix.
        /// </summary>
        public RepGestionBase.Replication.Instructions GenerationInstruction(DesignProgress.Traitment Source, List <DonneeSaisieQte> ListSaisieQte, Dictionary <String,DonneeSaisieLot> DicSaisieQte, Dictionary <String ,PEntMvt> DicEnt, PEntMvts EntMvts, Boolean Quantitatif)
        {
            // Tax lists cached per tax group and store, so each pair is read from the database
            // only once per call.
            Dictionary<string, LTaxes> dicTaxe = new Dictionary<string, LTaxes>(); 
            RepGestionBase.Replication.Instructions Retour = new RepGestionBase.Replication.Instructions();
            List<int> ListQte = new List<int>();
            // One lot per distinct lot quantity, built on first use; a quantity whose rows are all
            // skipped stays null and is ignored at the end.
            Dictionary <int,TLot> DicLot = new Dictionary <int,TLot>();
            Dictionary<int, String> DicNo_Lot = new Dictionary<int, string>();

            // Collects the distinct quantities in first-seen order and, per quantity, the first
            // non-empty lot number; input quantities 3, 2, 3 give ListQte [3, 2].
            foreach (DonneeSaisieLot DSL in DicSaisieQte.Values)
            {
                if (!DicLot.ContainsKey (DSL.QteLot)) { DicLot.Add(DSL.QteLot, null); ListQte.Add(DSL.QteLot); }
                if ( DSL.No_Lot != "" && !DicNo_Lot.ContainsKey (DSL.QteLot))
                {
                    DicNo_Lot.Add(DSL.QteLot, DSL.No_Lot);
                }
            }
            // Column description of modele.code_modele; its Taille caps the length of the
            // generated model code.
            RepCommon.DescriptionChamp DescriptiionTaille = LienSGBDM.SGBDM.ListeConnexions.BaseSchema.ReturnObject("modele").Champs.ReturnObject("code_modele");
            foreach (DonneeSaisieQte DSQ in ListSaisieQte)
            {
                foreach(int i in ListQte)
                {
                    // Store M1, quantity 3 and size 38 give the key "M1-3-38", matching the keys
                    // of DicSaisieQte.
                    String Key = String.Format("{0}-{1}-{2}", DSQ.No_Magasin, i, DSQ.No_LibTaille);
                    // Together with the next test, this handles only quantities of 2 or more in
                    // quantitative mode and quantities of 1 or more otherwise; 0 and negative
                    // quantities are never handled.
                    if (DicSaisieQte.ContainsKey(Key) && !( i <= 1 & Quantitatif))
                    {
                        if (i >= 1 || Quantitatif)
                        {
                            DonneeSaisieLot DSL = DicSaisieQte[Key];
                            /* On vérifie que les prix ont changé, on à le droit de changer la qunatité en gardant les mêmes prix */
                            if (!(DSL.NewPv == DSL.Pv && DSL.NewQte - DSL.Qte == 0))
                            {

                                // A row whose new price is 0 gets nothing: no article, lot price,
                                // lot or movement.
                                if (DSL.NewPv != 0 )
                                {
                                    // Rows of the same quantity take the lot number found first,
                                    // so they all point at one lot.
                                    if (DicNo_Lot.ContainsKey(i)) { DSL.No_Lot = DicNo_Lot[i]; }
                                    /* creation de l'article */
                                    RArticle NewArticle = new RArticle();
                                    NewArticle.No_LibTaille = DSQ.No_LibTaille;
                                    NewArticle.No_Magasin = DSL.No_Magasin;
                                    NewArticle.No_Critmod = DSL.No_Critmod;
                                    NewArticle.PA_HC = DSL.Pa_HC;
                                    NewArticle.PA = DSL.Pamp;
                                    NewArticle.PVA = DSL.Pv;
                                    NewArticle.SetNoArticle(DSL.No_Article);
                                    NewArticle.ForceNew();
                                    /* Creation des prix de l'article */
                                    TLotPrix LotPrix = new TLotPrix();
                                    foreach (DonneeArticle DA in DSQ.DonneeArticle)
                                    {
                                        // One component per article that makes up the row; an
                                        // existing component number is looked up by that article's
                                        // store and size.
                                        TLotComposant Composant = new TLotComposant ();
                                        Composant.No_CritMod = DA.No_CritMod;
                                        Composant.No_LibTaille = DA.No_LibTaille;
                                        Composant.No_LotPrix = DSL.No_LotPrix;
                                        Composant.Qte = DA.Qte;
                                        String keyDicComp = String.Format ("{0}-{1}", DA.No_Magasin, DA.No_LibTaille);
                                        if (DSL.DicNo_LotComposant.ContainsKey(keyDicComp))
                                        {
                                            Composant.SetNoInterne(DSL.DicNo_LotComposant[keyDicComp]);
                                        }
                                        else { Composant.SetNoInterne(""); }
                                        LotPrix.LotComposants.Add(Composant);
                                    }
                                    LotPrix.No_Article = DSL.No_Article;
                                    LotPrix.No_Lot = DSL.No_Lot;
                                    LotPrix.Pv = DSL.Pv;
                                    LotPrix.SetNoInterne(DSL.No_LotPrix);
                                    LotPrix.Article = NewArticle;
                                    
                                    // Only the first qualifying row of quantity i builds the lot;
                                    // later rows of that quantity, in any store or size, reuse it
                                    // and only add prices, articles and movements.
                                    if (DicLot[i] == null)
                                    {
                                        TLot NewLot = new TLot();
                                        NewLot.Modele.CritMod.No_Collection = DSQ.No_Collection;
                                        NewLot.Modele.CritMod.No_Modele = DSL.No_Modele;
                                        NewLot.Modele.CritMod.No_Niveau1 = DSQ.No_Niveau1;
                                        NewLot.Modele.CritMod.No_Niveau2 = DSQ.No_Niveau2;
                                        NewLot.Modele.CritMod.No_Niveau3 = DSQ.No_Niveau3;
                                        NewLot.Modele.CritMod.No_Niveau4 = DSQ.No_Niveau4;
                                        NewLot.Modele.CritMod.No_Saison = DSQ.No_Saison;
                                        NewLot.Modele.CritMod.No_SequencePhoto = "%nil%";
                                        NewLot.Modele.CritMod.Pm = DSQ.Pm;
                                        NewLot.Modele.CritMod.Libelle = DSQ.LibelleCrit;
                                        NewLot.Modele.CritMod.SetNoInterne(DSL.No_Critmod);


                                        if (Quantitatif)
                                        {
                                            // Lower-cases the code cut to Taille minus 3
                                            // characters and appends -x and the quantity, leaving
                                            // three characters for that suffix. Code "Robe",
                                            // Taille 20 and i = 3 give "robe-x3".
                                            NewLot.Modele.Code_Modele = String.Format("{0}-x{1}", DSQ.Code_Modele.Substring(0, Math.Min(DSQ.Code_Modele.Length, Convert.ToInt32(DescriptiionTaille.Taille) - 3)).ToLower(), i);
                                        }
                                        else
                                        {
                                            // Otherwise the trimmed code, cut to Taille and
                                            // lower-cased.
                                            NewLot.Modele.Code_Modele = DSQ.Code_Modele.Trim().Substring(0, Math.Min(DSQ.Code_Modele.Trim().Length, Convert.ToInt32(DescriptiionTaille.Taille))).ToLower();
                                        }
                                        NewLot.Modele.Libelle = DSQ.LibelleModele;
                                        NewLot.Modele.No_Categorie1 = DSQ.No_Categorie1;
                                        NewLot.Modele.No_Categorie2 = DSQ.No_Categorie2;
                                        NewLot.Modele.No_Categorie3 = DSQ.No_Categorie3;
                                        NewLot.Modele.No_Categorie4 = DSQ.No_Categorie4;
                                        NewLot.Modele.No_Etiquette = DSQ.No_Etiquette;
                                        NewLot.Modele.No_Grille_Taille = DSQ.No_Grille_Taille;
                                        NewLot.Modele.No_Groupe_Taxe = DSQ.No_Groupe_Taxe;
                                        NewLot.Modele.No_Marque = DSQ.No_Marque;
                                        NewLot.Modele.No_Sous_Famille = DSQ.No_Sous_famille;
                                        NewLot.Modele.SetNoInterne(DSL.No_Modele);
                                        NewLot.Modele.TypeModeles = RepCommon.TypeModeles.Flat;
                                        NewLot.Modele.ForceNew();
                                        NewLot.No_CritMod = DSL.No_Critmod;
                                        // The lot takes this plan's internal number, which is
                                        // empty when the plan has none.
                                        NewLot.No_LotPlan = _I_No_LotPlan;
                                        NewLot.Qte = i;
                                        NewLot.SetNoInterne(DSL.No_Lot);
                                        NewLot.ForceNew();
                                        DicLot[i] = NewLot;
                                    }
                                    /* Ajout des mouvements de stock */
                                    if (DSL.NewQte != DSL.Qte)
                                    {
                                        // Headers are made once per store and shared across all
                                        // lots through DicEnt; since the caller supplies that
                                        // dictionary, a header already in it is reused.
                                        if (!DicEnt.ContainsKey(DSQ.No_Magasin))
                                        {
                                            /* Ajout des entêtes de mouvement */
                                            PEntMvt EntMvtDest = new PEntMvt();
                                            EntMvtDest.No_Fournisseur = "%nil%";
                                            EntMvtDest.No_Collection = No_Collection;
                                            EntMvtDest.Coef_Pa = 1;
                                            EntMvtDest.Date_Ent = DateTime.Today.Date;
                                            EntMvtDest.Flag_Type = RepCommon.TypeMvt.TransfertLotDest;
                                            EntMvtDest.Entmulti = Entmulti;
                                            EntMvtDest.MAJ = -1;
                                            EntMvtDest.No_Magasin = DSQ.No_Magasin;
                                            EntMvtDest.Libelle = LoadResources.LoadPack.Translate("Transfert du stock des modèles dans les lots");
                                            EntMvts.Add(EntMvtDest);
                                            DicEnt.Add(DSQ.No_Magasin, EntMvtDest);
                                        }
                                        // Chaque lot porte l'entête de son magasin, même créé pour un lot précédent.
                                        if (!DicLot[i].EntMvts.ContainsKey(DSQ.No_Magasin))
                                            DicLot[i].EntMvts.Add(DSQ.No_Magasin, DicEnt[DSQ.No_Magasin]);
                                        // One credit line per store and lot receives the lots
                                        // entered; debit lines are one per store and component
                                        // criteria, keyed "store-criteria".
                                        if (!DicLot[i]._DicMvtCredits.ContainsKey(DSQ.No_Magasin))
                                        {
                                            PLigMvt LigMvtCred = new PLigMvt();
                                            LigMvtCred.No_Magasin = DSQ.No_Magasin;
                                            LigMvtCred.No_Critmod = DSL.No_Critmod;                                          
                                            LigMvtCred.No_Entmvt = DicEnt[DSQ.No_Magasin].No_Interne;                                          
                                            DicLot[i]._DicMvtCredits.Add(DSQ.No_Magasin, LigMvtCred);
                                            DicLot[i].LigMvtCredits.Add(LigMvtCred);
                                        }

                                        foreach(DonneeArticle DA in DSQ.DonneeArticle)
                                        {
                                            String Key2 = String.Format("{0}-{1}", DSQ.No_Magasin, DA.No_CritMod);
                                            if (!DicLot[i]._DicMvtDebs.ContainsKey(Key2)) 
                                            {
                                                PLigMvt LigMvtDeb = new PLigMvt();
                                                LigMvtDeb.No_Magasin = DSQ.No_Magasin;
                                                LigMvtDeb.No_Critmod = DA.No_CritMod;
                                                LigMvtDeb.No_Entmvt = DicEnt[DSQ.No_Magasin].No_Interne;
                                                DicLot[i]._DicMvtDebs.Add(Key2, LigMvtDeb);
                                                DicLot[i].LigMvtDebs.Add(LigMvtDeb);
                                            }
                                        }
                                        foreach (DonneeArticle Daa in DSQ.DonneeArticle)
                                        {
                                            /* Ecriture des articles */
                                            String Key2 = String.Format("{0}-{1}", DSQ.No_Magasin, Daa.No_CritMod);
                                            TDetMvt DetMvt = new TDetMvt();
                                            DetMvt.No_Article = Daa.No_Article;
                                            DetMvt.No_LibTaille = Daa.No_LibTaille;
                                            DetMvt.PA = Daa.Pa;
                                            DetMvt.PA_HC = Daa.Pa_HC;
                                            // Components leave stock as the change in lot count
                                            // times the component quantity times the lot size,
                                            // negated. NewQte 5, Qte 2, component Qte 1 and i = 3
                                            // give -((5 - 2) * 1) * 3 = -9.
                                            DetMvt.Qt_Liv = - ((DSL.NewQte - DSL.Qte) * Daa.Qte) * i;
                                            DetMvt.PV = Daa.Pv;
                                            /* Récupération des taxes */
                                            String keytaxe = String.Format("{0}-{1}", DSQ.No_Groupe_Taxe, DSQ.No_Magasin);
                                            // The tax read uses the group, the store and the
                                            // header's Date_Ent. dicTaxe[keytaxe] is read right
                                            // after Execute, so if the handler did not fill it,
                                            // that lookup throws.
                                            if (!dicTaxe.ContainsKey(keytaxe))
                                            {
                                                SQLDirectReader sdr = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                                                sdr.RawTraitement += new SQLDirectReader.RawTraitementEventHandler((SQLDirectReader Reader) =>
                                                {
                                                    LGroupe_Taxe Taxew = LGroupe_Taxe.CreateOnGroupe_Taxe(DSQ.No_Groupe_Taxe, DicEnt[DSQ.No_Magasin].Date_Ent, DSQ.No_Magasin, Reader);
                                                    dicTaxe.Add(keytaxe, Taxew.Taxes);

                                                });
                                                sdr.Execute(Source);
                                            }
                                            DetMvt.SetTaxes(dicTaxe[keytaxe]);
                                            // Goes to the debit line for this store and criteria,
                                            // which the previous loop ensured exists.
                                            DicLot[i]._DicMvtDebs[Key2].DetMvts.Add(DetMvt);
                                        }
                                        /* quntité du lot destination */

                                        TDetMvt DetMvtDest = new TDetMvt();
                                        // Credit detail: the lot article receives the change in
                                        // lot count, NewQte - Qte, at the new price. With 5 and 2
                                        // that is 3 lots, which balances the -9 components for
                                        // lots of 3.
                                        DetMvtDest.No_Article = DSL.No_Article;
                                        DetMvtDest.No_LibTaille = DSQ.No_LibTaille;
                                        // Purchase prices are recomputed by BrowseSaisieQte for
                                        // this row, quantity and mode.
                                        DetMvtDest.PA_HC = BrowseSaisieQte.CalculQtePa_HC(DSQ, i, Quantitatif);   
                                        DetMvtDest.PA = BrowseSaisieQte.CalculQtePamp(DSQ, i, Quantitatif);    
                                        DetMvtDest.Qt_Liv = (DSL.NewQte - DSL.Qte);
                                        DetMvtDest.PV = DSL.NewPv;

                                        /* Récupération des taxes */
                                        String keytaxe2 = String.Format("{0}-{1}", DSQ.No_Groupe_Taxe, DSQ.No_Magasin);
                                        // The key equals keytaxe from the loop above, so once that
                                        // loop has run for any component, the cache already holds
                                        // it.
                                        if (!dicTaxe.ContainsKey(keytaxe2))
                                        {
                                            SQLDirectReader sdr = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                                            sdr.RawTraitement += new SQLDirectReader.RawTraitementEventHandler((SQLDirectReader Reader) =>
                                            {
                                                LGroupe_Taxe Taxew = LGroupe_Taxe.CreateOnGroupe_Taxe(DSQ.No_Groupe_Taxe, DicEnt[DSQ.No_Magasin].Date_Ent, DSQ.No_Magasin, Reader);
                                                dicTaxe.Add(keytaxe2, Taxew.Taxes);

                                            });
                                            sdr.Execute(Source);
                                        }
                                        DetMvtDest.SetTaxes(dicTaxe[keytaxe2]);

                                        DetMvtDest.SetArticle(NewArticle);
                                        DicLot[i]._DicMvtCredits[DSQ.No_Magasin].DetMvts.Add(DetMvtDest);
                                    }
                                    // Price and article are attached even when the quantity did
                                    // not change, so a price-only change still reaches the lot.
                                    DicLot[i].LotPrixs.Add(LotPrix);
                                    DicLot[i].Modele.CritMod.Articles.Add(NewArticle);

                                    /* Mise a jour de la source */
                                    LotPrix.Pv = DSL.NewPv;
                                    // After the movements are built, the lot price and article
                                    // take the new sale price and the purchase prices for this
                                    // quantity, so the written objects carry the new values.
                                    NewArticle.PVA = DSL.NewPv;
                                    NewArticle.PA_HC = BrowseSaisieQte.CalculQtePa_HC(DSQ, i, Quantitatif);
                                    NewArticle.PA = BrowseSaisieQte.CalculQtePamp(DSQ, i, Quantitatif);
                                }
                            }
                        }
                    }
                }
            }


            // Simul orders the write: movement headers first, then the plan, then, for a plan with
            // an internal number, the lots.
            Instructions Simul = new Instructions();
            Simul.Add(EntMvts.InstructionWrite());
            Simul.Add(InstructionWrite());
            bool ajout = false;
            // Lots come out in the order their quantities were first seen; ajout records whether
            // any lot produced instructions.
            foreach (TLot ALot in DicLot.Values)
            {
                if (ALot != null)
                {
                    Instructions Inst = ALot.InstructionWrite();
                    ajout = ajout || Inst.Count != 0;
                    Retour.Add(Inst);
                }
            }
            // With an internal number, the lot instructions follow the plan at top level;
            // otherwise they are nested in the plan's own Instruction, read after the plan's
            // InstructionWrite above.
            if (_I_No_LotPlan != "") 
            { 
                Simul.Add(Retour); 
            }
            else 
            { 
                Instruction.Instructions.Add(Retour); 
            }

            // Returns an empty list when a plan without an internal number got no lot instruction,
            // or when nothing was produced; either way, headers added to EntMvts and DicEnt stay
            // in the caller's collections.
            if ((_I_No_LotPlan == "" && !ajout) || Simul.Count == 0)
            {
                return new RepGestionBase.Replication.Instructions();
            }
            else
            {
                return Simul;
            }
        }
        #endregion

    }

    #endregion

    #region TLotPlanMagasin

    public class TLotPlanMagasins : TClassWrites<TLotPlanMagasin>
    {
        /// <summary>
        /// Store numbers of the plan's stores in collection order, with duplicates kept.
        /// </summary>
        public List <String> GetListMagasin ()
        {
            List<String> list = new List<string>();
            foreach (TLotPlanMagasin Lpm in this)
            {
                list.Add(Lpm._I_No_Magasin);
            }
            return list;
        }

    }

    /// <summary>
    /// Link row between a lot plan and one store.
    /// </summary>
    public class TLotPlanMagasin : TClassWrite
    {
        internal String _C_No_LotPlan = "";
        internal String _I_No_Magasin = "";

        public TLotPlanMagasin()
        {
        }

        public TLotPlanMagasin(String No_LotPlan, String No_Magasin)
        {
            _C_No_LotPlan = No_LotPlan;
            _I_No_Magasin = No_Magasin;
        }

        #region Proprietes

        public String No_Magasin { get { return _I_No_Magasin; } set { if (_I_No_Magasin != value) { _I_No_Magasin = value; _Modifier = true; } } }
        #endregion

        #region Methodes
        /// <summary>
        /// Always emits one InstInsLien on lotplanmagasin with the plan and store numbers, whether
        /// or not anything changed, and keeps it as _Instruction.
        /// </summary>
        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            RepGestionBase.Replication.Instructions Retour = new RepGestionBase.Replication.Instructions();
            _Instruction = new RepGestionBase.Replication.InstInsLien("lotplanmagasin",
                                new RepGestionBase.Replication.Field [] { new RepGestionBase.Replication.Field("no_lotplan", _C_No_LotPlan),
                                                                    new RepGestionBase.Replication.Field("no_magasin", _I_No_Magasin)});
            Retour.Add(_Instruction);
            return Retour;
        }
        #endregion
    }

    #endregion

    #region TLotPrix

    public class TLotPrixs : TClassWrites<TLotPrix> { }

    /// <summary>
    /// Price of an article inside a lot, with the components that make it up.
    /// </summary>
    public class TLotPrix : TClassWrite
    {
        internal String _I_No_LotPrix = "";
        internal String _C_No_Lot;
        internal String _C_No_Article;
        private TLotComposants _LotComposants = new TLotComposants();
        internal decimal _C_Pv;

        #region Proprietes

        public string No_Lot { get { return _C_No_Lot; } set { if (_C_No_Lot != value) { _Modifier = true; _C_No_Lot = value; } } }
        public string No_Article { get { return _C_No_Article; } set { if (_C_No_Article != value) { _Modifier = true; _C_No_Article = value; } } }
        public decimal Pv { get { return _C_Pv; } set { if (_C_Pv != value) { _Modifier = true; _C_Pv = value; } } }

        /// <summary>
        /// Marked NonWrited; the article is tied to this price through its instruction's Liens in
        /// InstructionWrite.
        /// </summary>
        [NonWrited]
        private RArticle _Article;
        public RArticle Article { get { return _Article; } set { _Article = value; } }

        public TLotComposants LotComposants { get { return _LotComposants; } }

        #endregion

        #region Methodes

        public void SetNoInterne(String No_Interne)
        {
            _I_No_LotPrix = No_Interne;
        }

        /// <summary>
        /// Writes the price first, then adds this price's instruction id to the article
        /// instruction's Liens; an article with no instruction gets no link.
        /// </summary>
        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            Instructions Retour = new Instructions();
            Retour.Add(base.InstructionWrite());
            if (_Article != null && _Article.Instruction != null )
            {
                _Article.Instruction.Liens.Add(Instruction.IdInsttruction);
            }
            return Retour;
        }

        #endregion
    }

    #endregion



}
