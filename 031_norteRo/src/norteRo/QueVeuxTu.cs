/*
 * Turns one entry typed or scanned at the till into a list of typed lookup results. Rechercher
 * lowercases and escapes the text, then reads a one- or two-character prefix to choose a TAction.
 * Some actions build their result directly, such as a quantity, a percentage, an automatic payment
 * or a till order. The others run SQL queries through the shared ContexteMetier. Every query
 * passes its rows to SQLReader_DatasTraitment, which uses column 0 to choose the RetourRecherche
 * subclass and appends the object to Informations. If a chosen action finds nothing, the whole
 * text is searched again as an exact code for every kind, and then as free words.
 */
using System;
using System.Data;
using System.Windows.Forms;
using RepGestionBase;
using RepGestionSQL;
using RepCommon;
using TemplateObjet.API;
using GestionBase;
using TemplateObjet;
using System.Collections.Generic;
using LoadResources;
using Filters;
using System.Text;

namespace norteRo
{
    /// <summary>
    /// Holds the outcome of the last Rechercher call in Action, ChampRecherche and Informations, so
    /// callers read those members after the call. An instance can be reused. Each non-empty search
    /// clears the list, and a call with a different ContexteMetier first calls UserCancel on the
    /// previous context's progress object.
    /// </summary>
    public class QueVeuxTu
    {
        /// <summary>
        /// Shared result list. It is cleared at the start of each non-empty search and appended to
        /// by both the row handler and the action branches. Informations returns this same list
        /// object.
        /// </summary>
        private List<RetourRecherche> _Informations = new List<RetourRecherche>();
        /// <summary>
        /// Store number written into the article joins. Stock and the article quarantine value
        /// therefore come from that store's article row, and a store with no row gives stock 0
        /// through COALESCE.
        /// </summary>
        public long No_Magasin { get { return _No_Magasin; } set { _No_Magasin = value; } }
        /// <summary>
        /// Result of the prefix parsing in Rechercher. It is reset to Indeterminer at the start of
        /// each non-empty search and again when the chosen action finds nothing. It can hold two
        /// flags at once, e.g. Retour | Solde for an "rs" prefix.
        /// </summary>
        public TAction Action;
        private long _No_Magasin;
        /// <summary>
        /// Context of the current search. Every query runs through it, and it also supplies the
        /// filter components. It is replaced at the start of Rechercher, so the private query
        /// methods can only run once it has been set.
        /// </summary>
        private ContexteMetier _ContexteMetier;
        public List<RetourRecherche> Informations { get { return _Informations; } }
        /// <summary>
        /// Prefix characters, compared against the uppercased first and second characters of the
        /// input. These literals are defaults only: the constructor replaces all of them except Mvt
        /// and CommandeCaisse with the first character of a translated label.
        /// </summary>
        public readonly char Multiplicateur = '*';
        public readonly char Retour = 'R';
        public readonly char Modification = 'M';
        public readonly char Solde = 'S';
        public readonly char RemiseArticle = 'E';
        public readonly char VenteEnPoint = 'F';
        public readonly char Client = 'C';
        /// <summary>
        /// Has the same default as Multiplicateur. Its first position in the input (dummy in
        /// Rechercher) marks an explicit prefix. It is at index 1 after a one-letter prefix, as in
        /// "c*dupont", and at index 2 after a two-letter one, as in "rs*123".
        /// </summary>
        public readonly char Separateur = '*';
        public readonly char Article = 'A';
        public readonly char Reglement = 'G';
        public readonly char Sous_famille = 'T';
        public readonly char Bon = 'B';
        public readonly char Vendeur = 'V';
        public readonly char Modele = 'L';
        public readonly char ArticleModele = 'W';
        public readonly char Promo = 'P';
        public readonly char Defectueux = 'D';
        public readonly char CartePrePayer = 'Y';
        /// <summary>
        /// The constructor does not translate this one, so a "~" prefix always selects the store
        /// movement lookup.
        /// </summary>
        public readonly char Mvt = '~';
        public readonly char CommandeCaisse = '#';
        /// <summary>
        /// Raw text as passed to the last Rechercher call. It is stored before escaping and
        /// lowercasing, and the public property returns it unchanged.
        /// </summary>
        private string _CEstMoiQueTuRecherche = "";
        /// <summary>
        /// Working search text after the prefix has been removed. _CalculQuery also reads it, so it
        /// must be set before the word searches build their SQL. On fallback it becomes the full
        /// escaped, lowercased input again.
        /// </summary>
        public string ChampRecherche = "";

        private RepCommon.SystemeMetrique _SystemeMetrique;
        public string CEstMoiQueTuRecherche { get { return _CEstMoiQueTuRecherche; } }

        /// <summary>
        /// Flags stored in a long. Bits 0 to 26 are single actions, and Rechercher combines some of
        /// them (Retour | Solde). The 1L values from bit 32 to bit 53 are further single flags. The
        /// values shifted by 55 are small numbers rather than single bits. Several names are
        /// aliases that share one value.
        /// </summary>
        [Flags]
        public enum TAction : long
        {
            /// <summary>
            /// Zero means no prefix was recognised. Every test (Action &amp; X) != 0 is false for
            /// it, so Rechercher falls through to the broad search.
            /// </summary>
            Indeterminer = 0,
            Retour = 1,
            Solde = 1 << 1,
            Modification = 1 << 2,
            Client = 1 << 3,
            Article = 1 << 4,
            Reglement = 1 << 5,
            Multiplicateur = 1 << 6,
            Sous_famille = 1 << 7,
            Bon = 1 << 8,
            Vendeur = 1 << 9,
            Modele = 1 << 10,
            ArticleModele = 1 << 11,
            Promo = 1 << 12,
            Defectueux = 1 << 13,
            CarteInterne = 1 << 14,
            SoldeP100 = 1 << 15,
            PomoP100 = 1 << 16,
            RemiseP100 = 1 << 17,
            P100 = 1 << 18,
            DefectueP100= 1 << 20,
            AutoReg = 1 << 21,
            AutoRemiseP100 = 1 << 22,
            RemiseArticle = 1 << 23,
            Mvt = 1 << 24,
            VenteEnPoint = 1 << 25,
            CommandeCaisse = 1 << 26,
            /// <summary>
            /// The aliases from here to Solde_P100_Defectueux reuse earlier values. For example,
            /// TAction.VentePoint == TAction.VenteEnPoint, and both names pass the same tests.
            /// </summary>
            VentePoint = VenteEnPoint,
            Promotion = Promo,
            RegAutoMontant = AutoReg,
            RegAutoPourcentage = AutoRemiseP100,
            Solde_P100 = SoldeP100,
            Solde_P100_Defectueux = DefectueP100,
            /// <summary>
            /// From here the values need 1L. For a plain int, 1 &lt;&lt; 32 only uses the low five
            /// bits of the shift count, so it would give 1 and collide with Retour.
            /// </summary>
            Offert = 1L << 32,
            Vente_Gratuite = 1L << 33,
            SoldeMarqueSol = 1L << 34,
            SoldeMarqueIndispo = 1L << 35,
            SoldeMarqueIndispoAdp = 1L << 36,
            SoldeDefectueux = 1L << 37,
            Solde_Defectueux = SoldeDefectueux,
            SoldeAutre = 1L << 38,
            SoldePrix = 1L << 39,
            SoldeGlobal = 1L << 40,
            SoldeReporting = 1L << 41,
            Solde_P100reprise = 1L << 42,
            Solde_PVS = 1L << 43,
            Solde_Reprise_100 = 1L << 44,
            Solde_Reporte_100 = 1L << 45,
            nSortieCdeClient = 1L << 46,
            Rabbit = 1L << 47,
            SmartPanier = 1L << 48,
            MouchardDiffusion = 1L << 49,
            MouchardPanier = 1L << 50,
            ArticleMagasin = 1L << 51,
            CodeMachine = 1L << 52,
            /// <summary>Article vendu sans contrôle de stock.</summary>
            NoStock = 1L << 53,
            // Noms de l'écran de vente (050 OVentes).
            Gratuit = Vente_Gratuite,
            /// <summary>
            /// These are pure aliases: each equals an existing flag, so the sales-screen names add
            /// no new bit.
            /// </summary>
            PrixNul = Offert,
            Points = VenteEnPoint,
            Quantite = Multiplicateur,
            Technical = CodeMachine,
            // Noms de l'écran de vente NF525 (OVentesNF525) : un seul switch, valeurs distinctes numérotées dans les bits 55 à 62.
            AddLigneEnVente = Article,
            MultiplicateurQte = Multiplicateur,
            RegAutorise = AutoReg,
            RegDefaut = AutoRemiseP100,
            Commande = CommandeCaisse,
            /// <summary>
            /// Each of these is a number from 1 to 26 shifted left by 55. For example, 3L &lt;&lt;
            /// 55 contains the bits of both 1L &lt;&lt; 55 and 2L &lt;&lt; 55, so these values have
            /// to be told apart with == and not with an &amp; test.
            /// </summary>
            ListArticleCategorie = 1L << 55,
            ListArticleCategorieSS = 2L << 55,
            AddLigneEnVenteSC = 3L << 55,
            AddLigneEnVenteCatAstuce = 4L << 55,
            AddLigneEnVenteSCAct = 5L << 55,
            AddLigneEnVenteCatAstuceAct = 6L << 55,
            AddLigneEnVenteCatAstuceCdExistant = 7L << 55,
            AddLigneEnVenteSCCdExistant = 8L << 55,
            AddLigneEnVenteCodeBarreEAN128 = 9L << 55,
            AddLigneEnVenteCatAstuceCdInexistant = 10L << 55,
            AddLigneEnVenteSCCodeBarresGtrType2 = 11L << 55,
            AddLigneEnVenteCatAstuceCodeBarresGtrType2 = 12L << 55,
            AddLigneEnVenteFamilleInexistante = 13L << 55,
            AddLigneEnVenteSCCodeBarresGtrType2Act = 14L << 55,
            AddLigneEnVenteCatAstuceCodeBarresGtrType2Act = 15L << 55,
            AddLigneEnVenteCatAstucePromo = 16L << 55,
            AddLigneEnVenteCatAstucePromoAct = 17L << 55,
            AjoutArticleParCarte = 18L << 55,
            AddLigneEnVenteAstuce = 19L << 55,
            AddLigneEnVenteAstuceMemeFamille = 20L << 55,
            AccepterSansFacturé = 21L << 55,
            Groupe = 22L << 55,
            Multiplicateur1 = 23L << 55,
            Multiplicateur2 = 24L << 55,
            Multiplicateur3 = 25L << 55,
            Tout = 26L << 55,
        }

