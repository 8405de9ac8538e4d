/*
 * Defines the card type, benefit, validity, trigger and automatic-voucher enumerations, where
 * extra names alias canonical values, and the business object for a card type. A
 * MetierTypeCarteClient wraps a typecarte row with its cartemagasin and selecteur collections; it
 * is either loaded by number or handed over read-only from an existing card. Its options are
 * deserialised lazily from the paramobject XML and cast to TPoint, TFidelite, TRemise or
 * TDeclancheur as needed. After each load, and at read-only construction, the smallest point
 * threshold is computed from the point levels and gift selectors. Other methods derive validity
 * dates, default points, the default discount and store eligibility from the same options.
 */
using RepMetier;
using RepGestionBase.Replication;
using RepCommon.Constantes;
using System;
using System.Collections.Generic;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl.TypeParametre;
using RepCommon;
using TemplateObjet.ParamsControl;
using System.ComponentModel;
using System.Xml.Serialization;
using TemplateObjet.API;

namespace torbeZo
{
    /// <summary>
    /// Aliases share a canonical value, so parsing any of these names yields 0 to 3. Only canonical
    /// members carry a Description, and formatting a shared value may return any of its names,
    /// since .NET leaves that choice unspecified.
    /// </summary>
    public enum TypeCarte
    {
        [Description("Aucune")]
        Aucune = 0,
        [Description("Carte de fidélité")]
        CarteFidelite = 1,
        [Description("Carte à points")]
        CartePoint = 2,
        [Description("Carte avec une remise automatique en caisse")]
        CarteRemise = 3,
        Fidelite = CarteFidelite,
        fidelite = CarteFidelite,
        Roulette = CarteRemise,
        Point = CartePoint,
        Remise = CarteRemise,
        RBCarte = CarteRemise,
        Remise_Percentage_TTC = CarteRemise,
        // Carte client à remise (p_rem) échangée entre licences (033 TacheImportClient).
        TCarteClient = CarteRemise,
        Cadeau = CarteFidelite
    }

    /// <summary>
    /// Same aliasing as TypeCarte: for example, Enum.Parse of FORFAIT gives 4, the same value as
    /// Montant.
    /// </summary>
    public enum Avantage
    {
        [Description("Aucun")]
        Aucun = 0,
        [Description("Editer un message")]
        TypeMessage = 1,
        [Description("Pourcentage de tous les achats")]
        PourcentageTotal = 2,
        [Description("Pourcentage du débit en cours")]
        PourcentageDebit = 3,
        [Description("Montant fixe")]
        Montant = 4,
        [Description("Selon les articles achetés")]
        SelonArticle = 5,
        Message = TypeMessage,
        RBRemise = PourcentageTotal,
        RBRemiseFixe = PourcentageDebit,
        CadeauMontant = Montant,
        CadeauxAccord = SelonArticle,
        Remise_Percentage_TTC = PourcentageTotal,
        Cadeau_Percentage = PourcentageDebit,
        Cadeau_Montant = Montant,
        Cadeau_Montant_Cadeau = SelonArticle,
        // Noms de la fiche type de carte (003 ParamTypeCarteModif).
        Pourcentage100 = PourcentageTotal,
        Pourcentage = PourcentageDebit,
        Sur_Article = SelonArticle,
        Bonpromotion = PourcentageTotal,
        Cadeaux = PourcentageDebit,
        MontantFix = Montant,
        ArticleRemise = SelonArticle,
        PointsConvertis = PourcentageTotal,
        PointsCadeaux = PourcentageDebit,
        // Noms de l'écran de vente (050 OVentes).
        Gratuité = SelonArticle,
        ParArticle = SelonArticle,
        CarteSaisonAvecControleArticle = SelonArticle,
        Remise = PourcentageTotal,
        FORFAIT = Montant
    }

    /// <summary>
    /// Aliases fold onto values 0 to 3; ChiffreExterne, value 4, is the only member outside them,
    /// and CalculDateValidite returns null for it.
    /// </summary>
    public enum Validite
    {
        [Description("Aucune limite dans le temps")]
        Aucune = 0,
        [Description("Relative à la date de création de vente")]
        RelativeCreation = 1,
        [Description("Prolonger la date de validité à chaque vente")]
        RelativeVente = 2,
        [Description("Date précise dans l'année")]
        Fix = 3,
        // Noms des cartes prépayées (OptionCP.TypeValidite).
        ADateDuJourPlus = RelativeCreation,
        Depart = RelativeCreation,
        ADateDeVente = RelativeVente,
        Vente = RelativeVente,
        Auto = Fix,
        Date = Fix,
        // Noms des cartes client (TOptionCarte.Validite).
        ProlongementDate = RelativeVente,
        Consecutif = RelativeVente,
        PeriodiqueConsecutif = RelativeCreation,
        FixATerme = Fix,
        // Noms de la fiche type de carte (003 ParamTypeCarteModif).
        Absolu = Fix,
        Relatif = RelativeCreation,
        FixRelatif = RelativeVente,
        [Description("Date calculée à chaque passage (script)")]
        ChiffreExterne = 4
    }

