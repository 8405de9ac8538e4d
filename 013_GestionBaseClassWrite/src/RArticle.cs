using System;
using System.Collections.Generic;
using GestionBase.ClassWrite.Jointures;
using GestionBase.ClassWrite.StuctureTable;
using TemplateObjet;
using RepGestionSQL;

using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    #region RArticles

    public class RArticles : TClassWrites<RArticle>
    {
    }
    #endregion

    #region RArticle
    /// <summary>
    /// Représente un article avec le minimum de champs indispensable pour la réception
    /// </summary>
    public class RArticle : TClassWrite
    {
        #region Variables

        #region Intefaces
        public bool Transfert = false;
        #endregion

        #region Référentiel internes
        internal string _C_No_Critmod               = "";
        internal string _C_No_Magasin               = "";
        internal string _C_No_LibTaille             = "";
        internal decimal _C_PA_HC                   = 0;
        internal decimal _C_PA                      = 0;
        internal decimal _C_PAMP                    = 0;
        internal int _C_QSM                         = 0;
        internal string _I_No_Article               = "";
        internal decimal _C_PVA                     = 0;

        /// <summary>
        /// Both default to true, so pamp and qsm are dropped from the written fields unless a
        /// caller turns these off. Setting PAMP or QSM alone is not enough to write them.
        /// </summary>
        public bool PasDePAMP                       = true;
        public bool PasDeQSM                        = true; 
        #endregion

        #region Accesseurs

        public decimal PVA
        {
            get { return _C_PVA; }
            set
            {
                if (_C_PVA != value)
                {
                    _C_PVA = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Répésente le numero interne de libtaille associé
        /// </summary>
        public string No_LibTaille
        {
            get { return _C_No_LibTaille; }
            set
            {
                if (_C_No_LibTaille != value)
                {
                    _C_No_LibTaille = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente le numero interne du magasin associé
        /// </summary>
        public string No_Magasin
        {
            get { return _C_No_Magasin; }
            set
            {
                if (_C_No_Magasin != value)
                {
                    _C_No_Magasin = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente le numero interne du critmod associé
        /// </summary>
        public string No_Critmod
        {
            get { return _C_No_Critmod; }
            set
            {
                // Stored in lower case. A null value throws.
                if (_C_No_Critmod != value.ToLower())
                {
                    _C_No_Critmod = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente le prix président hors taxe
        /// </summary>
        public decimal PA_HC
        {
            get { return _C_PA_HC; }
            set
            {
                if (_C_PA_HC != value)
                {
                    _C_PA_HC = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente le prix moyen pondéré
        /// </summary>
        public decimal PAMP
        {
            get { return _C_PAMP; }
            set
            {
                if (_C_PAMP != value)
                {
                    _C_PAMP = value;
                    _Modifier = true;
                }
            }
        }
        /// <summary>
        /// Représente la commande minimum de l'article
        /// </summary>
        public int QSM
        {
            get { return _C_QSM; }
            set
            {
                if (_C_QSM != value)
                {
                    _C_QSM = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente le prix président taxe comprise
        /// </summary>
        public decimal PA
        {
            get { return _C_PA; }
            set
            {
                if (_C_PA != value)
                {
                    _C_PA = value;
                    _Modifier = true;
                }
            }
        }
        #endregion
        #endregion

        #region Méthodes

        /// <summary>
        /// Spécifie le numero interne de l'article, attention à ne pas lui mettre un bizarre faire attention à votre initialisation !!!
        /// </summary>
        /// <param name="No_Article">Numéro Interne.</param>
        public void SetNoArticle(string No_Article)
        {
            // Also clears _Modifier, so property changes made before this call no longer count.
            // Set the number first, then the values to write.
            _I_No_Article = No_Article;
            _Modifier = false;
        }

        /// <summary>
        /// Writes only when IsCreateInstruction allows it. Otherwise only the handler and subclass
        /// extras are emitted, at the top level.
        /// </summary>
        public override Instructions InstructionWrite()
        {
            AutoClean();
            Instructions Res = new Instructions();
            if (IsCreateInstruction())
            {
                RepGestionBase.Replication.Fields Fields = new RepGestionBase.Replication.Fields();
                AutoFields(Fields);
                // Removal is by field name after AutoFields; a missing field is ignored.
                if (PasDePAMP)
                {
                    Field Field = Fields.ReturnObject("pamp");
                    if(Field !=null)
                        Fields.Remove(Field);
                }
                if (PasDeQSM)
                {
                    Field Field = Fields.ReturnObject("qsm");
                    if(Field !=null)
                        Fields.Remove(Field);
                }

                Instruction Inst = null;
                //Vérification de l'update
                if(No_Interne.Length != 0)
                    Fields.Add(new RepGestionBase.Replication.Field(_ListChamps[0].Name, No_Interne));
                Inst = new RepGestionBase.Replication.InstArticle(Fields);
                _Instruction = Inst;
                Res.Add(Inst);
                OnInstructionsRenderer(Inst.Instructions);
                InsertList(Inst.Instructions); //Insertion d'eventuelle instructions par héritage ou message
            }
            else
            {
                OnInstructionsRenderer(Res);
                InsertList(Res);
            }
            return Res;
        }
        #endregion
    }
    #endregion

    #region RDetMvts

    public class RDetMvts : TClassWrites<RDetMvt>
    {
    }
    #endregion

    #region RDetMvt

    /// <summary>
    /// Detail row of a movement line: quantity, prices and taxes for one article, with an optional
    /// article and currency row written alongside it.
    /// </summary>
    public class RDetMvt : TClassWrite
    {
        #region Variables

        #region référentiel internes
        internal string _I_No_DetMvt    =   "";
        internal string _C_No_LigMvt    =   "";
        internal string _C_No_Article   =   "";
        internal int _C_Qt_Liv          =   0;
        internal decimal _C_PA_HC       =   0;
        internal decimal _C_PA          =   0;
        internal decimal _C_PV          =   0;
        internal decimal _C_PA_HC2      =   0;
        internal decimal _C_PA2         =   0;
        internal decimal _C_PV2         =   0;
        internal decimal _C_Taxe1       =   0;
        internal decimal _C_Taxe2       =   0;
        /// <summary>
        /// The metrics default to 1 and are used as divisors in VenteToAchat and AchatToVente. A
        /// value of zero makes those conversions throw DivideByZeroException.
        /// </summary>
        internal int _C_MetriqueQte     =   1;
        internal int _C_MetriquePv      =   1;
        private string _No_LibTaille    =   "";

        /// <summary>
        /// Excluded from column reading and writing. These related objects are written through
        /// InstructionWrite instead.
        /// </summary>
        [NonReaded]
        [NonWrited]
        private TPaMonnaies _PaMonnaies;
        [NonReaded]
        [NonWrited]
        internal RArticle _Article;
        #endregion

        #region Interfaces
        /// <summary>
        /// The setters of these values never mark the line modified.
        /// </summary>
        private string _No_DetCde       =   "";
        private bool _Reliquat          =   true;
        private int _QteModif           = 0;
        private decimal _PaModif        ;
        #endregion
        #endregion

        #region Propriétés

        /// <summary>
        /// Représente la métrique de qté de l'article indispensable en calcul
        /// </summary>
        public int MetriqueQte
        {
            get { return _C_MetriqueQte; }
            set
            {
                if (_C_MetriqueQte != value)
                {
                    _C_MetriqueQte = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente la métrique des qtés en prix de vente
        /// </summary>
        public int MetriquePv
        {
            get { return _C_MetriquePv; }
            set
            {
                if (_C_MetriquePv != value)
                {
                    _C_MetriquePv = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente les monnaies associées
        /// </summary>
        public TPaMonnaies PaMonnaies
        {
            get { return _PaMonnaies; }
            set { _PaMonnaies = value; }
        }

        /// <summary>
        /// Spécifie si l'ancien mouvement doit être transformé en reliquat lors de l'effacement (interface)
        /// </summary>
        public bool Reliquat
        {
            get { return _Reliquat; }
            set { _Reliquat = value; }
        }

        /// <summary>
        /// Spécifie la quantité de modification  dans la commande s'il ya lieu (interface)
        /// </summary>
        public int QteModif
        {
            get { return _QteModif; }
            set { _QteModif = value; }
        }

        /// <summary>
        /// Représente la quantité pour la marjde prix (interface)
        /// </summary>
        public decimal PaModif
        {
            get { return _PaModif; }
            set { _PaModif = value; }
        }
        /// <summary>
        /// le numéro interne de la taille associée (interface)
        /// </summary>
        public string No_LibTaille
        {
            get { return _No_LibTaille; }
            set { _No_LibTaille = value; }
        }

        /// <summary>
        /// le numéro interne du det cde associé (interface)
        /// </summary>
        public string No_DetCde
        {
            get { return _No_DetCde; }
            set { _No_DetCde = value; }
        }

        /// <summary>
        /// Représente les infos minimum d'article
        /// </summary>
        public RArticle Article
        {
            get { return _Article; }
        }
        /// <summary>
        /// Représente le numero de l'entete associé
        /// </summary>
        public string No_LigMvt
        {
            get { return _C_No_LigMvt; }
            set
            {
                if (_C_No_LigMvt != value.ToLower())
                {
                    _C_No_LigMvt = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Représente le numro interne de l'article
        /// </summary>
        public string No_Article
        {
            get { return _C_No_Article; }
            set
            {
                if (_C_No_Article != value.ToLower())
                {
                    _C_No_Article = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Quantit livré
        /// </summary>
        public int Qt_Liv
        {
            get { return _C_Qt_Liv; }
            set
            {
                if (_C_Qt_Liv != value)
                {
                    _C_Qt_Liv = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Prix de revient
        /// </summary>
        public decimal PA_HC
        {
            get { return _C_PA_HC; }
            set
            {
                if (_C_PA_HC != value)
                {
                    _C_PA_HC = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Prix président TTC
        /// </summary>
        public decimal PA
        {
            get { return _C_PA; }
            set
            {
                if (_C_PA != value)
                {
                    _C_PA = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Prix de vente TTC
        /// </summary>
        public decimal PV
        {
            get { return _C_PV; }
            set
            {
                if (_C_PV != value)
                {
                    _C_PV = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Prix de revient hors-taxes 2
        /// </summary>
        public decimal PA_HC2
        {
            get { return _C_PA_HC2; }
            set
            {
                if (_C_PA_HC2 != value)
                {
                    _C_PA_HC2 = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Prix de revient TTC 2
        /// </summary>
        public decimal PA2
        {
            get { return _C_PA2; }
            set
            {
                if (_C_PA2 != value)
                {
                    _C_PA2 = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Prix de vente TTC 2
        /// </summary>
        public decimal PV2
        {
            get { return _C_PV2; }
            set
            {
                if (_C_PV2 != value)
                {
                    _C_PV2 = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// première taxe appliquée
        /// </summary>
        public decimal Taxe1
        {
            get { return _C_Taxe1; }
            set
            {
                if (_C_Taxe1 != value)
                {
                    _C_Taxe1 = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// seconde taxe appliquée
        /// </summary>
        public decimal Taxe2
        {
            get { return _C_Taxe2; }
            set
            {
                if (_C_Taxe2 != value)
                {
                    _C_Taxe2 = value;
                    _Modifier = true;
                }
            }
        }
        #endregion

        #region Méthodes

        /// <summary>
        /// Initialise une nouvelle instance de l'objet RDetMvt
        /// </summary>
        public RDetMvt()
        {

        }

        /// <summary>
        /// Associe l'article à cette ligne.
        /// </summary>
        /// <param name="Article">Article.</param>
        public void SetArticle(RArticle Article)
        {
            // A null article throws. The number is copied from the article at this point and again
            // when the line is written (a new article gives its number through its instruction).
            _Article = Article;
            if (_C_No_Article != _Article.No_Interne)
            {
                _C_No_Article = _Article.No_Interne;
                _Modifier = true;
            }
        }

        /// <summary>
        /// Definit les taxes applicables à créer
        /// </summary>
        /// <param name="Taxes">Taxe.</param>
        public void SetTaxes(LTaxes Taxes)
        {
            // Both multipliers start at 1, meaning no tax. A Normale rate feeds Taxe1 and a
            // Restauration rate feeds Taxe2, each as rate + 1: a rate of 0.2 gives 1.2. A later
            // tax of the same type overwrites an earlier one, and other types are ignored.
            Taxe1 = 1;
            Taxe2 = 1;
            foreach (LTaxe Tax in Taxes)
                switch (Tax.TypeTaxe)
                {
                    case RepCommon.TypeTaxe.Normale:
                        Taxe1 = Tax.TauxTaxe.Taux + 1;
                        break;
                    case RepCommon.TypeTaxe.Restauration:
                        Taxe2 = Tax.TauxTaxe.Taux + 1;
                        break;
                }
        }

        public override Instructions InstructionWrite()
        {
            AutoClean();
            RepGestionBase.Replication.Instructions Res = new RepGestionBase.Replication.Instructions();
            if (_Article != null && _C_No_Article != _Article.No_Interne)
            {
                _C_No_Article = _Article.No_Interne;
                _Modifier = true;
            }
            // The base write runs first so that Instruction is set before the article and currency
            // rows link to it.
            RepGestionBase.Replication.Instructions Inst2 = base.InstructionWrite();
            if (_Article != null)
            {
                // Un article déjà rendu (sous son critère) n'est pas écrit une seconde fois : la ligne est liée à son instruction.
                if (_Article.Instruction == null)
                    Res.Add(_Article.InstructionWrite());//Met en premier la création de l'article avant cet objet
                // The article's instruction records this line's id in its Liens.
                if (_Article.Instruction != null && Instruction != null)
                    _Article.Instruction.Liens.Add(Instruction.IdInsttruction);
            }
            if (_PaMonnaies != null)
            {
                // The currency row follows the article, and its id is also linked from the
                // article's instruction.
                Res.Add(_PaMonnaies.InstructionWrite());
                if (_Article != null && _Article.Instruction != null && _PaMonnaies.Instruction != null)
                    _Article.Instruction.Liens.Add(_PaMonnaies.Instruction.IdInsttruction);
            }
            // The order-update instruction is always produced, even when no order line number was
            // given. It nests in this line's instruction when there is one, otherwise it goes at
            // the top level of the base result.
            RepGestionBase.Replication.InstMajCde Erreurs = new RepGestionBase.Replication.InstMajCde(_No_DetCde, Qt_Liv, QteModif, _I_No_DetMvt, Reliquat);
            if (Instruction != null)
                Instruction.Instructions.Add(Erreurs);
            else
                Inst2.Add(Erreurs);
            // The line's own instructions come last, after the article and currency rows.
            Res.Add(Inst2);
            return Res;
        }

        /// <summary>
        /// Spécifie le numero interne de le detmvts
        /// </summary>
        /// <param name="No_DetMvt">Numéro interne.</param>
        public void SetNo_Detmvt(string No_DetMvt)
        {
            _I_No_DetMvt = No_DetMvt;
        }

        /// <summary>
        /// Convertie une vente en facture d'achat
        /// </summary>
        public void VenteToAchat()
        {
            // Turns sales units into purchase units. With MetriqueQte 12, Qt_Liv 24 becomes 2 and
            // PA 1.50 becomes 18.00. Quantities use integer division, so 25 also becomes 2 and the
            // remainder is lost. Fields are changed directly, so the line is not marked modified.
            _C_Qt_Liv /= _C_MetriqueQte;
            _C_PA_HC *= _C_MetriqueQte;
            _C_PA *= _C_MetriqueQte;
            // Sale prices scale by MetriquePv, not MetriqueQte.
            _C_PV *= _C_MetriquePv;
            _C_PA_HC2 *= _C_MetriqueQte;
            _C_PA2 *= _C_MetriqueQte;
            _C_PV2 *= _C_MetriquePv;
            _PaModif *= _C_MetriqueQte;
            _QteModif /= _C_MetriqueQte;
        }

        /// <summary>
        /// Convertie une facture d'achat en vente
        /// </summary>
        public void AchatToVente()
        {
            // Reverse of VenteToAchat: with MetriqueQte 12, Qt_Liv 2 becomes 24 and PA 18.00
            // becomes 1.50. A quantity truncated earlier does not come back, and the line is not
            // marked modified.
            _C_Qt_Liv *= _C_MetriqueQte;
            _C_PA_HC /= _C_MetriqueQte;
            _C_PA /= _C_MetriqueQte;
            _C_PV /= _C_MetriquePv;
            _C_PA_HC2 /= _C_MetriqueQte;
            _C_PA2 /= _C_MetriqueQte;
            _C_PV2 /= _C_MetriquePv;
            _PaModif /= _C_MetriqueQte;
            _QteModif *= _C_MetriqueQte;
        }
        #endregion
    }
    #endregion
}