        /// <summary>
        /// Metric system passed together with Taille to ConvertionMetrique.NormalisationValeur when
        /// the text after the multiplier prefix is not a plain number.
        /// </summary>
        public RepCommon.SystemeMetrique SystemeMetrique
        {
            get
            {
                return _SystemeMetrique;
            }
            set
            {
                _SystemeMetrique = value;
            }
        }
        /// <summary>
        /// Defaults to 1. It is read only by the non-numeric multiplier conversion in Rechercher.
        /// </summary>
        int _Taille = 1;
        public int Taille
        {
            get
            {
                return _Taille;
            }
            set
            {
                _Taille = value;
            }
        }

        /// <summary>
        /// Kind of a result row. Each query writes the numeric value as a literal in column 0, and
        /// the row handler casts it back to choose the result class. The Description texts are
        /// display labels. SousFamille is an alias of Sous_famille, whose value is 2.
        /// </summary>
        public enum TypeInformation
        {
            [System.ComponentModel.Description("Article")]
            Article,
            [System.ComponentModel.Description("Client")]
            Client,
            [System.ComponentModel.Description("Sous-Famille")]
            Sous_famille,
            [System.ComponentModel.Description("Bon")]
            Bon,
            [System.ComponentModel.Description("Règlement")]
            Reglement,
            [System.ComponentModel.Description("Vendeur")]
            Vendeur,
            /// <summary>
            /// Used for results that Rechercher builds in code (multipliers, automatic payments,
            /// till orders) rather than reads from SQL. It is also the default TypeInformation of
            /// every RetourRecherche.
            /// </summary>
            [System.ComponentModel.Description("Action")]
            Action,
            [System.ComponentModel.Description("Carte pre-payée")]
            CarteInterne,
            [System.ComponentModel.Description("Mouvement")]
            Mouvement,
            [System.ComponentModel.Description("Inconnu")]
            Inconnu,
            [System.ComponentModel.Description("Sous-Famille")]
            SousFamille = Sous_famille,

        }

        private List<ParamPlugRecherche> _ParamsPlug = new List<ParamPlugRecherche>();
        public List<ParamPlugRecherche> ParamsPlug
        {
            get
            {
                return _ParamsPlug;
            }
        }

        public class ParamPlugRecherche
        {
            public string TypeName = "";
            public object Params;
        }

        /// <summary>
        /// Base class of every entry in Informations. Cle returns a key made from the kind and the
        /// record's identifiers. The row handler keeps only the first result for each key within
        /// one result set. Tag is not set anywhere in this class.
        /// </summary>
        public abstract class RetourRecherche
        {
            public TypeInformation TypeInformation = TypeInformation.Action;
            public object Tag;
            public abstract string Cle();
        }

        /// <summary>
        /// Store movement row produced by _RechercherMvt. Unlike the other results, its Cle is the
        /// movement number alone, with no kind in front, e.g. "196615".
        /// </summary>
        public class Retourmvt : RetourRecherche
        {
            public override string Cle()
            {
                return string.Format("{0}", No_MvtMagasin);
            }
            /// <summary>
            /// These fields are filled from columns 1 and 3 to 8: typeent, soustype, maj, t_qt_cde,
            /// t_qt_mvtcde, t_qt_a and t_qt_mvt.
            /// </summary>
            public int TypeEnt;
            public long? No_MvtMagasin = 0;
            public int SousType;
            public int Maj;
            public int QtCde;
            public int QtCdeMvt;
            public int Qt_A;
            public int QtMvt;

        }

        /// <summary>
        /// One article size found by code or by words. Action carries the TAction chosen from the
        /// prefix through SQL column 1 and back, so a caller can tell whether Retour, Solde, Promo
        /// or another prefix produced the line.
        /// </summary>
        public class RetourArticle : RetourRecherche
        {
            public override string Cle()
            {
                // The key is built from the action, the criterion and the size. For example,
                // Action Article (16), No_CritMod 1234 and No_LibTaille 56 give "16-1234-56", so
                // two codes for the same size in one result set keep only the first row. The int
                // cast keeps only the low 32 bits of the action.
                return string.Format("{0}-{1}-{2}", (int)Action, No_CritMod, No_LibTaille);
            }
            public TAction Action = TAction.Article;
            public string No_Modele = "";
            public string Code = "";
            public string Code_Modele = "";
            public string LibelleModele = "";
            public string Niveau1 = "";
            public string Niveau2 = "";
            public string Niveau3 = "";
            public string Niveau4 = "";
            public long? No_CritMod;
            public string LibelleCrit = "";
            public long? No_LibTaille;
            public string LibelleTaille = "";
            public TTypeDeCode TypeCode;
            /// <summary>
            /// Smallest type-0 code for the same criterion and size, taken from the subquery in
            /// column 16. It is copied into Code when the matched code's type is EAN13_RefInterne
            /// or EAN128_Extend.
            /// </summary>
            public string CodeEan = "";
            public string Marque = "";
            /// <summary>
            /// Stock of this store's article row, or 0 when the store has no such row.
            /// </summary>
            public int Stock;
            /// <summary>
            /// Bitwise OR of the model, criterion and article quarantine values, so a flag set on
            /// any one of the three shows up here.
            /// </summary>
            public TypeQuarantaine Quarantaine;
        }

        /// <summary>
        /// Voucher found by exact code. TypeDeCode is the type of the matched code row, and Symbole
        /// is the symbol of the voucher's own currency.
        /// </summary>
        public class RetourBon : RetourRecherche
        {
            public override string Cle()
            {
                // For example, kind Bon (3) and No_Bon "812" give "3-812".
                return string.Format("{0}-{1}", (int)TypeInformation, No_Bon);
            }
            public TTypeDeCode TypeDeCode = TTypeDeCode.Bon;
            public string No_Bon = "";
            public TType_Bon Type_Bon = TType_Bon.BonAval;
            public decimal Montant;
            public string Symbole = "";
            public DateTime Date_Validite = DateTime.MinValue;
        }

        /// <summary>
        /// Prepaid card found by exact code. The query groups by card, so No_Magasins lists every
        /// store linked to the card's parameter set, and SymboleMonataire is the smallest currency
        /// symbol among those stores.
        /// </summary>
        public class RetourCarteInterne : RetourRecherche
        {
            public override string Cle()
            {
                return string.Format("{0}-{1}", (int)TypeInformation, No_CP_Carte);
            }
            public string No_CP_Carte = "";
            public string No_CP_Param = "";
            public string No_Membre = "";
            public decimal Valeur;
            /// <summary>
            /// Filled from the card's own code column (cc.code). Code, by contrast, holds the
            /// matched code row (c.code).
            /// </summary>
            public string PW = "";
            public DateTime Date_Validite = DateTime.MinValue;
            public DateTime Date_Depart = DateTime.MinValue;
            public string SymboleMonataire = "";
            public string Code = "";
            public bool Vendue = false;
            public bool Verrou = false;
            public List<string> No_Magasins = new List<string>();
        }

        /// <summary>
        /// Client found by card code or by words. Type holds the matched code's type for a code
        /// search and -1 for a word search.
        /// </summary>
        public class RetourClient : RetourRecherche
        {
            public override string Cle()
            {
                // The key joins kind, card and member. For example, Client (1), card "100" and
                // member "7" give "1-100-7", so a member with two cards yields two results.
                return string.Format("{0}-{1}-{2}", (int)TypeInformation, No_Carte, No_Membre);
            }
            public int Type = -1;
            public string No_Membre = "";
            public string No_Carte = "";
            public string Nom = "";
            public string Premon = "";
            public string Ville = "";
            public string Code = "";
        }

        /// <summary>
        /// Payment method found by an exact type_reg or by words in type_reg and libelle.
        /// </summary>
        public class RetourReglement : RetourRecherche
        {
            public override string Cle()
            {
                return string.Format("{0}-{1}", (int)TypeInformation, No_Reglement);
            }
            public string No_Reglement = "";
            public string Type_Reg = "";
            public string Libelle = "";
        }