    /// <summary>
    /// Values 0 to 8 are distinct triggers, and every other name aliases one of them; for example,
    /// Solde equals MontantDebit, 3, and Pas_de_partage equals Aucun, 0.
    /// </summary>
    public enum Declancheur
    {
        [Description("Aucun")]
        Aucun = 0,
        [Description("Sur le nombre de passages")]
        Passage = 1,
        [Description("Sur le montant cumulé des débits")]
        MontantCumule = 2,
        [Description("Sur le montant du débit en cours")]
        MontantDebit= 3,
        [Description("Sur le nombre d'articles cumulé des débits")]
        ArticleCumule = 4,
        [Description("Sur le nombre d'articles du débit en cours")]
        ArticleDebit = 5,
        [Description("Gestion extérieure")]
        GestionExterieur = 6,
        Montant = MontantCumule,
        Express = MontantDebit,
        NombreArticle = ArticleCumule,
        Quantite = ArticleDebit,
        [Description("Chaque année, à la date de la carte")]
        Annuel = 7,
        [Description("À la date anniversaire du client")]
        Vente_Anniversaire = 8,
        Article_TTC = Passage,
        Article = ArticleCumule,
        MonoMagasin = ArticleDebit,
        Point = MontantCumule,
        CumulPoint = MontantDebit,
        // Noms de la fiche type de carte (003 ParamTypeCarteModif).
        Pas_de_partage = Aucun,
        Solde = MontantDebit
    }

    /// <summary>
    /// Pourcentage is the only alias, equal to PourcentageDebit, 2.
    /// </summary>
    public enum TypeChAuto
    {
        [Description("Aucun")]
        Aucun = 0,
        [Description("Montant fixe")]
        Montant = 1,
        [Description("Pourcentage du débit en cours")]
        PourcentageDebit = 2,
        [Description("Selon les articles achetés")]
        SelonArticle = 3,
        Pourcentage = PourcentageDebit,
        [Description("Bon d'achat")]
        Bon = 4
    }

    /// <summary>
    /// Six distinct values, 0 to 5, with no aliases.
    /// </summary>
    public enum CalculChAuto
    {
      [Description("Ne pas tenir compte des articles soldés ou en promotions")]
      SansSolde = 0,
      [Description("Tenir compte des articles soldés")]
      AvecSolde = 1,
      [Description("Ne pas tenir compte des articles soldés ou en promotions pour le calcul des bons")]
      SansSoldeMontant= 2,
      [Description("Total du ticket")]
      TotTicket = 3,
      [Description("Total hors taxes")]
      TotHT = 4,
      [Description("Total remises déduites")]
      TotRisT = 5,
    }

    /// <summary>
    /// Metier des types de carte client
    /// </summary>
    public class MetierTypeCarteClient : CMetier
    {
        /// <summary>
        /// Cached options from paramobject, filled on the first GetOptionCarte call and not
        /// refreshed afterwards.
        /// </summary>
        TOptionCarte _OptionCarte;
        #region Construction
        /// <summary>
        /// typecarte row of this record, either built by NewClass or handed in by the read-only
        /// constructor.
        /// </summary>
        private TClassTable _TypeCarteClient;

        /// <summary>
        /// True for records created from a card's table or passed to SetCarte; it stops NewClass
        /// from replacing the table and makes ListCheckData report code 1.
        /// </summary>
        private bool _ReadOnly;

        /// <summary>
        /// Smallest threshold found by CalCulMinPoint; Int32.MaxValue means none was found.
        /// </summary>
        private int _MinPoint = int.MaxValue;
        public int MinPoint 
        {
            get { return _MinPoint; }
        }

