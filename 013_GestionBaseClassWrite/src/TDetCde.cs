/*
 * Models one order detail row: ordered, delivered and cancelled quantities, two sets of purchase
 * and sale prices, two tax factors and two unit multipliers. Each property setter raises _Modifier
 * only when the value really changes. SetArticle and SetTaxes fill fields from an RArticle and
 * from tax lines. VenteToAchat and AchatToVente rescale quantities and prices by the multipliers
 * in opposite directions. InstructionWrite returns the article's and PaMonnaies' replication
 * instructions ahead of this row's own, and links them to it.
 */
using System;

namespace GestionBase.ClassWrite
{
    public class TDetCdes : TClassWrites<TDetCde>
    {
    }

    public class TDetCde : TClassWrite
    {
        public TDetCde()
        {
        }

        /// <summary>
        /// Starts empty and changes only through SetNoInterne, which does not raise _Modifier.
        /// </summary>
        internal string _I_No_DetCde = "";
        internal string _C_No_LigCde;
        internal string _C_No_Article;
        internal int _C_Qt_Cde;
        internal int _C_Qt_Liv;
        internal int _C_Qt_Ann;

        internal decimal _C_PA_HC;
        internal decimal _C_PA;
        internal decimal _C_PV;
        internal decimal _C_PA_HC2;
        internal decimal _C_PA2;
        internal decimal _C_PV2;

        internal decimal _C_Taxe1;
        internal decimal _C_Taxe2;

        /// <summary>
        /// Both multipliers default to 1, so VenteToAchat and AchatToVente leave every value
        /// unchanged until a real multiplier is set. A multiplier of 0 makes both the int and the
        /// decimal divisions throw DivideByZeroException.
        /// </summary>
        internal int _C_MetriqueQte = 1;
        internal int _C_MetriquePv = 1;

        internal int _C_QteGratuite;

        /// <summary>
        /// The article and PaMonnaies references carry NonReaded and NonWrited. They are reached
        /// only through SetArticle, the PaMonnaies setter and InstructionWrite.
        /// </summary>
        [NonReaded]
        [NonWrited]
        internal RArticle _Article;

        [NonReaded]
        [NonWrited]
        TPaMonnaies _PaMonnaies;

        /// <summary>
        /// These three have plain setters that never raise _Modifier. TEntCde.InstructionWrite
        /// reads them to label each size row, and to subtract QteModif units priced at PaModif from
        /// what is still open.
        /// </summary>
        string _No_LibTaille;
        decimal _PaModif;
        int _QteModif;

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
        public int QteGratuite
        {
            get { return _C_QteGratuite; }
            set
            {
                if (_C_QteGratuite != value)
                {
                    _C_QteGratuite = value;
                    _Modifier = true;
                }
            }
        }
        public TPaMonnaies PaMonnaies
        {
            get { return _PaMonnaies; }
            set
            {
                _PaMonnaies = value;
            }
        }

        public int QteModif
        {
            get { return _QteModif; }
            set
            {
                _QteModif = value;
            }
        }

        public decimal PaModif
        {
            get { return _PaModif; }
            set
            {
                _PaModif = value;
            }
        }

        public string No_LibTaille
        {
            get
            {
                return _No_LibTaille;
            }
            set
            {
                _No_LibTaille = value;
            }
        }

        public RArticle Article
        {
            get { return _Article; }
        }
        /// <summary>
        /// Lowercases the value before comparing and storing it. Setting "AB12" after "ab12"
        /// therefore changes nothing and leaves _Modifier alone, and a null value throws
        /// NullReferenceException from ToLower.
        /// </summary>
        public string No_LigCde
        {
            get { return _C_No_LigCde; }
            set
            {
                if (_C_No_LigCde != value.ToLower())
                {
                    _C_No_LigCde = value.ToLower();
                    _Modifier = true;
                }
            }
        }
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
        public int Qt_Cde
        {
            get { return _C_Qt_Cde; }
            set
            {
                if (_C_Qt_Cde != value)
                {
                    _C_Qt_Cde = value;
                    _Modifier = true;
                }
            }
        }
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
        public int Qt_Ann
        {
            get { return _C_Qt_Ann; }
            set
            {
                if (_C_Qt_Ann != value)
                {
                    _C_Qt_Ann = value;
                    _Modifier = true;
                }
            }
        }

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
        /// <summary>
        /// Assigns the internal number directly, without raising _Modifier.
        /// </summary>
        public void SetNoInterne(string no_interne)
        {
            _I_No_DetCde = no_interne;
        }