        public class RetourSousFamille : RetourRecherche
        {
            public override string Cle()
            {
                return string.Format("{0}-{1}", (int)TypeInformation, No_Sous_Famille);
            }
            public long? No_Sous_Famille;
            public string Code_RFS = "";
            public string Libelle = "";
        }

        /// <summary>
        /// Code_Vendeur comes from column 3, the vendor's own code_vendeur, read as an integer.
        /// </summary>
        public class RetourVendeur : RetourRecherche
        {
            public override string Cle()
            {
                return string.Format("{0}-{1}", (int)TypeInformation, No_Vendeur);
            }
            public string No_Vendeur = "";
            public int Code_Vendeur;
            public string Nom = "";
            public string Premon = "";
        }

        /// <summary>
        /// Result built in Rechercher without SQL. Its key ends with an empty part, e.g.
        /// Multiplicateur (64) gives "64-". These results go straight into the list without the key
        /// check.
        /// </summary>
        public class RetourAction : RetourRecherche
        {
            public override string Cle()
            {
                return string.Format("{0}-{1}", (int)Action, "");
            }
            public TAction Action = TAction.Multiplicateur;
        }

        /// <summary>
        /// Facteur is the number typed after the prefix: the quantity for "*3", or the value after
        /// "*p", "*s", "*e", "*%" or "*d". Action tells those cases apart.
        /// </summary>
        public class RetourMultiplicateur : RetourAction
        {
            public int Facteur;
        }

        /// <summary>
        /// Built for "*g" entries. For AutoReg, Montant is set and Pourcentage stays 0; for
        /// AutoRemiseP100 it is the other way round. CodeReglement is the text before the colon.
        /// Facteur is not set and stays 0.
        /// </summary>
        public class RetourRegAuto : RetourMultiplicateur
        {
            public string CodeReglement = "";
            public decimal Montant;
            public decimal Pourcentage;
            /// <summary>Le règlement ajouté reste modifiable à la caisse.</summary>
            public bool ModifiableSVP;
        }

        /// <summary>
        /// Built for "*#" entries. With a colon, the text before it becomes Commande and the text
        /// after it becomes Nom. Without a colon, the whole text is Nom and Commande stays empty.
        /// </summary>
        public class RetourCommandeCaisse : RetourAction
        {
            public string Commande = "";
            public string Nom = "";
        }

        /// <summary>
        /// Replaces the default prefix characters with the first character of each label returned
        /// by LoadPack.Translate, so the prefixes follow the translations. Every label must
        /// translate to a non-empty string, since index 0 is read.
        /// </summary>
        public QueVeuxTu()
        {
            Multiplicateur = LoadPack.Translate("* Code Multiplicateur")[0];
            Retour = LoadPack.Translate("R Code Retour")[0];
            Defectueux = LoadPack.Translate("D Défectueux")[0];
            Modification = LoadPack.Translate("M Code Modification")[0];
            Solde = LoadPack.Translate("S Code Solde")[0];
            Promo = LoadPack.Translate("P Promotion")[0];
            Client = LoadPack.Translate("C Code Client")[0];
            Separateur = LoadPack.Translate("* Code Separateur")[0];
            Article = LoadPack.Translate("A Code Article")[0];
            Reglement = LoadPack.Translate("G Code Reglement")[0];
            Sous_famille = LoadPack.Translate("T Code sous_famille")[0];
            Bon = LoadPack.Translate("B Code Bon")[0];
            Vendeur = LoadPack.Translate("V Code Vendeur")[0];
            Modele = LoadPack.Translate("L Modeles")[0];
            ArticleModele = LoadPack.Translate("W Article ou Modeles")[0];
            CartePrePayer = LoadPack.Translate("Y Carte pré-payée")[0];
            RemiseArticle = LoadPack.Translate("E Remise article")[0];
            VenteEnPoint = LoadPack.Translate("F Vente en point")[0];
        }

