/*
 * Loads the prepaid-card parameters for one store from the cp_param table and indexes them two
 * ways. A sale line can then be checked against them: Identif returns whether the article's
 * critical mode is a known card type, and whether that type may be sold in this store. Card
 * creation happens in two steps. The overloads without event args only fill an
 * EventArgsComplementInformation and raise EvAvantComplementInformation. The overload that takes
 * those args builds the TCP_Carte, raises EvApresComplementInformation and returns its write
 * instructions. CartePrePayeeFE adds the WinForms layer: a sale-line identification flow ending in
 * EvValidation or EvErreurDInsertion, and card acceptance checks ending in EvValidationPassWord.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GestionBase.ClassWrite;
using RepGestionBase.Replication;
using RepGestionSQL;
using GestionBase.ClassWrite.StuctureTable;
using TemplateObjet;
using System.Data;
using torbeZo;
using norteRo;
using static norteRo.QueVeuxTu;
using evroBex;
using LoadResources;
using System.Windows.Forms;

namespace GestionVteBis.Cartepaiement
{
    public class CartePrePayee
    {
        /// <summary>
        /// Carries every value needed to build a card; the creation overloads fill it, and both the
        /// before and after events receive the same instance.
        /// </summary>
        public class EventArgsComplementInformation : System.EventArgs
        {
            public OptionCP OptionCP;
            public decimal Montant;
            public DateTime Date;
            public DateTime DateDeb;
            public string No_Membre;
            public string CodeBarre;
            public string MotDePasse = "";
            public string No_Cp_Param = "";
        }
        /// <summary>
        /// Keyed by No_Critmod, one parameter per critical mode; a second row with the same
        /// critical mode makes Dictionary.Add throw during loading.
        /// </summary>
        private Dictionary<string, TCP_Param> _DicCritModParam = new Dictionary<string, TCP_Param>();
        /// <summary>
        /// Holds the same TCP_Param objects as _DicCritModParam, keyed by No_Interne instead.
        /// </summary>
        private Dictionary<string, TCP_Param> _DicParam = new Dictionary<string, TCP_Param>();
        /// <summary>
        /// Built on the first ReturnParamPlug call and returned as is on every later call.
        /// </summary>
        List<ParamPlugRecherche> _ListParam = null;

        public Dictionary<string, TCP_Param> DicCritModParam { get { return _DicCritModParam; } }
        public Dictionary<string, TCP_Param> DicParam { get { return _DicParam; } }

        /// <summary>
        /// Becomes true only after the reader handler has read every row; until then Identif
        /// answers false for any line.
        /// </summary>
        bool _LectureFaite = false;
        public event EventHandler<EventArgsComplementInformation> EvAvantComplementInformation;
        public event EventHandler<EventArgsComplementInformation> EvApresComplementInformation;

        public CartePrePayee(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No_Magasin)
        {
            _LoadCritmod(Traitment, Pool, No_Magasin);
        }
        /// <summary>
        /// Wraps the caller's open connection so loading goes through the same ISqlConnectionsPool
        /// path as the other constructor.
        /// </summary>
        public CartePrePayee( ProgressTraitment Traitment, SqlConnectionsPool Pool, IDbConnection Connection, string No_Magasin)
            : this(Traitment, new SqlDirectConnection(Pool, Connection), No_Magasin)
        {
        }
        void _LoadCritmod(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No_Magasin)
        {
            // Takes the same lock as Identif, so Identif cannot read the dictionaries while this
            // method holds it.
            lock (this)
            {
                _DicCritModParam.Clear();
                _LectureFaite = false;

                StringBuilder bSql = new StringBuilder();
                bSql.Append("SELECT p.no_cp_param, p.no_critmod, p.paramobject, m.no_magasin ");
                bSql.Append("FROM cp_param AS p ");
                // The LEFT JOIN keeps every non-quarantined parameter; column 3 is filled only
                // when the parameter is linked to this store. Example: with store '01', a
                // parameter linked to '01' gets '01', and one linked only to '02' gets null.
                bSql.AppendFormat("LEFT JOIN cp_magasin AS m ON(p.no_cp_param = m.no_cp_param AND m.no_magasin = '{0}') ", (No_Magasin ?? "").Replace("'", "''"));
                bSql.Append("WHERE p.quarantaine = 0");
                
                SQLDirectReader LectureCrit = new SQLDirectReader(Pool, bSql.ToString());
                LectureCrit.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler((Reader, SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        TCP_Param Ret = new TCP_Param();
                        // Columns 0 to 2 are read with GetString, so a null in any of them throws.
                        Ret.SetNo_CP_Param(SqlDataResult.DataReader.GetString(0));
                        Ret.No_Critmod = SqlDataResult.DataReader.GetString(1);
                        Ret.ParamObject = SqlDataResult.DataReader.GetString(2);

                        // The store link is attached only for a non-null column 3; Identif later
                        // treats an empty CP_Magasins list as "not sellable here".
                        if (!SqlDataResult.DataReader.IsDBNull(3))
                        {
                            TCP_Magasin Magasin = new TCP_Magasin();
                            Magasin.No_CP_Param = Ret.No_Interne;
                            Magasin.No_Magasin = SqlDataResult.DataReader.GetString(3);
                            Ret.CP_Magasins.Add(Magasin);
                        }

                        _DicCritModParam.Add(Ret.No_Critmod, Ret);
                        _DicParam.Add(Ret.No_Interne, Ret);
                    }
                    // Set inside the handler after the loop, so an exception while reading rows
                    // leaves the flag false.
                    _LectureFaite = true;
                });
                LectureCrit.Execute(Traitment);
            }
        }
        /// <summary>
        /// Exemple par mode critique, pour controle sans vendeur. Si le mode critique ne permet pas l'identification, peut-être prévoir un control par code barre
        /// </summary>
        public virtual bool  Identif(TDetVte Detvte, ref  bool Valide, out OptionCP OptionCP)
        {
            // option stays null on every path that returns false.
            OptionCP = null;
            lock(this)
            {
                // A quantity of zero or less (returns) is never treated as a card sale.
                if (_LectureFaite && Detvte.QT_Vte > 0)
                {
                    //Vérification si l'article fait parti des modes critiques reconnu
                    // Et si la quantité est positive (pas de remboursement)
                    if (Detvte.Article != null&&Detvte.Article.ReadOk() && _DicCritModParam.ContainsKey(Detvte.Article.No_Critmod))
                    {
                        string No_CritMod = Detvte.Article.No_Critmod;
                        OptionCP = _DicCritModParam[No_CritMod].OptionCarte;
                        // Example: a parameter whose query row had a non-null no_magasin has one
                        // store entry, giving Valide true; otherwise Valide is false.
                        if (_DicCritModParam[No_CritMod].CP_Magasins.Count >= 1)
                        {
                            Valide = true;
                        }
                        else
                        {
                            Valide = false;
                        }
                        // Returns true even when Valide is false: true means "this is a card
                        // article", and Valide says whether this store may sell it.
                        return true;
                    }
                }
            }
            Valide = false;
            return false;
        }

        /// <summary>
        /// Delegates with an empty member number.
        /// </summary>
        public void CreateCarte(TCP_Param TCP_Param, decimal Montant, DateTime Date)
        {
            this.CreateCarte(TCP_Param, Montant, Date, "");
        }
        public void CreateCarte(OptionCP OptionCP, string No_Cp_Param, decimal Montant, DateTime Date)
        {
            CreateCarte(OptionCP, No_Cp_Param, Montant, Date, "");
        }
        /// <summary>
        /// Réservé par pour un affichage sans interactivité client
        /// </summary>
        /// <param name="No_Membre">Id_Client</param>
        public void CreateCarte(TCP_Param TCP_Param, decimal Montant, DateTime Date, string No_Membre)
        {
            // Takes the options by parsing the parameter's ParamObject XML, not from
            // TCP_Param.OptionCarte.
            OptionCPXml Temp = SerializableXml<OptionCPXml>.LoadFromXML(TCP_Param.ParamObject);
            CreateCarte(Temp.OptionCP, TCP_Param.No_Interne, Montant, Date, No_Membre);
        }
        /// <summary>
        /// Creates nothing itself: it fills the args, using Date as the start date and no barcode,
        /// and raises EvAvantComplementInformation. With no subscriber the call has no effect.
        /// </summary>
        public void CreateCarte(OptionCP OptionCP, string No_Cp_Param, decimal Montant, DateTime Date, string No_Membre)
        {
            EventArgsComplementInformation Ev = new EventArgsComplementInformation();
            Ev.Date = Date;
            Ev.DateDeb = Date;
            Ev.Montant = Montant;
            Ev.MotDePasse = "";
            Ev.OptionCP = OptionCP;
            Ev.No_Membre = No_Membre;
            Ev.No_Cp_Param = No_Cp_Param;
            Ev.CodeBarre = null;
            if (EvAvantComplementInformation != null)
                EvAvantComplementInformation(this, Ev);
        }
        public Instructions CreateCarte(EventArgsComplementInformation ev)
        {
            // The card is built before EvApresComplementInformation fires; the returned
            // Instructions still have to be applied by the caller.
            TCP_Carte Carte = TCP_Carte.CreateCP_Carte(ev.OptionCP, ev.No_Cp_Param, ev.Montant, ev.Date, ev.DateDeb, ev.MotDePasse, ev.No_Membre, ev.CodeBarre);
            if (EvApresComplementInformation != null)
                EvApresComplementInformation(this, ev);
            return Carte.InstructionWrite();
        }


        /// <summary>
        /// Réservé pour la création par script
        /// </summary>
        public Instructions CreateCarte(OptionCP OptionCP, string No_Cp_Param, decimal Montant, DateTime Date, DateTime DateDeb, string MotDePasse, string No_Membre, string CodeBarre)
        {
            // Builds the args and the card in one step, so EvAvantComplementInformation is never
            // raised for script creation.
            EventArgsComplementInformation Ev = new EventArgsComplementInformation();
            Ev.Date = Date;
            Ev.DateDeb = DateDeb;
            Ev.Montant = Montant;
            Ev.MotDePasse = MotDePasse;
            Ev.OptionCP = OptionCP;
            Ev.No_Membre = No_Membre;
            Ev.No_Cp_Param = No_Cp_Param;
            Ev.CodeBarre = CodeBarre;
            TCP_Carte Carte = TCP_Carte.CreateCP_Carte(Ev.OptionCP, Ev.No_Cp_Param, Ev.Montant, Ev.Date, Ev.DateDeb, Ev.MotDePasse, Ev.No_Membre, Ev.CodeBarre);
            if (EvApresComplementInformation != null)
                EvApresComplementInformation(this, Ev);

            return Carte.InstructionWrite();
        }
        /// <summary>
        /// Permet d'inclure dans les préférences les modes critiques soumis au plug d'identif
        /// </summary>
        public List<ParamPlugRecherche> ReturnParamPlug()
        {
            // The cached list is returned without looking at the dictionary again.
            if (_ListParam != null) return _ListParam;
            List<ParamPlugRecherche> Ret = new List<ParamPlugRecherche>();
            foreach (TCP_Param Param in _DicCritModParam.Values)
            {
                // S'il peut potentiellement être identifié ==> on l'intercepte.
                if (Param.OptionCarte.CodePre)
                {
                    RechercheCode Rechc = new RechercheCode();
                    Rechc.RCode = Param.OptionCarte.CodeDeReconnaissance;
                    // Both numbers are stored as strings; a non-numeric value makes
                    // Convert.ToInt64 throw.
                    Rechc.No_CritMod = Convert.ToInt64(Param.No_Critmod);
                    Rechc.No_CP_Param = Convert.ToInt64(Param.No_Interne);
                    ParamPlugRecherche Temp = new ParamPlugRecherche();
                    // Stores the short type name of PluginCodeCarteInterne, without namespace.
                    Temp.TypeName = typeof(PluginCodeCarteInterne).Name;
                    Temp.Params = Rechc;
                    Ret.Add(Temp);
                }
            }
            _ListParam = Ret;
            return Ret;
        }
    }

    /// <summary>
    /// Adds message boxes, the AddInfoCarte and EntrePass dialogs, and events that report the
    /// outcome of those dialogs.
    /// </summary>
    public class CartePrePayeeFE : CartePrePayee
    {

        /// <summary>
        /// Raised when the AddInfoCarte dialog closes without OK.
        /// </summary>
        public event EventHandler<EventArgsDetVte> EvErreurDInsertion;
        /// <summary>
        /// Raised when a card passes every check in ControlDuMotDePasse, including the password
        /// when one is set.
        /// </summary>
        public event EventHandler<EventArgsCarte> EvValidationPassWord;
        /// <summary>
        /// Raised when a card sale line is accepted, either directly or after the AddInfoCarte
        /// dialog returns OK.
        /// </summary>
        public event EventHandler<EventArgsSaisie> EvValidation;

        public class EventArgsDetVte : EventArgs
        {
            public TDetVte DetVte;
            public EventArgsDetVte(TDetVte DetVte)
            {
                this.DetVte = DetVte;
            }
        }
        public class EventArgsSaisie : EventArgs
        {
            public TDetVte Detvte;
            public EventArgsSaisie(TDetVte Detvte)
            {
                this.Detvte = Detvte;
            }
        }
        public class EventArgsCarte : EventArgs
        {
            public RetourCarteInterne CarteInterne;
            public EventArgsCarte(RetourCarteInterne CarteInterne)
            {
                this.CarteInterne = CarteInterne;
            }
        }

        public CartePrePayeeFE(ProgressTraitment Traitment, ISqlConnectionsPool Pool, string No_Magasin)
            : base(Traitment, Pool, No_Magasin)
        {
        }
        public CartePrePayeeFE(ProgressTraitment Traitment, SqlConnectionsPool Pool, IDbConnection Connection, string No_Magasin)
            : base(Traitment, Pool, Connection, No_Magasin)
        {
        }

        /// <summary>
        /// Permet de vérifier un article de la vente en fonction des modes critiques paramétré
        /// </summary>
        /// <param name="Detvte">Information sur l'article scanné</param>
        /// <param name="Valide">Permet de savoir si le mode critique n'est pas destiné a ce magasin (mais ne doit pas pour autant être géré en dehors de cette méthode)</param>
        /// <param name="option">Contient les instructions à suivre si le mode critique est valide (Supérieur ou non à 0). NULL si le carte scanné n'est pas destiné a être crée</param>
        /// <param name="Form">Nécessaire pour l'affichage d'un message d'erreur</param>
        /// <param name="No_Membre">Permet de forcer le lien de l'acheteur si connu, sans avoir demandé à un vendeur</param>
        /// <param name="Code">Permet de forcer le code de l'acheteur si connu, sans avoir demandé à un vendeur</param>
        /// <param name="No_CP_Carte">Permet de forcer le numéro de carte si connu. Attention à ne pas entrer n'importe quoi</param>
        /// <returns>Dans le cas ou le code prépayée scanné n'est pas destiné a ce magasin, la fonction retournera FALSE</returns>
        public bool Identif(TDetVte Detvte, ref bool Valide, out OptionCP option, Form Form, DateTime DateVte, string No_Membre, string Code, string No_CP_Carte, string No_CP_Param, decimal Montant)
        {
            // Valide and option come from the base check; Ret true means the article is a card
            // type.
            bool Ret = base.Identif(Detvte, ref Valide, out option);
            // A card type that is not linked to this store shows an error and returns true with
            // Valide false; no DonneeCarteInterne is attached to the line.
            if (!Valide & Ret)
            {
                MessageBox.Show(Form, LoadPack.Translate("Cette carte ne peut pas être vendue dans ce magasin!"), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return Ret;
            }
            else if (Ret)
            {
                DonneeCarteInterne Enr = new DonneeCarteInterne();
                Enr.DateDeb = DateVte;
                Enr.No_Membre = No_Membre;
                Enr.Code = Code;
                Enr.Option = option;
                Enr.No_CP_Carte = No_CP_Carte;
                Enr.Date_Vte =  DateVte;
                Enr.Montant = Montant;
                // Example: with ValeurMax set, MaxValue 100 and Montant 150, the stored amount
                // becomes 100; without ValeurMax the amount is kept.
                if (option.ValeurMax && Enr.Montant > option.MaxValue)
                {
                    Enr.Montant = option.MaxValue;
                }
                // Only the empty string selects the dictionary lookup; any other value, including
                // null, is stored as given.
                if (No_CP_Param != "")
                {
                    Enr.No_CP_Param = No_CP_Param;
                }
                else
                {
                    // The lookup uses Detvte.No_Critmod and throws KeyNotFoundException if that
                    // key is absent.
                    Enr.No_CP_Param = DicCritModParam[Detvte.No_Critmod].No_Interne;
                }
                // The data is attached before any dialog opens, so the line already carries the
                // uncorrected values while the dialog is pending.
                Detvte.DonneeCarteInterne = Enr;
                // Any one of these four options makes the buyer-information dialog necessary.
                if (option.LierAvecAcheteur || option.DemanderDateDeb || option.DemanderLePW || option.ForceBarre)
                {
                    AddInfoCarte F = new AddInfoCarte(option, Enr, DateVte);
                    // The outcome of the dialog is reported only through events, never through
                    // Identif's return value.
                    F.ApresParentReactive += new EventHandler((sender, e) =>
                    {
                        AddInfoCarte F2 = (AddInfoCarte)sender;
                        if (F2.DialogResult == DialogResult.OK)
                        {
                            // On OK, the dialog's result object replaces the data attached
                            // earlier.
                            Detvte.DonneeCarteInterne = F2.Ret;
                            if (EvValidation != null)
                                EvValidation(this, new EventArgsSaisie(Detvte));
                        }
                        else
                        {
                            if (EvErreurDInsertion != null)
                                EvErreurDInsertion(this, new EventArgsDetVte(Detvte));
                        }
                    });
                    F.ShowOwned(Form);
                }
                else
                {
                    // No extra information is needed, so the line is accepted at once.
                    if (EvValidation != null)
                        EvValidation(this, new EventArgsSaisie(Detvte));
                }
            }
            return Ret;
        }
        /// <summary>
        /// Gère l'authentification de l'acheteur et envoi l'évènement en cas de réussite.
        /// </summary>
        public void ControlDuMotDePasse(Form Form, RetourCarteInterne CarteInterne, DateTime DateVente, string No_Magasin)
        {
            // Here Valide means "store not found": it stays true when the list is empty or lacks
            // No_Magasin, and that case is rejected below.
            bool Valide = true;
            foreach (string No_Mag in CarteInterne.No_Magasins)
            {
                if (No_Magasin == No_Mag)
                {
                    Valide = false;
                    break;
                }
            }
            if (Valide)
            {
                MessageBox.Show(Form, LoadPack.StringFormat("La carte pré-payée n'est pas valable dans ce magasin"), LoadPack.Translate("Carte pré-payée ignorée"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Voir Test Date
            else if (DateVente < CarteInterne.Date_Depart)
            {
                MessageBox.Show(Form, LoadPack.StringFormat("La carte pré-payée ne sera active qu'à partir du {0:d}", CarteInterne.Date_Depart), LoadPack.Translate("Carte pré-payée ignorée"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (DateVente > CarteInterne.Date_Validite && CarteInterne.Date_Validite != new DateTime())
            {
                MessageBox.Show(Form, LoadPack.StringFormat("La carte pré-payée n'est plus active depuis le {0:d}", CarteInterne.Date_Validite), LoadPack.Translate("Carte pré-payée ignorée"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Voir Montant restant
            else if (CarteInterne.Valeur <= 0)
            {
                MessageBox.Show(Form, LoadPack.Translate("La carte pré-payée est vide"), LoadPack.Translate("Carte pré-payée ignorée"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Voir Verrou
            else if (CarteInterne.Verrou)
            {
                MessageBox.Show(Form, LoadPack.Translate("La carte ne peut plus être utilisée"), LoadPack.Translate("Carte pré-payée ignorée"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Voir mot de passe
            else if (CarteInterne.PW != "")
            {
                // EntrePass compares the typed text with the card's password and reports OK only
                // on a match; the event fires only for OK.
                EntrePass F = new EntrePass(CarteInterne.PW);
                F.ApresParentReactive += new EventHandler((sender, e) =>
                {
                    if (((Form)sender).DialogResult == DialogResult.OK && EvValidationPassWord != null)
                        EvValidationPassWord(this, new EventArgsCarte(CarteInterne));
                    
                });
                F.ShowOwned(Form);
            }
            else
            {
                if (EvValidationPassWord != null)
                    EvValidationPassWord(this, new EventArgsCarte(CarteInterne));
            }
        }
        /// <summary>
        /// Cette méthode permet l'appel direct de l'évènement, permettant de passer outre une saisie de prépayée. 
        /// En règle générale, il est inutile de l'appeler
        /// </summary>
        /// <param name="Detvte"></param>
        public void OnEvValidation(TDetVte Detvte)
        {
            // Raises the same event as a completed entry, with no card checks and no dialog.
            if (EvValidation != null)
                EvValidation(this, new EventArgsSaisie(Detvte));
        }

        
    }
}