        /// <summary>
        /// Always replaces the article reference, even when its number already matches. No_Interne
        /// is copied as is, without the lowercasing that the No_Article setter applies. A null
        /// Article throws when No_Interne is read, after _Article has already been overwritten.
        /// </summary>
        public void SetArticle(RArticle Article)
        {
            _Article = Article;
            if (_C_No_Article != _Article.No_Interne)
            {
                _C_No_Article = _Article.No_Interne;
                _Modifier = true;
            }
        }
        /// <summary>
        /// Resets both factors to 1, then for each TVA or TVA2 line stores its rate plus one; a
        /// Taux of 0.2 gives 1.2. Other tax types are ignored, and a later line of the same type
        /// overwrites an earlier one. Because of the reset, a factor that was not 1 raises
        /// _Modifier even when it ends at the same value.
        /// </summary>
        public void SetTaxes(LTaxes Taxes)
        {
            Taxe1 = 1;
            Taxe2 = 1;
            foreach (LTaxe LigneTaxe in Taxes)
            {
                switch (LigneTaxe.TypeTaxe)
                {
                    case RepCommon.TypeTaxe.TVA: Taxe1 = LigneTaxe.TauxTaxe.Taux + 1; break;
                    case RepCommon.TypeTaxe.TVA2: Taxe2 = LigneTaxe.TauxTaxe.Taux + 1; break;
                }
            }
        }
        /// <summary>
        /// AutoClean runs first. The base instructions for this row are then built but held back
        /// and added last, so the article's and PaMonnaies' instructions come before this row's in
        /// the returned list.
        /// </summary>
        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();

            RepGestionBase.Replication.Instructions tempInst = new RepGestionBase.Replication.Instructions();
            RepGestionBase.Replication.Instructions instBase = base.InstructionWrite();

            // The article is handled only when this row has an Instruction. If the article has no
            // Instruction yet, its instructions are written here first and its Instruction is then
            // dereferenced for the link. When this row's Instruction is null, the article is
            // neither written nor linked.
            if (_Article != null)
            {
                if (_Article.Instruction != null && Instruction != null)
                    _Article.Instruction.Liens.Add(Instruction.IdInsttruction);
                else if (_Article.Instruction == null && Instruction != null)
                {
                    tempInst.Add(_Article.InstructionWrite());
                    _Article.Instruction.Liens.Add(Instruction.IdInsttruction);
                }
            }
            // PaMonnaies is written whenever it is present. Its id goes into the article's links
            // only when the article and PaMonnaies both have instructions.
            if (_PaMonnaies != null)
            {
                tempInst.Add(_PaMonnaies.InstructionWrite());
                if (_Article != null && _Article.Instruction != null && _PaMonnaies.Instruction != null)
                    _Article.Instruction.Liens.Add(_PaMonnaies.Instruction.IdInsttruction);
            }
            tempInst.Add(instBase);
            return tempInst;
        }

        /// <summary>
        /// Writes the fields directly, bypassing the setters, so _Modifier is not raised.
        /// Quantities are divided and prices multiplied: with MetriqueQte 6, Qt_Cde 12 becomes 2
        /// and PA 1.5 becomes 9. Integer division truncates, so 7 becomes 1. PV and PV2 scale by
        /// MetriquePv instead. Nothing records which form the values are in, so calling this twice
        /// scales twice.
        /// </summary>
        public void VenteToAchat()
        {
            _C_Qt_Cde /= _C_MetriqueQte;
            _C_Qt_Ann /= _C_MetriqueQte;
            _C_Qt_Liv /= _C_MetriqueQte;
            _C_PA_HC *= _C_MetriqueQte;
            _C_PA *= _C_MetriqueQte;
            _C_PV *= _C_MetriquePv;
            _C_PA_HC2 *= _C_MetriqueQte;
            _C_PA2 *= _C_MetriqueQte;
            _C_PV2 *= _C_MetriquePv;
            _C_QteGratuite /= _C_MetriqueQte;
            _PaModif *= _C_MetriqueQte;
            _QteModif /= _C_MetriqueQte;
        }
        /// <summary>
        /// Inverse of VenteToAchat. With MetriqueQte 6, 2 units at PA 9 come back as 12 units at
        /// 1.5. A quantity truncated on the way there does not recover, so 7 comes back as 6.
        /// </summary>
        public void AchatToVente()
        {
            _C_Qt_Cde *= _C_MetriqueQte;
            _C_Qt_Ann *= _C_MetriqueQte;
            _C_Qt_Liv *= _C_MetriqueQte;
            _C_PA_HC /= _C_MetriqueQte;
            _C_PA /= _C_MetriqueQte;
            _C_PV /= _C_MetriquePv;
            _C_PA_HC2 /= _C_MetriqueQte;
            _C_PA2 /= _C_MetriqueQte;
            _C_PV2 /= _C_MetriquePv;
            _C_QteGratuite *= _C_MetriqueQte;
            _PaModif /= _C_MetriqueQte;
            _QteModif *= _C_MetriqueQte;
        }
    }
}