        /// <summary>
        /// Searches vendor names by words. The literal "{0}" is passed as a format argument so that
        /// the template keeps a {0} slot in its select list, which _CalculQuery fills with its sort
        /// columns. _CalculQuery takes the search text from the ChampRecherche field.
        /// </summary>
        private void _RechercherVendeurText(string ChampRecherche)
        {
            string Query = string.Format("SELECT '{0}','{1}', v.no_vendeur, v.code_vendeur, '', v.code_vendeur, v.nom, v.prenom, {2} FROM vendeur AS v WHERE v.quarantaine = 0 ", (int)TypeInformation.Vendeur, "-1", "{0}");
            string Champs = "v.nom, v.prenom";
            _ContexteMetier.SQLReader(_CalculQuery(Query, Champs), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }
        /// <summary>
        /// Each non-empty word adds its own join on re_client and a prefix LIKE on that join, so
        /// every word must match some row of the member. For example, "dupont jean" adds r0 and r1
        /// with r0.champ LIKE 'dupont%' and r1.champ LIKE 'jean%'. Repeated spaces produce empty
        /// entries, which are skipped.
        /// </summary>
        private void _RechercherClientText(string ChampRecherche)
        {
            string Leftredclients = "";
            string Champs = "";
            int i = 0;
            foreach (string Mot in ChampRecherche.Split(' '))
            {
                if (Mot != "")
                {
                    Champs += string.Format("LEFT JOIN re_client AS r{0} ON(r{0}.no_membre = m.no_membre) ", i);
                    Leftredclients += string.Format("AND r{0}.champ LIKE '{1}%'", i, Mot.Trim());
                    ++i;
                }
            }
            // The joins go into slot {2}, before WHERE. The word conditions go into slot {1},
            // after the quarantine test; each one starts with AND, so they chain onto it. Column 1
            // is the literal -1 where the code search returns a code type.
            string Query = string.Format("SELECT '{0}','-1', m.no_membre,c.no_carte,'', m.nom, m.prenom, ad.ville, co.code FROM membre AS m LEFT JOIN carte AS c ON(m.no_membre = c.no_membre) LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) LEFT JOIN code AS co ON(co.no_code = cc.no_code) LEFT JOIN familleclient AS fc ON(fc.no_familleclient = m.no_familleclient) LEFT JOIN adresses AS ad ON(ad.no_adresses = fc.no_adresses) {2} WHERE m.quarantaine = 0 {1}", (int)TypeInformation.Client, Leftredclients, Champs);


            // The context's filter component receives the finished query and returns an extra
            // condition. When that condition is not empty, it is ANDed on before the 50-row limit.
            FilterComponent Filter = _ContexteMetier.CreateFilter();
            Filter.FilterQuery(Query);
            string filter = Filter.SQLFilter;
            if (filter != "")
            {
                Query = Query + " AND " + filter;
            }
            Query += " LIMIT 50";
            _ContexteMetier.SQLReader(Query, new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }
        /// <summary>
        /// Exact vendor lookup by code. Leading zeros are removed before comparing with c.code, and
        /// ConditionCode restricts which code rows count for vendors. _CodeVendeur's clause comes
        /// after the closing parenthesis, so it is ORed with the whole code test.
        /// </summary>
        private void _RechercherVendeur(string ChampRecherche)
        {
            _ContexteMetier.SQLReader(string.Format("SELECT '{0}',c.type, v.no_vendeur, v.code_vendeur, '', v.code_vendeur, v.nom, v.prenom FROM vendeur AS v LEFT JOIN code AS c ON(v.no_code = c.no_code) WHERE (c.code = '{1}' AND ({2})){3}", (int)TypeInformation.Vendeur, ChampRecherche.Trim().TrimStart('0'), ConditionCode.RetourWhereVendeur("c"),_CodeVendeur(ChampRecherche)), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }
        /// <summary>
        /// Adds a direct match on code_vendeur when the text is a whole number of at most six
        /// characters. For example, "42" gives " OR v.code_vendeur = '42'", while "1234567" or "ab"
        /// add nothing.
        /// </summary>
        private string _CodeVendeur(string ChampRecherche)
        {
            if (FormatString.IsInt64(ChampRecherche) && ChampRecherche.Length <= 6)
            { return string.Format(" OR v.code_vendeur = '{0}'", ChampRecherche); }
            else
            {
                 return "";                
            }
        }
        /// <summary>
        /// Exact match on type_reg using the text as given, with no zero stripping. Payment methods
        /// in quarantine are excluded.
        /// </summary>
        private void _RechercherReglement(string ChampRecherche)
        {
            string Query = string.Format("SELECT '{0}','{1}', r.no_reglement, r.type_reg, '', r.libelle FROM reglement AS r WHERE r.quarantaine = 0 AND r.type_reg = '{2}'", (int)TypeInformation.Reglement, "-1", ChampRecherche);
            _ContexteMetier.SQLReader(Query, new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }
        /// <summary>
        /// Word search over type_reg and libelle through _CalculQuery. It fills the template slot
        /// the same way as the vendor word search.
        /// </summary>
        private void _RechercherReglementText(string ChampRecherche)
        {
            string Query = string.Format("SELECT '{0}','{1}', r.no_reglement, r.type_reg, '', r.libelle, {2} FROM reglement AS r WHERE r.quarantaine = 0 ", (int)TypeInformation.Reglement, "-1", "{0}");
            string Champs = "r.type_reg, r.libelle";
            _ContexteMetier.SQLReader(_CalculQuery(Query, Champs), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }
        /// <summary>
        /// Voucher lookup by exact code with leading zeros removed. The currency symbol comes from
        /// the voucher's monnaies row.
        /// </summary>
        private void _RechercherBon(string ChampRecherche)
        {
            _ContexteMetier.SQLReader(string.Format("SELECT '{0}', c.type, b.no_bon, '', '', b.type_bon, b.montant, m.symbole, b.date_Validite FROM bon AS b LEFT JOIN code AS c ON(b.no_code = c.no_code) LEFT JOIN monnaies AS m ON(m.no_monnaies = b.no_monnaies) WHERE c.code = '{1}' AND ({2})", (int)TypeInformation.Bon, ChampRecherche.Trim().TrimStart('0'), ConditionCode.RetourWhereBon("c")), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }

        /// <summary>
        /// Rebuilds a movement number from a 13-character code. Characters 0 to 3 are the low part,
        /// characters 4 to 11 are the high part shifted left by 14 bits, and the last character is
        /// not read. No query runs for text longer than 13 characters or when either part does not
        /// parse as a number.
        /// </summary>
        private void _RechercherMvt(string ChampRecherche)
        {
            // Rechercher passes the text with its leading zeros stripped, and padding puts them
            // back. For example, "7000000123" becomes "0007000000123".
            ChampRecherche = ChampRecherche.PadLeft(13, '0');
            long PartieHaute, PartieBasse;
            if (ChampRecherche.Length == 13 && long.TryParse(ChampRecherche.Substring(4, 8), out PartieHaute) && long.TryParse(ChampRecherche.Substring(0, 4), out PartieBasse))
            {
                // For "0007000000123", the low part is 7 and the high part is 12, so the key is
                // (12 << 14) + 7 = 196615. The low part is at most 9999, which is below 2^14 =
                // 16384, so it never overlaps the shifted high part.
                long cle = (PartieHaute << 14) + PartieBasse;
                // Returns the movement itself when it is a cdevte or fctfinvte entry. When it is a
                // ventes entry, it returns every fctfinvte movement that shares its code_ent and
                // no_collection.
                _ContexteMetier.SQLReader(string.Format("SELECT '{0}', mm.typeent, mm.no_mvtmagasin, mm.soustype, mm.maj, mm.t_qt_cde, mm.t_qt_mvtcde, mm.t_qt_a, mm.t_qt_mvt " +
                                                            " FROM mvtmagasin AS mm WHERE (mm.no_mvtmagasin IN({1}) AND (mm.typeent = {2} OR mm.typeent = {3})) " +
                                                            "OR (concat(mm.code_ent::varchar, '-', mm.no_collection::varchar) IN(SELECT concat(code_ent::varchar, '-', no_collection::varchar) FROM mvtmagasin AS mm1 WHERE mm1.no_mvtmagasin IN({1}) AND mm1.typeent = {4}) AND mm.typeent = {3})", (int)TypeInformation.Mouvement, cle, (int)TypeMvtMagasin.cdevte, (int)TypeMvtMagasin.fctfinvte, (int)TypeMvtMagasin.ventes), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
            }
        }

        /// <summary>
        /// array_accum gathers the store numbers of the card's parameter set into one array per
        /// card, which the handler reads back as long[]. The GROUP BY lists every other selected
        /// card column, so each card yields a single row.
        /// </summary>
        private void _RechercherCarteInterne(string ChampRecherche)
        {
            _ContexteMetier.SQLReader(string.Format("SELECT '{0}', '{1}', cc.no_cp_carte, cc.no_cp_param, cc.no_membre, cc.valeur, cc.date_Validite, cc.date_depart, cc.code, cc.vendue, MIN(mo.symbole), c.code, cc.verrou, array_accum( pm.no_magasin) FROM cp_carte AS cc LEFT JOIN code AS c ON(c.no_code = cc.no_code) " +
                                                        "LEFT JOIN cp_magasin AS pm ON(pm.no_cp_param = cc.no_cp_param) LEFT JOIN magasin AS m ON(m.no_magasin = pm.no_magasin) LEFT JOIN monnaies AS mo ON(m.no_monnaies = mo.no_monnaies) WHERE c.code = '{2}' AND ({3}) GROUP BY cc.no_cp_carte, cc.no_cp_param, cc.no_membre, cc.valeur, cc.date_Validite, cc.date_depart, cc.code, cc.vendue, c.code, cc.verrou", (int)TypeInformation.CarteInterne, "-1", ChampRecherche.Trim().TrimStart('0'), ConditionCode.RetourWhereCarteInterne("c")), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));

        }

        /// <summary>
        /// Exact sub-family lookup on code_rfs using the text as given. Sub-families in quarantine
        /// are excluded.
        /// </summary>
        private void _RechercherSous_famille(string ChampRecherche)
        {
            string Query = string.Format("SELECT '{0}', '{1}', no_sous_famille, code_rfs, '', code_rfs,libelle FROM sous_famille WHERE quarantaine = 0 AND code_rfs = '{2}'", (int)TypeInformation.Sous_famille, "-1", ChampRecherche);
            _ContexteMetier.SQLReader(Query, new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }

        /// <summary>
        /// Word search over code_rfs and libelle through _CalculQuery.
        /// </summary>
        private void _RechercherSous_familleText(string ChampRecherche)
        {
            string Query = string.Format("SELECT '{0}', '{1}', no_sous_famille, code_rfs, '', code_rfs,libelle, {2} FROM sous_famille WHERE quarantaine = 0 ", (int)TypeInformation.Sous_famille, "-1", "{0}");
            string Champs = "code_rfs, libelle";
            _ContexteMetier.SQLReader(_CalculQuery(Query, Champs), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }
        /// <summary>
        /// Client lookup by exact card code with leading zeros removed. The joins run from the code
        /// row to the card, then the member, and the city comes from the member's family address.
        /// </summary>
        private void _RechercherClient(string ChampRecherche)
        {
            _ContexteMetier.SQLReader(string.Format("SELECT '{0}',c.type, m.no_membre, cc.no_carte,'', m.nom, m.prenom, ad.ville, c.code FROM codecarte AS cc LEFT JOIN code AS c ON(cc.no_code = c.no_code) LEFT JOIN carte AS ca ON (ca.no_carte = cc.no_carte) LEFT JOIN membre AS m ON (m.no_membre = ca.no_membre) LEFT JOIN familleclient AS fc ON(fc.no_familleclient = m.no_familleclient) LEFT JOIN adresses AS ad ON(ad.no_adresses = fc.no_adresses) WHERE c.code = '{1}' AND ({2})", (int)TypeInformation.Client, ChampRecherche.Trim().TrimStart('0'), ConditionCode.RetourWhereClient("c")), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }

        /// <summary>
        /// Exact article lookup by code with leading zeros removed. The handler reads columns by
        /// position: 0 kind, 1 action, 2 criterion, 3 size, 4 code, 5 and 6 model code and label, 7
        /// to 10 levels, 12 criterion label, 13 size label, 14 model, 15 code type, 16 smallest
        /// type-0 code, 17 stock, 18 quarantine, 19 brand.
        /// </summary>
        private void _RechercheArticle(string ChampRecherche, TAction Action)
        {
            _ContexteMetier.SQLReader(string.Format("SELECT '{0}','{3}', cc.no_critmod, cc.no_libtaille, c.code, m.code_modele, m.libelle," +
                                                        "n1.libelle, n2.libelle, n3.libelle, n4.libelle,m.libelle , cm.libelle, lt.libelle, m.no_modele, c.type, (SELECT MIN(c1.code) FROM code As c1 LEFT JOIN critcode AS cc1 ON(c1.no_code = cc1.no_code) WHERE c1.type = 0 AND cc1.no_critmod = cc.no_critmod AND cc1.no_libtaille = cc.no_libtaille), COALESCE(a.stock, 0), COALESCE(m.quarantaine, 0) | COALESCE(cm.quarantaine, 0) | COALESCE(a.quarantaine, 0), ma.nom " +
                                                        "FROM critcode AS cc LEFT JOIN code AS c ON(cc.no_code = c.no_code) LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) " +
                                                        "LEFT JOIN niveau1 AS n1 ON(n1.no_niveau1 = cm.no_niveau1) LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = cm.no_niveau2) LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = cm.no_niveau3) " +
                                                        "LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = cm.no_niveau4) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) LEFT JOIN article AS a ON(a.no_libtaille = cc.no_libtaille AND a.no_critmod = cc.no_critmod AND a.no_magasin = {4})  LEFT JOIN marque As ma ON(ma.no_marque = m.no_marque) WHERE c.code = '{1}' AND ({2})", (int)TypeInformation.Article, ChampRecherche.Trim().TrimStart('0'), ConditionCode.RetourWhereArticle("c"), (int)Action, _No_Magasin), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }
        /// <summary>
        /// Uses the same columns as the exact lookup, but drops the last character of the text and
        /// matches only codes of type EAN133_BarcodeType1 instead of the ConditionCode test. For
        /// example, "123456789012" looks for code "12345678901". Math.Max keeps an empty text
        /// empty.
        /// </summary>
        private void _RechercheArticlePartiel(string ChampRecherche, TAction Action)
        {
            _ContexteMetier.SQLReader(string.Format("SELECT '{0}','{3}', cc.no_critmod, cc.no_libtaille, c.code, m.code_modele, m.libelle," +
                                                        "n1.libelle, n2.libelle, n3.libelle, n4.libelle,m.libelle , cm.libelle, lt.libelle, m.no_modele, c.type, (SELECT MIN(c1.code) FROM code As c1 LEFT JOIN critcode AS cc1 ON(c1.no_code = cc1.no_code) WHERE c1.type = 0 AND cc1.no_critmod = cc.no_critmod AND cc1.no_libtaille = cc.no_libtaille), COALESCE(a.stock, 0), COALESCE(m.quarantaine, 0) | COALESCE(cm.quarantaine, 0) | COALESCE(a.quarantaine, 0), ma.nom " +
                                                        "FROM critcode AS cc LEFT JOIN code AS c ON(cc.no_code = c.no_code) LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) " +
                                                        "LEFT JOIN niveau1 AS n1 ON(n1.no_niveau1 = cm.no_niveau1) LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = cm.no_niveau2) LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = cm.no_niveau3) " +
                                                        "LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = cm.no_niveau4) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) LEFT JOIN article AS a ON(a.no_libtaille = cc.no_libtaille AND a.no_critmod = cc.no_critmod AND a.no_magasin = {4})  LEFT JOIN marque As ma ON(ma.no_marque = m.no_marque) WHERE c.code = '{1}' AND c.type = {2}", (int)TypeInformation.Article, ChampRecherche.Substring(0, Math.Max(0, ChampRecherche.Length - 1)), (int)RepCommon.TTypeDeCode.EAN133_BarcodeType1, (int)Action, _No_Magasin), new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }

        /// <summary>
        /// Word search on articles: each word adds a join on re_critmod and a prefix LIKE, as in
        /// the client word search. Only type-0 codes are joined, rows without one are dropped by
        /// c.code IS not null, and models or criteria in quarantine are excluded. DISTINCT merges
        /// rows that several re_critmod matches repeat.
        /// </summary>
        private void _RechercheArticleText(string ChampRecherche, TAction Action)
        {
            string Leftredcritmod = "";
            string Champs = "";
            int i = 0;
            foreach (string Mot in ChampRecherche.Split(' '))
            {
                if (Mot != "")
                {
                    Champs += string.Format("LEFT JOIN re_critmod AS r{0} ON(r{0}.no_critmod = cc.no_critmod) ", i);
                    Leftredcritmod += string.Format("AND r{0}.champ LIKE '{1}%'", i, Mot.Trim());
                    ++i;
                }
            }
            string Query = string.Format("SELECT DISTINCT '{0}','{2}', cc.no_critmod, cc.no_libtaille, c.code, m.code_modele,m.libelle, n1.libelle, n2.libelle, n3.libelle, n4.libelle,m.libelle , cm.libelle, lt.libelle, m.no_modele, c.type, (SELECT MIN(c1.code) FROM code As c1 LEFT JOIN critcode AS cc1 ON(c1.no_code = cc1.no_code) WHERE c1.type = 0 AND cc1.no_critmod = cc.no_critmod AND cc1.no_libtaille = cc.no_libtaille), COALESCE(a.stock, 0), COALESCE(m.quarantaine, 0) | COALESCE(cm.quarantaine, 0) | COALESCE(a.quarantaine, 0), ma.nom FROM critcode AS cc LEFT JOIN code AS c ON(cc.no_code = c.no_code AND c.type = '{3}')" +
                "LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) LEFT JOIN niveau1 AS n1 " +
                "ON(n1.no_niveau1 = cm.no_niveau1) LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = cm.no_niveau2) " +
                "LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = cm.no_niveau3) LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = cm.no_niveau4) " +
                "LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) LEFT JOIN article AS a ON(a.no_libtaille = cc.no_libtaille AND a.no_critmod = cc.no_critmod AND a.no_magasin = {5}) LEFT JOIN marque As ma ON(ma.no_marque = m.no_marque)  {1} WHERE cm.quarantaine = 0 AND m.quarantaine = 0 AND c.code IS not null {4}",
                (int)TypeInformation.Article, Champs, (int)Action, 0, Leftredcritmod, _No_Magasin);

            FilterComponent Filter = _ContexteMetier.CreateFilter();
            Filter.FilterQuery(Query);
            string filter = Filter.SQLFilter;
            if (filter != "")
            {
                Query = Query + " AND " + filter;
            }
            Query += " LIMIT 50";
            _ContexteMetier.SQLReader(Query, new SQLDirectReader.DataTraitmentEventHandler(SQLReader_DatasTraitment));
        }

        /// <summary>
        /// Row callback for every query in this class. It maps each row to a result object
        /// according to the kind in column 0 and appends it unless its Cle has already been seen.
        /// </summary>
        private void SQLReader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {

            // This dictionary is local to one callback, so duplicates are removed only within one
            // result set, not across separate queries.
            Dictionary<string, bool> CleExiste = new Dictionary<string, bool>();
            while (SqlDataResult.DataReader.Read())
            {
                // CancelCheck runs before each row is mapped. Rechercher calls UserCancel on a
                // context's progress object when that context is replaced.
                Reader.CancelCheck();
                TypeInformation Information = (TypeInformation)SqlDataResult.DataReader.GetInt32(0);
                RetourRecherche RetourRecherche = null;
                // Every query in this class writes one of the kinds handled below into column 0.
                // In each case, the column indexes follow that kind's SELECT list.
                switch (Information)
                {
                    // Columns 1 to 8 are typeent, no_mvtmagasin, soustype, maj and the four
                    // quantity totals, in that order.
                    case TypeInformation.Mouvement:
                        Retourmvt FindMvt = new Retourmvt();
                        FindMvt.TypeInformation = Information;
                        FindMvt.TypeEnt = SqlDataResult.DataReader.GetInt32(1);
                        FindMvt.No_MvtMagasin = SqlDataResult.DataReader.GetInt64(2);
                        FindMvt.SousType = SqlDataResult.DataReader.GetInt32(3);
                        FindMvt.Maj = SqlDataResult.DataReader.GetInt32(4);
                        FindMvt.QtCde = SqlDataResult.DataReader.GetInt32(5);
                        FindMvt.QtCdeMvt = SqlDataResult.DataReader.GetInt32(6);
                        FindMvt.Qt_A = SqlDataResult.DataReader.GetInt32(7);
                        FindMvt.QtMvt = SqlDataResult.DataReader.GetInt32(8);
                        RetourRecherche = FindMvt;
                        break;
                    case TypeInformation.Article:
                        RetourArticle Article = new RetourArticle();
                        Article.TypeInformation = Information;
                        // Column 1 holds the action number written into the query, so the prefix's
                        // TAction comes back with each row.
                        Article.Action = (TAction)SqlDataResult.DataReader.GetInt32(1);
                        Article.No_CritMod = SqlDataResult.DataReader.GetInt64(2);
                        Article.No_LibTaille = SqlDataResult.DataReader.GetInt64(3);
                        Article.Code = SqlDataResult.DataReader.GetString(4);
                        Article.Code_Modele = SqlDataResult.DataReader.GetString(5);
                        Article.LibelleModele = SqlDataResult.DataReader.GetString(6);
                        Article.Niveau1 = SqlDataResult.DataReader.GetString(7);
                        Article.Niveau2 = SqlDataResult.DataReader.GetString(8);
                        Article.Niveau3 = SqlDataResult.DataReader.GetString(9);
                        Article.Niveau4 = SqlDataResult.DataReader.GetString(10);
                        Article.LibelleCrit = SqlDataResult.DataReader.GetString(12);
                        Article.LibelleTaille = SqlDataResult.DataReader.GetString(13);
                        Article.No_Modele = SqlDataResult.DataReader.GetString(14);
                        Article.TypeCode = (TTypeDeCode)SqlDataResult.DataReader.GetInt32(15);
                        Article.CodeEan = SqlDataResult.DataReader.GetString(16);
                        Article.Stock = SqlDataResult.DataReader.GetInt32(17);
                        Article.Quarantaine = (RepCommon.TypeQuarantaine)SqlDataResult.DataReader.GetInt32(18);
                        Article.Marque = SqlDataResult.DataReader.GetString(19);
                        // For these two code types, the matched code is replaced by the smallest
                        // type-0 code of the same size, so Code holds that code rather than the
                        // scanned one.
                        if (Article.TypeCode == TTypeDeCode.EAN13_RefInterne || Article.TypeCode == TTypeDeCode.EAN128_Extend)
                        {
                            Article.Code = Article.CodeEan;
                        }
                        RetourRecherche = Article;
                        break;
                    // Columns 3 and 4 are empty placeholders in the voucher query and are not
                    // read.
                    case TypeInformation.Bon:
                        RetourRecherche = new RetourBon()
                        {
                            TypeInformation = Information,
                            TypeDeCode = (TTypeDeCode)SqlDataResult.DataReader.GetInt32(1),
                            No_Bon = SqlDataResult.DataReader.GetString(2),
                            Type_Bon = (TType_Bon)SqlDataResult.DataReader.GetInt32(5),
                            Montant = SqlDataResult.DataReader.GetDecimal(6),
                            Symbole = SqlDataResult.DataReader.GetString(7),
                            Date_Validite = SqlDataResult.DataReader.GetDateTime(8),
                        };
                        break;
                    case TypeInformation.CarteInterne:
                        RetourCarteInterne CarteInterne = new RetourCarteInterne();
                        CarteInterne.TypeInformation = Information;
                        CarteInterne.No_CP_Carte = SqlDataResult.DataReader.GetString(2);
                        CarteInterne.No_CP_Param = SqlDataResult.DataReader.GetString(3);
                        // no_membre can be NULL in cp_carte; in that case the field becomes an
                        // empty string.
                        if (SqlDataResult.DataReader.IsDBNull(4))
                        { CarteInterne.No_Membre = ""; }
                        else
                        { CarteInterne.No_Membre = SqlDataResult.DataReader.GetString(4); }
                        CarteInterne.Valeur = SqlDataResult.DataReader.GetDecimal(5);
                        CarteInterne.Date_Validite = SqlDataResult.DataReader.GetDateTime(6);
                        CarteInterne.Date_Depart = SqlDataResult.DataReader.GetDateTime(7);
                        CarteInterne.PW = SqlDataResult.DataReader.GetString(8);
                        CarteInterne.Vendue = SqlDataResult.DataReader.GetBoolean(9);
                        CarteInterne.SymboleMonataire = SqlDataResult.DataReader.GetString(10);
                        CarteInterne.Code = SqlDataResult.DataReader.GetString(11);
                        CarteInterne.Verrou = SqlDataResult.DataReader.GetBoolean(12);
                        // Column 13 is the aggregated store array. Each store number is stored as
                        // text, so {3, 12} gives "3" and "12".
                        long[] Dummy = (long[])SqlDataResult.DataReader.GetValue(13);
                        foreach (long m in Dummy)
                        {
                            CarteInterne.No_Magasins.Add(Convert.ToString(m));
                        }
                        RetourRecherche = CarteInterne;
                        break;
                    // Column 4 is an empty placeholder. Premon takes the prenom column, and Code
                    // takes the matched code.
                    case TypeInformation.Client:
                        RetourRecherche = new RetourClient()
                       {
                           TypeInformation = Information,
                           Type = SqlDataResult.DataReader.GetInt32(1),
                           No_Membre = SqlDataResult.DataReader.GetString(2),
                           No_Carte = SqlDataResult.DataReader.GetString(3),
                           Nom = SqlDataResult.DataReader.GetString(5),
                           Premon = SqlDataResult.DataReader.GetString(6),
                           Ville = SqlDataResult.DataReader.GetString(7),
                           Code = SqlDataResult.DataReader.GetString(8),
                       };
                        break;
                    case TypeInformation.Reglement:
                        RetourRecherche = new RetourReglement()
                        {
                            TypeInformation = Information,
                            No_Reglement = SqlDataResult.DataReader.GetString(2),
                            Type_Reg = SqlDataResult.DataReader.GetString(3),
                            Libelle = SqlDataResult.DataReader.GetString(5),
                        };
                        break;
                    // Column 3 is code_rfs and column 6 is the label. Columns 4 and 5 are a
                    // placeholder and a repeated code_rfs.
                    case TypeInformation.Sous_famille:
                        RetourRecherche = new RetourSousFamille()
                        {
                            TypeInformation = Information,
                            No_Sous_Famille = SqlDataResult.DataReader.GetInt64(2),
                            Code_RFS = SqlDataResult.DataReader.GetString(3),
                            Libelle = SqlDataResult.DataReader.GetString(6),
                        };
                        break;
                    // Columns 4 and 5 (a placeholder and a repeated code_vendeur) are not read.
                    // The name fields come from columns 6 and 7.
                    case TypeInformation.Vendeur:
                        RetourRecherche = new RetourVendeur()
                        {
                            TypeInformation = Information,
                            No_Vendeur = SqlDataResult.DataReader.GetString(2),
                            Code_Vendeur = SqlDataResult.DataReader.GetInt32(3),
                            Nom = SqlDataResult.DataReader.GetString(6),
                            Premon = SqlDataResult.DataReader.GetString(7),
                        };
                        break;
                }
                object[] Values = new object[SqlDataResult.DataReader.FieldCount];
                SqlDataResult.DataReader.GetValues(Values);
                // The first result for each key wins. The word searches built by _CalculQuery can
                // return the same record from both halves of their UNION with different sort
                // values, and this check keeps only the first of them.
                if (!CleExiste.ContainsKey(RetourRecherche.Cle()))
                {
                    _Informations.Add(RetourRecherche);
                    CleExiste.Add(RetourRecherche.Cle(), true);
                }
            }
        }

        /// <summary>
        /// Entry point. After it returns, Action, ChampRecherche and Informations describe what was
        /// found. An empty string updates only the stored raw text and the context, so Action,
        /// ChampRecherche and the previous results stay as they were.
        /// </summary>
        public void Rechercher(ContexteMetier ContexteMetier, string CEstMoiQueTuRecherche)
        {
            // Only the context swap is under the lock. A call with a different context first calls
            // UserCancel on the previous context's progress object.
            lock (this)
            {
                if (_ContexteMetier != null && _ContexteMetier != ContexteMetier)
                {
                    _ContexteMetier.ProgressTraitment.UserCancel();
                }
                _ContexteMetier = ContexteMetier;
            }
            _CEstMoiQueTuRecherche = CEstMoiQueTuRecherche;
            // From here on, the parameter holds the escaped, lowercased text. The fallback below
            // reuses this form, while the property keeps the raw input.
            CEstMoiQueTuRecherche = StringSQL.AddSlash(CEstMoiQueTuRecherche).ToLower();

            // Numbers parsed from the "*" sub-prefixes. They are copied into the action results
            // built further down.
            int Quantite = 0;
            decimal Montant = 0;
            decimal Pourcentage = 0;

            if (CEstMoiQueTuRecherche != "")
            {
                // The prefix tests compare the uppercased first two characters. For one-character
                // input, C1 stays a space, so no two-letter prefix can match.
                char C0 = char.ToUpper(CEstMoiQueTuRecherche[0]);
                char C1 = ' ';
                if (CEstMoiQueTuRecherche.Length > 1)
                { C1 = char.ToUpper(CEstMoiQueTuRecherche[1]); }
                Action = QueVeuxTu.TAction.Indeterminer;
                // First separator position: 1 for "x*text", 2 for "xy*text", and -1 when there is
                // no separator.
                var dummy = CEstMoiQueTuRecherche.IndexOf(Separateur);
                ChampRecherche = CEstMoiQueTuRecherche.Trim();
                // Results are cleared only here, so each non-empty search starts from an empty
                // list.
                _Informations.Clear();
                // Two-letter prefixes that start with Defectueux. The rest is taken when the
                // separator follows the two letters or the rest is a number of at least two
                // characters. For example, "de*123" and "de12" select Defectueux | RemiseArticle,
                // but "de5" does not.
                if (Defectueux == C0 && RemiseArticle == C1)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(2);
                    if (dummy == 2 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = TAction.Defectueux | TAction.RemiseArticle;
                        ChampRecherche = temp;
                    }
                }
                else if (Defectueux == C0 && Solde == C1)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(2);
                    if (dummy == 2 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = TAction.Solde | TAction.Defectueux;
                        ChampRecherche = temp;
                    }
                }
                else if (Defectueux == C0 && Promo == C1)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(2);
                    if (dummy == 2 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = TAction.Promo | TAction.Defectueux;
                        ChampRecherche = temp;
                    }
                }

                // This is a separate if, so it runs even after a Defectueux pair has matched. The
                // later single-letter Retour and Defectueux branches leave a two-letter match
                // alone, because their remainder starts with a non-numeric letter and the
                // separator sits at 2, not 1. For example, in "re123" the Retour branch sees
                // "e123" and Retour | RemiseArticle is kept.
                if (Retour == C0 && RemiseArticle == C1)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(2);
                    if (dummy == 2 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = TAction.Retour | TAction.RemiseArticle;
                        ChampRecherche = temp;
                    }
                }

                // Main chain: at most one of its branches runs, so the multiplier and
                // single-letter prefixes below are only tried when none of these pairs match.
                if (Retour == C0 && VenteEnPoint == C1)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(2);
                    if (dummy == 2 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = TAction.Retour | TAction.VenteEnPoint;
                        ChampRecherche = temp;
                    }
                }
                else if (Retour == C0 && Solde == C1)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(2);
                    if (dummy == 2 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = TAction.Retour | TAction.Solde;
                        ChampRecherche = temp;
                    }
                }
                else if (Retour == C0 && Promo == C1)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(2);
                    if (dummy == 2 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = TAction.Retour | TAction.Promo;
                        ChampRecherche = temp;
                    }
                }
                else if (Multiplicateur == C0)
                {
                    // The character after "*" selects a sub-case. "#" is a till order. "p", "s",
                    // "e", "%" and "d" give a numeric factor for PomoP100, SoldeP100, RemiseP100,
                    // P100 and DefectueP100. "g" is an automatic payment, and anything else is a
                    // quantity. The input is already lowercased. If a numeric check fails, Action
                    // stays Indeterminer and the text goes to the broad search.
                    string Multiplicatuer = CEstMoiQueTuRecherche.Substring(1);
                    // A lone multiplier character leaves Action at Indeterminer.
                    if (Multiplicatuer.Length >= 1)
                    {
                        switch (Multiplicatuer.ToLower()[0])
                        {
                            // For example, "*#12:dupont" gives CommandeCaisse with ChampRecherche
                            // "12:dupont", which is split further down.
                            case '#':
                                Multiplicatuer = Multiplicatuer.Substring(1);
                                Action = TAction.CommandeCaisse;
                                ChampRecherche = Multiplicatuer;
                                break;
                            case 'p':
                                Multiplicatuer = Multiplicatuer.Substring(1);
                                if (FormatString.IsNumeric(Multiplicatuer))
                                {
                                    Action = TAction.PomoP100;
                                    // For example, "*p20" gives PomoP100 with a factor of 20.
                                    Quantite = Convert.ToInt32(Multiplicatuer);
                                }
                                break;
                            case 's':
                                Multiplicatuer = Multiplicatuer.Substring(1);
                                if (FormatString.IsNumeric(Multiplicatuer))
                                {
                                    Action = TAction.SoldeP100;
                                    Quantite = Convert.ToInt32(Multiplicatuer);
                                }
                                break;
                            case 'e':
                                Multiplicatuer = Multiplicatuer.Substring(1);
                                if (FormatString.IsNumeric(Multiplicatuer))
                                {
                                    Action = TAction.RemiseP100;
                                    Quantite = Convert.ToInt32(Multiplicatuer);
                                }
                                break;
                            case '%':
                                Multiplicatuer = Multiplicatuer.Substring(1);
                                if (FormatString.IsNumeric(Multiplicatuer))
                                {
                                    Action = TAction.P100;
                                    Quantite = Convert.ToInt32(Multiplicatuer);
                                }
                                break;
                            case 'd':
                                Multiplicatuer = Multiplicatuer.Substring(1);
                                // "*d" on its own is accepted with a factor of 0. Any other text
                                // after "d" must be numeric.
                                if (Multiplicatuer == "")
                                {
                                    Action = TAction.DefectueP100;
                                    Quantite = 0;
                                }
                                else if (FormatString.IsNumeric(Multiplicatuer))
                                {
                                    Action = TAction.DefectueP100;
                                    Quantite = Convert.ToInt32(Multiplicatuer);
                                }
                                break;
                            case 'g':
                                // "*g" takes code:value. With "%" in front of the code, the value
                                // is a percentage (AutoRemiseP100); otherwise it is an amount
                                // (AutoReg). A comma in the value becomes a point before
                                // conversion. For example, "*gcb:15" gives AutoReg with code "cb"
                                // and amount 15, and "*g%:10" gives AutoRemiseP100 with code "re"
                                // and 10.
                                string[] split = Multiplicatuer.Substring(1).Split(':');
                                if (split.Length == 2 && FormatString.IsNumeric(split[1]) && split[0].Length > 0)
                                {
                                    if (split[0][0] == '%')
                                    {
                                        string ReglementCode = split[0].Substring(1);
                                        Action = TAction.AutoRemiseP100;
                                        if (ReglementCode.Length == 0)
                                        { ChampRecherche = "re"; }
                                        else
                                        { ChampRecherche = ReglementCode; }
                                        Montant = 0;
                                        Pourcentage = StringSQL.SQLToDecimal(split[1].Replace(',', '.'));
                                    }
                                    else
                                    {
                                        Action = TAction.AutoReg;
                                        ChampRecherche = split[0];
                                        Pourcentage = 0;
                                        Montant = StringSQL.SQLToDecimal(split[1].Replace(',', '.'));
                                    }
                                }
                                break;
                            default:
                                // "*3" gives Multiplicateur with a quantity of 3. Text that is not
                                // a plain number goes to ConvertionMetrique.NormalisationValeur
                                // together with the metric system and Taille, and the action is
                                // Multiplicateur whatever that call returns.
                                if (FormatString.IsNumeric(Multiplicatuer))
                                {
                                    Action = TAction.Multiplicateur;
                                    Quantite = Convert.ToInt32(Multiplicatuer);
                                }
                                else
                                {
                                    Quantite = ConvertionMetrique.NormalisationValeur(Multiplicatuer, _SystemeMetrique, (int)_Taille);
                                    Action = TAction.Multiplicateur;
                                }
                                break;
                        }
                    }
                }
                else if (Retour == C0)
                {
                    // The single-letter prefixes below follow one rule: the rest is taken when the
                    // separator comes right after the letter, or when the rest is a number of at
                    // least two characters. For example, "r123456" gives Retour with "123456",
                    // while "r1" keeps Indeterminer and the whole "r1" is searched.
                    string newSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(newSortieReche) && newSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Retour;
                        ChampRecherche = newSortieReche;
                    }
                }
                else if (Defectueux == C0)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Defectueux;
                        ChampRecherche = temp;
                    }
                }
                else if (Modification == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Modification;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Solde == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Solde;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (RemiseArticle == C0)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.RemiseArticle;
                        ChampRecherche = temp;
                    }
                }
                else if (VenteEnPoint == C0)
                {
                    string temp = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(temp) && temp.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.VenteEnPoint;
                        ChampRecherche = temp;
                    }
                }
                else if (Promo == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Promo;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Client == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Client;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (CartePrePayer == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.CarteInterne;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Article == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Article;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Vendeur == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    // Unlike the other letters, a one-digit number is enough here: "v5" selects
                    // Vendeur with "5".
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche)))
                    {
                        Action = QueVeuxTu.TAction.Vendeur;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Bon == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Bon;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Mvt == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    // Here a failed match ends the call at once. The list is already cleared and
                    // Action is Indeterminer, so "~ab" leaves an empty list and runs no query.
                    if (dummy == 1 || (FormatString.IsNumeric(NewSortieReche) && NewSortieReche.Length > 1))
                    {
                        Action = QueVeuxTu.TAction.Mvt;
                        ChampRecherche = NewSortieReche;
                    }
                    else
                    {
                        return;
                    }
                }
                else if (Reglement == C0)
                {
                    // Reglement, Modele, ArticleModele and Sous_famille accept only the separator
                    // form, as in "g*cb". A bare number after the letter goes to the broad search
                    // instead.
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1)
                    {
                        Action = QueVeuxTu.TAction.Reglement;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Modele == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1)
                    {
                        Action = QueVeuxTu.TAction.Modele;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (ArticleModele == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1)
                    {
                        Action = QueVeuxTu.TAction.ArticleModele;
                        ChampRecherche = NewSortieReche;
                    }
                }
                else if (Sous_famille == C0)
                {
                    string NewSortieReche = CEstMoiQueTuRecherche.Substring(1);
                    if (dummy == 1)
                    {
                        Action = QueVeuxTu.TAction.Sous_famille;
                        ChampRecherche = NewSortieReche;
                    }
                }
                // Removes the separator left behind by the prefix: "g*cb" leaves "*cb" above and
                // "cb" here. With the default characters, a "*3" quantity also loses its leading
                // "*" here.
                ChampRecherche = ChampRecherche.TrimStart(Separateur);