        /// <summary>
        /// Takes the lowest second entry of each point level, over both the amount levels and the
        /// percentage levels. It also takes the lowest Donnee of ArticleAchat selectors when the
        /// option is a gift trigger, then truncates. Levels [10, 150.7] and [20, 80] with a
        /// selector at 75.9 give 75.
        /// </summary>
        internal void CalCulMinPoint()
        {
            // min starts at decimal.MaxValue so that any level or selector lowers it; if it stays
            // there, no source was found.
            decimal min = decimal.MaxValue;

            // Reset first, so a recalculation with no sources ends at Int32.MaxValue.
            this._MinPoint = Int32.MaxValue;

            if (GetOptionPoint() != null)
            {
                TPoint option = GetOptionPoint();

                if (option.Montant)
                {
                    // Each level is read at index 1, so every level list needs at least two
                    // entries.
                    foreach (List<decimal> palier in option.ListMontant)
                    {
                        if (palier[1] < min)
                        {
                            min = palier[1];
                        }
                    }
                }

                if (option.Pourcentage)
                {
                    foreach (List<decimal> palier in option.ListPourcentage)
                    {
                        if (palier[1] < min)
                        {
                            min = palier[1];
                        }
                    }
                }
            }

            // Selectors count only when the options are a TDeclancheur with Cadeau set.
            if(GetOptionDeclancheur() != null && GetOptionDeclancheur().Cadeau)
            {
                foreach (Selecteur selecteur in GetSelecteurs())
                {
                    if (selecteur.Type == TypeSelecteur.ArticleAchat && min > selecteur.Donnee)
                    {
                        min = selecteur.Donnee;
                    }
                }
            }

            if (min == decimal.MaxValue)
            {
                this._MinPoint = Int32.MaxValue;
                return;
            }

            // Truncation drops the fraction, so 80.9 becomes 80; a minimum above Int32.MaxValue
            // makes Convert.ToInt32 throw OverflowException.
            this._MinPoint = Convert.ToInt32(Math.Truncate(min));
        }

        /// <summary>
        /// Wraps each row of the selecteur collection's A_Afficher set in a Selecteur; a new list
        /// is built on every call.
        /// </summary>
        public List<Selecteur> GetSelecteurs()
        {
            List<Selecteur> selecteurs = new List<Selecteur>();

            foreach (TClassTable item in _TypeCarteClient.GetTables("selecteur").A_Afficher)
            {
                selecteurs.Add(new Selecteur(item));
            }

            return selecteurs;
        }

        /// <summary>
        /// Créer une fiche en lecture seule à partir d'un type carte client
        /// </summary>
        /// <param name="TypeCarteClient">Type de carte client</param>
        internal MetierTypeCarteClient(TClassTable TypeCarteClient) : base()
        {
            // Read-only record over an existing table: no load takes place, so ApresLoad is called
            // directly to compute MinPoint.
            this._ReadOnly = true;
            this._TypeCarteClient = TypeCarteClient;

            ApresLoad();
        }

        /// <summary>
        /// Créer une nouvelle fiche
        /// </summary>
        public MetierTypeCarteClient(List<PluginMetier> PluginMetiers = null) : base(PluginMetiers)
        {
            // Load path: TransactionClient is turned off, and the minimum is recomputed through
            // EvApresLoad after each Load.
            this.TransactionClient = false;
            // Access serveur obligatoire pour la priority
            this.RepPriorities = RepCommon.Constantes.RepPriorities.FileOnePassServeur;

            this.EvApresLoad += (sender, e) =>
            {
                ApresLoad();
            };
        }

        /// <summary>
        /// Overridable post-load step; the base only recomputes MinPoint.
        /// </summary>
        protected virtual void ApresLoad()
        {
            CalCulMinPoint();
        }

        /// <summary>
        /// Contient la table type carte et ses enfants
        /// </summary>
        /// <param name="Parent">Table parent</param>
        /// <param name="ContexteCMetier">Comportement du metier</param>
        /// <returns>Table generer</returns>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            // A read-only record keeps the table it was given instead of building a new writable
            // one.
            if (!this._ReadOnly)
            {
                this._TypeCarteClient = new TClassTable(Parent, new Ref_TypeCarte(TypeRW.Write), ContexteCMetier);
            }

            return new TClassTable[] { this._TypeCarteClient };
        }
        #endregion

        #region Load
        /// <summary>
        /// Chargement d'un type carte client
        /// </summary>
        /// <param name="Contexte">Class contexte utilisé pour le chargement</param>
        /// <param name="No_TypeCarte">Le numero de TypeCarte a charger</param>
        /// <param name="PluginMetiers">La liste des plugins pour la classe TClassTable</param>
        /// <returns>Object MetierTypeCarteClient</returns>
        public static MetierTypeCarteClient LoadFromTypeCarteClient(ContexteMetier Contexte, string No_TypeCarte, List<PluginMetier> PluginMetiers = null)
        {
            // Parses the number with Convert.ToInt64: a non-numeric string throws FormatException,
            // and a null string becomes 0.
            return LoadFromTypeCarteClient(Contexte, Convert.ToInt64(No_TypeCarte), PluginMetiers);
        }

