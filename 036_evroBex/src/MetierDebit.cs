/*
 * Models one sale ticket as a TClassTable tree rooted at the ligvte row, with detvte lines, modreg
 * settlements, the cashier and the client card beneath it. Lines and settlements are added through
 * AddDetail and AddModReg, read back as fresh wrappers through GetDetVtes and GetModRegs, and
 * checked by ListCheckData and GetDroit. Calcule_Remise_Article spreads the ticket's discount
 * settlements and card benefits over the lines. StandardIFid.CalCulCarte turns the card's counters
 * and options into loyalty counters on ligvte and a card discount settlement. Handlers wired in
 * the private constructor set the cashier after a load, stamp shop, line times and version before
 * a save, and create or mark the cancelled counterpart of a cloned ticket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using clA = TemplateObjet.API;
using cPa = Parametre.CurrentUser;
using cFS = TemplateObjet.API.FormatString;
using System.Globalization;
using RepCommon;
using Constantes = RepCommon.Constantes;
using RepMetier;
using RepGestionBase;
using RepGestionSQL;
using IOLicence;
using C = RepCommon.ComportementReglement;
using logger;
using TemplateObjet.ParamsControl;
using RepGestionBase.Replication;
using System.Data;
using System.Reflection.Emit;
using torbeZo;
using norteRo;
using norteRo.Metier.Vente;

namespace evroBex
{
    public partial class MetierDebit : CMetier
    {
        #region Champs

        /// <summary>
        /// Client card attached by AddCarte; null when the ticket has none. It is read under lock
        /// (this) through the MetierCarteClient property.
        /// </summary>
        private MetierCarteClient _MetierCarteClient;
        /// <summary>
        /// Gift points that StandardIFid derives from the loyalty tier reached. CompteurAZero
        /// resets them.
        /// </summary>
        public int FPoint;
        /// <summary>
        /// When true, CalCulCarte still records the reward as a gift voucher entry, but it does not
        /// turn the reward into a card discount settlement.
        /// </summary>
        public bool Cadeaux;
        /// <summary>
        /// Root row of the ticket. Every getter and setter below reads or writes its columns by
        /// name, and the detvte and modreg child tables hang under it. NewClass sets it.
        /// </summary>
        private TClassTable _LigVte;
        /// <summary>
        /// Sales day that owns this ticket. It supplies the sale date, shop, settings, settlement
        /// kinds and the shared seller cache.
        /// </summary>
        private MetierJourneeVente _MetierJourneeVente;
        private IParamsValues _ParamsValues;
        /// <summary>
        /// Edit group stamped on each new line. AddGroupeEdit moves it to one above the highest
        /// group already on the lines.
        /// </summary>
        private byte _GroupeEdit;
        /// <summary>
        /// Promo state of the ticket. With it on, CalculArticle takes the automatic discount off
        /// unit prices, and Calcule_Remise_Article no longer adds RemiseAuto into each line's
        /// Remise.
        /// </summary>
        private bool _IsPromo;
        /// <summary>
        /// Loyalty calculator. The first call to CalCulCarte creates it as a StandardIFid.
        /// </summary>
        private IFid _IFid;
        /// <summary>
        /// Seller stamped on every line added afterwards. SetVendeur sets it, and _GetVendeur also
        /// sets it when it has to query the database.
        /// </summary>
        private MetierDebit.Vendeur _Vendeur;
        /// <summary>
        /// Member vouchers and account entries. They start empty with the sale date, and
        /// LoadFromCarteClient replaces them under lock (this) when a member card is loaded.
        /// </summary>
        private ListeBons _ListeBons;
        private EnComptes _EnComptes;
        /// <summary>
        /// Gifts in progress, keyed by text. AddCadeauBon uses the amount's ToString as key, so
        /// adding a second voucher of the same amount makes Dictionary.Add throw; CalCulCarte calls
        /// RemoveCadeauBon before each add.
        /// </summary>
        private Dictionary<string, InfoCadeau> ListCadeaux = new Dictionary<string, InfoCadeau>();
        /// <summary>
        /// Quantity per article number on this ticket. Each GetDetVtes call rebuilds it, and
        /// DetVte.GetStock reads it.
        /// </summary>
        private Dictionary<long, int> _DicVte = new Dictionary<long, int>();

        #endregion

        #region Metier Vente

        /// <summary>
        /// Sets the base behaviour flags and wires the load and save handlers. It runs first inside
        /// the constructor that takes a MetierJourneeVente.
        /// </summary>
        private MetierDebit()
            : base()
        {
            TransactionClient = true;
            SegmentationMagasin = true;
            RepPriorities = Constantes.RepPriorities.Haute2;

            // After a load, the ligvte seller becomes the cashier and is put in the seller cache.
            // Both calls cast no_vendeur to long, so the loaded row must carry a seller.
            EvApresLoad += new EventHandler<ContexteMetierForLoadEventArgs>((object sender, ContexteMetierForLoadEventArgs e) => {
                SetCaissier(e.ContexteMetier, (long)_LigVte["no_vendeur"]);
                _GetVendeur(e.ContexteMetier, (long)_LigVte["no_vendeur"]);
            });

            EvAvantSauvegardeBlock += new EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs>((object sender, ContexteMetierNoReturnsEnTransactionEventArgs e) =>
            {
                // The save is recorded under the shop of the sales day, not under any shop stored
                // on the ticket.
                e.ContexteDeSauvegarde.SetMagasin(_MetierJourneeVente.GetEntVteNoMagasin());
            });

            EvAvantSauvegarde += new EventHandler<ContexteMetierEventArgs>((object sender, ContexteMetierEventArgs e) =>
            {
                // All lines get one shared time taken just before saving. This replaces the time
                // stamped on each line when it was added.
                DateTime Now = DateTime.Now;
                foreach (TClassTable Detvte in (TClassTable)_LigVte.GetTables("detvte"))
                    Detvte["heure"] = Now;
                // The program version is stamped on every save, overwriting any earlier stamp.
                SetVersionProgramme();
            });

            // Runs only for a ticket that came from CloneNew or Annulation, that is, one whose
            // autoannulation is not null. The ticket being saved is always written as not
            // annulled. A counter-ticket (autoannulation true) marks the ticket it cancels as
            // annulled through the replicator. An edited copy (autoannulation false) builds the
            // counter-ticket of its original and saves it in the same save context.
            EvAvantSauvegardeBlock += new EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs>((object sender, ContexteMetierNoReturnsEnTransactionEventArgs e) =>
            {
                if (_LigVte["autoannulation"] != null)
                {
                    _LigVte["annulation"] = false;

                    if ((bool)_LigVte["autoannulation"])
                    {
                        e.ContexteMetier.SendToReplicateur(new InstructionUpdate("ligvte",
                            new Field[] { new Field("annulation", true) },
                            Convert.ToString(_LigVte["autoannule_no_ligvte"])));
                    }
                    else
                    {
                        // Loads the referenced ticket, negates it and saves it within the current
                        // save. A null reference gives null, and then nothing is saved.
                        MetierDebit md = Annulation(e.ContexteMetier, (long?)_LigVte["autoannule_no_ligvte"]);
                        if (md != null)
                            md.Sauvegarde(e.ContexteMetier);
                    }
                }
            });

        }

        /// <summary>
        /// Both member lists take the sales day's date and stay empty until a member card loads
        /// them.
        /// </summary>
        internal MetierDebit(MetierJourneeVente MetierJourneeVente)
            : this()
        {
            _MetierJourneeVente = MetierJourneeVente;
            _ParamsValues = MetierJourneeVente._ParamsValues;
            // The lists are created under lock (this), the same lock taken by the LBons and
            // Comptes getters and by LoadFromCarteClient when it swaps them.
            lock (this)
            {
                _EnComptes = new EnComptes(MetierJourneeVente.GetEntVteDateVte());
                _ListeBons = new ListeBons(MetierJourneeVente.GetEntVteDateVte());
            }
        }
        /// <summary>
        /// Returns error codes checked in a fixed order. An empty ticket gives 3 and an unbalanced
        /// one gives 2, and either stops the checks. With an overpayment settlement, the ticket
        /// must be a plain cash fee: no lines, no card, exactly two settlements and a change
        /// settlement present. Any miss adds a single 1, and the later checks are skipped.
        /// Otherwise, each manual discount above the allowed percentage adds 4, and each hand-set
        /// markdown above the allowed rate adds 5, so these two codes can repeat.
        /// </summary>
        public override List<int> ListCheckData(IParamsValues IParamsValues)
        {
            List<int> Erreur = new List<int>();

            List<DetVte> ListDetvte = GetDetVtes();
            List<ModReg> ListModReg = GetModRegs();

            decimal TotalDetailDeb = GetTotalDetail();
            decimal TotalReg = GetTotalReg();


            // The overload taking a string is the one used here, so the search returns the first
            // overpayment settlement regardless of the sign of its amount.
            ModReg modregTrop = RechercherReg(C.TROP_PERCU, null);


            if (ListDetvte.Count + ListModReg.Count == 0) //Présence détail panier ou réglement
            { Erreur.Add(3); return Erreur; }

            if (TotalDetailDeb != TotalReg) //Total des réglements en équilibre avec le montant des articles
            { Erreur.Add(2); return Erreur; }

            if (modregTrop != null)
            {
                // Each unmet condition bumps the counter, but the list gets at most one 1, however
                // many conditions fail.
                int ErreurFrais = 0;

                if (ListDetvte.Count != 0)
                    ErreurFrais++;
                if (_LigVte["no_carte"] != null)
                    ErreurFrais++;
                if (ListModReg.Count != 2)
                    ErreurFrais++;
                if (RechercherReg(C.RENDU_MONNAIE, null) == null)
                    ErreurFrais++;

                if (ErreurFrais > 0)
                    Erreur.Add(1);

                return Erreur;
            }

            if (_ParamsValues.LocalComportement.OptionVente.BP100Remise)
            {
                foreach (ModReg modreg in ListModReg)
                {
                    // When the line total is 0, no percentage can be formed, so any manual
                    // discount adds 4.
                    if (modreg.IsRemiseManuel)
                        if (TotalDetailDeb != 0)
                        {
                            // The ratio is taken in absolute value and scaled to a percentage.
                            // Example: a discount of -15 on a total of 100 gives 15, which adds 4
                            // when the limit is 10.
                            if (Math.Abs(modreg.Rg / TotalDetailDeb) * 100 > _ParamsValues.LocalComportement.OptionVente.P100Remise)
                                Erreur.Add(4);
                        }
                        else
                            Erreur.Add(4);
                }
            }
            if (_ParamsValues.LocalComportement.OptionVente.BP100Solde)
            {
                foreach (DetVte detvte in ListDetvte)
                {
                    // Only markdowns typed in by hand are checked; lines marked down automatically
                    // (IsSoldeAuto) pass. P100Solde is a fraction, so 0.3 becomes 30 before the
                    // comparison with the limit.
                    if (detvte.IsSoldeOrPromo && !detvte.IsSoldeAuto)
                        if (detvte.P100Solde * 100 > _ParamsValues.LocalComportement.OptionVente.P100Solde)
                            Erreur.Add(5);
                }
            }
            return Erreur;
        }

        /// <summary>
        /// Turns the codes produced by ListCheckData into translated messages; any other code goes
        /// to the base class.
        /// </summary>
        public override string DescriptionError(int Error)
        {
            switch (Error)
            {
                case 1:
                    return LoadResources.LoadPack.Translate("Erreur sur la saisie des frais de caisse");
                case 2:
                    return LoadResources.LoadPack.Translate("Débit déséquilibré");
                case 3:
                    return LoadResources.LoadPack.Translate("Débit Vide");
                case 4:
                    return LoadResources.LoadPack.Translate("La remise accordé est trop importante");
                case 5:
                    return LoadResources.LoadPack.Translate("La solde, la promotion ou la remise article est trop importante");
                default:
                    return base.DescriptionError(Error);
            }
        }

        #endregion

        #region Internal Metier

        /// <summary>
        /// Creates the ligvte root from Ref_LigVte, which declares the child tables and defaults.
        /// Every accessor in this class depends on _LigVte being set here.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _LigVte = new TClassTable(Parent, new Ref_LigVte(), ContexteCMetier);
            return new TClassTable[] { _LigVte };
        }

        #endregion

        #region Load/Create

        /// <summary>
        /// Loads the ticket's sales day first, because the constructor takes the sale date and
        /// settings from it. Only then is the ligvte row read by its number.
        /// </summary>
        public static MetierDebit LoadLigVte(ContexteMetier ContexteMetier, string No_Ligvte)
        {
            MetierDebit Metier = new MetierDebit(MetierJourneeVente.LoadLigVte(ContexteMetier, No_Ligvte));

            Metier.Load(ContexteMetier, new ChampWhere("ligvte", string.Format("ligvte.no_ligvte = {0}", No_Ligvte)));
            return Metier;
        }

        #endregion

        #region Sauvegarde Metier

        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            // Only a ticket still in creation may be saved; any other state throws UEG_Exception
            // with code 0x010000AC.
            if (!IsCreation()) throw new UEG_Exception(0x010000AC);
            base.Sauvegarde(ContexteMetier, Reload);
        }
        #endregion

        #region Members

        internal RepGestionBase.Replication.MagicNumber MagicNumber { get { return _LigVte.MagicNumber; } }
        internal bool IsPrimaryKey { get { return _LigVte.IsPrimaryKey; } }

        #endregion

        #region Groupe Edit

        /// <summary>
        /// Moves the edit group to one above the highest group found on the current lines, or to 0
        /// when there are no lines. Example: lines in groups 0, 2 and 1 give 3. max is a byte, so
        /// when the highest group is 255 the increment wraps the result to 0.
        /// </summary>
        public void AddGroupeEdit()
        {
            int cpt = 0;
            byte max = 0;
            foreach (var item in GetDetVtes())
            {
                cpt++;
                if (max < item.GroupeEdit)
                {
                    max = item.GroupeEdit;
                }
            }
            if (cpt == 0)
            { _GroupeEdit = 0; return; }
            _GroupeEdit = ++max;
        }
        #endregion

        #region Operation vente



        /// <summary>
        /// Clears the promo mark and the automatic discount on every line. The RemiseAuto setter
        /// clamps negative values to 0, so the -1 written here is stored as 0.
        /// </summary>
        public void ResetRemiseAuto()
        {
            foreach (DetVte item in GetDetVtes())
            {
                item.IsPromo = false;
                item.RemiseAuto = -1;
            }
            _IsPromo = false;
        }

        public bool IsPromo
        {
            get { return _IsPromo; }
            set { _IsPromo = value; }
        }

        public MetierJourneeVente MetierJourneeVente
        {
            get { return _MetierJourneeVente; }
            set { _MetierJourneeVente = value; }
        }

        /// <summary>
        /// A ticket counts as entered once it has a card, a line or a settlement. The two child
        /// tables are counted directly here, without the quarantine filter applied by GetDetVtes
        /// and GetModRegs.
        /// </summary>
        public bool IsSaisie()
        {
            if (IsCarte())
                return true;
            return _LigVte.GetTable("detvte").Count != 0 || _LigVte.GetTable("modreg").Count != 0;
        }

        /// <summary>
        /// Computes the tax refund amount. Discounts are spread again first, because Taxe_Reel
        /// depends on each line's Remise. Real tax is then summed over the lines and, when
        /// DetaxeSup is set, rounded up to a whole unit.
        /// </summary>
        private decimal _CalCulDetaxe()
        {
            decimal Detaxe = 0;

            Calcule_Remise_Article();
            foreach (DetVte item in GetDetVtes())
                Detaxe += item.Taxe_Reel;

            if (_ParamsValues.LocalComportement.OptionVente.DetaxeSup)
                Detaxe = _DeviceSup(Detaxe);

            return Detaxe;
        }

        /// <summary>
        /// Rounds up to the next whole unit, like a ceiling. Example: 12.30 gives 13, 12 stays 12,
        /// and -12.30 gives -12, since truncating moves toward zero.
        /// </summary>
        private decimal _DeviceSup(decimal ValeurDevise)
        {
            decimal sup = Math.Truncate(ValeurDevise);
            if (sup < ValeurDevise)
                sup++;
            return sup;
        }

        #endregion

        #region Fid

        /// <summary>
        /// Sums points times quantity over the gifts in progress. With SeulementArticle set, only
        /// entries that have no article count, which are the voucher entries created by
        /// AddCadeauBon.
        /// </summary>
        public int GetTotalPointCadeaux(bool SeulementArticle = false)
        {
            int Qte = 0;
            foreach (var item in ListCadeaux.Values)
            {
                if (!SeulementArticle || !item.No_Article.HasValue)
                    Qte += item.Point * item.Qte;
            }
            return Qte;
        }

        /// <summary>
        /// Counts the units of gifts tied to an article. Voucher entries, which have no article,
        /// are left out.
        /// </summary>
        public int GetTotalArticleCadeaux()
        {
            int Qte = 0;
            foreach (var item in ListCadeaux.Values)
            {
                if (item.No_Article.HasValue)
                    Qte += item.Qte;
            }
            return Qte;
        }

        /// <summary>
        /// Sums amount times quantity over the entries that have no article. AddCadeauBon sets Qte
        /// to 1, so each voucher contributes its amount once.
        /// </summary>
        public decimal GetTotalMontanBonCadeaux()
        {
            decimal Montant = 0;
            foreach (var item in ListCadeaux.Values)
            {
                if (!item.No_Article.HasValue)
                    Montant += item.Montant * item.Qte;
            }
            return Montant;
        }

        /// <summary>
        /// True while any gift, article or voucher, is in progress.
        /// </summary>
        public bool IsCadeauxEnCours()
        {
            return ListCadeaux.Count != 0;
        }

        public class InfoCadeau
        {
            public long? No_Article;
            public int Qte;
            public int Point;
            public decimal Montant;
        }

        /// <summary>
        /// Picks one entry without an article (the last one met while iterating) and removes it by
        /// the amount key that AddCadeauBon used. At most one entry is removed per call.
        /// </summary>
        private void RemoveCadeauBon()
        {
            InfoCadeau o = null;
            foreach (var item in ListCadeaux.Values)
            {
                if (!item.No_Article.HasValue)
                    o = item;
            }
            if (o != null)
                ListCadeaux.Remove(o.Montant.ToString());
        }

        /// <summary>
        /// Records a reward as a gift voucher entry: quantity 1, no points, keyed by the amount's
        /// text.
        /// </summary>
        private void AddCadeauBon(decimal Montant)
        {
            InfoCadeau Info = new InfoCadeau();
            Info.Montant = Montant;
            Info.Qte = 1;
            Info.Point = 0;
            ListCadeaux.Add(Montant.ToString(), Info);
        }

        #endregion

        #region Carte

        public bool IsCarte()
        {
            return _LigVte["no_carte"] != null;
        }

        /// <summary>
        /// A card alone is not enough; the attached card must also report a member.
        /// </summary>
        public bool IsMembre()
        {
            return _MetierCarteClient != null && _MetierCarteClient.IsMembre();
        }
        public MetierCarteClient MetierCarteClient { get { lock (this) { return _MetierCarteClient; } } }
        /// <summary>
        /// Loading by card number also refreshes the member's vouchers and account entries when the
        /// card has a member, and the loaded card is then attached.
        /// </summary>
        public MetierCarteClient AddCarte(ContexteMetier ContexteMetier, long No_Carte)
        {
            return AddCarte(LoadFromCarteClient(ContexteMetier, null, null, No_Carte)[0]);
        }

        /// <summary>
        /// Under lock (this), attaching a card copies its number and the member's postcode onto
        /// ligvte, while passing null clears both. In either case the card state of every line is
        /// reset, so the next card calculation starts from unknown.
        /// </summary>
        public MetierCarteClient AddCarte(MetierCarteClient MetierCarteClient)
        {
            lock (this)
            {
                _MetierCarteClient = MetierCarteClient;
                if (_MetierCarteClient != null)
                {
                    _LigVte["no_carte"] = _MetierCarteClient.GetCarteClientNoCarte();
                    SetLigVteCodePostal(MetierCarteClient.GetMembreCodePostal());
                }
                else
                {
                    _LigVte["no_carte"] = null;
                    SetLigVteCodePostal("");
                }
                ResetCadeauxDetail();
            }
            return MetierCarteClient;
        }

        /// <summary>
        /// Puts each line back to card state unknown, with no gift amount. TypeMC -1 means no
        /// selector, so later discount passes fall back to quantity times MontantCadeaux, which is
        /// now 0.
        /// </summary>
        private void ResetCadeauxDetail()
        {
            foreach (DetVte detvte in GetDetVtes())
            {
                detvte.OptionCarteComportement = OptionCarteComportement.Inconnue;
                detvte.MontantCadeaux = 0;
                detvte.TypeMC = -1;
            }
        }

        /// <summary>
        /// Splits cards into three lists. Cards of another shop go to AutreCarte. Cards of this
        /// shop that expired before the sale date or are quarantined with Validité_atteinte go to
        /// CarteMagasin. The remaining cards of this shop go to CarteValide.
        /// </summary>
        public void TriDesCarte(List<MetierCarteClient> Cartes, out List<MetierCarteClient> CarteValide, out List<MetierCarteClient> CarteMagasin, out List<MetierCarteClient> AutreCarte)
        {
            List<MetierCarteClient> _CarteMagasin = new List<MetierCarteClient>();
            List<MetierCarteClient> _CarteValide = new List<MetierCarteClient>();
            List<MetierCarteClient> _AutreCarte = new List<MetierCarteClient>();
            foreach (var item in Cartes)
            {
                if (item.MetierTypeCarteClient.IsMagasin(_MetierJourneeVente.GetEntVteNoMagasin()))
                {
                    if (item.GetCarteClientDateValidite() < _MetierJourneeVente.GetEntVteDateVte() ||
                        item.GetCarteQuarantaine() == TypeQuarantaine.Validité_atteinte)
                    {
                        _CarteMagasin.Add(item);
                    }
                    else
                        _CarteValide.Add(item);
                }
                else
                {
                    _AutreCarte.Add(item);
                }
            }
            CarteMagasin = _CarteMagasin;
            CarteValide = _CarteValide;
            AutreCarte = _AutreCarte;
        }

        /// <summary>
        /// Loads cards by member, else by family, else by card number; the first argument that is
        /// not null decides. When the first card returned has a member, that member's vouchers and
        /// account entries are loaded outside the lock and swapped in together under lock (this).
        /// Only the first card's member is used for these lists.
        /// </summary>
        public List<MetierCarteClient> LoadFromCarteClient(ContexteMetier ContexteMetier,
            long? No_FamilleClient = null,
            long? No_Membre = null,
            long? No_Carte = null)
        {
            List<MetierCarteClient> MetierCarteClients = null;
            if (No_Membre != null)
                MetierCarteClients = MetierCarteClient.LoadFromCarteClient(ContexteMetier, null, No_Membre);
            else if (No_FamilleClient != null)
                MetierCarteClients = MetierCarteClient.LoadFromCarteClient(ContexteMetier, No_FamilleClient, null);
            else if (No_Carte != null)
            {
                MetierCarteClients = new List<MetierCarteClient>();
                MetierCarteClients.Add(MetierCarteClient.LoadFromCarteClient(ContexteMetier, (long)No_Carte, null));
            }

            if (MetierCarteClients.Count > 0 && MetierCarteClients[0].IsMembre())
            {
                ListeBons LBon = LoadListeBons(ContexteMetier, (long)MetierCarteClients[0].GetCarteClientNoMembre());
                EnComptes LCompte = LoadEnComptes(ContexteMetier, (long)MetierCarteClients[0].GetCarteClientNoMembre());
                lock (this)
                {
                    _ListeBons = LBon;
                    _EnComptes = LCompte;
                }
            }

            return MetierCarteClients;
        }

        /// <summary>
        /// Delegates to the loyalty calculator, creating the default StandardIFid on first use.
        /// </summary>
        public void CalCulCarte()
        {
            if (_IFid == null)
                _IFid = new StandardIFid();
            _IFid.CalCulCarte(this);
        }


        /// <summary>
        /// Zeroes every loyalty counter and removes the card discount settlement if one exists.
        /// </summary>
        private void AnnuleBonnusCarte()
        {
            CompteurAZero();
            ModReg modreg = RechercherRemise(C.CARTE_REMISE);
            if (modreg != null)
                modreg.Remove();
        }

        #endregion

        #region Carte

        /// <summary>
        /// Zeroes the loyalty columns on ligvte, FPoint, the gift flag and the gift list.
        /// SetNPoint(0) always stores 0, whatever the card type.
        /// </summary>
        private void CompteurAZero()
        {
            N_Article = 0;
            N_Passage = 0;
            SetNPoint(0);
            MontantCadeaux = 0;
            Vente = 0;

            FPoint = 0;
            Cadeaux = false;
            ListCadeaux.Clear();
        }

        #endregion

        #region Lecture LigVte

        #region Bon

        public object Metierbon { get; private set; }

        #endregion

        #region LigvteMembre

        /// <summary>
        /// Loyalty counters stored on ligvte. Annulation negates them. StandardIFid often writes
        /// them as the negative of the card's current totals, or as what is left after a tier.
        /// </summary>
        private int N_Point
        {
            get { return (int)_LigVte["n_point"]; }
            set { _LigVte["n_point"] = value; }
        }


        private int N_Article
        {
            get { return (int)_LigVte["n_article"]; }
            set { _LigVte["n_article"] = value; }
        }

        private int N_Passage
        {
            get { return (int)_LigVte["n_passage"]; }
            set { _LigVte["n_passage"] = value; }
        }

        private decimal MontantCadeaux
        {
            get { return (decimal)_LigVte["montantcadeaux"]; }
            set { _LigVte["montantcadeaux"] = value; }
        }

        private decimal Vente
        {
            get { return (decimal)_LigVte["vente"]; }
            set { _LigVte["vente"] = value; }
        }

        #endregion

        #endregion

        #region Ecriture LigVte

        /// <summary>
        /// Zero and negative values are stored as given. A positive value is stored only when there
        /// is no card, or when the card's point option exists and is not floating; in every other
        /// case 0 is stored. Example: 12 points with a floating-point card option store 0, while
        /// the same 12 points without a card store 12.
        /// </summary>
        public void SetNPoint(int Point)
        {
            if (Point == 0)
                N_Point = 0;
            else
                if (Point > 0)
                {
                    if (IsCarte())
                    {
                        TPoint Point_val = MetierCarteClient.MetierTypeCarteClient.GetOptionPoint();
                        if (Point_val != null)
                        {
                            if (Point_val.PointFlottant)
                                N_Point = 0;
                            else
                                N_Point = Point;
                        }
                        else
                            N_Point = 0;
                    }
                    else
                        N_Point = Point;
                }
                else if (Point < 0) N_Point = Point;
        }

        #endregion

        #region ModReg

        /// <summary>
        /// Keeps one CARTE_REMISE settlement in step with Montant. An existing settlement is
        /// updated, or removed when Montant is 0; a missing one is created when Montant is not 0.
        /// The returned settlement is the removed one when Montant is 0 and one existed, and null
        /// when neither exists nor is created.
        /// </summary>
        private ModReg GestionRemiseRF(decimal Montant)
        {
            ModReg modreg = RechercherRemise(C.CARTE_REMISE);
            if (modreg != null)
            {
                if (!Montant.Equals(0))
                    modreg.Rg = Montant;
                else
                    modreg.Remove();
            }
            else if (!Montant.Equals(0))
                modreg = AddModReg(C.CARTE_REMISE, Montant);

            return modreg;
        }

        /// <summary>
        /// Same pattern as GestionRemiseRF, for the REMISE_APRES_TOTAL settlement.
        /// </summary>
        private ModReg GestionRemiseRU(decimal Montant)
        {
            ModReg modreg = RechercherRemise(C.REMISE_APRES_TOTAL);
            if (modreg != null)
            {
                if (!Montant.Equals(0))
                    modreg.Rg = Montant;
                else
                    modreg.Remove();
            }
            else if (!Montant.Equals(0))
                modreg = AddModReg(C.REMISE_APRES_TOTAL, Montant);

            return modreg;
        }

        /// <summary>
        /// Caps a discount at the ticket amount. When both are non-negative, 30 against 20 gives
        /// 20. Otherwise the ticket amount is returned when the discount is below it. In every
        /// other case the discount itself is returned: 5 against 20 gives 5.
        /// </summary>
        private decimal ControlRemise(decimal Rg, decimal MontantDebit)
        {
            if (Rg >= 0 && MontantDebit >= 0)
            {
                if (Rg > MontantDebit)
                    return MontantDebit;
            }
            else if (Rg < MontantDebit)
                return MontantDebit;
            return Rg;
        }


        #endregion

        #region Divers

        /// <summary>
        /// Walks the line one unit at a time. The tier counter moves by +1 per unit sold and -1 per
        /// unit returned. Each unit adds its net price: line total, less discount, less automatic
        /// discount when the ticket is promo, divided by the quantity. Once the counter passes
        /// qtepalierMax the method returns true so the caller stops. Example: counter 8, max 10,
        /// three units totalling 30 with no discount. Units 9 and 10 add 10 each; unit 11 returns
        /// true with 20 added.
        /// </summary>
        private bool CalculArticle(ref decimal MontantDebArticle, DetVte detvte, int qtepalierMax, ref int qtepalier)
        {
            for (int cpt = 0; cpt < Math.Abs(detvte.QT_Vte); cpt++)
            {
                if (!detvte.QT_Vte.Equals(0))
                {
                    qtepalier += (detvte.QT_Vte / Math.Abs(detvte.QT_Vte));
                    if (qtepalier > qtepalierMax)
                        return true;
                    MontantDebArticle += ((detvte.PVT - detvte.Remise - (IsPromo ? detvte.RemiseAuto : 0)) / Math.Abs(detvte.QT_Vte));
                }
            }

            return false;
        }

        /// <summary>
        /// Sums line totals less automatic discount, and quantities, over the lines the card
        /// applies to; with no filter on the card option, that is every line. With SansSolde, lines
        /// that are marked down or in promo are skipped. Discounts are spread again first, so
        /// RemiseAuto matches the current settlements.
        /// </summary>
        private void CalculTotalCarte(ref decimal MontantDeb, ref int QteDeb, TOptionCarte OptionCarte)
        {
            Calcule_Remise_Article();
            foreach (DetVte detvte in GetDetVtes())
            {
                if (detvte.OptionCarteComportement == OptionCarteComportement.Oui || !OptionCarte.Filtre)
                {
                    if (OptionCarte.SansSolde)
                    {
                        if (!detvte.IsSoldeOrPromo)
                        {
                            MontantDeb += (detvte.PVT - detvte.RemiseAuto);
                            QteDeb += detvte.QT_Vte;
                        }
                    }
                    else
                    {
                        MontantDeb += (detvte.PVT - detvte.RemiseAuto);
                        QteDeb += detvte.QT_Vte;
                    }
                }
            }
        }

        /// <summary>
        /// Spreads the ticket's discount settlements over its lines in two passes. First it works
        /// out the card's share, RemiseCarte: gift amounts or selector amounts per line, or, for a
        /// TTC percentage card, the percentage of the eligible lines' totals. The discount
        /// settlements less that share, less the automatic discounts already on the lines, are
        /// spread over the lines in proportion to their totals, and the last line takes the
        /// rounding rest. When the card carries amounts (Calcul), a second pass adds each line's
        /// card amount back onto its Remise.
        /// </summary>
        public void Calcule_Remise_Article()
        {
            // Decimal size of the sales day's settings. It drives every rounding in both passes.
            int TailleDecimale = _MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal;

            // Sum of manual discount and gift settlements, with whatever sign those settlements
            // hold.
            decimal RemiseMagasin = RechercherRemise();

            decimal RemiseCarte = 0;
            bool Calcul = false;
            if (IsCarte())
            {
                TOptionCarte OptionCarte = MetierCarteClient.MetierTypeCarteClient.GetOptionCarte();
                foreach (DetVte DetailVenteDetVte in GetDetVtes())
                {
                    if (DetailVenteDetVte.OptionCarteComportement == OptionCarteComportement.Oui)
                    {
                        // The card applies to lines marked Oui and, when SansSolde is set, only to
                        // lines that are not marked down.
                        if (!OptionCarte.SansSolde || !DetailVenteDetVte.IsSoldeOrPromo)
                        {
                            if (OptionCarte.ActionCarte != TypeCarte.Remise_Percentage_TTC)
                            {
                                // Calcul records whether at least one line carries a gift amount;
                                // the selector path alone does not set it. When Calcul stays
                                // false, the second pass is skipped.
                                Calcul = Calcul || DetailVenteDetVte.MontantCadeaux != 0;
                                if (DetailVenteDetVte.TypeMC == -1)
                                {
                                    RemiseCarte += ((decimal)DetailVenteDetVte.QT_Vte * DetailVenteDetVte.MontantCadeaux);
                                }
                                else
                                {
                                    // TypeMC indexes the card type's selectors. A percentage
                                    // selector takes a rounded share of the line total; a fixed
                                    // selector takes a fixed amount per unit. Example: 20 percent
                                    // on a line total of 45 adds 9.
                                    MetierTypeCarteClient.Selecteur Selecteur = MetierCarteClient.MetierTypeCarteClient.GetSelecteurs()[DetailVenteDetVte.TypeMC];
                                    switch (Selecteur.Type)
                                    {
                                        case TypeSelecteur.PourCent:
                                            RemiseCarte += Selecteur.GetArrondi().Round(DetailVenteDetVte.PVT * Selecteur.Donnee / 100, TailleDecimale);
                                            break;
                                        case TypeSelecteur.MontantFixe:
                                            RemiseCarte += ((decimal)DetailVenteDetVte.QT_Vte * Selecteur.Donnee);
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // A TTC percentage card collects the full line totals here, and
                                // the percentage is applied once after the loop.
                                Calcul = true;
                                RemiseCarte += DetailVenteDetVte.PVT;
                            }
                        }
                    }
                }
                // Only a TTC percentage card turns its summed base into the member's percentage;
                // gift amounts stay whole, as the second pass puts them back on the lines.
                if (Calcul && OptionCarte.ActionCarte == TypeCarte.Remise_Percentage_TTC)
                    RemiseCarte = OptionCarte.Arrondi.Round(RemiseCarte * MetierCarteClient.GetCarteClientPRemise() / 100, TailleDecimale);
            }

            // The amount left to spread is the discount settlements minus the card share. Example:
            // settlements of 25 and a card share of 10 leave 15.
            decimal remise = RemiseMagasin - RemiseCarte;
            // With nothing to spread, every line's Remise is cleared, and so is its automatic
            // discount unless the line is in promo.
            if (remise == 0)
            {
                foreach (DetVte detvte in GetDetVtes())
                {
                    detvte.Remise = 0;
                    if (!detvte.IsPromo)
                        detvte.RemiseAuto = 0;
                }
            }
            else
            {
                decimal MontantDebTotalArticle = 0;
                decimal MontantDebTotalArticleRemise = 0;
                List<DetVte> ListeArticle = new List<DetVte>();

                foreach (DetVte detvte in GetDetVtes())
                {
                    // A line with a zero total takes no share and loses any discount it had; this
                    // also keeps it out of the ratio below.
                    if (detvte.PVT == 0)
                    {
                        detvte.RemiseAuto = 0;
                        detvte.Remise = 0;
                    }
                    else
                    {
                        MontantDebTotalArticle += detvte.PVT;
                        MontantDebTotalArticleRemise += detvte.RemiseAuto;
                        ListeArticle.Add(detvte);
                    }
                }
                // The automatic discounts already on the lines are taken out of the amount to
                // spread, because each line adds its own RemiseAuto back further down when the
                // ticket is not promo.
                remise -= MontantDebTotalArticleRemise;

                // P100Remis is the fraction of each line total to give. Example: 15 to spread over
                // totals 60 and 40 gives 0.15. The first line gets 9 and the last takes 15 - 9 =
                // 6, so the shares always add up to the amount spread. A zero total gives fraction
                // 0.
                decimal P100Remis;
                if (MontantDebTotalArticle != 0)
                    P100Remis = (remise / MontantDebTotalArticle);
                else
                    P100Remis = 0;

                decimal MontantDebTotalRestant = 0;

                foreach (DetVte detvte in ListeArticle)
                {
                    // Comparing references picks out the last list element. Every other line gets
                    // its rounded share, and the last line absorbs the rounding rest.
                    if ((object)detvte != (object)ListeArticle[ListeArticle.Count - 1])
                    {
                        detvte.Remise = Math.Round(detvte.PVT * P100Remis, TailleDecimale);
                        MontantDebTotalRestant += detvte.Remise;

                        if (!IsPromo)
                            detvte.Remise += detvte.RemiseAuto;
                    }
                    else
                    {
                        detvte.Remise = remise - MontantDebTotalRestant;
                        if (!IsPromo)
                            detvte.Remise += detvte.RemiseAuto;
                    }
                }
            }
            // Calcul is only ever set inside the card branch, so a card is attached whenever this
            // pass runs.
            if (Calcul)
            {
                TOptionCarte OptionCarte = MetierCarteClient.MetierTypeCarteClient.GetOptionCarte();

                // Uses the same eligibility test as the first pass, so both passes cover the same
                // lines.
                List<DetVte> ListDetvte = new List<DetVte>();
                foreach (DetVte detvte in GetDetVtes())
                    if (detvte.OptionCarteComportement == OptionCarteComportement.Oui)
                        if (!OptionCarte.SansSolde || !detvte.IsSoldeOrPromo)
                            ListDetvte.Add(detvte);

                // Each line adds its own card amount on top of its share of the discount
                // settlements.
                if (OptionCarte.ActionCarte != TypeCarte.Remise_Percentage_TTC)
                {
                    foreach (DetVte detvte in ListDetvte)
                    {
                        if (detvte.TypeMC == -1)
                        {
                            detvte.Remise += ((decimal)detvte.QT_Vte * detvte.MontantCadeaux);
                        }
                        else
                        {
                            MetierTypeCarteClient.Selecteur Selecteur = MetierCarteClient.MetierTypeCarteClient.GetSelecteurs()[detvte.TypeMC];
                            switch (Selecteur.Type)
                            {
                                case TypeSelecteur.PourCent:
                                    detvte.Remise += Selecteur.GetArrondi().Round(detvte.PVT * Selecteur.Donnee / 100, TailleDecimale);
                                    break;
                                case TypeSelecteur.MontantFixe:
                                    detvte.Remise += Math.Round((decimal)detvte.QT_Vte * Selecteur.Donnee, TailleDecimale);
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // For a TTC percentage card, every line but the last gets its own rounded
                    // percentage, and the last line gets RemiseCarte less what was already handed
                    // out, so the lines add up to the rounded total. Example: 10 percent on totals
                    // 33.33 and 66.67 with 2 decimals gives 10.00 in total; the first line gets
                    // 3.33 and the last 6.67.
                    decimal RemiseCarteTotalRestant = 0;
                    foreach (DetVte detvte in ListDetvte)
                    {
                        if ((object)detvte != (object)ListDetvte[ListDetvte.Count - 1])
                        {
                            decimal RemiseCarteArticle = Math.Round(detvte.PVT * MetierCarteClient.GetCarteClientPRemise() / 100, TailleDecimale);
                            detvte.Remise += RemiseCarteArticle;
                            RemiseCarteTotalRestant += RemiseCarteArticle;
                        }
                        else
                        {
                            detvte.Remise += (RemiseCarte - RemiseCarteTotalRestant);
                        }
                    }
                }
            }
        }
        #endregion

        #region Caisse

        #region Pause Print

        public string Message = "";

        #endregion

        #region Ticket

        /// <summary>
        /// Returns null while the ligvte row has no number.
        /// </summary>
        public System.Nullable<long> GetLigVteNoLigVte()
        {
            return (System.Nullable<long>)(object)_LigVte["no_ligvte"];
        }

        public DateTime? GetEntVteOuverture()
        {
            return (DateTime?)_LigVte["ouverture"];
        }

        public DateTime? GetEntVteFermeture()
        {
            return (DateTime?)_LigVte["fermeture"];
        }

        /// <summary>
        /// Only stamps the closing time; the context argument is not used.
        /// </summary>
        public void Cloture(ContexteMetier ContexteMetier)
        {
            _LigVte["fermeture"] = DateTime.Now;
        }

        public string GetLigVteLibelle()
        {
            return (string)_LigVte["libelle"];
        }

        public void SetLigVteLibelle(string Libelle)
        {
            _LigVte["libelle"] = Libelle;
        }

        public string GetLigVteCodePostal()
        {
            return (string)_LigVte["code_postal"];
        }

        public void SetLigVteCodePostal(string CodePostal)
        {
            _LigVte["code_postal"] = CodePostal;
        }

        public long GetLigVteNDebit()
        {
            return (long)_LigVte["n_debit"];
        }

        private int GetFlag()
        {
            return (int)_LigVte["flag"];
        }

        /// <summary>
        /// Bit 0 of flag marks a ticket on hold.
        /// </summary>
        public bool GetLigVteDebitEnAttente()
        {
            return (GetFlag() & 0x00000001) == 1;
        }

        /// <summary>
        /// OR sets bit 0 and AND with its complement clears it, leaving the other bits as they are.
        /// Example: flag 6 becomes 7 when put on hold and 6 again when released.
        /// </summary>
        internal void SetLigVteDebitEnAttente(bool Attente = true)
        {
            if (Attente)
                _LigVte["flag"] = GetFlag() | 0x00000001;
            else
                _LigVte["flag"] = GetFlag() & ~0x00000001;
        }

        internal void SetLigVteNoEntVte(long no_entvte)
        {
            _LigVte["no_entvte"] = no_entvte;
        }

        /// <summary>
        /// Builds the set of rights this ticket needs. Each line adds at most one right: the first
        /// that matches in this order is free sale by sub-family, a line that is not an article, a
        /// quarantined article, stock used up by a sale that is not defective, a hand-set markdown,
        /// then a changed unit price. Each settlement adds the right for its kind. A returned
        /// voucher that is already used, expired or quarantined adds the voucher right, and change
        /// not covered by cash adds the refund right.
        /// </summary>
        public List<QDroit> GetDroit()
        {
            HashSet<QDroit> setdroit = new HashSet<QDroit>();

            foreach (DetVte DetailVenteDetVte in GetDetVtes())
            {
                if (DetailVenteDetVte.IsVteRFS)
                {
                    QDroit temp = new QDroit(CSTRights.Vente_VenteRfs_Vendre, CSTRights.Vente_VenteRfs_Vendre_Autorisation);
                    if (!setdroit.Contains(temp))
                        setdroit.Add(temp);
                }
                else if (!DetailVenteDetVte.IsArticle())
                {
                    QDroit temp = new QDroit(CSTRights.Vente_Vente_Interdit, CSTRights.Vente_Vente_Interdit_Autorisation);
                    if (!setdroit.Contains(temp))
                        setdroit.Add(temp);
                }
                else if (DetailVenteDetVte.GetQuarantaine() == TypeQuarantaine.Validité_atteinte)
                {
                    QDroit temp = new QDroit(CSTRights.Vente_ArticlesQuarantaine_Vendre, CSTRights.Vente_ArticlesQuarantaine_Vendre_Autorisation);
                    if (!setdroit.Contains(temp))
                        setdroit.Add(temp);
                }
                else if ((DetailVenteDetVte.GetStock() <= 0) && !DetailVenteDetVte.Defectueux && DetailVenteDetVte.QT_Vte >= 0)
                {
                    QDroit temp = new QDroit(CSTRights.Vente_StockInsuffisant, CSTRights.Vente_StockInsuffisant_Autorisation);
                    if (!setdroit.Contains(temp))
                        setdroit.Add(temp);
                }
                else if (DetailVenteDetVte.IsSoldeOrPromo && !DetailVenteDetVte.IsSoldeAuto)
                {
                    QDroit temp = new QDroit(CSTRights.Vente_SoldeUnitaire_Saisie, CSTRights.Vente_SoldeUnitaire_Saisie_Autorisation);
                    if (!setdroit.Contains(temp))
                        setdroit.Add(temp);
                }
                else if (DetailVenteDetVte.IsPVUModifier)
                {
                    QDroit temp = new QDroit(CSTRights.Vente_PrixUnitaire_Modifier, CSTRights.Vente_PrixUnitaire_Modifier_Autorisation);
                    if (!setdroit.Contains(temp))
                        setdroit.Add(temp);
                }
            }

            foreach (ModReg ModReg in GetModRegs())
            {
                CSTRights DroitRC;
                CSTRights QuestionRC;
                // Every settlement asks for the right of its kind, even when that right is
                // Vente_Normal.
                _DroitReglement(ModReg.ComportementReglement, out DroitRC, out QuestionRC);
                QDroit temp = new QDroit(DroitRC, QuestionRC);

                if (!setdroit.Contains(temp))
                    setdroit.Add(temp);

                if (ModReg.GetMetierRegBon() != null)
                {
                    // A returned voucher needs the voucher right when n_retour is not 0, when its
                    // validity ended before the sale date, or when it is quarantined with
                    // Validité_atteinte.
                    if (ModReg.GetMetierRegBon().GetBonNRetour() != 0
                            || ModReg.GetMetierRegBon().GetBonDateValidite() < _MetierJourneeVente.GetEntVteDateVte()
                            || ModReg.GetMetierRegBon().GetBonQuarantaine() == TypeQuarantaine.Validité_atteinte)
                    {
                        QDroit temp1 = new QDroit(CSTRights.RalrifenVente_BonReduction, CSTRights.RalrifenVente_BonReduction_Autorisation);
                        if (!setdroit.Contains(temp1))
                            setdroit.Add(temp1);
                    }
                }
            }

            if (_ControleRemboursement())
            {
                QDroit temp = new QDroit(CSTRights.Vente_Remboursement_Autorisation, CSTRights.Vente_Remboursement_Autorisation);
                if (!setdroit.Contains(temp))
                    setdroit.Add(temp);
            }

            return setdroit.ToList();
        }

        /// <summary>
        /// True when the negative cash amount is not exactly offset: it differs from the
        /// overpayment, is larger in size than the positive cash amount (-70 against 50), or has no
        /// positive cash amount at all.
        /// </summary>
        private bool _ControleRemboursement()
        {
            bool Remboursement = false;

            ModReg RemboursementReg = RechercherReg(C.MONNAIE, "-");

            if (RemboursementReg != null)
            {
                ModReg MonnaieReg = RechercherReg(C.TROP_PERCU, null);
                if (MonnaieReg != null)
                {
                    // Change must match the overpayment exactly. Example: an overpayment of 20
                    // with change of -20 passes, while change of -25 needs the refund right.
                    if (RemboursementReg.Rg != -MonnaieReg.Rg)
                        Remboursement = true;
                }
                else
                {
                    ModReg MonnaiePosReg = RechercherReg(C.MONNAIE, "+");
                    if (MonnaiePosReg != null)
                    {
                        if (MonnaiePosReg.Rg < -RemboursementReg.Rg)
                            Remboursement = true;
                    }
                    else
                        Remboursement = true;
                }
            }
            return Remboursement;
        }



        /// <summary>
        /// Balanced only when something has been entered and the line total equals the settlement
        /// total, so an empty ticket is never balanced.
        /// </summary>
        public bool IsEquibrer()
        {
            List<DetVte> ListDetvte = GetDetVtes();
            List<ModReg> ListModReg = GetModRegs();

            if (ListDetvte.Count != 0 || ListModReg.Count != 0)
            {
                decimal TotalDetail = GetTotalDetail();
                decimal TotalReg = GetTotalReg();
                if ((TotalDetail - TotalReg) == 0)
                    return true;

            }
            return false;

        }

        public bool IsVide()
        {
            List<DetVte> ListDetvte = GetDetVtes();
            List<ModReg> ListModReg = GetModRegs();
            if (ListDetvte.Count == 0 && ListModReg.Count == 0)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// True as soon as one settlement has its verroutpe column set.
        /// </summary>
        public bool IsVerrouTPE()
        {
            bool verrou = false;
            foreach (ModReg ModReg in GetModRegs())
            {
                verrou = verrou || ModReg.IsVerrouTPE;
            }
            return verrou;
        }

        #endregion

        #region Version

        /// <summary>
        /// Packs the product version into one long: Major in bits 56-63, MajorRevision in bits
        /// 48-55, Minor in bits 40-47, and Revision added in the low bits.
        /// </summary>
        public void SetVersionProgramme()
        {
            _LigVte["version"] = ((long)LoadResources.LoadPack.ProductVersion.Major << 56) +
                ((long)LoadResources.LoadPack.ProductVersion.MajorRevision << 48) +
                ((long)LoadResources.LoadPack.ProductVersion.Minor << 40) +
                LoadResources.LoadPack.ProductVersion.Revision;
        }

        /// <summary>
        /// Stamps a version first when none is stored. The fields of the returned Version are
        /// filled in packed order: bits 56-63, 48-55, 40-47, then the low 31 bits.
        /// </summary>
        public Version GetVersionProgramme()
        {
            if (_LigVte["version"] == null)
                SetVersionProgramme();
            long VersionLong = (long)_LigVte["version"];
            return new Version((int)(VersionLong >> 56) & 0xFF,
                (int)(VersionLong >> 48) & 0xFF,
                (int)(VersionLong >> 40) & 0xFF,
                (int)(VersionLong & 0x7FFFFFFF));
        }

        #endregion

        #endregion

        #region Numéro de Ticket

        /// <summary>
        /// Finds the shop of a stored ticket by SQL, then sends an update of the ticket column of
        /// that ligvte, as a NumField of 1, to the replicator at priority Haute2 for that shop.
        /// When no row comes back, no_magasin stays 0.
        /// </summary>
        public static void CompteTicket(ContexteMetier ContexteMetier, long no_ligvte)
        {
            long no_magasin = 0;

            Instructions ius = new Instructions();

            ContexteMetier.SQLReader(string.Format("SELECT no_magasin FROM magasin LEFT JOIN entvte USING(no_magasin) LEFT JOIN ligvte USING(no_entvte) WHERE no_ligvte = {0}", no_ligvte),
                (SQLReaderResult data) =>
                {
                    no_magasin = data.DataReader.GetInt64(0);
                });

            ius.Add(new InsUpdateMagic("ligvte", new Field[] { new NumField("ticket", 1) }, no_ligvte.ToString()));

            ContexteMetier.SendToReplicateur(ius, Constantes.RepPriorities.Haute2, Constantes.JobTypes.Normal, new string[] { no_magasin.ToString() }, false);
        }

        public int GetLigVteTicket()
        {
            return (int)_LigVte["ticket"];
        }

        /// <summary>
        /// Bumps the in-memory ticket counter: null becomes 1, otherwise 2 becomes 3.
        /// </summary>
        public void CompteTicket()
        {
            if (_LigVte["ticket"] == null)
                _LigVte["ticket"] = 1;
            else
                _LigVte["ticket"] = GetLigVteTicket() + 1;
        }

        #endregion

        #region Annulation

        /// <summary>
        /// On a first clone, the copy is linked back to its original through autoannule_no_ligvte,
        /// with autoannulation false; saving the copy then makes the save handler build the
        /// original's counter-ticket. A ticket that already carries the link keeps it, so the link
        /// always points at the first original.
        /// </summary>
        public override void CloneNew()
        {
            if (_LigVte["autoannule_no_ligvte"] == null)
            {
                _LigVte["autoannulation"] = false;
                _LigVte["autoannule_no_ligvte"] = _LigVte["no_ligvte"];
            }
            base.CloneNew();
        }


        public MetierDebit Annulation(ContexteMetier ContexteMetier)
        {
            return Annulation(ContexteMetier, GetLigVteNoLigVte());
        }

        /// <summary>
        /// Builds the counter-ticket of a stored ticket. It reloads the ticket, clones it, marks it
        /// autoannulation true, and negates quantities, prices, discounts, pre-tax totals,
        /// settlement and foreign amounts, and the loyalty counters, so that saving it cancels out
        /// the original. Example: a line of 2 at 40 becomes -2 at -40, and a settlement of 40
        /// becomes -40. A null number returns null.
        /// </summary>
        private MetierDebit Annulation(ContexteMetier ContexteMetier, long? No_LigVte)
        {
            MetierDebit Annulation = null;
            if (No_LigVte != null)
            {
                Annulation = _MetierJourneeVente.LoadDebit(ContexteMetier, (long)No_LigVte);
                // On a ticket that has never been cloned, CloneNew first sets autoannulation to
                // false; the next step overwrites it with true.
                Annulation.CloneNew();

                Annulation._LigVte["autoannulation"] = true;

                foreach (TClassTable Dtv in (TClassTable)Annulation._LigVte.GetTables("detvte"))
                {

                    Dtv["qt_vte"] = -(int)Dtv["qt_vte"];
                    Dtv["pvt"] = -(decimal)Dtv["pvt"];
                    Dtv["remise"] = -(decimal)Dtv["remise"];
                    Dtv["pvtht"] = -(decimal)Dtv["pvtht"];
                }

                foreach (TClassTable dmd in (TClassTable)Annulation._LigVte.GetTables("modreg"))
                {
                    dmd["rg"] = -(decimal)dmd["rg"];
                    if (dmd["valeurdevise"] != null)
                        dmd["valeurdevise"] = -(decimal)dmd["valeurdevise"];
                }
                Annulation._LigVte["n_point"] = -(int)Annulation._LigVte["n_point"];
                Annulation._LigVte["n_passage"] = -(int)Annulation._LigVte["n_passage"];
                Annulation._LigVte["n_article"] = -(int)Annulation._LigVte["n_article"];
                Annulation._LigVte["vente"] = -(decimal)Annulation._LigVte["vente"];
                Annulation._LigVte["montantcadeaux"] = -(decimal)Annulation._LigVte["montantcadeaux"];
            }
            return Annulation;
        }
        #endregion

        #region CdeCLi

        private HashSet<long> _NoEntcdeclis = new HashSet<long>();

        /// <summary>
        /// Records each customer order number tied to this ticket once.
        /// </summary>
        public void AddCdeClis(long No_SiEntCdeCli)
        {
            if (!_NoEntcdeclis.Contains(No_SiEntCdeCli))
                _NoEntcdeclis.Add(No_SiEntCdeCli);
        }

        #endregion

        #region Detvte

        #region DetVte

        public void Pause(ContexteMetier ContextMetier)
        {
            // Hands this ticket to the sales day's DebitPause.
            _MetierJourneeVente.DebitPause(ContextMetier, this);
        }

        #endregion

        #region Calcul auto

        /// <summary>
        /// Recomputes the positive and the negative tax refund settlements from the current lines.
        /// With DetaxeFlottant set, only a refund still at 0 is recomputed, so an amount typed in
        /// by hand is kept.
        /// </summary>
        public void ReCalcul()
        {
            ModReg modreg = RechercherReg(C.BP_DETAXE, "+");
            if (modreg != null)
            {
                if (!_ParamsValues.LocalComportement.OptionVente.DetaxeFlottant
                    || modreg.Rg == 0)
                    modreg.Rg = _CalCulDetaxe();
            }

            modreg = RechercherReg(C.BP_DETAXE, "-");
            if (modreg != null)
            {
                if (!_ParamsValues.LocalComportement.OptionVente.DetaxeFlottant
                    || modreg.Rg == 0)
                    modreg.Rg = -_CalCulDetaxe();
            }
        }

        #endregion

        #region Lecture

        /// <summary>
        /// Wraps each displayed detvte row in a new DetVte; rows whose quarantine is not
        /// Validité_non_atteinte are deleted along the way. The call also rebuilds _DicVte from the
        /// article rows not marked for deletion. Example: two lines of the same article with
        /// quantities 2 and -1 record 1. Each call creates new wrappers, so state kept on a wrapper
        /// does not survive the next call.
        /// </summary>
        public List<DetVte> GetDetVtes()
        {
            List<DetVte> List = new List<DetVte>();
            _DicVte.Clear();
            foreach (TClassTable Detvte in ((TClassTable)_LigVte.GetTables("detvte")).A_Afficher)
            {
                if ((TypeQuarantaine)Detvte["quarantaine"] == TypeQuarantaine.Validité_non_atteinte)
                {
                    DetVte Detail = new DetVte(this, Detvte);
                    List.Add(Detail);

                    TClassTable article = Detvte.GetTable("article");
                    if (article.IsPrimaryKey && (OpMaj)Detvte["maj"] != OpMaj.Suppression)
                    {
                        long no_article = (long)article["no_article"];
                        if (_DicVte.ContainsKey(no_article))
                            _DicVte[no_article] += Detail.QT_Vte;
                        else
                            _DicVte.Add(no_article, Detail.QT_Vte);
                    }
                }
                else
                    Detvte.Delete();
            }
            return List;
        }

        /// <summary>
        /// Same filtering as GetDetVtes: settlements with another quarantine value are deleted
        /// while the list is built.
        /// </summary>
        public List<ModReg> GetModRegs()
        {
            List<ModReg> List = new List<ModReg>();
            foreach (TClassTable Reg in ((TClassTable)_LigVte.GetTables("modreg")).A_Afficher)
            {
                if ((TypeQuarantaine)Reg["quarantaine"] == TypeQuarantaine.Validité_non_atteinte)
                {
                    ModReg ModReg = new ModReg(this, Reg);
                    List.Add(ModReg);
                }
                else
                    Reg.Delete();
            }
            return List;
        }

        #endregion

        #region Creation

        /// <summary>
        /// Adds a returned voucher as a settlement. A voucher in another currency than the sales
        /// day gives null. If a settlement already exists with the voucher's kind under mask
        /// 0x07F80000 and the same voucher code, its amount is refreshed to the voucher amount and
        /// that settlement is returned. Otherwise a new settlement of the voucher's kind plus OUT
        /// is created and linked to the voucher.
        /// </summary>
        public ModReg AddBonModReg(ContexteMetier ContexteMetier, long no_bon)
        {
            MetierBon Bon = MetierBon.LoadFromBon(ContexteMetier, no_bon);
            if (Bon.GetBonNoMonnaies() != _MetierJourneeVente.GetNoMonnaies().Value)
                return null;

            foreach (TClassTable item in (TClassTable)_LigVte.GetTables("modreg"))
            {
                ModReg modreg = new ModReg(this, item);
                if (((int)modreg.TypeReglement & 0x07F80000) == (int)Bon.GetTypeReglementBon()
                    && Bon.GetBonCode() == modreg.GetMetierRegBon().GetBonCode())
                {
                    modreg.Rg = Bon.GetBonMontant();
                    return modreg;
                }
            }

            ModReg NewModReg = AddModReg((C)((int)Bon.GetTypeReglementBon() | (int)C.OUT), Bon.GetBonMontant());
            NewModReg.SetBonRetour(Bon);
            return NewModReg;
        }

        /// <summary>
        /// Looks up the article's critmod, size and first type-0 code, then adds the line by those.
        /// When no row comes back, critmod and size stay 0 and the code stays null.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ContexteMetier, long No_Article, QueVeuxTu.TAction Action, int Qte = 1, decimal? Pv = null)
        {
            long no_critmod = 0;
            long no_libtaille = 0;
            string code = null;
            ContexteMetier.SQLReader(string.Format("SELECT a.no_critmod, a.no_libtaille, c.code " +
                    "FROM article as a LEFT JOIN critcode AS cc ON(a.no_critmod = cc.no_critmod and a.no_libtaille = cc.no_libtaille) " +
                    "LEFT JOIN code AS c USING(no_code) WHERE c.type = 0 and a.no_article = {0} LIMIT 1", No_Article),
                (SQLReaderResult data) =>
                {
                    no_critmod = data.DataReader.GetInt64(0);
                    no_libtaille = data.DataReader.GetInt64(1);
                    code = data.DataReader.GetString(2);
                });
            return AddDetail(ContexteMetier, no_critmod, no_libtaille, code, Action, Qte, Pv);
        }

        public DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Critmod, long? No_LibTaille, string Code, QueVeuxTu.TAction Action, int Qte = 1, decimal? Pv = null)
        {
            return AddDetail(ContexteMetier, No_Critmod, No_LibTaille, null, Code, Action, Qte, Pv);
        }

        /// <summary>
        /// Creates the detvte row and fills it. With a critmod, it finds this shop's article for
        /// the critmod and size when none is given, and reads the article, critmod, model,
        /// sub-family, tax group and collection. Without one, it takes the default tax group, or
        /// 16384 when that setting cannot be converted. The price then depends on the action:
        /// markdown and promo look up the next and previous markdown prices, a free sale sets the
        /// markdown price to 0, and a plain sale applies the lower of the automatic markdown and
        /// promo prices. The final switch sets the quantity sign, status and flags.
        /// </summary>
        private DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Critmod, long? No_LibTaille, long? no_article, string Code, QueVeuxTu.TAction Action, int Qte, decimal? Pv = null)
        {
            TClassTable detvte = _LigVte.GetTables("detvte").AddNewClassTable();
            long No_Groupe_Taxe = 0;

            if (No_Critmod != null)
            {
                if (No_LibTaille != null && no_article == null)
                    ContexteMetier.SQLReader(string.Format("SELECT no_article FROM article WHERE no_magasin = {0} AND no_critmod = {1} AND no_libtaille = {2}",
                            _MetierJourneeVente.GetEntVteNoMagasin(), No_Critmod, No_LibTaille),
                        (SQLReaderResult data) =>
                        {
                            no_article = data.DataReader.GetInt64(0);
                        });

                if (no_article != null)
                    detvte.GetTable("article").Read(ContexteMetier, new ChampWhere("article", string.Format("article.no_article = {0}", no_article.Value)));

                TClassTable critmod = detvte.GetTable("critmod");
                critmod.Read(ContexteMetier, new ChampWhere("critmod", string.Format("critmod.no_critmod = {0}", No_Critmod)));
                TClassTable modele = critmod.GetTable("modele");
                // The sub-family is taken from the model, so the line can still show a sub-family
                // label.
                detvte.GetTable("vterfs").Read(ContexteMetier, new ChampWhere("vterfs", string.Format("vterfs.no_sous_famille = {0}", (long)modele["no_sous_famille"])));
                No_Groupe_Taxe = (long)modele["no_groupe_taxe"];
                detvte["no_collection"] = (long)critmod["no_collection"];
            }
            else
            {
                try
                {
                    No_Groupe_Taxe = Convert.ToInt64(ContexteMetier.UserParam.LocalComportement.TaxeDefault);
                }
                catch
                {
                    No_Groupe_Taxe = 16384;
                }
            }

            decimal PvsProchain = 0;
            decimal PvsAncien = 0;
            DetVte Detail = new DetVte(this, detvte);
            Detail.SetVendeur(GetVendeur());
            detvte["taxe1"] = _MetierJourneeVente.GetTaxe1(No_Groupe_Taxe);
            detvte["taxe2"] = _MetierJourneeVente.GetTaxe2(No_Groupe_Taxe);
            // Setting QT_Vte recomputes pvt from the current price, which is still 0 at this
            // point; the PV setter further down recomputes it with the real price.
            Detail.QT_Vte = Qte;
            Detail.Statut = StatutVte.INCONNUE;
            Detail.Defectueux = false;
            detvte["issoldeauto"] = false;
            detvte["pvsauto"] = 0m;

            if (no_article != null)
            {
                detvte.GetTable("article").Read(ContexteMetier, new ChampWhere("article", string.Format("article.no_article = {0}", no_article)));
                // The article's pva becomes the unit price, and a price given by the caller
                // replaces it further down.
                Detail.PV = (decimal)detvte.GetTable("article")["pva"];

                if ((Action & QueVeuxTu.TAction.Solde) == QueVeuxTu.TAction.Solde)
                {
                    PvsProchain = PVS_P(ContexteMetier, no_article.Value, false);
                    PvsAncien = PVS_A(ContexteMetier, no_article.Value, false);
                }
                else if ((Action & QueVeuxTu.TAction.Promo) == QueVeuxTu.TAction.Promo)
                {
                    PvsProchain = PVS_P(ContexteMetier, no_article.Value, true);
                    PvsAncien = PVS_A(ContexteMetier, no_article.Value, true);
                }
                else if ((Action & QueVeuxTu.TAction.Vente_Gratuite) == QueVeuxTu.TAction.Vente_Gratuite)
                {
                    Detail.Statut = StatutVte.VTE_POINT;
                    Detail.PVS = 0;
                }
                else
                {
                    // When both an automatic markdown and a promo price exist, the lower one is
                    // kept and the other is set to 0; on a tie the markdown wins. Example:
                    // markdown 30 and promo 25 keep the promo at 25.
                    decimal PvSolde = P_PVS(ContexteMetier, no_article.Value);
                    decimal PvPromo = P_PVP(ContexteMetier, no_article.Value);
                    if (PvSolde != 0 && PvPromo != 0)
                    {
                        if (PvSolde <= PvPromo)
                            PvPromo = 0;
                        else
                            PvSolde = 0;
                    }
                    if (PvSolde != 0)
                    {
                        // The automatic markdown gives status CASSE and the promo price gives
                        // SOLDE. Both set issoldeauto, so ListCheckData and GetDroit do not treat
                        // them as hand-set.
                        Detail.Statut = StatutVte.CASSE;
                        Detail.PVS = PvSolde;
                        detvte["issoldeauto"] = true;
                        detvte["pvsauto"] = PvSolde;
                    }
                    else if (PvPromo != 0)
                    {
                        Detail.Statut = StatutVte.SOLDE;
                        Detail.PVS = PvPromo;
                        detvte["issoldeauto"] = true;
                        detvte["pvsauto"] = PvPromo;
                    }
                }
            }
            else if ((Action & QueVeuxTu.TAction.Vente_Gratuite) == QueVeuxTu.TAction.Vente_Gratuite)
            {
                Detail.Statut = StatutVte.VTE_POINT;
                Detail.PVS = 0;
            }

            detvte["code"] = Code.Trim();
            detvte["pvs_p"] = PvsProchain;
            detvte["pvs_a"] = PvsAncien;
            // A price passed in by the caller replaces the article price.
            if (Pv != null)
                Detail.PV = Pv.Value;
            detvte["heure"] = DateTime.Now;
            // The line joins the current edit group.
            Detail.GroupeEdit = _GroupeEdit;

            // The switch matches exact flag combinations; any other combination keeps the quantity
            // and status set above. In the markdown and promo cases, a sale prefers the next
            // markdown price and a return or defective item prefers the previous one. These prices
            // apply only when the line is not already marked down, for example by an automatic
            // markdown.
            switch (Action)
            {
                case QueVeuxTu.TAction.Retour:
                    Detail.QT_Vte = -1;
                    break;
                case QueVeuxTu.TAction.Solde:
                    if (!Detail.IsSoldeOrPromo)
                    {
                        if (PvsProchain != 0)
                            Detail.PVS = PvsProchain;
                        else if (PvsAncien != 0)
                            Detail.PVS = PvsAncien;
                    }
                    Detail.Statut = StatutVte.CASSE;
                    break;
                case QueVeuxTu.TAction.Retour | QueVeuxTu.TAction.Solde:
                    if (!Detail.IsSoldeOrPromo)
                    {
                        if (PvsAncien != 0)
                            Detail.PVS = PvsAncien;
                        else if (PvsProchain != 0)
                            Detail.PVS = PvsProchain;
                    }
                    Detail.QT_Vte = -1;
                    Detail.Statut = StatutVte.CASSE;
                    break;
                case QueVeuxTu.TAction.Promo:
                    if (!Detail.IsSoldeOrPromo)
                    {
                        if (PvsProchain != 0)
                            Detail.PVS = PvsProchain;
                        else if (PvsAncien != 0)
                            Detail.PVS = PvsAncien;
                    }
                    Detail.Statut = StatutVte.SOLDE;
                    break;
                case QueVeuxTu.TAction.Retour | QueVeuxTu.TAction.Promo:
                    if (!Detail.IsSoldeOrPromo)
                    {
                        if (PvsAncien != 0)
                            Detail.PVS = PvsAncien;
                        else if (PvsProchain != 0)
                            Detail.PVS = PvsProchain;
                    }
                    Detail.QT_Vte = -1;
                    Detail.Statut = StatutVte.SOLDE;
                    break;
                case QueVeuxTu.TAction.Defectueux:
                    Detail.QT_Vte = -1;
                    Detail.Defectueux = true;
                    break;
                case QueVeuxTu.TAction.Defectueux | QueVeuxTu.TAction.Solde:
                    if (!Detail.IsSoldeOrPromo)
                    {
                        if (PvsAncien != 0)
                            Detail.PVS = PvsAncien;
                        else if (PvsProchain != 0)
                            Detail.PVS = PvsProchain;
                    }
                    Detail.QT_Vte = -1;
                    Detail.Statut = StatutVte.CASSE;
                    Detail.Defectueux = true;
                    break;
                case QueVeuxTu.TAction.Defectueux | QueVeuxTu.TAction.Promo:
                    if (!Detail.IsSoldeOrPromo)
                    {
                        if (PvsAncien != 0)
                            Detail.PVS = PvsAncien;
                        else if (PvsProchain != 0)
                            Detail.PVS = PvsProchain;
                    }
                    Detail.QT_Vte = -1;
                    Detail.Statut = StatutVte.SOLDE;
                    Detail.Defectueux = true;
                    break;
                case QueVeuxTu.TAction.Offert | QueVeuxTu.TAction.Defectueux:
                    Detail.QT_Vte = -1;
                    Detail.Statut = StatutVte.VTE_POINT;
                    Detail.Defectueux = true;
                    break;
                case QueVeuxTu.TAction.Offert | QueVeuxTu.TAction.Retour:
                    Detail.QT_Vte = -1;
                    Detail.Statut = StatutVte.VTE_POINT;
                    break;
                case QueVeuxTu.TAction.Offert:
                    Detail.Statut = StatutVte.VTE_POINT;
                    break;
                case QueVeuxTu.TAction.VentePoint | QueVeuxTu.TAction.Retour:
                    Detail.QT_Vte = -1;
                    Detail.VenteEnPoint = true;
                    break;
                case QueVeuxTu.TAction.VentePoint:
                    Detail.VenteEnPoint = true;
                    break;
            }

            // The label is built last, once the code, critmod and size are known.
            detvte.GetTable("libelleproduit")["libelle"] = Detail._FormatDescriptif(true);
            return Detail;
        }

        /// <summary>
        /// Adds a line sold by sub-family, with no article. The tax group comes from the
        /// sub-family, else from the default setting, else 16384. The code and the previous and
        /// next markdown prices stay null, and promotions are validated again before the label is
        /// built.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Sous_Famille, int Qte = 1, decimal? Pv = null)
        {
            TClassTable detvte = _LigVte.GetTables("detvte").AddNewClassTable();
            long? No_Groupe_Taxe = null;

            if (No_Sous_Famille != null)
            {
                detvte.GetTable("vterfs").Read(ContexteMetier, new ChampWhere("vterfs", string.Format("vterfs.no_sous_famille = {0}", No_Sous_Famille)));
                No_Groupe_Taxe = (long)detvte.GetTable("vterfs")["no_groupe_taxe"];
            }
            if (No_Groupe_Taxe == null)
            {
                try
                {
                    No_Groupe_Taxe = Convert.ToInt64(ContexteMetier.UserParam.LocalComportement.TaxeDefault);
                }
                catch
                {
                    No_Groupe_Taxe = 16384;
                }
            }

            DetVte Detail = new DetVte(this, detvte);
            Detail.SetVendeur(GetVendeur());
            detvte["taxe1"] = _MetierJourneeVente.GetTaxe1(No_Groupe_Taxe.Value);
            detvte["taxe2"] = _MetierJourneeVente.GetTaxe2(No_Groupe_Taxe.Value);
            Detail.QT_Vte = Qte;
            if (Pv != null)
                Detail.PV = Pv.Value;
            Detail.Statut = StatutVte.INCONNUE;
            Detail.Defectueux = false;
            detvte["issoldeauto"] = false;
            detvte["pvsauto"] = 0m;
            detvte["code"] = null;
            detvte["pvs_p"] = null;
            detvte["pvs_a"] = null;
            Detail.GroupeEdit = _GroupeEdit;
            _MetierJourneeVente._Promo.ValidePromo();
            detvte.GetTable("libelleproduit")["libelle"] = Detail._FormatDescriptif(true);
            return Detail;
        }

        /// <summary>
        /// Asks the database function returnprochainsolde for the next markdown price at the sale
        /// date. The arguments are passed in the order article, date, not promo, promo, ReadFull,
        /// true. When no row comes back, the result stays 0.
        /// </summary>
        private decimal PVS_P(ContexteMetier ContexteMetier, long no_article, bool Promo, bool ReadFull = false)
        {
            decimal pvs = 0;
            string Requete = string.Format("SELECT returnprochainsolde({0}, '{1}' :: date, {3}, {4}, {2}, true)",
                no_article, StringSQL.FormatSQLDate(_MetierJourneeVente.GetEntVteDateVte()), ReadFull, !Promo, Promo);
            ContexteMetier.SQLReader(Requete, (SQLReaderResult data) =>
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        /// <summary>
        /// Same call shape as PVS_P, using returnanciensolde to get the previous markdown price.
        /// </summary>
        private decimal PVS_A(ContexteMetier ContexteMetier, long no_article, bool Promo, bool ReadFull = false)
        {
            decimal pvs = 0;
            string Requete = string.Format("SELECT returnanciensolde({0}, '{1}' :: date, {3}, {4}, {2}, true)",
                no_article, StringSQL.FormatSQLDate(_MetierJourneeVente.GetEntVteDateVte()), ReadFull, !Promo, Promo);
            ContexteMetier.SQLReader(Requete, (SQLReaderResult data) =>
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        /// <summary>
        /// Calls returnsolde with the flag pair true, false; P_PVP below uses false, true. A result
        /// of 0 means no price.
        /// </summary>
        private decimal P_PVS(ContexteMetier ContexteMetier, long no_article, bool ReadFull = false)
        {
            decimal pvs = 0;
            string Requete = string.Format("SELECT returnsolde({0}, '{1}' :: date, true, false, {2}, true, '')",
                no_article, StringSQL.FormatSQLDate(_MetierJourneeVente.GetEntVteDateVte()), ReadFull);
            ContexteMetier.SQLReader(Requete, (SQLReaderResult data) =>
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        private decimal P_PVP(ContexteMetier ContexteMetier, long no_article, bool ReadFull = false)
        {
            decimal pvs = 0;
            string Requete = string.Format("SELECT returnsolde({0}, '{1}' :: date, false, true, {2}, true, '')",
                no_article, StringSQL.FormatSQLDate(_MetierJourneeVente.GetEntVteDateVte()), ReadFull);
            ContexteMetier.SQLReader(Requete, (SQLReaderResult data) =>
            {
                pvs = data.DataReader.GetDecimal(0);
            });
            return pvs;
        }

        /// <summary>
        /// Resolves the settlement kind by its code; returns null when the sales day does not know
        /// that code.
        /// </summary>
        public ModReg AddModReg(string Type_Reg, decimal? Montant = null, decimal? Pourcentage = null, QueVeuxTu.TAction? Action = null)
        {
            TClassTable reg = _MetierJourneeVente.TGetReglement(Type_Reg);
            if (reg == null)
                return null;

            return AddModReg((long)reg["no_reglement"], Montant, Pourcentage, Action);
        }

        /// <summary>
        /// Resolves the settlement kind by its flag; returns null when the sales day has none.
        /// </summary>
        public ModReg AddModReg(C ComportementReglement, decimal? Montant = null, decimal? Pourcentage = null, QueVeuxTu.TAction? Action = null)
        {
            TClassTable reg = _MetierJourneeVente.TGetReglement(ComportementReglement);
            if (reg == null)
                return null;

            return AddModReg((long)reg["no_reglement"], Montant, Pourcentage, Action);
        }
        /// <summary>
        /// Finds or creates the settlement row, then sets its amount. A kind flagged UNIQUE reuses
        /// the existing settlement with the same code. Cash reuses the positive or the negative
        /// cash row, depending on the sign of Montant. A tax refund computes its amount when none
        /// is given, takes its sign from SIGNE_MOINS and updates the refund rows already present.
        /// When no row is found, a new one is linked to the kind. The amount is Montant, else
        /// Pourcentage of the line total, else SetMontant's own rule.
        /// </summary>
        public ModReg AddModReg(long No_Reglement, decimal? Montant = null, decimal? Pourcentage = null, QueVeuxTu.TAction? Action = null)
        {
            MetierJourneeVente.Reglement Reglement = _MetierJourneeVente.GetReglement(No_Reglement);
            if (Reglement == null)
                return null;

            MetierDebit.ModReg modReg = null;
            if ((Reglement.ComportementReglement & C.UNIQUE) != 0)
            {
                modReg = RechercherReg(Reglement.Type_Reg);
            }
            else if (Reglement.TypeReglement == C.MONNAIE)
            {
                // A null amount counts as positive, so it reuses the cash row at 0 or more.
                if (Montant == null || Montant >= 0)
                    modReg = RechercherReg(C.MONNAIE, "+");
                else if (Montant != null && Montant < 0)
                    modReg = RechercherReg(C.MONNAIE, "-");
            }
            else if (Reglement.TypeReglement == C.BP_DETAXE)
            {
                if (Montant == null)
                    Montant = _CalCulDetaxe();

                if ((Reglement.ComportementReglement & C.SIGNE_MOINS) == C.SIGNE_MOINS)
                    Montant = -Math.Abs((decimal)Montant);
                else
                    Montant = Math.Abs((decimal)Montant);

                modReg = RechercherReg(C.BP_DETAXE, "+");
                if (modReg != null)
                {
                    if (!_ParamsValues.LocalComportement.OptionVente.DetaxeFlottant
                        || modReg.Rg == 0)
                        modReg.Rg = (decimal)Montant;
                }

                // Only the result of this second search is kept: when no refund row has an amount
                // of 0 or below, a new row is created below.
                modReg = RechercherReg(C.BP_DETAXE, "-");
                if (modReg != null)
                {
                    if (!_ParamsValues.LocalComportement.OptionVente.DetaxeFlottant
                        || modReg.Rg == 0)
                        modReg.Rg = (decimal)Montant;
                }
            }

            if (modReg == null)
            {
                ContexteDeLecture ContextLigVte = ContexteDeLecture.ReBuildContexteDeLecture(_LigVte);
                modReg = new ModReg(this, _LigVte.GetTables("modreg").AddNewClassTable());
                modReg._ModReg.GetTable("reglement").LienTClassTable(ContextLigVte, Reglement._Reglement);
            }

            if (Montant != null)
            {
                modReg.Rg = (decimal)Montant;
            }
            else if (Pourcentage != null)
            {
                // The percentage of the line total is rounded to a whole number before dividing by
                // 100, which leaves two decimals. Example: 33 percent of 80.55 gives 2658.15,
                // rounded to 2658, so 26.58.
                modReg.Rg = Math.Round(GetTotalDetail() * (decimal)Pourcentage) / 100;
            }
            else
                modReg.SetMontant();

            return modReg;
        }

        #endregion

        /// <summary>
        /// Sum of line totals before discounts, so discount settlements must be among the
        /// settlements for the ticket to balance.
        /// </summary>
        public decimal GetTotalDetail()
        {
            decimal Total = 0;
            foreach (DetVte Detail in GetDetVtes())
                Total += Detail.PVT;
            return Total;
        }

        /// <summary>
        /// SansLui leaves one settlement out, compared with Equals. ModReg uses this to work out
        /// what remains for itself.
        /// </summary>
        public decimal GetTotalReg(ModReg SansLui = null)
        {
            decimal Total = 0;
            foreach (ModReg Reg in GetModRegs())
                if (SansLui == null || !Reg.Equals(SansLui)) Total += Reg.Rg;
            return Total;
        }

        /// <summary>
        /// Compares the bits under mask 0x07F80000 and requires every bit of autre to be set; the
        /// first match wins.
        /// </summary>
        public ModReg RechercherReg(C RC, C autre)
        {
            foreach (TClassTable item in ((TClassTable)_LigVte.GetTables("modreg")))
            {
                C ComportementReglement = (C)item.GetTable("reglement")["flag"];
                if (((int)ComportementReglement & 0x07F80000) == ((int)RC & 0x07F80000) &&
                    (ComportementReglement & autre) == autre)
                    return new ModReg(this, item);
            }
            return null;
        }

        /// <summary>
        /// Returns the first settlement of the same type. "+" requires an amount of 0 or more and
        /// "-" an amount of 0 or less, so a zero amount matches both. Any other Type, null
        /// included, takes the first settlement of the type.
        /// </summary>
        public ModReg RechercherReg(C RC, string Type = null)
        {
            foreach (TClassTable item in ((TClassTable)_LigVte.GetTables("modreg")))
                if ((((C)item.GetTable("reglement")["flag"]) & C.TYPE_REGLEMENT) == ((RC) & C.TYPE_REGLEMENT))
                    switch (Type)
                    {
                        case "+":
                            if ((decimal)item["rg"] >= 0)
                                return new ModReg(this, item);
                            break;
                        case "-":
                            if ((decimal)item["rg"] <= 0)
                                return new ModReg(this, item);
                            break;
                        default:
                            return new ModReg(this, item);
                    }
            return null;
        }

        /// <summary>
        /// Plain string comparison on the raw type_reg column, without the upper-casing that
        /// ModReg.Type_Reg applies.
        /// </summary>
        public ModReg RechercherReg(string Type)
        {
            foreach (TClassTable item in ((TClassTable)_LigVte.GetTables("modreg")))
                if ((string)item.GetTable("reglement")["type_reg"] == Type)
                    return new ModReg(this, item);
            return null;
        }

        /// <summary>
        /// Returns null unless the requested flag carries BP_REMISE_MANUELLE; otherwise returns the
        /// first settlement whose type field matches.
        /// </summary>
        public ModReg RechercherRemise(C Remise)
        {
            if ((Remise & C.BP_REMISE_MANUELLE) != C.BP_REMISE_MANUELLE) return null;
            foreach (TClassTable item in ((TClassTable)_LigVte.GetTables("modreg")))
                if ((((C)item.GetTable("reglement")["flag"]) & C.TYPE_REGLEMENT) == ((Remise) & C.TYPE_REGLEMENT))
                    return new ModReg(this, item);
            return null;
        }

        public void Remove(ModReg ModReg)
        {
            ModReg.Remove();
        }


        /// <summary>
        /// Maps a settlement flag to the right it needs and the right that answers its
        /// authorisation question. Foreign currency (DEVISE) is handled first and returns early.
        /// For most kinds, the OUT bit chooses between the two rights named for that kind, and the
        /// EmisBon rights apply when OUT is clear. Kinds with no case fall to a manual discount, a
        /// non-unique currency or a generic right.
        /// </summary>
        private void _DroitReglement(C ComportementReglement, out CSTRights DroitRc, out CSTRights QuestionRc)
        {
            DroitRc = CSTRights.Vente_Normal;
            QuestionRc = CSTRights.Vente_Normal;
            if ((ComportementReglement & C.DEVISE) == C.DEVISE)
            {
                switch (ComportementReglement & C.TYPE_REGLEMENT)
                {
                    case C.BP_CR_BA_RC_IC_CHEQUE:
                        if ((ComportementReglement & C.DATE_DIF) == C.DATE_DIF)
                        {
                            DroitRc = CSTRights.Vente_ReglementChequeDiffereDevise;
                            QuestionRc = CSTRights.Vente_ReglementChequeDiffereDevise_Autorisation;
                        }
                        else
                        {
                            DroitRc = CSTRights.Vente_ReglementChequeDevise;
                            QuestionRc = CSTRights.Vente_ReglementChequeDevise_Autorisation;
                        }
                        break;
                    case C.BP_CB:
                        DroitRc = CSTRights.Vente_ReglementCarteBancaireDevise;
                        QuestionRc = CSTRights.Vente_ReglementCarteBancaireDevise_Autorisation;
                        break;
                    default:
                        DroitRc = CSTRights.Vente_ReglementDevise;
                        QuestionRc = CSTRights.Vente_ReglementDevise_Autorisation;
                        break;
                }
                return;
            }

            switch (ComportementReglement & C.TYPE_REGLEMENT)
            {
                case C.BP_CARTE_PPAYER_CREA:
                    DroitRc = CSTRights.Vente_ReglementCartePrePayerCreation;
                    QuestionRc = CSTRights.Vente_ReglementCartePrePayerCreation_Autorisation;
                    break;
                case C.BP_CARTE_PPAYER:
                    DroitRc = CSTRights.Vente_ReglementCartePrePayer;
                    QuestionRc = CSTRights.Vente_ReglementCartePrePayer_Autorisation;
                    break;
                case C.MONNAIE:
                    DroitRc = CSTRights.Vente_ReglementMonnaie;
                    QuestionRc = CSTRights.Vente_ReglementMonnaie_Autorisation;
                    break;
                case C.AVOIR:
                    if ((ComportementReglement & C.OUT) == C.OUT)
                    {
                        DroitRc = CSTRights.Vente_ReglementAvoir;
                        QuestionRc = CSTRights.Vente_ReglementAvoir_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementEmisBon;
                        QuestionRc = CSTRights.Vente_ReglementEmisBon_Autorisation;
                    }
                    break;
                case C.CREDIT:
                    if ((ComportementReglement & C.OUT) == C.OUT)
                    {
                        DroitRc = CSTRights.Vente_ReglementCredit;
                        QuestionRc = CSTRights.Vente_ReglementCredit_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementCreditEmisBon;
                        QuestionRc = CSTRights.Vente_ReglementCreditEmisBon_Autorisation;
                    }
                    break;
                case C.BP_CB:
                    DroitRc = CSTRights.INTERNE_Vente_ReglementBonCarteBancaire;
                    QuestionRc = CSTRights.INTERNE_Vente_ReglementBonCarteBancaire_Autorisation;
                    break;
                case C.BP_DETAXE:
                    if ((ComportementReglement & C.OUT) == C.OUT)
                    {
                        DroitRc = CSTRights.Vente_ReglementDetaxeBP;
                        QuestionRc = CSTRights.Vente_ReglementDetaxeBP_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementDetaxe;
                        QuestionRc = CSTRights.Vente_ReglementDetaxe_Autorisation;
                    }
                    break;
                case C.BP_CR_BA_RC_IC_CHEQUE:
                    if ((ComportementReglement & C.DATE_DIF) == C.DATE_DIF)
                    {
                        DroitRc = CSTRights.Vente_ReglementChequeDiffere;
                        QuestionRc = CSTRights.Vente_ReglementChequeDiffere_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementCheque;
                        QuestionRc = CSTRights.Vente_ReglementCheque_Autorisation;
                    }
                    break;
                case C.TROP_PERCU:
                    DroitRc = CSTRights.Vente_ReglementTropPercu;
                    QuestionRc = CSTRights.Vente_ReglementTropPercu_Autorisation;
                    break;
                case C.BP_CARTE_BONUS:
                    DroitRc = CSTRights.Vente_ReglementCarteBonus;
                    QuestionRc = CSTRights.Vente_ReglementCarteBonus_Autorisation;
                    break;
                case C.BP_JCONSOC:
                    DroitRc = CSTRights.Vente_ReglementConso;
                    QuestionRc = CSTRights.Vente_ReglementConso_Autorisation;
                    break;
                case C.BRUT:
                    if ((ComportementReglement & C.OUT) == C.OUT)
                    {
                        DroitRc = CSTRights.Vente_ReglementArrhes;
                        QuestionRc = CSTRights.Vente_ReglementArrhes_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementArrhesEmisBon;
                        QuestionRc = CSTRights.Vente_ReglementArrhesEmisBon_Autorisation;
                    }
                    break;
                case C.COMPTANT:
                    if ((ComportementReglement & C.OUT) == C.OUT)
                    {
                        DroitRc = CSTRights.Vente_ReglementAcompte;
                        QuestionRc = CSTRights.Vente_ReglementAcompte_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementAcompteEmisBon;
                        QuestionRc = CSTRights.Vente_ReglementAcompteEmisBon_Autorisation;
                    }
                    break;
                case C.BP_CADEAUX:
                    if ((ComportementReglement & C.OUT) == C.OUT)
                    {
                        DroitRc = CSTRights.Vente_ReglementBon;
                        QuestionRc = CSTRights.Vente_ReglementBon_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementEmisBonCadeaux;
                        QuestionRc = CSTRights.Vente_ReglementEmisBonCadeaux_Autorisation;
                    }
                    break;
                case C.BP_REMISE_BON_AVOIR:
                    if ((ComportementReglement & C.OUT) == C.OUT)
                    {
                        DroitRc = CSTRights.Vente_ReglementRemiseBonAvoir;
                        QuestionRc = CSTRights.Vente_ReglementRemiseBonAvoir_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementRemiseBonAvoirEmis;
                        QuestionRc = CSTRights.Vente_ReglementRemiseBonAvoirEmis_Autorisation;
                    }
                    break;
                default:
                    if ((ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE)
                    {
                        if ((ComportementReglement & C.BP_REMISE_AUTO) != C.BP_REMISE_AUTO)
                        {
                            DroitRc = CSTRights.Vente_ReglementRemise;
                            QuestionRc = CSTRights.Vente_ReglementRemise_Autorisation;
                        }
                        else
                        {
                            // Automatic discounts need no right.
                            DroitRc = CSTRights.INTERNAL_NoRight;
                            QuestionRc = CSTRights.INTERNAL_NoRight;
                        }
                    }
                    else if ((ComportementReglement & C.BP_DEVISE) == C.BP_DEVISE)
                    {
                        DroitRc = CSTRights.Vente_ReglementDeviseNoUnique;
                        QuestionRc = CSTRights.Vente_ReglementDeviseNoUnique_Autorisation;
                    }
                    else
                    {
                        DroitRc = CSTRights.Vente_ReglementAutre;
                        QuestionRc = CSTRights.Vente_ReglementAutre_Autorisation;
                    }
                    break;
            }
        }

        /// <summary>
        /// Change due is the amount of the first cash settlement at 0 or below, so the result is
        /// negative or 0.
        /// </summary>
        public decimal GetRenduMonnaies()
        {
            ModReg modreg = RechercherReg(C.MONNAIE, "-");
            if (modreg != null)
                return modreg.Rg;
            else
                return 0;
        }

        /// <summary>
        /// Sums manual discounts, leaving out those also flagged BP_REMISE_AUTO. CalCulCarte uses
        /// this to spot a discount given at the till.
        /// </summary>
        public decimal RechercherRemiseCaisse()
        {
            decimal RemiseCaisse = 0;
            foreach (ModReg Rg in GetModRegs())
                if ((Rg.ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE
                    && (Rg.ComportementReglement & C.BP_REMISE_AUTO) != C.BP_REMISE_AUTO)
                    RemiseCaisse += Rg.Rg;
            return RemiseCaisse;
        }

        /// <summary>
        /// Sums manual discounts of both kinds and gift settlements; this is the total that
        /// Calcule_Remise_Article spreads over the lines.
        /// </summary>
        public decimal RechercherRemise()
        {
            decimal Remise = 0;
            foreach (ModReg Rg in GetModRegs())
                if ((Rg.ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE
                    || (Rg.ComportementReglement & C.TYPE_REGLEMENT) == C.BP_CADEAUX)
                    Remise += Rg.Rg;
            return Remise;
        }

        /// <summary>
        /// GetRemises and GetNotRemises apply the same test with opposite outcomes, so every
        /// settlement lands in exactly one of the two lists.
        /// </summary>
        public List<ModReg> GetRemises()
        {
            List<ModReg> L = new List<ModReg>();
            foreach (ModReg Rg in GetModRegs())
                if ((Rg.ComportementReglement & C.BP_REMISE_MANUELLE) == C.BP_REMISE_MANUELLE
                    || (Rg.ComportementReglement & C.TYPE_REGLEMENT) == C.BP_CADEAUX)
                    L.Add(Rg);
            return L;
        }

        public List<ModReg> GetNotRemises()
        {
            List<ModReg> L = new List<ModReg>();
            foreach (ModReg Rg in GetModRegs())
                if ((Rg.ComportementReglement & C.BP_REMISE_MANUELLE) != C.BP_REMISE_MANUELLE
                    && (Rg.ComportementReglement & C.TYPE_REGLEMENT) != C.BP_CADEAUX)
                    L.Add(Rg);
            return L;
        }

        /// <summary>
        /// OpenTiroir forces true. Otherwise OpenTiroirES must be set, and the first settlement
        /// whose type is cash, overpayment or any non-zero type returns true.
        /// </summary>
        public bool IsOpenTiroir()
        {
            if (_ParamsValues.LocalComportement.OptionVente.OpenTiroir) return true;
            if (!_ParamsValues.LocalComportement.OptionVente.OpenTiroirES) return false;

            foreach (ModReg ModReg in GetModRegs())
                if (ModReg.TypeReglement == C.MONNAIE || ModReg.TypeReglement == C.TROP_PERCU
                    || ModReg.TypeReglement != 0)
                    return true;

            return false;
        }

        #region Vendeur Metier

        /// <summary>
        /// Null until SetVendeur or a database miss in _GetVendeur sets it.
        /// </summary>
        private MetierDebit.Vendeur GetVendeur()
        {
            return _Vendeur;
        }

        public void SetVendeur(ContexteMetier ContexteMetier, long No_Vendeur)
        {
            _Vendeur = _GetVendeur(ContexteMetier, No_Vendeur);
        }

        /// <summary>
        /// Looks the seller up in the sales day's shared cache and queries the database on a miss.
        /// The add is checked again under a lock on the cache, so two tickets loading the same
        /// seller add it once. A seller number with no row makes the final dictionary lookup throw.
        /// </summary>
        private MetierDebit.Vendeur _GetVendeur(ContexteMetier ContexteMetier, long No_Vendeur)
        {
            if (!_MetierJourneeVente._DicVendeur.ContainsKey(No_Vendeur))
                ContexteMetier.SQLReader(string.Format("SELECT code_vendeur, nom ,prenom ,no_vendeur FROM vendeur WHERE no_vendeur = {0}", No_Vendeur),
                    (SQLReaderResult data) =>
                    {
                        MetierDebit.Vendeur Vendeur = new Vendeur(data.DataReader.GetInt32(0),
                                data.DataReader.GetString(1),
                                data.DataReader.GetString(2),
                                data.DataReader.GetInt64(3));
                        // Only a database miss sets _Vendeur here; on a cache hit it is left as it
                        // was, and SetVendeur assigns the returned seller.
                        _Vendeur= Vendeur;
                        lock (_MetierJourneeVente._DicVendeur)
                        {
                            if (!_MetierJourneeVente._DicVendeur.ContainsKey(No_Vendeur))
                                _MetierJourneeVente._DicVendeur.Add(No_Vendeur, Vendeur);
                        }
                    });
            return _MetierJourneeVente._DicVendeur[No_Vendeur];
        }

        /// <summary>
        /// Loads the seller into the cache and writes its number on ligvte, which GetCaissier then
        /// uses as the key.
        /// </summary>
        public void SetCaissier(ContexteMetier ContexteMetier, long No_Vendeur)
        {
            SetVendeur(ContexteMetier, No_Vendeur);
            _LigVte["no_vendeur"] = No_Vendeur;
        }

        public Vendeur GetCaissier()
        {
            // Throws when the ligvte seller was never loaded into the cache.
            return _MetierJourneeVente._DicVendeur[(long)_LigVte["no_vendeur"]];
        }

        #endregion
        #endregion

        #region Liste bon et liste avoir


        public ListeBons LBons { get { lock (this) { return _ListeBons; } } }
        /// <summary>
        /// The sales day's currency is cast to long, so a null currency throws.
        /// </summary>
        private ListeBons LoadListeBons(ContexteMetier ContexteMetier, long No_Membre)
        {
            return ListeBons.LoadFromMembre(ContexteMetier, No_Membre, _MetierJourneeVente.GetEntVteDateVte(), (long)_MetierJourneeVente.GetNoMonnaies());
        }


        public EnComptes Comptes { get { lock (this) { return _EnComptes; } } }
        private EnComptes LoadEnComptes(ContexteMetier ContexteMetier, long No_Membre)
        {
            return EnComptes.LoadFromMembre(ContexteMetier, No_Membre, _MetierJourneeVente.GetEntVteDateVte());
        }
        #endregion



        #region Class

        //Carte
        public enum OptionCarteComportement
        {
            Inconnue = 0,
            Oui,
            Non
        }

        /// <summary>
        /// Wraps one detvte row. The price and quantity setters keep pvt and the pre-tax total
        /// pvtht consistent with each other, and the flag column packs the edit group in bits 8-15
        /// and the points-sale mark in bit 1.
        /// </summary>
        public class DetVte : MetierData
        {
            public RepGestionBase.Replication.MagicNumber MagicDetVte
            {
                get
                {
                    if (_DetVte != null)
                        return _DetVte.MagicNumber;
                    else
                        return null;
                }
            }
            private readonly TClassTable _DetVte;
            internal readonly MetierDebit _MetierDebit;
            /// <summary>
            /// Last status other than INCONNUE set through this wrapper; GetAutoStatut reuses it.
            /// GetDetVtes builds new wrappers on each call, so this memory lasts only as long as
            /// the wrapper.
            /// </summary>
            private StatutVte _OldStatutVte;

            public MetierDebit.OptionCarteComportement OptionCarteComportement
            {
                get
                {
                    if (_DetVte["optioncartecomportement"] == null)
                        return MetierDebit.OptionCarteComportement.Inconnue; else return (MetierDebit.OptionCarteComportement)_DetVte["optioncartecomportement"];
                }
                set { _DetVte["optioncartecomportement"] = value; }
            }

            public decimal MontantCadeaux
            {
                get
                {

                    if (_DetVte["montantcadeaux"] == null)
                        return 0; else return (decimal)_DetVte["montantcadeaux"];
                }
                set { _DetVte["montantcadeaux"] = value; }
            }

            /// <summary>
            /// -1 when unset, which means quantity times MontantCadeaux; any other value indexes
            /// the card type's selectors.
            /// </summary>
            public int TypeMC
            {
                get
                {
                    if (_DetVte["typemc"] == null)
                        return -1; else return (int)_DetVte["typemc"];
                }
                set { _DetVte["typemc"] = value; }
            }

            public string Code
            {
                get
                {
                    if (_DetVte["code"] != null)
                        return (string)_DetVte["code"];
                    else
                        return "";
                }
            }

            public string FormatDescriptif()
            {
                return (string)_DetVte.GetTable("libelleproduit")["libelle"];
            }

            /// <summary>
            /// Builds the display label. For a line with a code and a known critmod, the bracketed
            /// code comes first when Type is true, followed by the parts chosen by TypeAffichageVte
            /// bits in fixed order: 1 model code, 8 model label, 32 brand, 2 the four level labels,
            /// 16 critmod label, 4 size. Example: 9 gives the code, the model code and the model
            /// label. A code without critmod gives a missing-article text, and a line without code
            /// gives the sub-family text.
            /// </summary>
            internal string _FormatDescriptif(bool Type = true)
            {
                if (_DetVte["code"] != null)
                {
                    TClassTable critmod = _DetVte.GetTable("critmod");
                    if (critmod.IsPrimaryKey)
                    {
                        TClassTable modele = critmod.GetTable("modele");

                        List<string> List = new List<string>();

                        if (Type)
                            List.Add(string.Format("[{0}]", clA.FormatString.FormatageCodeBarre((string)_DetVte["code"])));


                        if (((int)_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & 1) != 0)
                            List.Add(((string)modele["code_modele"]).ToUpper());

                        if (((int)_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & 8) != 0)
                            List.Add(cFS.Style((string)modele["libelle"]));

                        if (((int)_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & 32) != 0)
                            List.Add(cFS.Style(LibMarque));

                        if (((int)_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & 2) != 0)
                        {
                            TClassTable Niveau1 = critmod.GetTable("niveau1");
                            TClassTable Niveau2 = critmod.GetTable("niveau2");
                            TClassTable Niveau3 = critmod.GetTable("niveau3");
                            TClassTable Niveau4 = critmod.GetTable("niveau4");
                            List.Add(cFS.SansChaineVide
                                (cFS.Style((string)Niveau1["libelle"]),
                                 cFS.Style((string)Niveau2["libelle"]),
                                 cFS.Style((string)Niveau3["libelle"]),
                                 cFS.Style((string)Niveau4["libelle"])));
                        }
                        if (((int)_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & 16) != 0)
                            List.Add(cFS.Style((string)critmod["libelle"]));

                        if (((int)_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & 4) != 0)
                        {
                            TClassTable Mle = _DetVte.GetTable("article").GetTable("libtaille");
                            List.Add(string.Format("({0})", ((string)Mle["libelle"]).ToUpper()));
                        }

                        return cFS.SansChaineVide(List);
                    }

                    else
                    {
                        return LoadResources.LoadPack.StringFormat("[{0}] Article inexistant", clA.FormatString.FormatageCodeBarre((string)_DetVte["code"]));
                    }
                }
                else
                {
                    TClassTable RFS = _DetVte.GetTable("vterfs");
                    return RepCommon.ProcedureFormatage.PSousFamille(_MetierDebit._ParamsValues, null, (string)RFS["code_rfs"], (string)RFS["libelle"]);
                }
            }

            public string LibMarque
            {
                get
                {
                    TClassTable critmod = _DetVte.GetTable("critmod");
                    if (critmod.IsPrimaryKey)
                        return (string)critmod.GetTable("modele").GetTable("modmarque")["nom"];
                    else
                        return "";
                }
            }

            public string LibelleRFS
            {
                get
                {
                    TClassTable critmod = _DetVte.GetTable("critmod");

                    if (!critmod.IsPrimaryKey)
                        return (string)critmod.GetTable("modele").GetTable("modrfs")["libelle"];
                    else
                        return (string)_DetVte.GetTable("vterfs")["libelle"];

                }
            }

            public string Categorie1
            {
                get
                {
                    TClassTable critmod = _DetVte.GetTable("critmod");
                    if (!critmod.IsPrimaryKey)
                        return (string)critmod.GetTable("modele").GetTable("categorie1")["libelle"];
                    else
                        return "";
                }
            }

            public string Categorie2
            {
                get
                {
                    TClassTable critmod = _DetVte.GetTable("critmod");
                    if (!critmod.IsPrimaryKey)
                        return (string)critmod.GetTable("modele").GetTable("categorie2")["libelle"];
                    else
                        return "";
                }
            }

            public string Categorie3
            {
                get
                {
                    TClassTable critmod = _DetVte.GetTable("critmod");
                    if (!critmod.IsPrimaryKey)
                        return (string)critmod.GetTable("modele").GetTable("categorie3")["libelle"];
                    else
                        return "";
                }
            }

            public string Categorie4
            {
                get
                {
                    TClassTable critmod = _DetVte.GetTable("critmod");
                    if (!critmod.IsPrimaryKey)
                        return (string)critmod.GetTable("modele").GetTable("categorie4")["libelle"];
                    else
                        return "";
                }
            }

            public long? GetNoDetVte()
            {
                return (long?)_DetVte["no_detvte"];
            }

            /// <summary>
            /// Null when the line has no critmod.
            /// </summary>
            public long? GetNoCritMod()
            {
                TClassTable critmod = _DetVte.GetTable("critmod");
                if (critmod.IsPrimaryKey)
                    return (long)critmod["no_critmod"];
                else
                    return null;
            }

            public long? GetNoSousFamille()
            {
                TClassTable vterfs = _DetVte.GetTable("vterfs");
                if (vterfs.IsPrimaryKey)
                    return (long)vterfs["no_sous_famille"];
                else
                    return null;
            }

            public long? GetNoSequencePhoto()
            {
                TClassTable critmod = _DetVte.GetTable("critmod");
                if (critmod.IsPrimaryKey)
                    return (long?)critmod["no_sequencephoto"];
                else
                    return null;
            }
            /// <summary>
            /// Builds a new Vendeur from the line's seller columns, in the order the Vendeur
            /// constructor expects.
            /// </summary>
            public Vendeur GetVendeur()
            {
                TClassTable vendeur = _DetVte.GetTable("vendeur");
                return new Vendeur(new object[] { vendeur["code_vendeur"], vendeur["nom"], vendeur["prenom"], vendeur["no_vendeur"] });
            }

            public void SetVendeur(Vendeur Donnees)
            {
                TClassTable vendeur = _DetVte.GetTable("vendeur");
                vendeur["no_vendeur"] = Donnees.No_Vendeur;
                vendeur["code_vendeur"] = Donnees.Code_Vendeur;
                vendeur["nom"] = Donnees.Nom;
                vendeur["prenom"] = Donnees.Prenom;
            }
            /// <summary>
            /// Returns the raw quantity and its metric display. Without a model, the unit system
            /// Unite and a size of 1 are used.
            /// </summary>
            public object[] GetQteVteMetrique()
            {
                SystemeMetrique SM = SystemeMetrique.Unite;
                int tailleEnVente = 1;
                //TailleEnVente
                //C'est une donnée de l'modele
                //Une qtevteMetrique ne peut-être calculé que si l'article a un modele
                TClassTable modele = _DetVte.GetTable("critmod").GetTable("modele");
                if (modele["no_modele"] != null)
                {
                    //Metrique
                    //C'est une donnée de l'modele
                    SM = (SystemeMetrique)modele["unite"];
                    //TailleEnVente
                    //C'est une donnée de l'modele
                    tailleEnVente = (int)modele["tailleenvente"];
                }

                //QteVte
                int QteVte = (int)_DetVte["qt_vte"];

                return new object[]{
                    QteVte,
                    ConvertionMetrique.AfficheQte(SM,QteVte,tailleEnVente)
                };
            }

            /// <summary>
            /// Setting the quantity recomputes pvt as price times quantity, truncated to
            /// TailleDecimal: a promo line uses PV and any other line PVS. A prepaid card line is
            /// forced to quantity 1. A points-sale line gets points equal to the unit price rounded
            /// up times the quantity, a pvt of 0 and status 3. The pre-tax total follows. Example:
            /// PVS 3.335 times 3 with 2 decimals gives 10.005, stored as 10.00.
            /// </summary>
            public int QT_Vte
            {
                get { return (int)_DetVte["qt_vte"]; }
                set
                {
                    _DetVte["qt_vte"] = value;
                    if (DonneeCartePrePayer != null)
                        _DetVte["qt_vte"] = 1;

                    // The recomputation reads QT_Vte back from the row, so a forced quantity of 1
                    // is the one used.
                    if (IsPromo)
                        _DetVte["pvt"] = _RoundTruncate(PV * QT_Vte);
                    else
                        _DetVte["pvt"] = _RoundTruncate(PVS * QT_Vte);

                    if (VenteEnPoint)
                    {
                        PointCadeaux = _CalculPoint(PV) * QT_Vte;
                        _DetVte["pvt"] = 0;
                        _DetVte["statutvte"] = 3;
                    }

                    CalCulBufferTVA();
                }
            }

            //Prix Unitaire Théorique
            public decimal PV
            {
                get { return (decimal)_DetVte["pv"]; }
                set
                {
                    if ((decimal)_DetVte["pv"] != value)
                    {
                        _DetVte["pv"] = value;
                        if (IsPromo)
                            _DetVte["pvt"] = _RoundTruncate(PV * QT_Vte);
                        else
                            _DetVte["pvt"] = _RoundTruncate(PVS * QT_Vte);

                        if (VenteEnPoint)
                        {
                            PointCadeaux = _CalculPoint(PV) * QT_Vte;
                            _DetVte["pvt"] = 0;
                            _DetVte["statutvte"] = 3;
                        }

                        CalCulBufferTVA();
                    }
                }
            }

            /// <summary>
            /// True when the line's unit price differs from the article's pva; a line that is not
            /// an article never counts.
            /// </summary>
            public bool IsPVUModifier
            {
                get
                {
                    if (IsArticle())
                    {
                        TClassTable article = _DetVte.GetTable("article");
                        return ((decimal)_DetVte["pv"] != (decimal)article["pva"]);
                    }
                    else
                        return false;
                }
            }
            //Prix Total Théorique
            public decimal PVT
            {
                get { return (decimal)_DetVte["pvt"]; }
                set
                {
                    if ((decimal)_DetVte["pvt"] != value)
                    {
                        _DetVte["pvt"] = value;
                        SetSolde(PourcentageDeRemiseArticle);
                        CalCulBufferTVA();
                    }
                }
            }


            public decimal Remise
            {
                get { return (decimal)_DetVte["remise"]; }
                internal set { _DetVte["remise"] = (decimal)value; }
            }

            public bool IsCarteInterne
            {
                get
                {
                    return _DetVte["donneecarteinterne"] != null;
                }
            }

            public bool IsPromo
            {
                get
                {
                    return _DetVte["promo"] != null && (bool)_DetVte["promo"];
                }

                set
                {
                    _DetVte["promo"] = value;
                }
            }

            public bool IsRemiseAuto
            {
                get { return _DetVte["remiseauto"] != null && (decimal)_DetVte["remiseauto"] != 0; }
            }

            /// <summary>
            /// Reads 0 when null, and a negative value is stored as 0.
            /// </summary>
            public decimal RemiseAuto
            {
                get { return _DetVte["remiseauto"] != null ? (decimal)_DetVte["remiseauto"] : 0; }

                set { _DetVte["remiseauto"] = value < 0 ? 0 : value; }
            }
            /// <summary>
            /// Fraction taken off the theoretical total, counting the automatic discount as part of
            /// the price paid. Example: PV 50 times 2 is 100; pvt 80 with an automatic discount of
            /// 5 gives 1 - 85/100 = 0.15. A price or quantity of 0 gives 0.
            /// </summary>
            public decimal PourcentageDeRemiseArticle
            {
                get
                {
                    if (PV * QT_Vte != 0)
                        return (1 - (_RoundTruncate(RemiseAuto + PVT) / Math.Abs(_RoundTruncate(PV * QT_Vte))));
                    else
                        return 0;
                }
            }

            /// <summary>
            /// pvt converted into the shop's second currency; 0 when the shop has none.
            /// </summary>
            public decimal PVSD
            {
                get
                {
                    decimal PVSD = 0;
                    if (_MetierDebit._MetierJourneeVente.MonnaiesSDMagasin != null)
                        PVSD = _MetierDebit._MetierJourneeVente.MonnaiesSDMagasin.ToConvert(
                                 PVT,
                                 _MetierDebit._MetierJourneeVente.MonnaiesMagasin,
                                 _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
                    return PVSD;
                }
            }

            /// <summary>
            /// Article défectueux (pour les retours)
            /// </summary>
            public bool Defectueux
            {
                get { return (bool)_DetVte["defectueux"]; }
                set { _DetVte["defectueux"] = value; }
            }

            public bool IsArticle()
            {
                return _DetVte.GetTable("article").IsPrimaryKey;
            }

            /// <summary>
            /// Article stock less the units of that article on this ticket, taken from _DicVte as
            /// last built by GetDetVtes. Never below 0, and 0 for a line that is not an article.
            /// Example: stock 5 with lines of 2 and 1 gives 2.
            /// </summary>
            public int GetStock()
            {
                int stock = 0;

                TClassTable article = _DetVte.GetTable("article");
                if (article.IsPrimaryKey)
                {
                    long no_article = (long)article["no_article"];
                    int stock_article = (int)article["stock"];

                    if (_MetierDebit._DicVte.ContainsKey(no_article))
                        stock = stock_article - _MetierDebit._DicVte[no_article];
                    else
                        stock = stock_article;
                }

                return (stock > 0 ? stock : 0);
            }

            public TypeQuarantaine GetQuarantaine()
            {
                TClassTable critmod = _DetVte.GetTable("critmod");
                // A line without critmod counts as not quarantined.
                return critmod.IsPrimaryKey ? (TypeQuarantaine)critmod["quarantaine"] : TypeQuarantaine.Validité_non_atteinte;
            }

            /// <summary>
            /// A n'utiliser que pour vendre de facon standard
            /// </summary>

            public decimal PVTTC_Theo
            {
                get
                {
                    return _RoundTruncate(PVT * Taxe2);
                }
            }

            /// <summary>
            /// Divides pvt by Taxe1 and truncates; a Taxe1 of 0 gives 0 instead of dividing.
            /// Example: pvt 120 with Taxe1 1.2 gives 100.
            /// </summary>
            public decimal PVHT_Theo
            {
                get
                {
                    if (Taxe1 != 0)
                        return _RoundTruncate(PVT / Taxe1);
                    else
                        return 0;
                }
            }

            /// <summary>
            /// Stores the theoretical pre-tax total in pvtht once pvt and taxe1 both exist. Every
            /// price or quantity setter calls it, and Annulation negates the stored value.
            /// </summary>
            private void CalCulBufferTVA()
            {
                if (_DetVte["pvt"] != null
                        && _DetVte["taxe1"] != null)
                    _DetVte["pvtht"] = PVHT_Theo;
            }


            /// <summary>
            /// The real values use pvt less Remise. Taxe_Reel is the difference between the real
            /// totals with and without tax, and _CalCulDetaxe sums it over the lines.
            /// </summary>
            public decimal PVHT_Reel
            {
                get
                {
                    if (Taxe1 != 0)
                        return _RoundTruncate((PVT - Remise) / Taxe1);

                    else
                        return 0;
                }
            }

            public decimal PVTTC_Reel
            {
                get
                {
                    return _RoundTruncate((PVT - Remise) * Taxe2);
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

            /// <summary>
            /// Fraction of the theoretical total that is not charged. Example: pvt 70 on PV 50
            /// times 2 gives 1 - 70/100 = 0.3.
            /// </summary>
            public decimal P100Solde
            {
                get
                {
                    if (_RoundTruncate(PV * QT_Vte) != 0)
                        return (1 - (Math.Abs(PVT / _RoundTruncate(PV * QT_Vte))));
                    else
                        return 0;
                }
            }

            /// <summary>
            /// True when the theoretical total is larger in size than pvt plus the automatic
            /// discount. Example: PV 50 times 2 = 100 against pvt 80 and an automatic discount of 5
            /// gives 100 &gt; 85, so true.
            /// </summary>
            public bool IsSoldeOrPromo
            {
                get
                {
                    return Math.Abs(_RoundTruncate(PV * QT_Vte)) > Math.Abs(PVT + RemiseAuto);
                }
            }

            public decimal PVHS
            {
                get
                {
                    return _RoundTruncate(QT_Vte * PV);
                }
            }

            /// <summary>
            /// Falls back to PV when no markdown price is stored. Setting a changed value rewrites
            /// pvt from it, and a value equal to PV puts the status back to INCONNUE.
            /// </summary>
            public decimal PVS
            {
                get
                {
                    if (_DetVte["pvs"] != null)
                        return (decimal)_DetVte["pvs"];
                    else
                        return (decimal)_DetVte["pv"];
                }
                set
                {
                    if (PVS != value)
                    {
                        _DetVte["pvs"] = value;
                        _DetVte["pvt"] = _RoundTruncate(PVS * QT_Vte);

                        if (PV == PVS)
                            Statut = StatutVte.INCONNUE;

                        CalCulBufferTVA();
                    }
                }
            }

            private int _Flag
            {
                get { return (int)_DetVte["flag"]; }
            }

            private decimal Taxe2
            {
                get { return (decimal)_DetVte["taxe2"]; }
            }

            public decimal Taxe1
            {
                get { return (decimal)_DetVte["taxe1"]; }
            }

            /// <summary>
            /// Bits 8-15 of flag. Example: flag 0x0302 reads 3, and setting 5 gives 0x0502 with the
            /// low bits kept.
            /// </summary>
            public byte GroupeEdit
            {
                get
                {
                    return (byte)((_Flag & 0xFF00) >> 8);
                }
                set
                {
                    if (GroupeEdit != value)
                    {
                        const int AND = ~0xFF00;
                        _DetVte["flag"] = (_Flag & AND) + (value << 8);
                    }
                }
            }

            /// <summary>
            /// A sub-family line is one whose code is empty, null or equal to the marker string
            /// tested here.
            /// </summary>
            public bool IsVteRFS
            {
                get { return (((string)_DetVte["code"]) == "" || ((string)_DetVte["code"]) == null || ((string)_DetVte["code"])=="%nil%"); }
            }

            public bool IsCritMod
            {
                get
                {
                    return _DetVte.GetTable("critmod").IsPrimaryKey;
                }
            }

            /// <summary>
            /// A promo line always reports SOLDE, whatever status is stored. Setting a new status
            /// stores it and, unless it is INCONNUE, keeps it in _OldStatutVte.
            /// </summary>
            public StatutVte Statut
            {
                get
                {
                    if (IsPromo)
                        return StatutVte.SOLDE;
                    else
                        return (StatutVte)_DetVte["statutvte"];
                }
                set
                {
                    if ((StatutVte)_DetVte["statutvte"] != value)
                    {
                        _DetVte["statutvte"] = (int)value;
                        if ((StatutVte)_DetVte["statutvte"] != StatutVte.INCONNUE)
                            _OldStatutVte = (StatutVte)_DetVte["statutvte"];
                    }
                }
            }
            public SystemeMetrique SystemeMetrique
            {
                get
                {
                    //MEtrique de l'article
                    //Une metrique de vente doit forcément être la meme que celle d'achat
                    //Une donnée qui provient d'un modele
                    TClassTable modele = _DetVte.GetTable("critmod").GetTable("modele");
                    if (modele.IsPrimaryKey)
                        return (SystemeMetrique)modele["unite"];
                    else
                        return SystemeMetrique.Unite;
                }
            }
            /// <summary>
            /// La taille est utilisé pour présenter en format Metrique une quantité (par exemple: 300 g pour du beurre à 1€ le g)
            /// La taille d'un article est toujours égale à 1. C'est la règle de base.(Acces directement à modele.tailleenvente)
            /// La seule limitation est pour un article de taille 8 la plus petite taille de vente devient 8. 
            /// Il reste toujours possible de vendre en méthode classique
            /// en choisissant le prix soldé à 0 par exemple,
            /// ou en utilisant l'option saisie de prix soldé au lieu de la taille
            /// </summary>
            public int TailleEnVente
            {
                get
                {
                    //TailleEnVente
                    //Donnée venant de l'modele
                    TClassTable modele = _DetVte.GetTable("critmod").GetTable("modele");
                    if (modele.IsPrimaryKey)
                        return (int)modele["tailleenvente"];
                    else
                        return 1;
                }
            }

            public DateTime Heure
            {
                get { return (DateTime)_DetVte["heure"]; }
            }
            #region Constructeur

            internal DetVte(MetierDebit MetierDebit, TClassTable DetVte) : base(DetVte)
            {
                _MetierDebit = MetierDebit;
                _DetVte = DetVte;
            }

            #endregion

            #region Reglage remise

            /// <summary>
            /// Truncates toward zero to TailleDecimal places. Example: with 2 decimals, 10.019
            /// becomes 10.01 and -10.019 becomes -10.01.
            /// </summary>
            private decimal _RoundTruncate(decimal valeur)
            {
                decimal puissance = (decimal)Math.Pow(10, _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
                return Math.Truncate(valeur * puissance) / puissance;
            }

            /// <summary>
            /// Price after taking off the fraction P100. When Pv has more decimals than the current
            /// user's TailleDecimal, the result is rounded to 4 places; otherwise the sales day's
            /// markdown rounding rule applies at the local decimal size. Example: Pv 50 with P100
            /// 0.2 gives 40 under that rule. A P100 of 0 returns Pv unchanged.
            /// </summary>
            public decimal GetCalculSolde(decimal Pv, decimal P100)
            {
                if (P100 != 0)
                {
                    if (Convert.ToDecimal(Pv.ToString("n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal)) != Pv)
                        return Math.Round(Pv * (1 - P100), 4);
                    else
                        return _MetierDebit._MetierJourneeVente.GetArrondiSolde().Round(Pv * (1 - P100), _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
                }
                else
                    return Pv;
            }

            /// <summary>
            /// Applies P100 through GetCalculSolde, then picks the status. A P100 of 0 always gives
            /// INCONNUE. Otherwise a given status is used, or GetAutoStatut decides when none is
            /// given. Promotions are validated again last.
            /// </summary>
            public void SetSolde(decimal P100, StatutVte StatutVte = StatutVte.INCONNUE)
            {
                PVS = GetCalculSolde(PV, P100);
                if (StatutVte == StatutVte.INCONNUE)
                {
                    if (P100 != 0)
                        Statut = GetAutoStatut();
                    else
                        Statut = StatutVte.INCONNUE;
                }
                else if (P100 != 0)
                    Statut = StatutVte;
                else
                    Statut = StatutVte.INCONNUE;

                _MetierDebit._MetierJourneeVente._Promo.ValidePromo();
            }

            #endregion

            #region Vente en point

            /// <summary>
            /// Bit 1 (0x02) of flag. Switching it on sets the points from the unit price, a total
            /// of 0 and status VTE_POINT; switching it off only clears the bit.
            /// </summary>
            public bool VenteEnPoint
            {
                get { return ((int)_DetVte["flag"] & 0x02) == 2; }
                set
                {
                    if (VenteEnPoint != value)
                    {
                        _DetVte["flag"] = ((int)_DetVte["flag"] & 0x7FFFFFFD) + (value ? 0x02 : 0);
                        if (VenteEnPoint)
                        {
                            PointCadeaux = _CalculPoint(PV) * QT_Vte;
                            PVT = 0;
                            Statut = StatutVte.VTE_POINT;
                        }
                    }
                }
            }

            public int PointCadeaux
            {
                get { return (int)_DetVte["pointcadeaux"]; }
                set { _DetVte["pointcadeaux"] = value; }
            }

            /// <summary>
            /// Points for a price: a whole price gives itself, any other price is rounded up, so
            /// 12.40 gives 13.
            /// </summary>
            private int _CalculPoint(decimal Pv)
            {
                if (Math.Truncate(Pv) == Pv)
                    return (int)Pv;
                else
                    return (int)Math.Truncate(Pv) + 1;
            }

            #endregion

            /// <summary>
            /// Gestion solde interne/?
            /// </summary>
            /// <param name="facteur"></param>
            /// <param name="Action"></param>
            public void SetSolde(int facteur, QueVeuxTu.TAction Action)
            {
                // facteur is a whole percentage. 0 puts PV back as the markdown price, except for
                // Solde_Defectueux, where it toggles Defectueux. Any other value calls SetSolde
                // with facteur/100 and the status tied to the action. Example: 25 gives 0.25.
                switch (Action)
                {
                    case QueVeuxTu.TAction.Solde_P100: //Saisie en %
                        if (facteur == 0)
                            PVS = PV;
                        else
                            SetSolde((decimal)facteur / 100);
                        break;
                    case QueVeuxTu.TAction.Solde_P100reprise: //Saise en % stock repris
                        if (facteur == 0)
                            PVS = PV;
                        else
                            SetSolde((decimal)facteur / 100, StatutVte.SOLDE);
                        break;
                    case QueVeuxTu.TAction.Solde_Defectueux:
                        if (facteur == 0)
                            Defectueux = !Defectueux;
                        else
                        {
                            SetSolde((decimal)facteur / 100, StatutVte.SOLDE);
                            Defectueux = true;
                        }
                        break;
                    case QueVeuxTu.TAction.Solde_PVS:
                        if (facteur == 0)
                            PVS = PV;
                        else
                            SetSolde((decimal)facteur / 100, StatutVte.CASSE);
                        break;
                    case QueVeuxTu.TAction.Solde_Reprise_100:
                        if (facteur == 0)
                            PVS = PV;
                        else
                            SetSolde((decimal)facteur / 100, StatutVte.VTE_POINT);
                        break;
                    case QueVeuxTu.TAction.Solde_Reporte_100:
                        if (facteur == 0)
                            PVS = PV;
                        else
                            SetSolde((decimal)facteur / 100, StatutVte.SOLDE);
                        break;
                    case QueVeuxTu.TAction.Solde_P100_Defectueux:
                        if (facteur == 0)
                            PVS = PV;
                        else
                            SetSolde((decimal)facteur / 100, StatutVte.VTE_POINT);
                        break;
                }
            }

            /// <summary>
            /// Reuses the last explicit status if there is one. With the status unknown, it returns
            /// CASSE when the sale date falls within ParamDateSoleDebut to ParamDateSoleFin, both
            /// inclusive, and SOLDE otherwise. A status already set is kept.
            /// </summary>
            private StatutVte GetAutoStatut()
            {
                if (_OldStatutVte != StatutVte.INCONNUE)
                    return _OldStatutVte;
                if (Statut == StatutVte.INCONNUE)
                {
                    if (_MetierDebit._ParamsValues.GetDateTime("ParamDateSoleDebut").Date <= _MetierDebit._MetierJourneeVente.GetEntVteDateVte())
                        if (_MetierDebit._ParamsValues.GetDateTime("ParamDateSoleFin").Date >= _MetierDebit._MetierJourneeVente.GetEntVteDateVte())
                            return StatutVte.CASSE;
                    return StatutVte.SOLDE;
                }
                else
                    return Statut;
            }

            public bool IsDonneeCarteInterne
            {
                get { return DonneeCartePrePayer != null; }
            }

            public bool IsMessageDefectueux
            {
                get { return MessageDefectueux != null && MessageDefectueux != ""; }
            }
            public string MessageDefectueux
            {
                get { return (string)_DetVte["messagedefectueux"]; }
                set { _DetVte["messagedefectueux"] = value; }
            }
            public DonneeCartePrePayer DonneeCartePrePayer
            {
                get { return (DonneeCartePrePayer)_DetVte["donneecarteprepayer"]; }
                set { _DetVte["donneecarteprepayer"] = value; }
            }

            public bool IsSoldeAuto
            {
                get { return _DetVte["issoldeauto"] != null && (bool)_DetVte["issoldeauto"]; }
            }

            public decimal PvSoldeAuto
            {
                get { return (decimal)_DetVte["pvsauto"]; }
            }


            public void Remove()
            {
                _MetierDebit._LigVte.GetTables("detvte").Remove(_DetVte);
            }

            /// <summary>
            /// Changing the quantity here also validates the promotions again, which the plain
            /// QT_Vte setter does not do.
            /// </summary>
            public void SetFacteur(int Qte)
            {
                QT_Vte = Qte;
                _MetierDebit._MetierJourneeVente._Promo.ValidePromo();
            }

            public bool IsService()
            {
                // Only a sold line with a critmod and a quantity above 0 can be a service, and
                // only when the sales day has a service manager.
                if (IsCritMod && QT_Vte > 0 && _MetierDebit._MetierJourneeVente._MetierTicketServiceGestionVente != null)
                    return _MetierDebit._MetierJourneeVente._MetierTicketServiceGestionVente.IsService((long)GetNoCritMod());
                else
                    return false;
            }

            public MetierTicketService GetMetierTicketService()
            {

                return _MetierDebit._MetierJourneeVente._MetierTicketServiceGestionVente.GetMetierTicketService((long)GetNoCritMod());
            }
        }

        /// <summary>
        /// When set on a line, the QT_Vte setter forces the quantity to 1.
        /// </summary>
        public class DonneeCartePrePayer
        {
            public ModReg ModReg;
            public MetierCPCarte MetierCPCarte;
        }


        #endregion

        #region RefTable



        #region Ref_Vente

        /// <summary>
        /// Describes the ligvte tree: n_debit is numbered per no_entvte; child lists hold lines,
        /// settlements and order links; the cashier and the card are sub-tables. It also sets the
        /// defaults read for new rows, and the ticket column is forced to insertion.
        /// </summary>
        class Ref_LigVte : TRefTable
        {
            public Ref_LigVte()
                : base("ligvte")
            {
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    e.Parent.AddAutoCalcul(new AutoCode("n_debit", "no_entvte"));


                    new TClassTables(e.Parent, new Ref_DetVte());
                    new TClassTables(e.Parent, new Ref_ModReg());
                    new TClassTables(e.Parent, new Ref_LigVteCdeCli());
                    new TClassTable(e.Parent, new Ref_Vendeur("caissier", TypeRW.Insertion));

                    new TClassTable(e.Parent, new Ref_Carte(TypeRW.Insertion));

                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("flag", 0);
                    e.Parent.SetLecture("maj", 0);
                    e.Parent.SetLecture("n_article", 0);
                    e.Parent.SetLecture("n_passage", 0);
                    e.Parent.SetLecture("n_point", 0);
                    e.Parent.SetLecture("montantcadeaux", 0m);
                    e.Parent.SetLecture("vente", 0m);
                    e.Parent.SetLecture("ouverture", DateTime.Now);
                    e.Parent.SetLecture("ticket", 0);
                    // Numéro calculé par le réplicateur à l'écriture : 0 tant que le débit n'est pas écrit (débit en attente).
                    e.Parent.SetLecture("n_debit", 0L);
                    e.Parent.Comportement.Force(TypeRW.Insertion, "ticket");
                });
            }
        }

        /// <summary>
        /// Defaults for a new line: price, total and discount 0, quantity 1, status, flag and
        /// quarantine 0, not defective. Sub-tables hold the seller, article, critmod, sub-family
        /// and label.
        /// </summary>
        class Ref_DetVte : TRefTable
        {
            public Ref_DetVte()
                : base("detvte")
            {
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Vendeur("vendeur", TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Article(TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_CritMod(TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Sous_Famille("vterfs", TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_LibelleProduit());

                    e.Parent.SetLecture("pv", 0m);
                    e.Parent.SetLecture("pvt", 0m);
                    e.Parent.SetLecture("qt_vte", 1);
                    e.Parent.SetLecture("pamp", 0m);
                    e.Parent.SetLecture("remise", 0m);
                    e.Parent.SetLecture("maj", 0);
                    e.Parent.SetLecture("quarantaine", 0);
                    e.Parent.SetLecture("pointcadeaux", 0);
                    e.Parent.SetLecture("qteres", 0);
                    e.Parent.SetLecture("statutvte", 0);
                    e.Parent.SetLecture("defectueux", false);
                    e.Parent.SetLecture("flag", 0);
                });
            }
        }

        class Ref_LibelleProduit : TRefTable
        {
            public Ref_LibelleProduit()
                : base("libelleproduit")
            {
                // Set to TypeInsWrite.Write; the other sub-tables here take a TypeRW instead.
                TypeInsWrite = TypeInsWrite.Write;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {

                });


            }
        }

        /// <summary>
        /// A settlement links to its settlement kind, to two voucher links (bonemis read-only and
        /// bonretour on insertion) and to a prepaid card, with rg 0 and quarantine 0 by default.
        /// </summary>
        class Ref_ModReg : TRefTable
        {
            public Ref_ModReg()
                : base("modreg")
            {
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Reglement(TypeRW.Insertion));

                    norteRo.Metier.Vente.MetierBon.AddRefBon(e.Parent, "bonemis", TypeRW.Read);
                    norteRo.Metier.Vente.MetierBon.AddRefBon(e.Parent, "bonretour", TypeRW.Insertion);
                    new TClassTable(e.Parent, new Ref_CP_Carte("regcpcarte", TypeRW.Insertion));

                    e.Parent.SetLecture("quarantaine", 0);
                    e.Parent.SetLecture("rg", 0m);
                    // Règlement comptant : date 0001-01-01 (lue ainsi par ZCaisse), une date donnée pour un différé.
                    e.Parent.SetLecture("date_dif", DateTime.MinValue);
                });

            }
        }

        class Ref_LigVteCdeCli : TRefTable
        {
            public Ref_LigVteCdeCli()
                : base("ligvtecdecli")
            {
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }
        /// <summary>
        /// All seller columns are read-only except the four that are copied onto lines and the
        /// ticket.
        /// </summary>
        class Ref_Vendeur : TRefTable
        {
            public Ref_Vendeur(string Alias, TypeRW TypeRW)
                : base("vendeur", Alias)
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    e.Parent.Comportement.ForceAll(TypeRW.Read);
                    e.Parent.Comportement.Force(TypeRW.Insertion, "code_vendeur", "nom", "prenom", "no_vendeur");
                });
            }
        }
        #endregion

        #region Ref_Sortie

        /// <summary>
        /// The card brings its member, its card type and its list of card codes.
        /// </summary>
        class Ref_Carte : TRefTable
        {
            public Ref_Carte(TypeRW TypeRW)
                : base("carte")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Membre());
                    new TClassTable(e.Parent, new Ref_TypeCarte(TypeRW.Insertion));
                    new TClassTables(e.Parent, new Ref_CodeCarte());
                });
            }
        }

        /// <summary>
        /// A settlement kind carries its currency as the regmonnaies sub-table.
        /// </summary>
        internal class Ref_Reglement : TRefTable
        {
            public Ref_Reglement(TypeRW TypeRW)
                : base("reglement")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Monnaies("regmonnaies", TypeRW.Insertion));
                });
            }
        }

        class Ref_CP_Carte : TRefTable
        {
            public Ref_CP_Carte(string Alias, TypeRW TypeRW)
                : base("cp_carte", Alias)
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Code("cpcode", TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_CP_Param(TypeRW.Insertion));
                });
            }
        }

        class Ref_Article : TRefTable
        {
            public Ref_Article(TypeRW TypeRW)
                : base("article")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_LibTaille(TypeRW.Insertion));
                });
            }
        }
        /// <summary>
        /// A critmod carries its model and the four level tables.
        /// </summary>
        class Ref_CritMod : TRefTable
        {
            public Ref_CritMod(TypeRW TypeRW)
                : base("critmod")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Modele(TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Niveau(1, TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Niveau(2, TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Niveau(3, TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Niveau(4, TypeRW.Insertion));
                });
            }
        }
        class Ref_Sous_Famille : TRefTable
        {
            public Ref_Sous_Famille(string Alias, TypeRW TypeRW)
                : base("sous_famille", Alias)
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }



        class Ref_Code : TRefTable
        {
            public Ref_Code(string Alias, TypeRW TypeRW)
                : base("code", Alias)
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });

            }
        }
        class Ref_Monnaies : TRefTable
        {
            public Ref_Monnaies(string Alias, TypeRW TypeRW)
                : base("monnaies", Alias)
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }

        class Ref_Membre : TRefTable
        {
            public Ref_Membre()
                : base("membre")
            {
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }
        class Ref_TypeCarte : TRefTable
        {
            public Ref_TypeCarte(TypeRW TypeRW)
                : base("typecarte")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });

            }
        }
        class Ref_CodeCarte : TRefTable
        {
            public Ref_CodeCarte()
                : base("codecarte")
            {
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });

            }
        }
        class Ref_CP_Param : TRefTable
        {
            public Ref_CP_Param(TypeRW TypeRW)
                : base("cp_param")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }
        class Ref_LibTaille : TRefTable
        {
            public Ref_LibTaille(TypeRW TypeRW)
                : base("libtaille")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }
        /// <summary>
        /// A model carries its sub-family, brand and four category tables.
        /// </summary>
        class Ref_Modele : TRefTable
        {
            public Ref_Modele(TypeRW TypeRW)
                : base("modele")
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                    new TClassTable(e.Parent, new Ref_Sous_Famille("modrfs", TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Marque("modmarque", TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Categorie(1, TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Categorie(2, TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Categorie(3, TypeRW.Insertion));
                    new TClassTable(e.Parent, new Ref_Categorie(4, TypeRW.Insertion));
                });
            }
        }
        class Ref_Marque : TRefTable
        {
            public Ref_Marque(string alias, TypeRW TypeRW)
                : base("marque", alias)
            {
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }
        /// <summary>
        /// The table name is niveau followed by the level number, so 3 gives niveau3.
        /// </summary>
        class Ref_Niveau : TRefTable
        {
            byte Niveau;
            public Ref_Niveau(byte Niveau, TypeRW TypeRW)
                : base("niveau" + Niveau.ToString())
            {
                this.Niveau = Niveau;
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }
        /// <summary>
        /// The table name is categorie followed by the level number, so 2 gives categorie2.
        /// </summary>
        class Ref_Categorie : TRefTable
        {
            byte Niveau;
            public Ref_Categorie(byte Niveau, TypeRW TypeRW)
                : base("categorie" + Niveau.ToString())
            {
                this.Niveau = Niveau;
                this.TypeRW = TypeRW;
                EvConstruction += new EventHandler<EventArgsConstruction>((sender, e) =>
                {
                });
            }
        }

        #endregion







        #endregion

        #region StandardIFid







        /// <summary>
        /// Default loyalty calculator, created by CalCulCarte when none has been set.
        /// </summary>
        private class StandardIFid : IFid
        {
            #region Carte

            /// <summary>
            /// Runs only when the ticket has a card and MiseAJourDate accepts that card for this
            /// shop and sale date; otherwise card bonuses are cleared. When the card option has
            /// SansRemise and a till discount is present, card benefits are dropped, though a
            /// points card keeps its gift voucher discount. Otherwise the eligible total and
            /// quantity are computed once, and the card type then chooses between loyalty tiers,
            /// points tiers and a plain percentage.
            /// </summary>
            public void CalCulCarte(MetierDebit MetierDebit)
            {
                // calcul pour savoir le nombre de point de pts fidelite + le montant de cadeaux + la remise
                if (MetierDebit.IsCarte()
                    && MetierDebit.MetierCarteClient.MiseAJourDate(MetierDebit._MetierJourneeVente.GetEntVteNoMagasin(),
                                                                   MetierDebit._MetierJourneeVente.GetEntVteDateVte()))
                {
                    MetierCarteClient MetierCarteClient = MetierDebit.MetierCarteClient;

                    // The card's stored counters before this ticket. The counters written on
                    // ligvte below are measured against them.
                    int ANArticle = MetierCarteClient.GetCarteClientNArticle();
                    decimal AVente = MetierCarteClient.GetCarteClientVente();
                    int ANPassage = MetierCarteClient.GetCarteClientNPassage();
                    decimal PointFlottantRestant = MetierCarteClient.GetPointFlottantRestant(MetierDebit._MetierJourneeVente.GetEntVteDateVte());
                    decimal AMontantCadeaux = MetierCarteClient.GetCarteClientMontantCadeaux();
                    MetierTypeCarteClient MetierTypeCarteClient = MetierCarteClient.MetierTypeCarteClient;
                    TOptionCarte OptionCarte = MetierTypeCarteClient.GetOptionCarte();

                    if (OptionCarte.SansRemise && MetierDebit.RechercherRemiseCaisse() != 0)
                    {
                        if (OptionCarte.ActionCarte == TypeCarte.Point)
                        {
                            TPoint OptionPoint = MetierTypeCarteClient.GetOptionPoint();
                            // Gift voucher amount; 0 when the point option pays by cheque, in
                            // which case all bonuses are cleared.
                            decimal BnCad = OptionPoint.Cheque ? 0 : MetierDebit.GetTotalMontanBonCadeaux();
                            if (BnCad == 0)
                                MetierDebit.AnnuleBonnusCarte();
                            else
                                MetierDebit.GestionRemiseRF(BnCad);
                        }
                        else
                            MetierDebit.AnnuleBonnusCarte();
                        return;
                    }


                    //Bufffer
                    decimal ABAVente = 0; int ABANArticle = 0;
                    // ABAVente and ABANArticle are this ticket's eligible total and quantity.
                    // MontantCalDeb and QteCalDeb start as copies, and the trigger cases add the
                    // card's history to them.
                    MetierDebit.CalculTotalCarte(ref ABAVente, ref ABANArticle, OptionCarte);

                    //Buffer Chagement PM
                    decimal MontantCalDeb = ABAVente; int QteCalDeb = ABANArticle;
                    // The label is cleared here; only the Message advantage writes one back.
                    MetierDebit.SetLigVteLibelle("");
                    switch (OptionCarte.ActionCarte)
                    {
                        case TypeCarte.Fidelite:
                            {
                                TFidelite OptionFidelite = MetierTypeCarteClient.GetOptionFidelite();

                                // NoDebitEncours leaves this ticket out of the tier test.
                                if (OptionFidelite.NoDebitEncours)
                                {
                                    MontantCalDeb = 0;
                                    QteCalDeb = 0;
                                }

                                decimal TOMontantCadeaux = 0;
                                // For the gift-amount advantage, adds this ticket's gift amounts
                                // over the card lines, with percentage selectors applied to the
                                // net line total.
                                if (OptionFidelite.Avantage == Avantage.Cadeau_Montant_Cadeau)
                                {
                                    foreach (DetVte DetailVenteDetVte in MetierDebit.GetDetVtes())
                                    {
                                        if (DetailVenteDetVte.OptionCarteComportement == OptionCarteComportement.Oui)
                                        {
                                            if (DetailVenteDetVte.TypeMC == -1)
                                            {
                                                TOMontantCadeaux += ((decimal)DetailVenteDetVte.QT_Vte * DetailVenteDetVte.MontantCadeaux);
                                            }
                                            else
                                            {
                                                MetierTypeCarteClient.Selecteur Selecteur = MetierDebit.MetierCarteClient.MetierTypeCarteClient.GetSelecteurs()[DetailVenteDetVte.TypeMC];
                                                switch (Selecteur.Type)
                                                {
                                                    case TypeSelecteur.PourCent:
                                                        TOMontantCadeaux += Selecteur.GetArrondi().Round((DetailVenteDetVte.PVT - DetailVenteDetVte.Remise - (MetierDebit.IsPromo ? DetailVenteDetVte.RemiseAuto : 0)) * Selecteur.Donnee / 100,
                                                                MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
                                                        break;
                                                    case TypeSelecteur.MontantFixe:
                                                        TOMontantCadeaux += ((decimal)DetailVenteDetVte.QT_Vte * Selecteur.Donnee);
                                                        break;
                                                }

                                            }
                                        }
                                    }
                                }
                                int QDebarticle = -1;
                                decimal ValeurPalier = 0;
                                decimal MDebArticle = 0;
                                // Picks the tier index from the trigger. Article_TTC uses visits,
                                // counting this ticket when its quantity and amount are positive.
                                // Article uses articles plus history, MonoMagasin this ticket's
                                // articles, Point the amount plus history, and CumulPoint this
                                // ticket's amount. An unknown trigger clears bonuses and leaves
                                // the index at -1.
                                switch (OptionFidelite.Declancheur)
                                {
                                    case Declancheur.Article_TTC:
                                        int NPassage = ANPassage;
                                        if (ABANArticle > 0 && ABAVente > 0 && !OptionFidelite.NoDebitEncours)
                                            NPassage += 1;
                                        QDebarticle = OptionFidelite.ReturnPalier(NPassage);
                                        ValeurPalier = NPassage;
                                        break;
                                    case Declancheur.Article:
                                        QteCalDeb += ANArticle;
                                        QDebarticle = OptionFidelite.ReturnPalier(QteCalDeb);
                                        ValeurPalier = QteCalDeb;
                                        break;
                                    case Declancheur.MonoMagasin:
                                        QDebarticle = OptionFidelite.ReturnPalier(QteCalDeb);
                                        ValeurPalier = QteCalDeb;
                                        break;
                                    case Declancheur.Point:
                                        MontantCalDeb += AVente;
                                        QDebarticle = OptionFidelite.ReturnPalier(MontantCalDeb);
                                        ValeurPalier = MontantCalDeb;
                                        break;
                                    case Declancheur.CumulPoint:
                                        QDebarticle = OptionFidelite.ReturnPalier(MontantCalDeb);
                                        ValeurPalier = MontantCalDeb;
                                        break;
                                    default:
                                        MetierDebit.AnnuleBonnusCarte();
                                        break;
                                }

                                decimal ARemise = 0;
                                if (QDebarticle != -1)
                                {
                                    // On the top tier of a repeating scheme, the reward is
                                    // multiplied by the number of full tiers reached. Example: top
                                    // tier at 10 with a value of 25 gives multi 2.
                                    int multi = 1;
                                    if (QDebarticle == OptionFidelite.NbPalier - 1
                                        && OptionFidelite.Repeat
                                        && OptionFidelite.Paliers[QDebarticle] > 0)
                                        multi = Convert.ToInt32(Math.Truncate(ValeurPalier / OptionFidelite.Paliers[QDebarticle]));

                                    switch (OptionFidelite.Avantage)
                                    {
                                        case Avantage.Cadeau_Montant:
                                            ARemise = Convert.ToDecimal(OptionFidelite.ListMontant[QDebarticle] * multi);
                                            break;
                                        case Avantage.Remise_Percentage_TTC:
                                            // With a strict counter on articles, only the units up
                                            // to the tier boundary are priced through
                                            // CalculArticle, and the percentage applies to the
                                            // card's past sales plus those units.
                                            if (OptionFidelite.CompteurStrict && OptionFidelite.Declancheur == Declancheur.Article)
                                            {
                                                int QteMax = multi * Convert.ToInt32(Math.Truncate(OptionFidelite.Paliers[QDebarticle]));
                                                int QtePalier = ANArticle;
                                                foreach (DetVte detvte in MetierDebit.GetDetVtes())
                                                {
                                                    if (detvte.OptionCarteComportement == OptionCarteComportement.Oui || !OptionCarte.Filtre)
                                                    {
                                                        if (OptionCarte.SansSolde)
                                                        {
                                                            if (!detvte.IsSoldeOrPromo && MetierDebit.CalculArticle(ref MDebArticle, detvte, QteMax, ref QtePalier))
                                                                break;
                                                        }
                                                        else if (MetierDebit.CalculArticle(ref MDebArticle, detvte, QteMax, ref QtePalier))
                                                            break;
                                                    }
                                                }
                                                ARemise = OptionFidelite.Arrondi.Round((AVente + MDebArticle) * Convert.ToDecimal(OptionFidelite.ListPourcentage[QDebarticle]) / 100,
                                                                MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
                                            }
                                            else
                                                ARemise = OptionFidelite.Arrondi.Round((AVente + ABAVente) * Convert.ToDecimal(OptionFidelite.ListPourcentage[QDebarticle]) / 100,
                                                                MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);
                                            break;
                                        case Avantage.Cadeau_Percentage:
                                            ARemise = (OptionFidelite.Arrondi.Round(ABAVente * Convert.ToDecimal(OptionFidelite.ListPourcentage[QDebarticle]) / 100,
                                                            MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal));
                                            break;
                                        case Avantage.Message:
                                            MetierDebit.SetLigVteLibelle(OptionFidelite.MessageTicket);
                                            break;
                                        case Avantage.Cadeau_Montant_Cadeau:
                                            ARemise = AMontantCadeaux + (OptionFidelite.NoDebitEncours ? 0 : TOMontantCadeaux);
                                            break;
                                    }

                                    // Gift points for the tier, multiplied like the reward.
                                    if (OptionFidelite.Cadeau)
                                        MetierDebit.FPoint = Convert.ToInt32(OptionFidelite.PointCadeaux[QDebarticle] * multi);

                                    // Without Reset, the counters are written so that, added to
                                    // the card's totals, they consume the tier. Example for
                                    // Article: the card is at 5 and this ticket brings 7, reaching
                                    // tier 10; N_Article = 7 - 10 = -3, and 5 plus -3 leaves 2.
                                    if (!OptionFidelite.Reset)
                                    {
                                        switch (OptionFidelite.Declancheur)
                                        {
                                            case Declancheur.Article:
                                                MetierDebit.N_Article = Convert.ToInt32(Math.Truncate(ABANArticle - (OptionFidelite.Paliers[QDebarticle] * multi)));
                                                if (OptionFidelite.CompteurStrict)
                                                    MetierDebit.Vente = -AVente + ABAVente - MDebArticle;
                                                else
                                                    MetierDebit.Vente = -AVente;
                                                break;
                                            case Declancheur.Point:
                                                MetierDebit.N_Article = -ANArticle;
                                                MetierDebit.Vente = ABAVente - OptionFidelite.Paliers[QDebarticle] * multi;
                                                break;
                                            case Declancheur.Article_TTC:
                                                MetierDebit.N_Article = -ANArticle;
                                                if (OptionFidelite.CompteurStrict && Convert.ToDecimal(ANPassage + 1) > OptionFidelite.Paliers[QDebarticle] * multi)
                                                    MetierDebit.Vente = -AVente + ABAVente;
                                                else
                                                    MetierDebit.Vente = -AVente;
                                                break;
                                            default:
                                                MetierDebit.N_Article = -ANArticle;
                                                MetierDebit.Vente = -AVente;
                                                break;
                                        }

                                        if (OptionFidelite.CompteurStrict && OptionFidelite.Declancheur == Declancheur.Article_TTC)
                                            MetierDebit.N_Passage = Convert.ToInt32(Math.Truncate(1 - (OptionFidelite.Paliers[QDebarticle] * multi)));
                                        else
                                            MetierDebit.N_Passage = -ANPassage;

                                        //MiseAJour du compteur cadeaux
                                        MetierDebit.MontantCadeaux = -AMontantCadeaux;
                                    }
                                    else
                                    {
                                        // With Reset, each counter is the negative of the card's
                                        // total, cancelling it.
                                        MetierDebit.N_Article = -MetierDebit.MetierCarteClient.GetCarteClientNArticle();
                                        MetierDebit.N_Passage = -MetierDebit.MetierCarteClient.GetCarteClientNPassage();
                                        MetierDebit.MontantCadeaux = -MetierDebit.MetierCarteClient.GetCarteClientMontantCadeaux();
                                        MetierDebit.Vente = -MetierDebit.MetierCarteClient.GetCarteClientVente();
                                    }
                                    // The previous gift voucher entry is removed before the new
                                    // one is added under its amount key.
                                    MetierDebit.RemoveCadeauBon();
                                    if (ARemise != 0)
                                    {
                                        // The reward becomes a card discount, capped by
                                        // ControlRemise at the eligible total, unless gifts are
                                        // pending or the reward is paid by cheque. In every case,
                                        // a gift voucher entry records the reward.
                                        if (!MetierDebit.Cadeaux && !OptionFidelite.Cheque)
                                            MetierDebit.GestionRemiseRF(MetierDebit.ControlRemise(ARemise, ABAVente));
                                        else
                                            MetierDebit.GestionRemiseRF(0);
                                        MetierDebit.AddCadeauBon(ARemise);

                                    }
                                    else
                                        MetierDebit.GestionRemiseRF(0);
                                }
                                else
                                {
                                    // No tier was reached. Cumulative triggers clear everything;
                                    // the others store this ticket's totals as the counters, with
                                    // one visit when quantity and amount are positive.
                                    switch (OptionFidelite.Declancheur)
                                    {
                                        case Declancheur.Annuel:
                                        case Declancheur.CumulPoint:
                                        case Declancheur.MonoMagasin:
                                        case Declancheur.Vente_Anniversaire:
                                            MetierDebit.AnnuleBonnusCarte();
                                            break;
                                        default:
                                            //Positionne les Variables au niveau du plus grand palier
                                            MetierDebit.AnnuleBonnusCarte();
                                            MetierDebit.N_Article = ABANArticle;
                                            MetierDebit.Vente = ABAVente;
                                            MetierDebit.MontantCadeaux = TOMontantCadeaux;
                                            if (ABANArticle > 0 && ABAVente > 0)
                                                MetierDebit.N_Passage = 1;
                                            else
                                                MetierDebit.N_Passage = 0;
                                            break;
                                    }
                                }
                            }
                            // Loyalty cards carry no points.
                            MetierDebit.SetNPoint(0);
                            break;
                        case TypeCarte.Point:
                            // Points cards add the option's APoint to the amount unless
                            // NoDebitEncours is set, and they pick the tier on absolute values.
                            TPoint OptionPoint = MetierTypeCarteClient.GetOptionPoint();
                            decimal PointMax = 0;
                            int QDebPoint = -1;
                            if (OptionPoint.NoDebitEncours)
                            {
                                MontantCalDeb = 0;
                                QteCalDeb = 0;
                            }
                            else
                                MontantCalDeb += OptionPoint.APoint;

                            switch (OptionPoint.Declancheur)
                            {
                                case Declancheur.Article_TTC:
                                    int NPassagePoint = ANPassage;
                                    // As in the loyalty branch above, this ticket counts as one
                                    // more visit when it has a positive quantity and amount.
                                    if (ABANArticle > 0 && ABAVente > 0 && !OptionPoint.NoDebitEncours)
                                        NPassagePoint += 1;
                                    QDebPoint = OptionPoint.ReturnPalier(NPassagePoint);
                                    PointMax = NPassagePoint;
                                    break;
                                case Declancheur.Article:
                                    QteCalDeb += ANArticle;
                                    QDebPoint = OptionPoint.ReturnPalier(Math.Abs(QteCalDeb));
                                    PointMax = QteCalDeb;
                                    break;
                                case Declancheur.MonoMagasin:
                                    QDebPoint = OptionPoint.ReturnPalier(Math.Abs(QteCalDeb));
                                    PointMax = QteCalDeb;
                                    break;
                                case Declancheur.Point:
                                    MontantCalDeb += AVente;
                                    QDebPoint = OptionPoint.ReturnPalier(Math.Abs(MontantCalDeb));
                                    PointMax = MontantCalDeb;
                                    break;
                                case Declancheur.CumulPoint:
                                    QDebPoint = OptionPoint.ReturnPalier(Math.Abs(MontantCalDeb));
                                    PointMax = MontantCalDeb;
                                    break;
                                default:
                                    MetierDebit.AnnuleBonnusCarte();
                                    break;
                            }

                            int NbPoints;
                            int facteur;
                            if (QDebPoint != -1)
                            {
                                // facteur is 1, or -1 for a negative base; on the top tier of a
                                // repeating scheme it is the count of full tiers, sign included.
                                // Example: a tier of 100 giving 5 points with a base of 250 gives
                                // facteur 2 and 10 points, while a base of -250 gives -10.
                                facteur = 1;
                                if (PointMax < 0)
                                    facteur = -1;

                                if (QDebPoint == OptionPoint.NbPalier - 1
                                    && OptionPoint.Repeat
                                    && OptionPoint.Paliers[QDebPoint][0] > 0)
                                    facteur = Convert.ToInt32(Math.Truncate(PointMax / OptionPoint.Paliers[QDebPoint][0]));

                                NbPoints = 0;
                                NbPoints = Convert.ToInt32(OptionPoint.Paliers[QDebPoint][1] * facteur);

                                if (!OptionPoint.Reset)
                                {
                                    switch (OptionPoint.Declancheur)
                                    {
                                        case Declancheur.Point:
                                            MetierDebit.N_Article = -ANArticle;
                                            MetierDebit.Vente = ABAVente - OptionPoint.Paliers[QDebPoint][0] * facteur;
                                            break;
                                        case Declancheur.Article:
                                            MetierDebit.N_Article = Convert.ToInt32(Math.Truncate(ABANArticle - (OptionPoint.Paliers[QDebPoint][0] * facteur)));
                                            MetierDebit.Vente = -AVente;
                                            break;
                                        default:
                                            MetierDebit.N_Article = -ANArticle;
                                            MetierDebit.Vente = -AVente;
                                            break;
                                    }
                                    MetierDebit.N_Passage = -ANPassage;
                                    MetierDebit.MontantCadeaux = -AMontantCadeaux;

                                }
                                else
                                {
                                    MetierDebit.N_Article = -MetierDebit.MetierCarteClient.GetCarteClientNArticle();
                                    MetierDebit.N_Passage = -MetierDebit.MetierCarteClient.GetCarteClientNPassage();
                                    MetierDebit.MontantCadeaux = -MetierDebit.MetierCarteClient.GetCarteClientMontantCadeaux();
                                    MetierDebit.Vente = -MetierDebit.MetierCarteClient.GetCarteClientVente();
                                }

                                // SetNPoint can still store 0 when the card's point option is
                                // floating.
                                if (MetierDebit.N_Point != NbPoints)
                                    MetierDebit.SetNPoint(NbPoints);
                            }
                            else
                            {
                                switch (OptionPoint.Declancheur)
                                {
                                    case Declancheur.Annuel:
                                    case Declancheur.CumulPoint:
                                    case Declancheur.MonoMagasin:
                                    case Declancheur.Vente_Anniversaire:
                                        MetierDebit.AnnuleBonnusCarte();
                                        break;
                                    default:
                                        //Positionne les Variables au niveau du plus grand palier

                                        MetierDebit.N_Article = ABANArticle;
                                        MetierDebit.Vente = ABAVente;
                                        MetierDebit.SetNPoint(0);
                                        if (ABANArticle > 0 && ABAVente > 0)
                                            MetierDebit.N_Passage = 1;
                                        else
                                            MetierDebit.N_Passage = 0;
                                        break;
                                }
                            }
                            // Cadeau Point
                            if (MetierCarteClient.Gains != null && MetierCarteClient.Gains.Gain.Count > 0)
                            {
                                norroZo.Utilitaire.FidelisaApi.Gain Gain = MetierCarteClient.Gains.Gain[0];
                                if (Gain.discount == null)
                                    Gain.discount = "0";
                                if (Gain.price == null)
                                    Gain.price = "0";
                                decimal RemisePoint = 0;
                                if (Gain.uuid != null)
                                    RemisePoint = OptionPoint.Arrondi.Round(Convert.ToDecimal(Gain.price, CultureInfo.InvariantCulture) == 0 ?
                                            ABAVente * Convert.ToDecimal(Gain.discount, CultureInfo.InvariantCulture) / 100 :
                                            Convert.ToDecimal(Gain.price, CultureInfo.InvariantCulture), MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal);

                                if (RemisePoint == 0)
                                {
                                    if (Gain.code != null)
                                    {
                                        // Leading zeros are dropped on both sides, so 00123
                                        // matches 123.
                                        Gain.code = Gain.code.TrimStart('0');
                                        bool CodeCadeauVide = true;
                                        foreach (MetierDebit.DetVte detvte in MetierDebit.GetDetVtes())
                                        {
                                            if (detvte.Code.TrimStart('0') == Gain.code
                                                && detvte.PVT == 0
                                                && detvte.QT_Vte == 1)
                                            {
                                                CodeCadeauVide = false;
                                                break;
                                            }
                                        }
                                        if (CodeCadeauVide)
                                            Gain.code = null;
                                    }
                                }
                                else if (RemisePoint <= ABAVente)
                                {
                                    ModReg remisepoint = MetierDebit.GestionRemiseRF(RemisePoint);
                                    if (remisepoint != null) remisepoint.Gain = Gain;
                                }
                                else
                                    RemisePoint = 0;

                                // A gain that gives no discount removes any card discount
                                // settlement.
                                if (RemisePoint == 0)
                                    MetierDebit.GestionRemiseRF(0);
                            }

                            break;
                        case TypeCarte.Remise_Percentage_TTC:
                            TRemise OptionRemise = MetierTypeCarteClient.GetOptionRemise();

                            // The discount is the card percentage of the absolute amount, rounded
                            // by the option and given the amount's sign, and the counters are
                            // zeroed. Example: -50 at 10 percent gives -5. An amount of 0 clears
                            // the bonuses.
                            if (MontantCalDeb != 0)
                            {
                                MetierDebit.GestionRemiseRF(OptionRemise.Arrondi.Round(Math.Abs(MontantCalDeb) * MetierCarteClient.GetCarteClientPRemise() / 100, MetierDebit._MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal)
                                                                 * (MontantCalDeb >= 0 ? 1 : -1));
                                MetierDebit.CompteurAZero();
                            }
                            else
                                MetierDebit.AnnuleBonnusCarte();
                            break;
                    }
                }
                else
                    MetierDebit.AnnuleBonnusCarte();
            }

            #endregion
        }

        #endregion
    }
}
