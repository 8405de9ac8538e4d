/*
 * MetierFacture is the business object for one invoice: a facture row with child link rows in
 * mvtmagasinfacture (store movements) and ligvtefacture (sale lines). The issuer is a store or a
 * company (no_magasine or no_societee). The receiver is one of member, family, company or store,
 * or an address typed by the caller. The number setters keep one column per side and refuse
 * changes outside creation. A load handler rebuilds the id dictionaries and infers the receiver
 * type. The before-save handler derives type, link count and year, fills the seller block from the
 * issuer and the buyer block from the receiver. Static helpers load invoices, create or return the
 * invoice for one line or movement, pick print templates and stamp invoices as printed.
 * ListCheckData reports numeric error codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using RepGestionBase;
using RepMetier;
using logger;
using RepGestionSQL;
using RepCommon;
using TemplateObjet;
using RepGestionBase.Replication;
using RepCommon.Constantes;
using RepGestionBase.Utilitaire;
using CustomReports;
using CustomReports.Description;
using ManagedReports.Elements;
using TemplateObjet.API;
using LoadResources;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierFacture : CMetier
    {
        /// <summary>
        /// LigVteFacture wraps one ligvtefacture child row. Reads and writes go straight to that
        /// row.
        /// </summary>
        public class LigVteFacture : MetierData
        {
            private TClassTable _LigVteFacture;
            public long No_LigVte
            {
                get { return (long)_LigVteFacture["no_ligvte"]; }
                set { _LigVteFacture["no_ligvte"] = value; }
            }
            /// <summary>
            /// Returns the row's MagicNumber, the same handle stored in _DicLigVte and returned by
            /// AddLigVte.
            /// </summary>
            public MagicNumber InfoMagicNumberMagasin
            {
                get { return _LigVteFacture.MagicNumber; }
            }

            internal LigVteFacture(TClassTable LigVteFacture)
                : base(LigVteFacture)
            {
                _LigVteFacture = LigVteFacture;
            }
        }
        /// <summary>
        /// MvtMagasinFacture wraps one mvtmagasinfacture child row in the same way as
        /// LigVteFacture.
        /// </summary>
        public class MvtMagasinFacture : MetierData
        {
            private TClassTable _MvtMagasinFacture;
            public long No_MvtMagasin
            {
                get { return (long)_MvtMagasinFacture["no_mvtmagasin"]; }
                set { _MvtMagasinFacture["no_mvtmagasin"] = value; }
            }
            public MagicNumber InfoMagicNumberMagasin
            {
                get { return _MvtMagasinFacture.MagicNumber; }
            }

            internal MvtMagasinFacture(TClassTable MvtMagasinFacture)
                : base(MvtMagasinFacture)
            {
                _MvtMagasinFacture = MvtMagasinFacture;
            }
        }

        /// <summary>
        /// _Facture is the root facture row, assigned in NewClass. Every getter and setter reads or
        /// writes its columns.
        /// </summary>
        private TClassTable _Facture;
        /// <summary>
        /// Receiver kind, set by the receiver setters and by the load handler. The before-save
        /// handler reads it to choose where the buyer address comes from. It defaults to Client
        /// (0).
        /// </summary>
        private TypeRecepteurFacture _Type;
        public long SelectedAddr;

        #region private
        /// <summary>
        /// Describes the facture table. Construction attaches the two child link tables, zeroes
        /// nolien and t_nolien, registers an AutoCode calculation over codefacture and annee, and
        /// stamps datecreation.
        /// </summary>
        private class Ref_Facture : TRefTable
        {
            public Ref_Facture()
                : base("facture")
            {
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_MvtMagasinFacture());
                    new TClassTables(e.Parent, new Ref_LigVteFacture());
                    e.Parent.SetLecture("nolien", 0);
                    e.Parent.SetLecture("t_nolien", 0);
                    e.Parent.AddAutoCalcul(new AutoCode("codefacture", "annee"));
                    // datecreation is the construction time. The before-save handler takes annee
                    // from its year, and the printed identifiers use that year too.
                    e.Parent["datecreation"] = DateTime.Now;
                };
            }
        }

        private class Ref_MvtMagasinFacture : TRefTable
        {
            public Ref_MvtMagasinFacture()
                : base("mvtmagasinfacture")
            {
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                };
            }
        }

        private class Ref_LigVteFacture : TRefTable
        {
            public Ref_LigVteFacture()
                : base("ligvtefacture")
            {
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                };
            }
        }
        #endregion
        /// <summary>
        /// Rentourne true si cette facture doit préciser qu'elle annule une ancienne facture.
        /// </summary>
        public bool Annulation
        {
            get
            {
                // True when this invoice replaces an earlier one. It is set by ModifyFromNoFacture
                // and SetFactureNoLastFacture.
                return _Annulation;
            }
        }
        private bool _Annulation;

        /// <summary>
        /// Each dictionary maps a linked number to its child row's MagicNumber. Add* uses it to
        /// restore a deleted row instead of adding a duplicate, and Delete* uses it to find the
        /// row. Entries stay after Delete or Clear, and the load handler rebuilds both.
        /// </summary>
        private Dictionary<long, MagicNumber> _DicMvtMagasin = new Dictionary<long, MagicNumber>();
        private Dictionary<long, MagicNumber> _DicLigVte = new Dictionary<long, MagicNumber>();

        /// <summary>
        /// InfosFacture is a summary row filled by GetFacturesNotPrintedForType and consumed by
        /// GetCustomReportDescFromFactureInfo to pick a template.
        /// </summary>
        public class InfosFacture
        {
            public long NoFacture;
            public TypeRecepteurFacture Type;
            public long NoPaysMag;
            public long NoPaysSoc;
            public long NoEntity;
            public long NoPaysCli;
            public int NbMvtMagasin;
            public string MailCli = "";

            public bool IsVteTra()
            {
                return NbMvtMagasin > 0;
            }

            public bool International()
            {
                // The recipient's country is compared with the issuing store's country when known
                // (> 0), otherwise with the issuing company's. For example, NoPaysMag 0, NoPaysSoc
                // 7 and NoPaysCli 7 give false.
                if (NoPaysMag > 0)
                    return NoPaysMag != NoPaysCli;
                else
                    return NoPaysSoc != NoPaysCli;
            }
        }

        #region Enums
        public enum TypeRecepteurFacture
        {
            /// <summary>
            /// The FieldAttribute names the receiver column. GetFacturesNotPrintedForType reads it
            /// by reflection to filter on that column.
            /// </summary>
            [FieldAttribute("no_membre")][Description("Factures clients")] Client = 0,
            [FieldAttribute("no_familleclient")][Description("Factures clubs / familles")] Famille = 1,
            [FieldAttribute("no_societe")][Description("Factures société")] Societe = 2,
            [FieldAttribute("no_magasin")][Description("Factures magasins")] Magasin = 3,
            // Client saisi à la main (sans fiche) : même valeur que Client, une facture relue sans destinataire est de ce type.
            [FieldAttribute("no_membre")][Description("Factures clients")] AutreClient = Client,
            // Destinataires saisis (adresse tapée, sans fiche) : particulier de passage, personne morale identifiée par un document.
            [Description("Factures particuliers de passage")] PassagerParticulier = 4,
            /// <summary>
            /// Like PassagerParticulier, this value has no FieldAttribute. Passing it in
            /// WantedTypes would fail on the attribute read.
            /// </summary>
            [Description("Factures personnes morales identifiées")] PersonneMoraleAuSensFacturederDocumentIdentifiée = 5,
        }

        /// <summary>
        /// Holds a column name. It is read through GetCustomAttributes when building the receiver
        /// filter.
        /// </summary>
        public class FieldAttribute : Attribute
        {
            private string _Field;
            public string Field
            {
                get { return this._Field; }
            }

            public FieldAttribute(string Field)
                : base()
            {
                this._Field = Field;
            }
        }

        /// <summary>
        /// Stored as an int in facture.type. The before-save handler computes it, and
        /// GetFacturesReports turns it into a template name.
        /// </summary>
        public enum TypeFacture
        {
            [Description("Ventes au détail")] VteDetail = 0,
            [Description("Ventes en gros")] VteEnGros = 1,
            [Description("Ventes internes")] VteInterne = 2,
        }
        #endregion

        #region Constructeur
        public MetierFacture()
            : base()
        {
            this.TransactionClient = true;
            this.RepPriorities = RepPriorities.AutreSQL;

            // The dictionaries are rebuilt from the loaded child rows, and each number is parsed
            // from its ToString. A number appearing twice in one table would make Add throw.
            this.EvApresLoad += delegate(object sender, CMetier.ContexteMetierForLoadEventArgs e)
                {
                    this._DicLigVte.Clear();
                    this._DicMvtMagasin.Clear();
                    foreach (TClassTable Mvt in this._Facture.GetTables("mvtmagasinfacture"))
                        this._DicMvtMagasin.Add(long.Parse(Mvt["no_mvtmagasin"].ToString()), Mvt.MagicNumber);
                    foreach (TClassTable Lig in this._Facture.GetTables("ligvtefacture"))
                        this._DicLigVte.Add(long.Parse(Lig["no_ligvte"].ToString()), Lig.MagicNumber);

                    // The receiver type is inferred in the order family, member, store, company.
                    // This differs from GetFacturesNotPrintedForType, which tests company before
                    // store. The two orders only disagree when several columns are set, which
                    // ListCheckData reports as code 5.
                    if (this.GetFactureNoFamilleClient() != null)
                        this._Type = TypeRecepteurFacture.Famille;
                    else if (this.GetFactureNoMembre() != null)
                        this._Type = TypeRecepteurFacture.Client;
                    else if (this.GetFactureNoMagasin() != null)
                        this._Type = TypeRecepteurFacture.Magasin;
                    else if (this.GetFactureNoSociete() != null)
                        this._Type = TypeRecepteurFacture.Societe;
                    else
                        this._Type = TypeRecepteurFacture.Client;
                };

            this.EvAvantSauvegarde += delegate(object sender, CMetier.ContexteMetierEventArgs e)
            {
                this.IsCreation();
                // nolien is the count of non-deleted links at save time. IsFactureAllLien compares
                // it with t_nolien.
                this._Facture["nolien"] = this.GetFactureNoLien();
                this._Facture["annee"] = this.GetFactureDateCreation().Year;

                // Any entry in _DicLigVte makes a VteDetail invoice. Without one, a member or
                // family receiver gives VteEnGros and any other receiver VteInterne. This
                // overwrites whatever SetTypeFacture set.
                if (this._DicLigVte.Count > 0)
                    this._Facture["type"] = (int)TypeFacture.VteDetail;
                else if (this.GetFactureNoMembre() != null || this.GetFactureNoFamilleClient() != null)
                    this._Facture["type"] = (int)TypeFacture.VteEnGros;
                else
                    this._Facture["type"] = (int)TypeFacture.VteInterne;

                // The seller block is copied from the issuing store, otherwise from the issuing
                // company. With no issuer the save throws, so an issuer must be set first;
                // ListCheckData reports its absence as code 6.
                if (this.GetFactureNoMagasinE() != null)
                {
                    BaseSetup.MetierMagasin MetMag = BaseSetup.MetierMagasin.LoadFromMagasin(e.ContexteMetier, this.GetFactureNoMagasinE().ToString());
                    this._Facture["vd_nom"] = MetMag.GetMagasinNom();
                    this._Facture["vd_adresse1"] = MetMag.GetMagasinAdresse1();
                    this._Facture["vd_adresse2"] = MetMag.GetMagasinAdresse2();
                    this._Facture["vd_adresse3"] = MetMag.GetMagasinAdresse3();
                    this._Facture["vd_code_poste"] = MetMag.GetMagasinCodePostal();
                    this._Facture["vd_ville"] = MetMag.GetMagasinVille();
                    this._Facture["vd_raisonsociale"] = "";
                    // vd_pays stores the country name text from MetierPays, not a number.
                    // GetFacturesReports compares it with ac_pays to decide on an international
                    // template.
                    BaseSetup.MetierPays pays = BaseSetup.MetierPays.LoadFromPays(e.ContexteMetier, MetMag.GetMagasinNoPays().ToString());
                    this._Facture["vd_pays"] = pays.GetPaysPays();
                }
                else if (this.GetFactureNoSocieteE() != null)
                {
                    BaseSetup.MetierSociete MetSoc = BaseSetup.MetierSociete.LoadFromSocietes(e.ContexteMetier, this.GetFactureNoSocieteE().ToString());
                    this._Facture["vd_nom"] = MetSoc.GetSocietesNom();
                    this._Facture["vd_adresse1"] = MetSoc.GetSocietesAdresse1();
                    this._Facture["vd_adresse2"] = MetSoc.GetSocietesAdresse2();
                    this._Facture["vd_adresse3"] = MetSoc.GetSocietesAdresse3();
                    this._Facture["vd_code_poste"] = MetSoc.GetSocietesCodePostal();
                    this._Facture["vd_ville"] = MetSoc.GetSocietesVille();
                    this._Facture["vd_raisonsociale"] = "";
                    BaseSetup.MetierPays pays = BaseSetup.MetierPays.LoadFromPays(e.ContexteMetier, MetSoc.GetSocietesNoPays().ToString());
                    this._Facture["vd_pays"] = pays.GetPaysPays();
                }
                else
                    throw new NotImplementedException();

                // The buyer block is filled from the receiver only when name (and raison sociale),
                // postcode or city is empty. Addresses typed in by the caller are kept as given.
                if ((this._Facture["ac_nom"] == null || (string)this._Facture["ac_nom"] == "") &&
                    (this._Facture["ac_raisonsociale"] == null || (string)this._Facture["ac_raisonsociale"] == "") ||
                    this._Facture["ac_code_poste"] == null || (string)this._Facture["ac_code_poste"] == "" ||
                    this._Facture["ac_ville"] == null || (string)this._Facture["ac_ville"] == "")
                {
                    // For example, a Client invoice with empty buyer fields gets the member's name
                    // and family address. The two typed-address types keep whatever the caller
                    // entered.
                    switch (this._Type)
                    {
                        case TypeRecepteurFacture.Client:
                            if (this.GetFactureNoMembre() != null)
                                this.SetAcFromMembre(e.ContexteMetier, this.GetFactureNoMembre().ToString());
                            break;
                        case TypeRecepteurFacture.Famille:
                            if (this.GetFactureNoFamilleClient() != null)
                                this.SetAcFromFamilleClient(e.ContexteMetier, this.GetFactureNoFamilleClient().ToString());
                            break;
                        case TypeRecepteurFacture.Magasin:
                            this.SetAcFromMagasin(e.ContexteMetier, this.GetFactureNoMagasin().ToString());
                            break;
                        case TypeRecepteurFacture.Societe:
                            this.SetAcFromSociete(e.ContexteMetier, this.GetFactureNoSociete().ToString());
                            break;
                        // Destinataire saisi : pas de fiche d'où reprendre l'adresse.
                        case TypeRecepteurFacture.PassagerParticulier:
                        case TypeRecepteurFacture.PersonneMoraleAuSensFacturederDocumentIdentifiée:
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            };
        }
        #endregion

        /// <summary>
        /// Fills every buyer field from the member and the address of the member's family,
        /// including raison sociale and the country name. Values are written raw, without the
        /// lowercasing and trimming that the SetFactureAc* setters apply.
        /// </summary>
        public void SetAcFromMembre(ContexteMetier ctx, string NoMembre)
        {
            BaseSetup.MetierMembre member = BaseSetup.MetierMembre.LoadFromNoMembre(ctx, NoMembre);
            this._Facture["ac_nom"] = member.GetMembreFullName();

            BaseSetup.MetierFamilleClient family = BaseSetup.MetierFamilleClient.LoadFromNoFamilleClient(ctx, member.GetMembreNoFamilleClient().ToString());
            BaseSetup.MetierAdresses addr = BaseSetup.MetierAdresses.LoadFromNoAdresses(ctx, family.GetFamilleClientNoAdresses().ToString());

            this._Facture["ac_adresse1"] = addr.GetAdressesAdresse1();
            this._Facture["ac_adresse2"] = addr.GetAdressesAdresse2();
            this._Facture["ac_adresse3"] = addr.GetAdressesAdresse3();
            this._Facture["ac_code_poste"] = addr.GetAdressesCodePostal();
            this._Facture["ac_raisonsociale"] = addr.GetAdressesRaisonSociale();
            this._Facture["ac_ville"] = addr.GetAdressesVille();
            BaseSetup.MetierPays pays = BaseSetup.MetierPays.LoadFromPays(ctx, addr.GetAdressesNoPays().ToString());
            this._Facture["ac_pays"] = pays.GetPaysPays();
        }

        /// <summary>
        /// The buyer name comes from the family's chef member (LoadChefFromFamille). The address
        /// comes from the family's own address record.
        /// </summary>
        public void SetAcFromFamilleClient(ContexteMetier ctx, string NoFamilleClient)
        {
            BaseSetup.MetierMembre membre = BaseSetup.MetierMembre.LoadChefFromFamille(ctx, NoFamilleClient);
            this._Facture["ac_nom"] = membre.GetMembreFullName();

            BaseSetup.MetierFamilleClient family = BaseSetup.MetierFamilleClient.LoadFromNoFamilleClient(ctx, NoFamilleClient);
            BaseSetup.MetierAdresses addr = BaseSetup.MetierAdresses.LoadFromNoAdresses(ctx, family.GetFamilleClientNoAdresses().ToString());

            this._Facture["ac_adresse1"] = addr.GetAdressesAdresse1();
            this._Facture["ac_adresse2"] = addr.GetAdressesAdresse2();
            this._Facture["ac_adresse3"] = addr.GetAdressesAdresse3();
            this._Facture["ac_code_poste"] = addr.GetAdressesCodePostal();
            this._Facture["ac_raisonsociale"] = addr.GetAdressesRaisonSociale();
            this._Facture["ac_ville"] = addr.GetAdressesVille();
            BaseSetup.MetierPays pays = BaseSetup.MetierPays.LoadFromPays(ctx, addr.GetAdressesNoPays().ToString());
            this._Facture["ac_pays"] = pays.GetPaysPays();
        }

        /// <summary>
        /// Store buyers have an empty raison sociale. Name, address and country come from the store
        /// record.
        /// </summary>
        public void SetAcFromMagasin(ContexteMetier ctx, string NoMagasin)
        {
            BaseSetup.MetierMagasin magasin = BaseSetup.MetierMagasin.LoadFromMagasin(ctx, NoMagasin);
            this._Facture["ac_nom"] = magasin.GetMagasinNom();

            this._Facture["ac_adresse1"] = magasin.GetMagasinAdresse1();
            this._Facture["ac_adresse2"] = magasin.GetMagasinAdresse2();
            this._Facture["ac_adresse3"] = magasin.GetMagasinAdresse3();
            this._Facture["ac_code_poste"] = magasin.GetMagasinCodePostal();
            this._Facture["ac_raisonsociale"] = "";
            this._Facture["ac_ville"] = magasin.GetMagasinVille();
            BaseSetup.MetierPays pays = BaseSetup.MetierPays.LoadFromPays(ctx, magasin.GetMagasinNoPays().ToString());
            this._Facture["ac_pays"] = pays.GetPaysPays();
        }

        /// <summary>
        /// Company buyers are filled like stores, from the company record, with an empty raison
        /// sociale.
        /// </summary>
        public void SetAcFromSociete(ContexteMetier ctx, string NoSociete)
        {
            BaseSetup.MetierSociete societe = BaseSetup.MetierSociete.LoadFromSocietes(ctx, NoSociete);
            this._Facture["ac_nom"] = societe.GetSocietesNom();

            this._Facture["ac_adresse1"] = societe.GetSocietesAdresse1();
            this._Facture["ac_adresse2"] = societe.GetSocietesAdresse2();
            this._Facture["ac_adresse3"] = societe.GetSocietesAdresse3();
            this._Facture["ac_code_poste"] = societe.GetSocietesCodePostal();
            this._Facture["ac_raisonsociale"] = "";
            this._Facture["ac_ville"] = societe.GetSocietesVille();
            BaseSetup.MetierPays pays = BaseSetup.MetierPays.LoadFromPays(ctx, societe.GetSocietesNoPays().ToString());
            this._Facture["ac_pays"] = pays.GetPaysPays();
        }

        #region Static Method

        #region Gestion factures en général
        /// <summary>
        /// Marque les factures comme imprimés.
        /// </summary>
        /// <param name="ctx">Le contexte du metier.</param>
        /// <param name="Nos">La liste des numéros de facture à marquer.</param>
        public static void SetFacturesPrinted(ContexteMetier ctx, IEnumerable<string> Nos)
        {
            // A single conditional UPDATE sets dateimpression to now for the listed invoices whose
            // stamp is null or earlier than the formatted current date. Later stamps are left as
            // they are.
            InstructionUpdateWithCondition insupda = new InstructionUpdateWithCondition("facture",
                new Field[]{
                    new Field("dateimpression", DateTime.Now),
                },
                string.Format("no_facture IN ({0}) AND (dateimpression < '{1}' OR dateimpression IS NULL)", StringSQL.GenerationIN(Nos), StringSQL.FormatSQLDate(DateTime.Now)),
                false);
            insupda.Erreur = false;
            Instructions inss = new Instructions();
            inss.Add(insupda);
            // The update is queued to the replicator with AutoreSQL priority rather than run on
            // the pool here.
            ctx.SendToReplicateur(inss, RepPriorities.AutreSQL);
        }

        /// <summary>
        /// Recherche le modèle de document défini dans les paramètres pour le format de facture demandé.
        /// A défaut, se replie sur le format national puis sur le format de vente au détail.
        /// </summary>
        /// <param name="ctx">Le contexte du metier.</param>
        /// <param name="searchedFormatName">Le nom du format recherché.</param>
        /// <param name="no">Le numéro du modèle, déduit du nom du format s'il n'est pas donné.</param>
        /// <returns>La custom report description trouvée ou null.</returns>
        private static CustomReportDesc ObtainFactureFormat(ContexteMetier ctx, string searchedFormatName, string no = null)
        {
            // Searches for the report name in this order: the exact format, then the format with
            // "_int_" removed, then facture_detail_int_<no> (only for international formats), then
            // facture_detail_<no>. If all are empty and no is not "1", the search repeats with no
            // = "1", which changes only the facture_detail fallbacks. For example,
            // FACTURE_GROS_INT_2 tries facture_gros_int_2, facture_gros_2, facture_detail_int_2,
            // facture_detail_2, and then the same names with _1 in the detail fallbacks.
            string formatName;
            if (no == null)
            {
                // no is the text after the last '_'. When the name has no '_', LastIndexOf returns
                // -1 and the whole name is used.
                int pos = searchedFormatName.LastIndexOf('_');
                no = searchedFormatName.Substring(pos + 1, searchedFormatName.Length - pos - 1);
            }

            searchedFormatName = searchedFormatName.ToLower();
            formatName = ctx.UserParam.GetString(CustomReport.GetParamName(searchedFormatName));
            if (formatName == null || formatName == "")
            {
                string nationalName = searchedFormatName;
                if (nationalName.Contains("_int_"))
                    nationalName = nationalName.Replace("_int_", "_");
                formatName = ctx.UserParam.GetString(CustomReport.GetParamName(nationalName));

                if (formatName == null || formatName == "")
                {
                    if (searchedFormatName.Contains("_int_"))
                    {
                        formatName = ctx.UserParam.GetString(CustomReport.GetParamName("facture_detail_int_" + no));
                        if (formatName == null || formatName == "")
                            formatName = ctx.UserParam.GetString(CustomReport.GetParamName("facture_detail_" + no));
                    }
                    else
                        formatName = ctx.UserParam.GetString(CustomReport.GetParamName("facture_detail_" + no));

                    if (formatName == null || formatName == "")
                    {
                        if (no != "1")
                            return ObtainFactureFormat(ctx, searchedFormatName, "1");
                    }
                }
            }

            // A report description is returned only when some parameter gave a non-empty name.
            // Otherwise the result is null.
            if (formatName != null && formatName != "")
                return CustomReport.GetConfigurationFor(ctx, formatName, true);
            return null;
        }

        /// <summary>
        /// Récupère le type de facture d'après les infos données.
        /// </summary>
        /// <param name="Contexte">Le contexte du metier.</param>
        /// <param name="Infos">Les infos sur la facture.</param>
        /// <returns>La custom report description correspondante.</returns>
        public static CustomReportDesc GetCustomReportDescFromFactureInfo(ContexteMetier Contexte, InfosFacture Infos)
        {
            // The name is built as FACTURE_<kind>, then _INT when international, then _1. Client
            // and Famille receivers get GROS when movements are linked and DETAIL otherwise; every
            // other receiver gets INTERNE. For example, an international client with two movements
            // gives FACTURE_GROS_INT_1.
            string modelName = "";
            string no = "_1";

            string International = "";
            if (Infos.International())
                International = "_INT";

            if (Infos.Type == TypeRecepteurFacture.Client || Infos.Type == TypeRecepteurFacture.Famille)
            {
                if (Infos.NbMvtMagasin > 0)
                    modelName = "FACTURE_GROS";
                else
                    modelName = "FACTURE_DETAIL";
            }
            else if (Infos.Type == TypeRecepteurFacture.Famille)
                modelName = "FACTURE_DETAIL";
            else
                modelName = "FACTURE_INTERNE";

            modelName += International + no;
            // The stamp is sent only when a template is returned below.
            CustomReportDesc desc = ObtainFactureFormat(Contexte, modelName);
            if (desc != null)
                SetFacturesPrinted(Contexte, new string[] { Infos.NoFacture.ToString() });
            return desc;
        }

        /// <summary>
        /// Retourne un recherche report permettant de récupérer les factures donnée en paramètre.
        /// </summary>
        /// <param name="ctx">Le contexte du metier.</param>
        /// <param name="noFactures">Les identifiants des factures recherchées.</param>
        /// <returns>Le rapport ou null.</returns>
        public static CustomReport[] GetFacturesReports(ContexteMetier ctx, IEnumerable<string> noFactures, EMElementLibrary library = null)
        {
            // A null input returns null rather than an empty array.
            if (noFactures == null)
                return null;

            List<CustomReport> repList = new List<CustomReport>();

            Dictionary<string, List<string>> Format = new Dictionary<string, List<string>>();
            foreach (string No in noFactures)
            {
                MetierFacture Facture = LoadFromNoFacture(ctx, No);
                string no = "_1";

                string International = "";
                // International here means the buyer and seller country names differ, ignoring
                // case. Both fields must be non-null, since ToLower is called on each.
                if (Facture.GetFactureAcPays().ToLower() != Facture.GetFactureVdPays().ToLower())
                    International = "_INT";

                string modelName = "";
                switch (Facture.GetFactureType())
                {
                    case TypeFacture.VteDetail:
                        modelName = "FACTURE_DETAIL";
                        break;
                    case TypeFacture.VteEnGros:
                        modelName = "FACTURE_GROS";
                        break;
                    case TypeFacture.VteInterne:
                        modelName = "FACTURE_INTERNE";
                        break;
                    default:
                        throw new NotImplementedException();
                }
                modelName += International + no;

                // Invoices are grouped per template name, so each template is built once with all
                // of its invoice numbers.
                if (!Format.ContainsKey(modelName))
                    Format.Add(modelName, new List<string>());
                Format[modelName].Add(No);
            }

            if (Format.Count > 0)
            {
                // The element library is created from the database only when the caller did not
                // pass one, and it is shared by every report.
                if (library == null)
                    library = EMElementLibrary.CreateFromBdd(ctx, false);
                foreach (KeyValuePair<string, List<string>> pp in Format)
                {
                    CustomReportDesc FormatModel = ObtainFactureFormat(ctx, pp.Key);
                    if (FormatModel != null)
                    {
                        CustomReport rep = new CustomReport(FormatModel);
                        rep.Build(ctx, library, null, pp.Value.ToArray());
                        repList.Add(rep);
                    }
                    else
                        throw new Exception(LoadPack.Translate("Aucun modèle de document défini pour l'impression des factures !"));
                }
            }

            // One printed stamp is sent per template group, after all reports were built.
            foreach (KeyValuePair<string, List<string>> kv in Format)
            {
                SetFacturesPrinted(ctx, kv.Value);
            }
            return repList.ToArray();
        }

        public CustomReport GetFactureReport(ContexteMetier ctx, EMElementLibrary library = null)
        {
            CustomReport[] reports = GetFacturesReports(ctx, new string[] { System.Convert.ToString(this.GetFactureNoFacture()) }, library);
            if(reports.Length > 0)
                return reports[0];
            return null;
        }

        /// <summary>
        /// Retourne le numéro de facture a partir du numéro de ligvte.
        /// </summary>
        /// <param name="ctx">Le contexte du metier.</param>
        /// <param name="no_ligvte">Le numéro du ligvte.</param>
        /// <param name="IgnoreCanceled">Indique s'il faut ignorer les factures d'annulation.</param>
        /// <returns>Le numéro de la facture trouvée.</returns>
        public static string GetNoFactureFromLigVte(ContexteMetier ctx, string no_ligvte, bool IgnoreCanceled)
        {
            // Returns "" when no link exists. If several rows match, the last one read wins. With
            // IgnoreCanceled only non-cancelled invoices count.
            string no_facture = "";
            string filter = "";
            if (IgnoreCanceled)
            {
                filter = string.Format("SELECT facture.no_facture FROM ligvtefacture LEFT JOIN facture ON (ligvtefacture.no_facture = facture.no_facture) WHERE t_annulation = false AND no_ligvte = {0}", System.Convert.ToInt64(no_ligvte));
            }
            else
            {
                filter = string.Format("SELECT no_facture FROM ligvtefacture WHERE no_ligvte = {0}", System.Convert.ToInt64(no_ligvte));
            }
            new SQLDirectReader(ctx.Pool, filter).OnData(
                delegate(SQLDirectReader reader, SQLReaderResult result)
                {
                    while (result.DataReader.Read())
                    {
                        no_facture = result.DataReader.GetString(0); ;
                    }
                }
            ).Execute(ctx.ProgressTraitment);

            return no_facture;
        }

        /// <summary>
        /// Crée une facture de vente détaillée à partir du numéro de ligvte.
        /// </summary>
        /// <param name="ctx">Le contexte du metier.</param>
        /// <param name="no_ligvte">Le numéro du ligvte.</param>
        /// <param name="NomClient">Le nom du client a rentrer.</param>
        /// <param name="Addr1">L'adresse principale à mettre sur la facture.</param>
        /// <param name="Addr2">L'adresse complémentaire à mettre sur la facture.</param>
        /// <param name="Addr3">Le lieu-dit à mettre sur la facture.</param>
        /// <param name="Ville">L'ville pour la facture.</param>
        /// <param name="CodePostal">Le code postal pour la facture.</param>
        /// <param name="Pays">Le pays pour la facture.</param>
        /// <param name="RaisonSociale">La raison sociale pour la facture.</param>
        /// <param name="IgnoreCanceled">Indique s'il faut ignorer les factures d'annulation.</param>
        /// <returns>Le numéro de la facture pour ce ligvte.</returns>
        public static string CreateOrReturnNoFacture(ContexteMetier ctx, string no_ligvte, string NomClient, string Addr1, string Addr2, string Addr3, string Ville, string CodePostal, string Pays, string RaisonSociale, bool IgnoreCanceled)
        {
            // Returns the existing invoice for the line, or creates a detail invoice with no
            // receiver record and the typed buyer address. It returns null when the line number is
            // empty, when the sale's store or company is missing, or when the name and raison
            // sociale, the postcode, the city or the country is empty.
            if (no_ligvte == null || no_ligvte == "")
                return null;

            string no_facture = GetNoFactureFromLigVte(ctx, no_ligvte, IgnoreCanceled);

            // FactCliMode picks the issuer: the sale's store or that store's company.
            ModeFacturationMembre Type = (ModeFacturationMembre)ctx.UserParam.GetValue("FactCliMode");
            #region Création de la facture
            if (no_facture == "")
            {
                long no_magasin = 0;
                long no_societe = 0;
                new SQLDirectReader(ctx.Pool, string.Format("SELECT e.no_magasin, m.no_societe FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) WHERE l.no_ligvte = {0}", System.Convert.ToInt64(no_ligvte))).OnData(
                    delegate(SQLDirectReader reader, SQLReaderResult result)
                    {
                        while (result.DataReader.Read())
                        {
                            no_magasin = result.DataReader.GetInt64(0);
                            no_societe = result.DataReader.GetInt64(1);
                        }
                    }
                ).Execute(ctx.ProgressTraitment);

                // Both issuer numbers are required whatever the mode. The buyer checks match those
                // that ListCheckData applies to invoices without a receiver.
                if (no_magasin == 0 || no_societe == 0 || (NomClient == "" && RaisonSociale == "") || CodePostal == "" || Ville == "" || Pays == "")
                    return null;

                MetierFacture Facture = new MetierFacture();
                // Such an invoice falls due today, since the setter keeps only the date.
                Facture.SetFactureDateExigibilite(DateTime.Now);
                // The buyer setters trim every value and lowercase the name, postcode, city and
                // raison sociale.
                Facture.SetFactureAcNom(NomClient);
                Facture.SetFactureAcAddr1(Addr1);
                Facture.SetFactureAcAddr2(Addr2);
                Facture.SetFactureAcAddr3(Addr3);
                Facture.SetFactureAcCodePoste(CodePostal);
                Facture.SetFactureAcVille(Ville);
                Facture.SetFactureAcPays(Pays);
                Facture.SetFactureAcRaisonSociale(RaisonSociale);
                switch (Type)
                {
                    case ModeFacturationMembre.Magasin:
                        Facture.SetFactureNoMagasinE((object)no_magasin);
                        break;
                    case ModeFacturationMembre.Societe:
                        Facture.SetFactureNoSocieteE((object)no_societe);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                // The invoice number is read after Sauvegarde, which assigns it.
                Facture.AddLigVte(ctx, System.Convert.ToInt64(no_ligvte));
                Facture.Sauvegarde(ctx);

                no_facture = Facture.GetFactureNoFacture().ToString();
            }
            #endregion
            return no_facture;
        }

        /// <summary>
        /// Crée une facture de vente détaillée à partir du numéro de ligvte.
        /// </summary>
        /// <param name="ctx">Le contexte du metier.</param>
        /// <param name="no_ligvte">Le numéro du ligvte.</param>
        /// <param name="IgnoreCanceled">Indique s'il faut ignorer les factures d'annulation.</param>
        /// <param name="no_membre">Le numéro du membre, si on le connait.</param>
        /// <param name="NomClient">Le nom du client a rentrer.</param>
        /// <param name="Addr1">L'adresse principale à mettre sur la facture.</param>
        /// <param name="Addr2">L'adresse complémentaire à mettre sur la facture.</param>
        /// <param name="Addr3">Le lieu-dit à mettre sur la facture.</param>
        /// <param name="Ville">L'ville pour la facture.</param>
        /// <param name="CodePostal">Le code postal pour la facture.</param>
        /// <param name="Pays">Le pays pour la facture.</param>
        /// <param name="RaisonSociale">La raison sociale pour la facture.</param>
        /// <returns>Le numéro de la facture pour ce ligvte.</returns>
        public static string CreateOrReturnNoFacture(ContexteMetier ctx, string no_ligvte, bool IgnoreCanceled, string no_membre = null, string NomClient = null, string Addr1 = null, string Addr2 = null, string Addr3 = null, string Ville = null, string CodePostal = null, string Pays = null, string RaisonSociale = null)
        {
            // Variant that bills the card's member, or the no_membre passed in, which takes
            // precedence. When the address arguments are left null, the before-save handler sees
            // empty buyer fields and fills them from the member record.
            if (no_ligvte == null || no_ligvte == "")
                return null;

            string no_facture = GetNoFactureFromLigVte(ctx, no_ligvte, IgnoreCanceled);

            ModeFacturationMembre Type = (ModeFacturationMembre)ctx.UserParam.GetValue("FactCliMode");
            #region Création de la facture
            if (no_facture == "")
            {
                long no_magasin = 0;
                long no_societe = 0;
                new SQLDirectReader(ctx.Pool, string.Format("SELECT c.no_membre, e.no_magasin, m.no_societe FROM ligvte AS l LEFT JOIN carte AS c ON (c.no_carte = l.no_carte) LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) WHERE l.no_ligvte = {0}", System.Convert.ToInt64(no_ligvte))).OnData(
                    delegate(SQLDirectReader reader, SQLReaderResult result)
                    {
                        while (result.DataReader.Read())
                        {
                            if (no_membre == null)
                                no_membre = result.DataReader.GetString(0);
                            no_magasin = result.DataReader.GetInt64(1);
                            no_societe = result.DataReader.GetInt64(2);
                        }
                    }
                ).Execute(ctx.ProgressTraitment);

                // A store, a company and a member are all required. Otherwise nothing is created.
                if (no_magasin == 0 || no_societe == 0 || no_membre == null)
                    return null;

                MetierFacture Facture = new MetierFacture();
                Facture.SetFactureDateExigibilite(DateTime.Now);
                // The member number arrives as a string and is converted to long, because
                // SetFactureNoMembre accepts only a long.
                Facture.SetFactureNoMembre((object)System.Convert.ToInt64(no_membre));
                Facture.SetFactureAcNom(NomClient);
                Facture.SetFactureAcAddr1(Addr1);
                Facture.SetFactureAcAddr2(Addr2);
                Facture.SetFactureAcAddr3(Addr3);
                Facture.SetFactureAcCodePoste(CodePostal);
                Facture.SetFactureAcVille(Ville);
                Facture.SetFactureAcPays(Pays);
                Facture.SetFactureAcRaisonSociale(RaisonSociale);
                switch (Type)
                {
                    case ModeFacturationMembre.Magasin:
                        Facture.SetFactureNoMagasinE((object)no_magasin);
                        break;
                    case ModeFacturationMembre.Societe:
                        Facture.SetFactureNoSocieteE((object)no_societe);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                Facture.AddLigVte(ctx, System.Convert.ToInt64(no_ligvte));
                Facture.Sauvegarde(ctx);

                no_facture = Facture.GetFactureNoFacture().ToString();
            }
            #endregion
            return no_facture;
        }

        /// <summary>
        /// Crée une facture de vente en gros à partir du numéro de mvtmagasin.
        /// </summary>
        /// <param name="ctx">Le contexte du metier.</param>
        /// <param name="no_mvtmagasin">Le numéro du mouvement magasin.</param>
        /// <returns>Le numéro de la facture pour ce mouvement.</returns>
        public static string CreateOrReturnNoFactureTra(ContexteMetier ctx, string no_mvtmagasin)
        {
            // Returns the invoice linked to the movement, whether cancelled or not, or creates
            // one. An EmissionStock movement gives a store-to-store invoice (store and linked
            // store) or a company-to-company one, according to FactTraMode. A VenteClient movement
            // gives a wholesale invoice to the mvtent member, whose issuer follows
            // FactTraMembreMode.
            if (no_mvtmagasin == null || no_mvtmagasin == "")
                return null;

            string no_facture = null;

            new SQLDirectReader(ctx.Pool, string.Format("SELECT no_facture FROM mvtmagasinfacture WHERE no_mvtmagasin = {0}", System.Convert.ToInt64(no_mvtmagasin))).OnData(
                delegate(SQLDirectReader reader, SQLReaderResult result)
                {
                    while (result.DataReader.Read())
                    {
                        no_facture = result.DataReader.GetString(0);
                    }
                }
            ).Execute(ctx.ProgressTraitment);

            if (no_facture == null)
            {
                ModeFacturationTra modeTra = (ModeFacturationTra)ctx.UserParam.GetValue("FactTraMode");
                ModeFacturationTra modeGros = (ModeFacturationTra)ctx.UserParam.GetValue("FactTraMembreMode");

                long no_emet = 0;
                long no_recept = 0;
                bool gros = false;

                // The query only finds sent movements (maj = Envoyee). Column indexes: 0 store, 1
                // its company, 2 typeent, 3 linked store, 4 its company, 5 member.
                string Requete = string.Format("SELECT mm.no_magasin, mage.no_societe, mm.typeent, mm.no_magasinlien, magr.no_societe, me.no_membre, mm.maj FROM mvtmagasin AS mm LEFT JOIN magasin AS mage ON (mm.no_magasin = mage.no_magasin) LEFT JOIN magasin AS magr ON (mm.no_magasinlien = magr.no_magasin) LEFT JOIN mvtent AS me ON (mm.no_mvtent = me.no_mvtent) WHERE mm.no_mvtmagasin = {0} AND mm.maj = {1}", System.Convert.ToInt64(no_mvtmagasin), (int)OpMaj.Envoyee);
                new SQLDirectReader(ctx.Pool, Requete).OnData(
                    delegate(SQLDirectReader reader, SQLReaderResult result)
                    {
                        while (result.DataReader.Read())
                        {
                            switch ((MetierMvt.TypeRealMvt)result.DataReader.GetInt32(2))
                            {
                                case MetierMvt.TypeRealMvt.EmissionStock:
                                    if (modeTra == ModeFacturationTra.Magasin)
                                    {
                                        no_emet = result.DataReader.GetInt64(0);
                                        no_recept = result.DataReader.GetInt64(3);
                                    }
                                    else
                                    {
                                        no_emet = result.DataReader.GetInt64(1);
                                        no_recept = result.DataReader.GetInt64(4);
                                    }
                                    break;
                                case MetierMvt.TypeRealMvt.VenteClient:
                                    gros = true;
                                    if (modeGros == ModeFacturationTra.Magasin)
                                    {
                                        no_emet = result.DataReader.GetInt64(0);
                                        no_recept = result.DataReader.GetInt64(5);
                                    }
                                    else
                                    {
                                        no_emet = result.DataReader.GetInt64(1);
                                        no_recept = result.DataReader.GetInt64(5);
                                    }
                                    break;
                            }
                        }
                    }
                ).Execute(ctx.ProgressTraitment);

                // A zero means no sent movement was found, its typeent is neither of the two
                // handled, or a side is missing. Nothing is created in those cases.
                if (no_emet == 0 || no_recept == 0)
                    return null;

                MetierFacture Facture = new MetierFacture();
                Facture.SetFactureDateExigibilite(DateTime.Now);
                if (gros)
                {
                    switch (modeGros)
                    {
                        case ModeFacturationTra.Magasin:
                            Facture.SetFactureNoMagasinE((object)no_emet);
                            break;
                        case ModeFacturationTra.Societe:
                            Facture.SetFactureNoSocieteE((object)no_emet);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    Facture.SetFactureNoMembre((object)no_recept);
                }
                else
                {
                    switch (modeTra)
                    {
                        case ModeFacturationTra.Magasin:
                            Facture.SetFactureNoMagasinE((object)no_emet);
                            Facture.SetFactureNoMagasin((object)no_recept);
                            break;
                        case ModeFacturationTra.Societe:
                            Facture.SetFactureNoSocieteE((object)no_emet);
                            Facture.SetFactureNoSociete((object)no_recept);
                            break;
                        default:
                            throw new NotImplementedException();
                    }

                }

                // An exception from AddMvtMagasin, such as a missing movement row, makes this
                // method return null without saving.
                try
                {
                    Facture.AddMvtMagasin(ctx, System.Convert.ToInt64(no_mvtmagasin));
                }
                catch
                {
                    return null;
                }
                Facture.Sauvegarde(ctx);

                no_facture = Facture.GetFactureNoFacture().ToString();
            }

            return no_facture;
        }
        #endregion
        #endregion

        /// <summary>
        /// Creates the root facture row. Its child link tables are attached by Ref_Facture's
        /// construction handler.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            this._Facture = new TClassTable(Parent, new Ref_Facture(), ContexteCMetier);
            return new TClassTable[] { this._Facture };
        }

        /// <summary>
        /// Convert.ToInt64 rejects a non-numeric number before the filter is built.
        /// </summary>
        public static MetierFacture LoadFromNoFacture(ContexteMetier Contexte, string No_Facture)
        {
            MetierFacture ret = new MetierFacture();
            ret.Load(Contexte,
                new ChampWhere("facture", string.Format("facture.no_facture = {0}", System.Convert.ToInt64(No_Facture)))
            );
            return ret;
        }

        /// <summary>
        /// Loads the non-cancelled invoice that contains the given sale line.
        /// </summary>
        public static MetierFacture LoadFromNoLigVte(ContexteMetier Contexte, string No_LigVte)
        {
            MetierFacture ret = new MetierFacture();
            ret.Load(Contexte,
                new ChampWhere("facture", string.Format("facture.no_facture in (SELECT no_facture FROM LigVteFacture WHERE no_ligvte = {0}) AND facture.t_annulation = false", System.Convert.ToInt64(No_LigVte)))
            );
            return ret;
        }

        /// <summary>
        /// Charge la facture annuler.
        /// </summary>
        /// <param name="Contexte">Le contexte du metier.</param>
        /// <param name="No_Facture">Le numero de la facture a charger</param>
        /// <returns>La facture a annuler</returns>
        public static MetierFacture ModifyFromNoFacture(ContexteMetier Contexte, string No_Facture)
        {
            // Loads the invoice, calls CloneNew, then records the loaded number as no_last_facture
            // with _Annulation set. AddLigVte and AddMvtMagasin then ignore links on that earlier
            // invoice, so its lines and movements can be added again.
            MetierFacture ret = new MetierFacture();
            ret.Load(Contexte,
                new ChampWhere("facture", string.Format("facture.no_facture = {0}", System.Convert.ToInt64(No_Facture)))
            );
            ret.CloneNew();
            ret.SetFactureNoLastFacture(Int64.Parse(No_Facture));
            ret._Annulation = true;

            return ret;
        }

        public MetierFacture.TypeRecepteurFacture GetFactureTypeRecepteur()
        {
            return _Type;
        }

        #region Gets

        #region Numéros
        public object GetFactureNoSociete()
        {
            return this._Facture["no_societe"];
        }

        public object GetFactureNoSocieteE()
        {
            return this._Facture["no_societee"];
        }

        public object GetFactureNoMembre()
        {
            return this._Facture["no_membre"];
        }

        public object GetFactureNoFamilleClient()
        {
            return this._Facture["no_familleclient"];
        }

        public object GetFactureNoMagasin()
        {
            return this._Facture["no_magasin"];
        }

        public object GetFactureNoMagasinE()
        {
            return this._Facture["no_magasine"];
        }

        public object GetFactureNoFacture()
        {
            return this._Facture["no_facture"];
        }

        public object GetFactureNoLastFacture()
        {
            return this._Facture["no_last_facture"];
        }

        public object GetFactureNoNewFacture()
        {
            return this._Facture["t_no_new_facture"];
        }

        #endregion

        #region Dates
        public DateTime GetFactureDate()
        {
            return (DateTime)this._Facture["date"];
        }

        public DateTime GetFactureDateExigibilite()
        {
            return (DateTime)this._Facture["dateexigibilite"];
        }

        public DateTime GetFactureDateCreation()
        {
            return (DateTime)this._Facture["datecreation"];
        }

        public DateTime GetFactureDateImpression()
        {
            return (DateTime)this._Facture["dateimpression"];
        }
        #endregion

        #region Autres
        public long GetFactureCodeFacture()
        {
            return (long)this._Facture["codefacture"];
        }

        public string[] GetFactureNote()
        {
            // The note is split into lines after carriage returns are removed. For example,
            // "a\r\nb" gives ["a","b"]. A null note throws.
            return ((string)this._Facture["note"]).Replace("\r", "").Split('\n');
        }

        public decimal GetFacturePVTTC()
        {
            return (decimal)this._Facture["t_pvttc"];
        }

        public decimal GetFacturePVHT()
        {
            return (decimal)this._Facture["t_pvht"];
        }

        public bool GetFactureAnnulation()
        {
            return (bool)this._Facture["annulation"];
        }

        public TypeFacture GetFactureType()
        {
            return (TypeFacture)this._Facture["type"];
        }

        public int GetFactureNoLien()
        {
            // Counts the non-deleted links of both kinds. For example, three movements with one
            // deleted plus two sale lines give 4.
            int nb = 0;
            foreach (TClassTable Mvt in this._Facture.GetTables("mvtmagasinfacture"))
            {
                if (!Mvt.A_Supprimer)
                    nb++;
            }

            foreach (TClassTable Lig in this._Facture.GetTables("ligvtefacture"))
            {
                if (!Lig.A_Supprimer)
                    nb++;
            }
            return nb;
        }
        #endregion

        #region Acheteur
        public string GetFactureAcAddr1()
        {
            return (string)this._Facture["ac_adresse1"];
        }
        public string GetFactureAcAddr2()
        {
            return (string)this._Facture["ac_adresse2"];
        }
        public string GetFactureAcAddr3()
        {
            return (string)this._Facture["ac_adresse3"];
        }
        public string GetFactureAcCodePoste()
        {
            return (string)this._Facture["ac_code_poste"];
        }
        public string GetFactureAcPays()
        {
            return (string)this._Facture["ac_pays"];
        }
        public string GetFactureAcVille()
        {
            return (string)this._Facture["ac_ville"];
        }
        public string GetFactureAcNom()
        {
            return (string)this._Facture["ac_nom"];
        }
        public string GetFactureAcRaisonSociale()
        {
            return (string)this._Facture["ac_raisonsociale"];
        }
        #endregion

        #region Vendeur
        public string GetFactureVdRaisonSociale()
        {
            return (string)this._Facture["vd_raisonsociale"];
        }
        public string GetFactureVdAddr1()
        {
            return (string)this._Facture["vd_adresse1"];
        }
        public string GetFactureVdAddr2()
        {
            return (string)this._Facture["vd_adresse2"];
        }
        public string GetFactureVdAddr3()
        {
            return (string)this._Facture["vd_adresse3"];
        }
        public string GetFactureVdCodePoste()
        {
            return (string)this._Facture["vd_code_poste"];
        }
        public string GetFactureVdPays()
        {
            return (string)this._Facture["vd_pays"];
        }
        public string GetFactureVdVille()
        {
            return (string)this._Facture["vd_ville"];
        }
        public string GetFactureVdNom()
        {
            return (string)this._Facture["vd_nom"];
        }
        #endregion

        public bool IsFactureAllLien()
        {
            return (int)this._Facture["nolien"] == (int)this._Facture["t_nolien"];
        }
        #endregion

        #region Sets

        /// <summary>
        /// Choisi le magasin de l'entité pour la facturation. Met no_societee à null.
        /// </summary>
        /// <param name="No_Magasin">Le numéro du magasin, de type long.</param>
        public void SetFactureNoMagasinE(object No_Magasin)
        {
            // A null argument changes nothing. A non-long argument, even an int, throws, so
            // callers box a long. The other issuer column is nulled first. A different store is
            // accepted only during creation, and it clears all existing lines and movements if a
            // store was already set. Passing the current store again is allowed at any time.
            if (No_Magasin != null)
            {
                if (No_Magasin is long)
                {
                    (this._Facture["no_societee"]) = null;
                    if (this._Facture["no_magasine"] == null || (long)this._Facture["no_magasine"] != (long)No_Magasin)
                    {
                        if (this.IsCreation())
                        {
                            if (this._Facture["no_magasine"] != null)
                            {
                                this.ClearLigVte();
                                this.ClearMvtMagasin();
                            }
                            this._Facture["no_magasine"] = No_Magasin;
                        }
                        else
                            throw new UEG_Exception((int)CodeExceptionCreate.Develop, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                    }
                }
                else
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("Le numéro de magasin doit être un long ou null"));
            }
        }

        /// <summary>
        /// Choisi la société de l'entité pour la facturation. Met no_magasine à null.
        /// </summary>
        /// <param name="No_Societe">Le numéro de la société, de type long.</param>
        public void SetFactureNoSocieteE(object No_Societe)
        {
            // Mirror of SetFactureNoMagasinE for the issuing company. no_magasine is nulled even
            // when the company number is unchanged.
            if (No_Societe != null)
            {
                if (No_Societe is long)
                {
                    (this._Facture["no_magasine"]) = null;
                    if (this._Facture["no_societee"] == null || (long)this._Facture["no_societee"] != (long)No_Societe)
                    {
                        if (this.IsCreation())
                        {
                            if (this._Facture["no_societee"] != null)
                            {
                                this.ClearLigVte();
                                this.ClearMvtMagasin();
                            }
                            this._Facture["no_societee"] = No_Societe;
                        }
                        else
                            throw new UEG_Exception((int)CodeExceptionCreate.Develop, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                    }
                }
                else
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("Le numéro de société doit être un long ou null"));
            }
        }

        /// <summary>
        /// Choisi le type de destinataire de la facturation.
        /// </summary>
        /// <param name="Type">Le type de destinataire.</param>
        public void SetTypeRecepteurFacture(TypeRecepteurFacture Type)
        {
            // Changing the receiver type is refused outside creation and on a replacing invoice.
            // Setting the current type again is always allowed.
            if (Type != this._Type)
            {
                if (this.IsCreation() == false)
                    throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en modification !"));

                if (_Annulation == true)
                    throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en annulation !"));
                this._Type = Type;
            }
        }

        /// <summary>
        /// Choisi le type de facture.
        /// </summary>
        public void SetTypeFacture(TypeFacture Type)
        {
            // The stored type is recomputed by the before-save handler, so a value set here does
            // not survive Sauvegarde.
            if (this._Facture["type"] == null || (this._Facture["type"] != null && (int)this._Facture["type"] != (int)Type))
            {
                if (this.IsCreation() == false)
                    throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en modification !"));

                if (_Annulation == true)
                    throw new NotSupportedException(LoadPack.Translate("Impossible de choisir le type de facture en annulation !"));
                this._Facture["type"] = (int)Type;
            }
        }

        /// <summary>
        /// Choisi la société comme destinataire de la facturation. Met TypeRecepteurFacture à Societe.No_magasin, no_familleclient, no_membre vont à null.
        /// </summary>
        /// <param name="No_Societe">Le numéro de la société, de type long.</param>
        public void SetFactureNoSociete(object No_Societe)
        {
            // The other three receiver columns are nulled before the creation check. A different
            // company then follows the same rules as the issuer setters and sets the receiver type
            // to Societe.
            if (No_Societe != null)
            {
                if (No_Societe is long)
                {
                    this._Facture["no_magasin"] = null;
                    this._Facture["no_familleclient"] = null;
                    this._Facture["no_membre"] = null;
                    if (this._Facture["no_societe"] == null || (long)this._Facture["no_societe"] != (long)No_Societe)
                    {
                        if (this.IsCreation())
                        {
                            if (this._Facture["no_societe"] != null)
                            {
                                this.ClearLigVte();
                                this.ClearMvtMagasin();
                            }
                            this._Facture["no_societe"] = No_Societe;
                            this.SetTypeRecepteurFacture(TypeRecepteurFacture.Societe);
                        }
                        else
                            throw new UEG_Exception((int)CodeExceptionCreate.Develop, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                    }
                }
                else
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("Le numéro de société doit être un long ou null"));
            }
        }

        /// <summary>
        /// Choisi le magasin comme destinataire de la facturation. No_Societe, no_familleclient, no_membre vont à null et TypeRecepteurFacture à Magasin.
        /// </summary>
        /// <param name="No_Magasin">Le numéro du magasin, de type long.</param>
        public void SetFactureNoMagasin(object No_Magasin)
        {
            // Same pattern for a store receiver, which sets the receiver type to Magasin.
            if (No_Magasin != null)
            {
                if (No_Magasin is long)
                {
                    this._Facture["no_societe"] = null;
                    this._Facture["no_familleclient"] = null;
                    this._Facture["no_membre"] = null;
                    if (this._Facture["no_magasin"] == null || (long)this._Facture["no_magasin"] != (long)No_Magasin)
                    {
                        if (this.IsCreation())
                        {
                            if (this._Facture["no_magasin"] != null)
                            {
                                this.ClearLigVte();
                                this.ClearMvtMagasin();
                            }
                            this._Facture["no_magasin"] = No_Magasin;
                            this.SetTypeRecepteurFacture(TypeRecepteurFacture.Magasin);
                        }
                        else
                            throw new UEG_Exception((int)CodeExceptionCreate.Develop, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                    }
                }
                else
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("Le numéro de magasin doit être un long ou null"));
            }
        }

        /// <summary>
        /// Choisi la familleclient comme destinataire de la facturation. No_Societe, no_magasin, no_membre vont à null et TypeRecepteurFacture à Famille.
        /// </summary>
        /// <param name="No_FamilleClient">Le numéro de la famille, de type long.</param>
        public void SetFactureNoFamilleClient(object No_FamilleClient)
        {
            // Same pattern for a family receiver, which sets the receiver type to Famille.
            if (No_FamilleClient != null)
            {
                if (No_FamilleClient is long)
                {
                    this._Facture["no_societe"] = null;
                    this._Facture["no_magasin"] = null;
                    this._Facture["no_membre"] = null;
                    if (this._Facture["no_familleclient"] == null || (long)this._Facture["no_familleclient"] != (long)No_FamilleClient)
                    {
                        if (this.IsCreation())
                        {
                            if (this._Facture["no_familleclient"] != null)
                            {
                                this.ClearLigVte();
                                this.ClearMvtMagasin();
                            }
                            this._Facture["no_familleclient"] = No_FamilleClient;
                            this.SetTypeRecepteurFacture(TypeRecepteurFacture.Famille);
                        }
                        else
                            throw new UEG_Exception((int)CodeExceptionCreate.Develop, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                    }
                }
                else
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("Le numéro de familleclient doit être un long ou null"));
            }
        }

        /// <summary>
        /// Choisi le membre comme destinataire de la facturation. No_Societe, no_magasin, no_familleclient vont à null et TypeRecepteurFacture à Client.
        /// </summary>
        /// <param name="No_Membre">Le numéro du membre, de type long.</param>
        public void SetFactureNoMembre(object No_Membre)
        {
            // Same pattern for a member receiver, which sets the receiver type to Client.
            if (No_Membre != null)
            {
                if (No_Membre is long)
                {
                    this._Facture["no_societe"] = null;
                    this._Facture["no_magasin"] = null;
                    this._Facture["no_familleclient"] = null;
                    if (this._Facture["no_membre"] == null || (long)this._Facture["no_membre"] != (long)No_Membre)
                    {
                        if (this.IsCreation())
                        {
                            if (this._Facture["no_membre"] != null)
                            {
                                this.ClearLigVte();
                                this.ClearMvtMagasin();
                            }
                            this._Facture["no_membre"] = No_Membre;
                            this.SetTypeRecepteurFacture(TypeRecepteurFacture.Client);
                        }
                        else
                            throw new UEG_Exception((int)CodeExceptionCreate.Develop, LoadPack.Translate("Impossible de modifier une facture ! Erreur de développement !"));
                    }
                }
                else
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("Le numéro de membre doit être un long ou null"));
            }
        }

        /// <summary>
        /// Choisi la facture a annulé.
        /// </summary>
        /// <param name="No_LastFacture">Le numéro de la facture a annulé, de type long.</param>
        public void SetFactureNoLastFacture(object No_LastFacture)
        {
            // A null argument only resets _Annulation to false and leaves no_last_facture as it
            // was.
            if (No_LastFacture != null)
            {
                if (No_LastFacture is long)
                {
                    this._Facture["no_last_facture"] = No_LastFacture;
                    this._Annulation = true;
                }
                else
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("Le numéro de dernière facture doit être un long ou null"));
            }
            else
                this._Annulation = false;
        }

        /// <summary>
        /// Choisi la date d'exigibilité de la facture.
        /// </summary>
        /// <param name="Date">La date d'exigibilité</param>
        public void SetFactureDateExigibilite(DateTime Date)
        {
            // Only the date part is stored, so due dates never carry a time.
            this._Facture["dateexigibilite"] = Date.Date;
        }

        /// <summary>
        /// Choisi la date d'impression de la facture.
        /// </summary>
        /// <param name="Date">La date d'impression.</param>
        public void SetFactureDateImpression(DateTime Date)
        {
            this._Facture["dateimpression"] = Date.Date;
        }
        

        /// <summary>
        /// Choisi la note de la facture.
        /// </summary>
        /// <param name="Note">La note de la facture</param>
        public void SetFactureNote(String Note)
        {
            // The note is trimmed before storing, and a null note throws.
            this._Facture["note"] = Note.Trim();
        }

        #region Acheteur
        public void SetFactureAcNom(String Nom)
        {
            // The name is lowercased and trimmed. A null name stays null, which the before-save
            // handler treats as empty.
            if (Nom != null) Nom = Nom.ToLower().Trim();

            this._Facture["ac_nom"] = (Object)Nom;
        }

        public void SetFactureAcAddr1(String Addr1)
        {
            if (Addr1 != null) Addr1 = Addr1.Trim();
            this._Facture["ac_adresse1"] = (Object)Addr1;
        }

        public void SetFactureAcAddr2(String Addr2)
        {
            if (Addr2 != null) Addr2 = Addr2.Trim();
            this._Facture["ac_adresse2"] = (Object)Addr2;
        }

        public void SetFactureAcAddr3(String Addr3)
        {
            if (Addr3 != null) Addr3 = Addr3.Trim();
            this._Facture["ac_adresse3"] = (Object)Addr3;
        }

        public void SetFactureAcCodePoste(String CodePoste)
        {
            // The postcode is lowercased as well as trimmed.
            if (CodePoste != null) CodePoste = CodePoste.ToLower().Trim();

            this._Facture["ac_code_poste"] = (Object)CodePoste;
        }

        public void SetFactureAcRaisonSociale(String AcRaisonSociale)
        {
            if (AcRaisonSociale != null) AcRaisonSociale = AcRaisonSociale.ToLower().Trim();

            this._Facture["ac_raisonsociale"] = (Object)AcRaisonSociale;
        }

        public void SetFactureAcVille(String Ville)
        {
            if (Ville != null) Ville = Ville.ToLower().Trim();

            this._Facture["ac_ville"] = (Object)Ville;
        }

        public void SetFactureAcPays(String Pays)
        {
            // The country is only trimmed, keeping its case. GetFacturesReports compares country
            // names ignoring case.
            if (Pays != null) Pays = Pays.Trim();

            this._Facture["ac_pays"] = (Object)Pays;
        }
        #endregion
        #endregion

        #region Liste mouvements magasins
        /// <summary>
        /// Ajoute un mvtmagasin directement depuis la bdd.
        ///  la facture en cours de création n'a pas besoin d'en connaître le contenu
        /// </summary>
        /// <param name="No_MvtMagasin">Le numéro du mvtmagasin.</param>
        /// <returns>Magic number vers mvtmagasinfacture ou null si le mvt magasin est déjà facturé ou n'est pas facturable. </returns>
        public MagicNumber AddMvtMagasin(ContexteMetier ContexteMetier, long No_MvtMagasin)
        {
            long cpt = 0;
            string filterFact = "";
            // On a replacing invoice, links held by the invoice being replaced are left out of the
            // count.
            if (this.GetFactureNoLastFacture() != null)
                filterFact = "AND facture.no_facture != " + this.GetFactureNoLastFacture();

            new SQLDirectReader(ContexteMetier.Pool, string.Format("SELECT count(*) FROM mvtmagasinfacture LEFT JOIN facture ON (mvtmagasinfacture.no_facture = facture.no_facture) WHERE no_mvtmagasin = {0} AND facture.t_annulation = false {1}", No_MvtMagasin, filterFact)).OnData(
                delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    if (SqlDataResult.DataReader.Read())
                    {
                        cpt = SqlDataResult.DataReader.GetInt64(0);
                    }
                }
            ).Execute(ContexteMetier.ProgressTraitment);

            // A movement already on another non-cancelled invoice is refused with null rather than
            // an exception.
            if (cpt > 0)
                return null;

            TClassTables tbles = this._Facture.GetTables("mvtmagasinfacture");
            // Re-adding a known number restores its row and returns the same handle without
            // rechecking the movement.
            if (this._DicMvtMagasin.ContainsKey(No_MvtMagasin))
            {
                tbles[this._DicMvtMagasin[No_MvtMagasin]].Restore();
                return (this._DicMvtMagasin[No_MvtMagasin]);
            }
            else
            {
                #region Vérifie que le mvt a créer est correcte
                MetierMvt.TypeRealMvt TypeRealMvt = MetierMvt.TypeRealMvt.Aucune;
                MetierMvt.TypeUniversalMvt TypeUniversalMvt = MetierMvt.TypeUniversalMvt.Aucun;
                OpMaj OpMaj = OpMaj.Creee;
                long no_magasin = 0;

                // A missing movement row throws from inside the handler.
                new SQLDirectReader(ContexteMetier.Pool, string.Format("SELECT no_magasin, typeent, maj, soustype FROM mvtmagasin WHERE no_mvtmagasin = {0}", No_MvtMagasin)).OnData(
                    delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        if (SqlDataResult.DataReader.Read())
                        {
                            no_magasin = SqlDataResult.DataReader.GetInt64(0);
                            TypeRealMvt = (MetierMvt.TypeRealMvt)SqlDataResult.DataReader.GetInt32(1);
                            OpMaj = (OpMaj)SqlDataResult.DataReader.GetInt32(2);
                            TypeUniversalMvt = (MetierMvt.TypeUniversalMvt)SqlDataResult.DataReader.GetInt32(3);
                        }
                        else
                            throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, LoadPack.Translate("La ligne MvtMagasin n'existe pas ou n'est pas compatible"));
                    }
                ).Execute(ContexteMetier.ProgressTraitment);
                // EmissionStock and VenteClient movements are accepted. Any other typeent passes
                // only when its soustype equals ReceptionRet exactly. The movement must also be
                // sent.
                switch (TypeRealMvt)
                {
                    case MetierMvt.TypeRealMvt.EmissionStock:
                        break;
                    case MetierMvt.TypeRealMvt.VenteClient:
                        break;
                    default:
                        if (TypeUniversalMvt != MetierMvt.TypeUniversalMvt.ReceptionRet)
                            return null;
                        break;
                }
                switch (OpMaj)
                {
                    case OpMaj.Envoyee:
                        break;
                    default:
                        return null;
                }
                #endregion

                // The new link row records the movement and its store. Its handle is remembered
                // for later Restore or Delete.
                TClassTable r = tbles.AddNewClassTable();
                r["no_mvtmagasin"] = No_MvtMagasin;
                r["no_magasin"] = no_magasin;
                this._DicMvtMagasin.Add(No_MvtMagasin, r.MagicNumber);
                return r.MagicNumber;
            }
        }

        /// <summary>
        /// Delete only marks the row, and the dictionary keeps the entry so that AddMvtMagasin can
        /// restore it.
        /// </summary>
        public void DeleteMvtMagasin(long No_MvtMagasin)
        {
            if (this._DicMvtMagasin.ContainsKey(No_MvtMagasin))
                this._Facture.GetTables("mvtmagasinfacture")[this._DicMvtMagasin[No_MvtMagasin]].Delete();
        }

        /// <summary>
        /// Marks every movement link for deletion. The issuer and receiver setters call this when
        /// the party changes.
        /// </summary>
        public void ClearMvtMagasin()
        {
            foreach (TClassTable Mvt in this._Facture.GetTables("mvtmagasinfacture"))
            {
                 Mvt.Delete();
            }
        }
        #endregion

        #region Liste lignes de vente
        /// <summary>
        /// Ajoute un ligvte directement depuis la bdd.
        /// La facture en cours de création n'a pas besoin d'en connaître le contenu
        /// </summary>
        /// <param name="No_LigVte">Le numéro du ligvte.</param>
        /// <returns>Magic number vers ligvtefacture ou null si le ligvte est déjà facturé. </returns>
        public MagicNumber AddLigVte(ContexteMetier ContexteMetier, long No_LigVte)
        {
            long cpt = 0;

            string filterFact = "";
            if (this.GetFactureNoLastFacture() != null)
                filterFact = "AND facture.no_facture != " + this.GetFactureNoLastFacture();

            new SQLDirectReader(ContexteMetier.Pool, string.Format("SELECT count(*) FROM ligvtefacture LEFT JOIN facture ON (ligvtefacture.no_facture = facture.no_facture) WHERE no_ligvte = {0} AND facture.t_annulation = false {1}", No_LigVte, filterFact)).OnData(
                delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    if (SqlDataResult.DataReader.Read())
                    {
                        cpt = SqlDataResult.DataReader.GetInt64(0);
                    }
                }
            ).Execute(ContexteMetier.ProgressTraitment);

            if (cpt > 0)
                return null;

            TClassTables tbles = this._Facture.GetTables("ligvtefacture");
            if (this._DicLigVte.ContainsKey(No_LigVte))
            {
                tbles[this._DicLigVte[No_LigVte]].Restore();
                return (this._DicLigVte[No_LigVte]);
            }
            else
            {
                // The link row is created before the checks below, and is marked for deletion
                // before the exception thrown after them.
                TClassTable ligvteFacture = tbles.AddNewClassTable();
                ligvteFacture["no_ligvte"] = No_LigVte;
                string msg = "";
                // The line must not have bit 1 set in l.flag, and only details with quarantaine =
                // 0 are counted. No row at all and a count of zero lead to different messages.
                new SQLDirectReader(ContexteMetier.Pool, string.Format("SELECT e.no_magasin, COUNT(d.no_detvte) FROM ligvte AS l LEFT JOIN detvte AS d ON (l.no_ligvte = d.no_ligvte) LEFT JOIN entvte AS e ON(l.no_entvte = e.no_entvte) WHERE l.no_ligvte = {0} AND l.flag & 1 = 0 AND d.quarantaine = 0 GROUP BY e.no_magasin", No_LigVte)).OnData(
                delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    if (SqlDataResult.DataReader.Read())
                    {
                        ligvteFacture["no_magasin"] = SqlDataResult.DataReader.GetInt64(0);
                        if (SqlDataResult.DataReader.GetInt32(1) <= 0)
                            msg = LoadPack.Translate("La ligne LigVte n'existe pas ou n'est pas compatible");
                    }
                    else
                        msg = LoadPack.Translate("Le débit sélectionné ne peut pas être facturé !");
                }
                ).Execute(ContexteMetier.ProgressTraitment);

                if (msg != "")
                {
                    ligvteFacture.Delete();
                    throw new UEG_Exception((int)CodeExceptionCreate.NumberNotLongOrNull, msg);
                }

                // The number is remembered only once the line has passed the checks.
                this._DicLigVte.Add(No_LigVte, ligvteFacture.MagicNumber);
                return ligvteFacture.MagicNumber;
            }
        }

        /// <summary>
        /// DeleteLigVte marks the link row for deletion. The entry is kept for a later Restore.
        /// </summary>
        public void DeleteLigVte(long No_LigVte)
        {
            if(this._DicLigVte.ContainsKey(No_LigVte))
                this._Facture.GetTables("ligvtefacture")[this._DicLigVte[No_LigVte]].Delete();
        }

        /// <summary>
        /// Marks every sale line link for deletion.
        /// </summary>
        public void ClearLigVte()
        {
            foreach (TClassTable Lig in this._Facture.GetTables("ligvtefacture"))
            {
                Lig.Delete();
            }
        }
        #endregion

        public void ClearAc()
        {
            // Sets the buyer name, address lines, postcode, country and city through the setters,
            // with empty strings.
            this.SetFactureAcAddr1("");
            this.SetFactureAcAddr2("");
            this.SetFactureAcAddr3("");
            this.SetFactureAcCodePoste("");
            this.SetFactureAcNom("");
            this.SetFactureAcPays("");
            this.SetFactureAcVille("");
            this.SetFactureNoMembre(null);
            this.SetFactureNoSociete(null);
        }

        /// <summary>
        /// Only links not marked for deletion are wrapped and returned.
        /// </summary>
        public List<MvtMagasinFacture> GetMvtMagasinFactures()
        {
            List<MvtMagasinFacture> LigVteNo = new List<MvtMagasinFacture>();
            foreach (TClassTable Mvt in _Facture.GetTables("mvtmagasinfacture"))
            {
                if(!Mvt.A_Supprimer)
                    LigVteNo.Add(new MvtMagasinFacture(Mvt));
            }
            return LigVteNo;
        }

        /// <summary>
        /// Only sale line links not marked for deletion are wrapped and returned.
        /// </summary>
        public List<LigVteFacture> GetLigVteFactures()
        {
            List<LigVteFacture> LigVteNo = new List<LigVteFacture>();
            foreach (TClassTable Mvt in _Facture.GetTables("ligvtefacture"))
            {
                if (!Mvt.A_Supprimer)
                    LigVteNo.Add(new LigVteFacture(Mvt));
            }
            return LigVteNo;
        }

        /// <summary>
        /// Returns the error codes found: 1 an existing invoice modified in anything but the note
        /// alone, 2 no due date, 3 no link on an invoice that replaces nothing, 4 no receiver
        /// record with an incomplete typed address, 5 several receivers, 6 no issuer, 7 two
        /// issuers. For example, a new invoice with a typed address, a store issuer, one line and a
        /// due date returns an empty list.
        /// </summary>
        public override List<int> ListCheckData(TemplateObjet.ParamsControl.IParamsValues IParamsValues)
        {
            List<int> l = new List<int>();
            
            if (!this.IsCreation() && this.IsModification())
            {
                HashSet<string> l2 = this._Facture.GetModifiedFields();
                // Exactly one modified field named note passes. Any other set of modified fields
                // adds code 1.
                if (l2.Count == 1)
                {
                    if (l2.First<string>() != "note")
                        l.Add(1);
                }
                else
                    l.Add(1);
            }

            if (this._Facture["dateexigibilite"] == null)
                l.Add(2);

            if (!this._Annulation && this.GetFactureNoLien() <= 0)
                l.Add(3);

            int cpt = 0;

            if (this._Facture["no_societe"] != null)
                cpt++;
            if (this._Facture["no_magasin"] != null)
                cpt++;
            if (this._Facture["no_familleclient"] != null)
                cpt++;
            if (this._Facture["no_membre"] != null)
                cpt++;

            // Without a receiver record the typed address must be complete. The name counts as
            // present when either the name or the raison sociale is filled.
            if (cpt == 0)
            {
                int cpt2 = 0;
                if (this._Facture["ac_nom"] == null || (string)this._Facture["ac_nom"] == "")
                {
                    if (this._Facture["ac_raisonsociale"] == null || (string)this._Facture["ac_raisonsociale"] == "")
                        cpt2++;
                }
                if (this._Facture["ac_code_poste"] == null || (string)this._Facture["ac_code_poste"] == "")
                    cpt2++;
                if (this._Facture["ac_ville"] == null || (string)this._Facture["ac_ville"] == "")
                    cpt2++;
                // The country is required here, although the before-save handler does not test it
                // when deciding whether to fill the buyer block.
                if (this._Facture["ac_pays"] == null || (string)this._Facture["ac_pays"] == "")
                    cpt2++;

                if (cpt2 != 0)
                    l.Add(4);
            }
            else if (cpt > 1)
                l.Add(5);

            // The issuer side must have exactly one of store and company set.
            cpt = 0;
            if (this._Facture["no_societee"] != null)
                cpt++;
            if (this._Facture["no_magasine"] != null)
                cpt++;
            if (cpt == 0)
                l.Add(6);
            else if (cpt > 1)
                l.Add(7);
            return l;
        }
    }
}