        /// <summary>
        /// Chargement d'un type carte client
        /// </summary>
        /// <param name="Contexte">Class contexte utilisé pour le chargement</param>
        /// <param name="No_TypeCarte">Le numero de TypeCarte a charger</param>
        /// <param name="PluginMetiers">La liste des plugins pour la classe TClassTable</param>
        /// <returns>Object MetierTypeCarteClient</returns>
        public static MetierTypeCarteClient LoadFromTypeCarteClient(ContexteMetier Contexte, long No_TypeCarte, List<PluginMetier> PluginMetiers = null)
        {
            // Loads the typecarte row with the given number together with its child collections;
            // EvApresLoad then sets MinPoint.
            MetierTypeCarteClient md = new MetierTypeCarteClient(PluginMetiers);

            md.Load(Contexte,
                new ChampWhere("typecarte", string.Format("typecarte.no_typecarte = {0}", No_TypeCarte)));

            return md;
        }

        /// <summary>
        /// Deserialises paramobject on first use. Any failure, such as missing or invalid XML, is
        /// swallowed and replaced by default options, which are then cached like a real result.
        /// </summary>
        public TOptionCarte GetOptionCarte()
        {
            if (_OptionCarte == null)
            {
                try
                {
                    _OptionCarte = SerializableXml<SerialiseurOption>.LoadFromXML((string)_TypeCarteClient["paramobject"]).OptionCarte;
                }
                catch
                {
                    _OptionCarte = new TOptionCarte();
                }
            }

            return _OptionCarte;
        }

        /// <summary>
        /// The typed getters return null when the stored options are not of that subtype, so
        /// callers need a null test before use.
        /// </summary>
        public TPoint GetOptionPoint()
        {
            return this.GetOptionCarte() as TPoint;
        }

        public TFidelite GetOptionFidelite()
        {
            return this.GetOptionCarte() as TFidelite;
        }

        public TRemise GetOptionRemise()
        {
            return this.GetOptionCarte() as TRemise;
        }

        public TDeclancheur GetOptionDeclancheur()
        {
            return this.GetOptionCarte() as TDeclancheur;
        }
        #endregion

        #region CheckControl
        /// <summary>
        /// Read-only records report error code 1; otherwise the list is empty.
        /// </summary>
        public override List<int> ListCheckData(IParamsValues IParamsValues)
        {
            List<int> ret = new List<int>();

            if (this._ReadOnly)
            {
                ret.Add(1);
            }

            return ret;
        }
        #endregion

        #region Autre
        /// <summary>
        /// Turns this record into a read-only view and places its table into the card's typecarte
        /// slot; the mode is switched before the table is attached.
        /// </summary>
        internal void SetCarte(TClassTable CarteClient)
        {
            this._TypeCarteClient.Comportement.TypeRW = TypeRW.Read;
            this._ReadOnly = true;
            CarteClient.SetTable("typecarte", this._TypeCarteClient);
        }

        /// <summary>
        /// Fix evaluates the stored date script. Both relative modes add NbJour days to the current
        /// local time, so NbJour 30 gives 30 days from now. Aucune, ChiffreExterne and any other
        /// value give null.
        /// </summary>
        public DateTime? CalculDateValidite()
        {
            switch(this.GetOptionCarte().Validite)
            {
                case Validite.Fix:
                    return FormatDate.ScriptDate(this.GetOptionCarte().ScriptDate);
                case Validite.RelativeCreation:
                case Validite.RelativeVente:
                    DateTime t = DateTime.Now;
                    return t.AddDays(this.GetOptionCarte().NbJour);
                case Validite.Aucune:
                default: 
                    return null;
            }
        }

        /// <summary>
        /// Returns the default point count only for point cards; the cast requires the options of a
        /// CartePoint type to be a TPoint, otherwise it throws InvalidCastException.
        /// </summary>
        public int CalculNPoint()
        {
            TypeCarte action = this.GetOptionCarte().ActionCarte;

            if(action == TypeCarte.CartePoint)
            {
                return ((TPoint)this.GetOptionCarte()).PointDefaut;
            }

            return 0; ;
        }

        /// <summary>
        /// Same rule for discount cards: aliases such as Roulette or TCarteClient share
        /// CarteRemise's value and also reach the TRemise cast.
        /// </summary>
        public decimal CalculPRemise()
        {
            TypeCarte action = this.GetOptionCarte().ActionCarte;

            if (action == TypeCarte.CarteRemise)
            {
                return ((TRemise)this.GetOptionCarte()).PourcentageDefaut;
            }

            return 0; ;
        }