                // Any action carrying one of these flags is an article line, whether alone or
                // combined (e.g. Retour | Solde), so a single bit test sends all of them to the
                // code lookup.
                if ((Action & TAction.Retour) != 0 ||
                    (Action & TAction.Solde) != 0 ||
                    (Action & TAction.Modification) != 0 ||
                    (Action & TAction.Article) != 0 ||
                    (Action & TAction.Promo) != 0 ||
                    (Action & TAction.Defectueux) != 0 ||
                    (Action & TAction.RemiseArticle) != 0 ||
                    (Action & TAction.VenteEnPoint) != 0
                    )
                {
                    // When partial barcodes are enabled in the user's parameters, the lookup
                    // without the last character runs first and the exact lookup runs after it;
                    // both add to the same list. A trailing apostrophe skips the partial lookup.
                    if (ContexteMetier.UserParam.LocalComportement.ParamCodeBarres.Partiel && ChampRecherche.Length > 0 && ChampRecherche[ChampRecherche.Length - 1] != '\'')
                    {
                        this._RechercheArticlePartiel(ChampRecherche.Trim().TrimStart('0'), Action);
                    }

                    _RechercheArticle(ChampRecherche.TrimStart('0'), Action);
                }
                else if (Action == TAction.Modele)
                {
                    // A model request is always a word search, never a code lookup.
                    _RechercheArticleText(ChampRecherche, Action);
                }
                else if (Action == TAction.ArticleModele)
                {
                    // The code lookup runs first, with Article as its action so the results read
                    // as plain articles; the partial lookup keeps ArticleModele. The word search,
                    // run as Modele, follows only if nothing was found.
                    if (ContexteMetier.UserParam.LocalComportement.ParamCodeBarres.Partiel && ChampRecherche.Length > 0 && ChampRecherche[ChampRecherche.Length - 1] != '\'')
                    {
                        this._RechercheArticlePartiel(ChampRecherche.Trim().TrimStart('0'), Action);
                    }

                    _RechercheArticle(ChampRecherche.TrimStart('0'), TAction.Article);
                    if (_Informations.Count == 0)
                    {
                        _RechercheArticleText(ChampRecherche, TAction.Modele);
                    }
                }
                else if (Action == TAction.Client)
                {
                    // The exact card code is tried first. A non-numeric text also runs the word
                    // search, so both kinds of result can be mixed.
                    _RechercherClient(ChampRecherche.TrimStart('0'));
                    if (!FormatString.IsNumeric(ChampRecherche)) { _RechercherClientText(ChampRecherche); }

                }
                else if (Action == TAction.CarteInterne)
                {
                    _RechercherCarteInterne(ChampRecherche.TrimStart('0'));
                }
                else if (Action == TAction.Sous_famille)
                {
                    _RechercherSous_famille(ChampRecherche);
                }
                else if (Action == TAction.Bon)
                {
                    _RechercherBon(ChampRecherche.TrimStart('0'));
                }
                else if (Action == TAction.Multiplicateur)
                {
                    // Action results are built here without SQL, so Informations ends up with
                    // exactly one entry and the fallback below does not fire. The Action is left
                    // at RetourAction's default, Multiplicateur.
                    var Retour = new RetourMultiplicateur();
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Facteur = Quantite;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.PomoP100)
                {
                    // The same shape as the quantity result; Action is set so that callers can
                    // tell the percentage cases apart.
                    var Retour = new RetourMultiplicateur();
                    Retour.Action = TAction.PomoP100;
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Facteur = Quantite;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.SoldeP100)
                {
                    var Retour = new RetourMultiplicateur();
                    Retour.Action = TAction.SoldeP100;
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Facteur = Quantite;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.RemiseP100)
                {
                    var Retour = new RetourMultiplicateur();
                    Retour.Action = TAction.RemiseP100;
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Facteur = Quantite;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.DefectueP100)
                {
                    var Retour = new RetourMultiplicateur();
                    Retour.Action = TAction.DefectueP100;
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Facteur = Quantite;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.P100)
                {
                    var Retour = new RetourMultiplicateur();
                    Retour.Action = TAction.P100;
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Facteur = Quantite;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.AutoReg)
                {
                    // The payment code is the text before the colon, already lowercased and
                    // escaped.
                    var Retour = new RetourRegAuto();
                    Retour.Action = TAction.AutoReg;
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Montant = Montant;
                    Retour.CodeReglement = ChampRecherche;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.AutoRemiseP100)
                {
                    var Retour = new RetourRegAuto();
                    Retour.Action = TAction.AutoRemiseP100;
                    Retour.TypeInformation = TypeInformation.Action;
                    Retour.Pourcentage = Pourcentage;
                    Retour.CodeReglement = ChampRecherche;
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.CommandeCaisse)
                {
                    var Retour = new RetourCommandeCaisse();
                    Retour.Action = TAction.CommandeCaisse;
                    Retour.TypeInformation = TypeInformation.Action;
                    // For example, "12:dupont" gives Commande "12" and Nom "dupont". Text after a
                    // second colon is not used.
                    string[] Split = ChampRecherche.Split(':');
                    if(Split.Length > 1)
                    {
                        Retour.Commande = Split[0].ToLower();
                        Retour.Nom = Split[1].ToLower();
                    }
                    else
                    {
                        Retour.Nom = Split[0].ToLower();
                    }
                    _Informations.Add(Retour);
                }
                else if (Action == TAction.Reglement)
                {
                    _RechercherReglement(ChampRecherche);
                    
                }
                else if (Action == TAction.Vendeur)
                {
                    // Exact code and code_vendeur are tried first. A non-numeric text also runs
                    // the name search.
                    _RechercherVendeur(ChampRecherche.TrimStart('0'));
                    if (!FormatString.IsNumeric(ChampRecherche)) { _RechercherVendeurText(ChampRecherche); }
                }
                else if (Action == TAction.Mvt)
                {
                    // _RechercherMvt pads the text back to 13 characters, so stripping the zeros
                    // here does not change the rebuilt number.
                    _RechercherMvt(ChampRecherche.TrimStart('0'));
                }

