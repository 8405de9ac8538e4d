using GestionBase.ClassWrite.Jointures;

namespace GestionBase.ClassWrite
{
    #region TPaMonnaiess
    /// <summary>
    /// Monnaies Pa d'un article gere avec jointure d'un article
    /// </summary>
    public class TPaMonnaiess : TClassWrites<TPaMonnaies>
    {
    }
    #endregion
    
    #region TPaMonnaies
    /// <summary>
    /// Monnaies Pa d'un article gere avec jointure d'un article
    /// </summary>
    public class TPaMonnaies : TClassWrite
    {
        #region Variables
        /// <summary>
        /// No initializer: these stay null until they are set or read.
        /// </summary>
        internal string _C_No_Article							        ;
        internal string _C_No_Monnaies							        ;
        internal decimal _C_Pa_HC								        ;
        internal decimal _C_PA								            ;
        internal string _I_No_PaMonnaies							    = "";
        
        /// <summary>
        /// Public field outside change tracking; setting it never marks the record modified.
        /// </summary>
        public decimal PaModif									        ;
        #endregion

        #region Accesseurs
        /// <summary>
        /// Numéro interne de l'article associé
        /// </summary>
        public string No_Article
        {
            get { return _C_No_Article; }
            set
            {
                if (_C_No_Article != value)
                {
                    _C_No_Article = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Numéro interne de la monnaie associée
        /// </summary>
        public string No_Monnaies
        {
            get { return _C_No_Monnaies; }
            set
            {
                if (_C_No_Monnaies != value)
                {
                    _C_No_Monnaies = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// Prix président hors taxe estimé pour l'article dans la monnaie associée
        /// </summary>
        public decimal Pa_HC
        {
            get { return _C_Pa_HC; }
            set
            {
                if (_C_Pa_HC != value)
                {
                    _C_Pa_HC = value;
                    _Modifier = true;
                }
            }
        }
        /// <summary>
        /// Prix président taxe comprise estimé pour l'article dans la monnaie associée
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

        #region Methodes
        /// <summary>
        /// spécifie le numero interne de cete monnaie article.
        /// </summary>
        /// <param name="No_Interne">Numéro interne.</param>
        public void SetNo_Interne(string No_Interne)
        {
            // Assigns the number without marking the record modified.
            _I_No_PaMonnaies = No_Interne;
        }


        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            AutoClean();
            RepGestionBase.Replication.Instructions Res = new RepGestionBase.Replication.Instructions();
            if (IsCreateInstruction())
            {
                RepGestionBase.Replication.Fields Fields = new RepGestionBase.Replication.Fields();
                AutoFields(Fields);

                RepGestionBase.Replication.Instruction Inst = null;

                // Without a number the row goes through InstInsToUpdate. With a number, the first
                // listed column is added with that number and an update keyed on it is produced.
                if (No_Interne.Length == 0)
                    Inst = new RepGestionBase.Replication.InstInsToUpdate(GetNameTable(), Fields);
                else
                {
                    Fields.Add(new RepGestionBase.Replication.Field(_ListChamps[0].Name, No_Interne));
                    Inst = new RepGestionBase.Replication.InstructionUpdate(GetNameTable(), Fields, No_Interne);
                }
                _Instruction = Inst;
                Res.Add(Inst);
                // Extra instructions from handlers or subclasses are nested under this row's
                // instruction when one is produced.
                OnInstructionsRenderer(Inst.Instructions);
                InsertList(Inst.Instructions); //Insertion d'eventuelle instructions par héritage ou message
            }
            else
            {
                // When there is nothing to write, those extra instructions still go out, at the
                // top level of the result.
                OnInstructionsRenderer(Res);
                InsertList(Res);
            }
            
            return Res;
        }
        #endregion
    }

    #endregion
}