        /// <summary>
        /// With floating points enabled, points stay valid back to the first day of the sale's
        /// month minus NMoisPointFlottant months. A sale on the 17th with 3 months accepts points
        /// dated from the 1st of the month three months earlier. Without a point option or floating
        /// points, every date passes.
        /// </summary>
        public bool IsPointFlottantValide(DateTime DatePoint, DateTime DateVte)
        {
            TPoint OptionPoint = this.GetOptionCarte() as TPoint;

            if (OptionPoint != null && OptionPoint.PointFlottant)
            {
                DateTime DateValide = new DateTime(DateVte.Year, DateVte.Month, 1).AddMonths(-OptionPoint.NMoisPointFlottant);

                return DatePoint.Date >= DateValide.Date;
            }

            return true;
        }

        public string GetTypeCarteLibelle()
        {
            return (string)this._TypeCarteClient["libelle"];
        }

        /// <summary>
        /// Scans every cartemagasin row for the store number; a type with no rows matches no store.
        /// </summary>
        public bool IsMagasin(long No_Magasin)
        {
            foreach (TClassTable item in this._TypeCarteClient.GetTables("cartemagasin"))
            {
                if ((long)item["no_magasin"] == No_Magasin)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Class
        /// <summary>
        /// RefTable TypeCarteClient
        /// </summary>
        internal class Ref_TypeCarte : TRefTable
        {
            /// <summary>
            /// Builds the store and selector collections under the typecarte table, with the same
            /// read/write mode.
            /// </summary>
            public Ref_TypeCarte(TypeRW TypeRW) : base("typecarte")
            {
                this.TypeRW = TypeRW;

                this.EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_CarteMagasin(TypeRW));
                    new TClassTables(e.Parent, new Ref_Selecteur(TypeRW));
                };
            }
        }

        /// <summary>
        /// Rows linking the card type to stores, read by IsMagasin.
        /// </summary>
        private class Ref_CarteMagasin : TRefTable
        {
            public Ref_CarteMagasin(TypeRW TypeRW)
                : base("cartemagasin")
            {
                this.TypeRW = TypeRW;
            }
        }

        /// <summary>
        /// Rows read by GetSelecteurs and, through it, by CalCulMinPoint.
        /// </summary>
        private class Ref_Selecteur : TRefTable
        {
            public Ref_Selecteur(TypeRW TypeRW)
                : base("selecteur")
            {
                this.TypeRW = TypeRW;
            }
        }

        /// <summary>
        /// Typed view over one selecteur row; property reads and writes go straight to the row.
        /// </summary>
        public class Selecteur : MetierData
        {
            TClassTable _Selecteur;
            Arrondi _Arrondi;

            public Selecteur(TClassTable Selecteur) : base(Selecteur) 
            {
                this._Selecteur = Selecteur;
            }

            public string ArrondiXML
            {
                get { return (string)this._Selecteur["arrondi"]; }
            }

            /// <summary>
            /// Deserialises the arrondi XML once and caches it; unlike GetOptionCarte, parse
            /// failures are not caught here.
            /// </summary>
            public Arrondi GetArrondi()
            {
                if (this._Arrondi == null)
                {
                    this._Arrondi = SerializableXml<Arrondi>.LoadFromXML(this.ArrondiXML);
                }

                return this._Arrondi;
            }

            public long No_TypeCarte
            {
                get { return (long)this._Selecteur["no_typecarte"]; }
                set { this._Selecteur["no_typecarte"] = value; }
            }

            /// <summary>
            /// Stored lower-cased; a null value throws in ToLower.
            /// </summary>
            public string Libelle
            {
                get { return (string)this._Selecteur["libelle"]; }
                set { this._Selecteur["libelle"] = value.ToLower(); }
            }

            public string ParamSelecteur
            {
                get { return (string)this._Selecteur["paramselecteur"]; }
                set { this._Selecteur["paramselecteur"] = value; }
            }

            /// <summary>
            /// Threshold compared by CalCulMinPoint for ArticleAchat selectors.
            /// </summary>
            public decimal Donnee 
            {
                get { return (decimal)this._Selecteur["donnee"]; }
                set { this._Selecteur["donnee"] = value; }
            }

            public TypeSelecteur Type
            {
                get { return (TypeSelecteur)this._Selecteur["type"]; }
                set { this._Selecteur["type"] = value; }
            }

            /// <summary>
            /// Read-only here; no setter writes quarantaine through this view.
            /// </summary>
            public TypeQuarantaine Quarantaine
            {
                get { return (TypeQuarantaine)this._Selecteur["quarantaine"]; }
            }

        }
        #endregion
    }
}