                // A recognised prefix that found nothing is treated as no prefix, and the whole
                // escaped, lowercased input, prefix included, is searched instead. For example,
                // "r12" with no article coded "12" is searched as "r12".
                if (Action != TAction.Indeterminer && _Informations.Count == 0)
                {
                    Action = TAction.Indeterminer;
                    ChampRecherche = CEstMoiQueTuRecherche;
                }
                if (Action == TAction.Indeterminer)
                {
                    // All exact lookups run on the same text and each adds its own rows: articles
                    // (partial, then exact), client cards, prepaid cards, vouchers, vendors,
                    // payment types and sub-families. Leading zeros are removed for the code-based
                    // lookups but not for type_reg and code_rfs.
                    if (ContexteMetier.UserParam.LocalComportement.ParamCodeBarres.Partiel && ChampRecherche.Length > 0 && ChampRecherche[ChampRecherche.Length - 1] != '\'')
                    {
                        this._RechercheArticlePartiel(ChampRecherche.Trim().TrimStart('0'), Action);
                    }
                    _RechercheArticle(ChampRecherche.TrimStart('0'), Action);

                    
                    _RechercherClient(ChampRecherche.TrimStart('0'));
                    _RechercherCarteInterne(ChampRecherche.TrimStart('0'));
                    _RechercherBon(ChampRecherche.TrimStart('0'));
                    _RechercherVendeur(ChampRecherche.TrimStart('0'));
                    _RechercherReglement(ChampRecherche);
                    _RechercherSous_famille(ChampRecherche);
                    // Word searches run only when no exact lookup found anything. The client,
                    // vendor, payment and sub-family ones are skipped for numeric text, but the
                    // article word search always runs.
                    if (_Informations.Count == 0)
                    {
                        if (!FormatString.IsNumeric(ChampRecherche))
                        {
                            _RechercherClientText(ChampRecherche);
                            _RechercherVendeurText(ChampRecherche);
                            _RechercherReglementText(ChampRecherche);
                            _RechercherSous_familleText(ChampRecherche);
                        }
                        _RechercheArticleText(ChampRecherche, Action);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a two-part word search from a template with a {0} slot in its select list and the
        /// comma-separated columns to search. Part 0 matches the joined columns from their start,
        /// and part 1 matches any word that follows a space. The two parts are joined with UNION,
        /// sorted so that start matches come first and then by column, and limited to 50 rows.
        /// </summary>
        private string _CalculQuery(string Query, string Champs)
        {
            StringBuilder SqlQuery = new StringBuilder();
            string[] Champ = Champs.Split(',');
            string Filtre = "";

            FilterComponent Filter = _ContexteMetier.CreateFilter();
            // j is also written out as the compter column, which is what puts start matches (0)
            // ahead of word matches (1).
            for (int j = 0; j < 2; j++)
            {
                string Pourcent = "";
                if (j == 1)
                {
                    Pourcent = "% ";
                }
                StringBuilder MonQuery = new StringBuilder();
                int i = 0;
                string rajout = "";
                foreach (string Cha in Champ)
                {
                    // Each searched column is repeated in the select list as compter0, compter1
                    // and so on, so ORDER BY can name them across the UNION. For "v.nom,
                    // v.prenom", part 1 fills the slot with "v.nom AS compter0, v.prenom AS
                    // compter1, 1 AS compter".
                    rajout += string.Format("{0} AS compter{1}, ", Cha.Trim(), i);
                    i++;
                }
                rajout += string.Format("{0} AS compter", j);
                MonQuery.AppendFormat(Query, rajout);
                if (Champ.Length <= 1 || j == 0)
                {
                    // The columns are nested into ADDSTR calls with a space between them and
                    // compared in lowercase. Spaces in the search become "% ", so "jean dup" gives
                    // LIKE 'jean% dup%' in part 0 and LIKE '% jean% dup%' in part 1.
                    string Recherche = Champ[0];
                    for (int i2 = 1; i2 < Champ.Length; i2++)
                    {
                        Recherche = string.Format("ADDSTR({0}, ' ', {1})", Recherche, Champ[i2]);
                    }
                    MonQuery.AppendFormat(" AND (LOWER({0}) LIKE '{2}{1}%') ", Recherche, StringSQL.AddSlash(ChampRecherche.Replace(" ", "% ")), Pourcent);
                }
                else
                {
                    string Recherche = Champ[0];
                    for (int i2 = 1; i2 < Champ.Length; i2++)
                    {
                        Recherche = string.Format("ADDSTR({0}, ' ', {1})", Recherche, Champ[i2]);
                    }
                    MonQuery.AppendFormat(" AND (LOWER({0}) LIKE '{2}{1}%') ", Recherche, StringSQL.AddSlash(ChampRecherche.Replace(" ", "% ")), Pourcent);
                }
                // The filter is computed once from part 0 and appended to both parts.
                if (j == 0)
                {
                    Filter.FilterQuery(MonQuery.ToString());
                    Filtre = Filter.SQLFilter;
                }

                if (Filtre != "")
                {
                    MonQuery.AppendFormat(" AND {0}", Filtre);
                }

                // Part 0 opens a parenthesis and part 1 closes it after UNION, so the ORDER BY and
                // LIMIT below apply to the combined rows.
                if (j == 0)
                {
                    SqlQuery.AppendFormat("({0}", MonQuery.ToString());
                }
                else
                {
                    SqlQuery.AppendFormat(" UNION {0})", MonQuery.ToString());
                }
            }
            // The final text has the form "(part0 UNION part1) ORDER BY compter, compter0,
            // compter1 LIMIT 50".
            SqlQuery.Append(" ORDER BY compter, ");
            int k = 0;
            foreach (string Cha in Champ)
            {
                SqlQuery.AppendFormat("compter{0}", k);
                k++;
                if (k != Champ.Length)
                {
                    SqlQuery.Append(", ");
                }
            }
            SqlQuery.Append(" LIMIT 50");
            return SqlQuery.ToString();
        }
    }
}
