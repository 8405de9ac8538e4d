/*
 * Imports sales from a line-based file into the sales tables. TraitmentEntete routes each line to
 * up to four parsers, which build an in-memory tree of store-day headers, cash registers, debits,
 * detail lines and payments. The parsers share cursor state (_Key, _Caisse, _NDebit), so a header
 * line must come before its debits, and a debit before its details and payments. Init resets the
 * tree, and Fin refuses to write when errors were counted. Enregistrement walks the tree inside
 * one SQL reader context: it creates or rewrites entvte and ligvte rows through the replicator and
 * requests a MAJVTE update per register. Differences between sold totals and payments are reported
 * but still written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using logger;

using TemplateObjet;
using NetworkLayer;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using GestionBase.ClassWrite;
using GestionBase;
using RepGestionBase.Replication;

namespace mellaNia.Importateur
{
    /// <summary>
    /// Sales importer built on the Extracteur base. Field values are read from _InfoImportation by
    /// field kind rather than parsed from the Ligne argument. Lookups, contexts and writes go
    /// through _IExtracteur.
    /// </summary>
    public class IVente : Utilitaire.Extracteur
    {
        /// <summary>
        /// Register number of the current cursor. Header lines set it (0 when the Caisse field is
        /// inactive), and a debit line's CaisseDebit field can override it. Detail and payment
        /// lines attach to the debit stored under this register.
        /// </summary>
        private int _Caisse;
        /// <summary>
        /// Current debit key: the debit number sits in bits 14 and up, with an optional low part in
        /// bits 0 to 13. A value of 0 means no debit was accepted yet, and detail and payment lines
        /// are then refused. Init does not reset it.
        /// </summary>
        private long _NDebit;
        /// <summary>
        /// Sales tree keyed by store number and short-formatted sale date. Init recreates it, and
        /// Enregistrement walks it.
        /// </summary>
        private Dictionary<string, EntVente> _EntVente;
        /// <summary>
        /// Chooses the OptionAuto sent with each MAJVTE request: Stock when true, NonPossible
        /// otherwise.
        /// </summary>
        private bool _ForceMAJ;
        /// <summary>
        /// When true, every imported detail line gets MAJ set to OpMaj.D.
        /// </summary>
        private bool _SansModifStock;
        /// <summary>
        /// When true, a debit already stored in ligvte is loaded and overwritten position by
        /// position. When false, such debits are left untouched.
        /// </summary>
        private bool _ModifVte;
        /// <summary>
        /// Number of distinct debit keys collected while parsing; it becomes the progress total
        /// during writing.
        /// </summary>
        private int _CptDebit;
        /// <summary>
        /// Key of the current EntVente. It is empty until the first header line, and debit, detail
        /// and payment lines are refused while it is empty.
        /// </summary>
        private string _Key = "";
        /// <summary>
        /// Default sub-family. It is used when no group field is active, or when a sub-family
        /// cannot be resolved during writing, and it is also passed in the MAJVTE parameters.
        /// </summary>
        private string _No_Sous_Famille = "";
        /// <summary>
        /// Default seller number, used for debits without a cashier and for details without a
        /// seller.
        /// </summary>
        private string _No_Vendeur = "";

        /// <summary>
        /// One store and sale day. It holds the resolved store number, the store code as read (used
        /// to retry the lookup during writing) and the registers keyed by number.
        /// </summary>
        private class EntVente
        {
            /// <summary>
            /// Filled from the magasin table only during Enregistrement; it is used in messages and
            /// in the line header info.
            /// </summary>
            public int Code_Magasin = 0;
            public DateTime Date_Vte = DateTime.MinValue;
            public string No_Magasin = "";
            public string Magasin = "";
            public Dictionary<int, EntCaisse> DCaisse = new Dictionary<int, EntCaisse>();
        }

        /// <summary>
        /// One register of a store-day. No_EntVte is filled during Enregistrement once the matching
        /// entvte row is found or inserted.
        /// </summary>
        private class EntCaisse
        {
            public int Caisse ;
            public long MaxDebit=0;
            public string No_EntVte = "";
            /// <summary>
            /// Debits keyed by the combined debit key. A repeated key reuses the first entry, so
            /// customer data on later lines with the same key is ignored.
            /// </summary>
            public Dictionary<long, DebitVente> ListDebit = new Dictionary<long, DebitVente>();
        }

        /// <summary>
        /// One sale ticket: customer fields, cashier, label, and the detail and payment lines in
        /// file order. Carte is resolved only during writing and stays null when there is no
        /// customer code.
        /// </summary>
        private class DebitVente
        {
            public long N_Debit;
            public LCarte Carte=null;
            public List<DetailVente> ListDetail = new List<DetailVente>();
            public List<RegVente> ListReg = new List<RegVente>();
            public string CodeClient="";
            public string Nom="";
            public string Prenom="";
            public string No_Caissier="";
            public string Libelle = "";
        }

        /// <summary>
        /// One sold item as read. During writing, the EAN lookup fills the tax group, critmod and
        /// article.
        /// </summary>
        private class DetailVente
        {
            public decimal Pamp;
            public decimal PVU;
            public decimal PVT;
            public int Qte;
            public string Ean13 = "";
            public DateTime Heure = DateTime.MinValue;
            public string No_Sous_Famille = "";
            public string Sous_Famille = "";
            /// <summary>
            /// %nil% is the marker written to detvte when no critmod, article or code applies.
            /// No_Article keeps it when the EAN lookup finds no article in the store.
            /// </summary>
            public string No_CritMod = "%nil%";
            public string No_Article = "%nil%";
            public string No_Groupe_Taxe = "";
            public string No_Vendeur = "";
        }

        /// <summary>
        /// One payment line. TypeReg is lowercased so it can be compared with lower(type_reg) in
        /// the reglement table, and the amounts can be scaled by 100 like the prices.
        /// </summary>
        private class RegVente
        {
            public decimal Rg;
            public decimal Devise;
            public ComportementReglement OReg ;
            public string NomDevise = "";
            public DateTime DateDif = DateTime.MinValue;
            public string TypeReg = "";
        }

        /// <summary>
        /// Keeps the options that the parsers and Enregistrement read later. Everything else goes
        /// to the base constructor, with an empty string in its fifth position.
        /// </summary>
        public IVente(Utilitaire.IExtracteur IExtracteur, TemplateObjet.ParamsControl.IParamsValues UserParams, Common.OptionImp OptionImp, string No_Param_Referencier, bool ForMaj,string No_Sous_Famille, bool ModifVte,string No_Vendeur,bool ForcerMonnaies, string No_Monnaies,bool SansModifStock)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", ForcerMonnaies,No_Monnaies)
        {
            _ForceMAJ = ForMaj;
            _No_Sous_Famille = No_Sous_Famille;
            _ModifVte = ModifVte;
            _No_Vendeur = No_Vendeur ;
            _SansModifStock = SansModifStock;

        }

        /// <summary>
        /// Declares this importer as the sales import kind.
        /// </summary>
        public override Common.TImp TypeImport
        {
            get { return Common.TImp.Vente; }
        }

        /// <summary>
        /// Left empty: this class parses lines in TraitmentEntete instead.
        /// </summary>
        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {
        }

        /// <summary>
        /// Sends one line to the header, debit, detail and payment parsers, in that order. For each
        /// kind, when its type field (EntVte, DebVte, DetVte, RegVte) is active, the parser runs
        /// only if the field equals the configured type string, ignoring case. When the field is
        /// inactive or missing, the parser runs on every line. Example: with all four type fields
        /// inactive, one line creates or reuses a header, a debit, a detail and a payment, which
        /// suits flat files with one sold item per line.
        /// </summary>
        protected override void TraitmentEntete(ProgressTraitment Source, string Ligne)
        {
            Common.InfoChamp entVte = _InfoImportation[Common.ChampDImportation.EntVte];
            if (entVte != null && entVte.Actif)
            {
                // Both sides are lowercased, so 'ENT' and 'ent' select the same line kind.
                if (entVte.Champ.ToLower() == _InfoImportation[Common.OptionImportion.TypeEntVte].String.ToLower())
                    _ImportEntete(Source, Ligne);
            }
            else
            {
                _ImportEntete(Source, Ligne);
            }

            Common.InfoChamp debVte = _InfoImportation[Common.ChampDImportation.DebVte];
            if (debVte != null && debVte.Actif)
            {
                if (debVte.Champ.ToLower() == _InfoImportation[Common.OptionImportion.TypeDebVte].String.ToLower())
                    _ImportDebit(Source, Ligne);
            }
            else
            {
                _ImportDebit(Source, Ligne);
            }

            Common.InfoChamp detVte = _InfoImportation[Common.ChampDImportation.DetVte];
            if (detVte != null && detVte.Actif)
            {
                if (detVte.Champ.ToLower() == _InfoImportation[Common.OptionImportion.TypeDetVte].String.ToLower())
                    _ImportDetail(Source, Ligne);
            }
            else
            {
                _ImportDetail(Source, Ligne);
            }

            // Payments come last, so a combined line adds its detail before its payment, and both
            // attach to the debit set just before.
            Common.InfoChamp regVte = _InfoImportation[Common.ChampDImportation.RegVte];
            if (regVte != null && regVte.Actif)
            {
                if (regVte.Champ.ToLower() == _InfoImportation[Common.OptionImportion.TypeRegVte].String.ToLower())
                    _ImportReglement(Source, Ligne);
            }
            else
            {
                _ImportReglement(Source, Ligne);
            }
        }

        /// <summary>
        /// Parses a header line. It resolves the store, reads the sale day, and makes that
        /// store-day current in _Key and the register current in _Caisse. A missing store or date
        /// field throws UEG_Exception. A later header for an existing store-day reuses the first
        /// entry rather than replacing it.
        /// </summary>
        private void _ImportEntete(ProgressTraitment Source, string Ligne)
        {
            EntVente newItem = new EntVente();

            string NewReturn = "";
            // Column description of code_magasin; ALaBonneTaille uses it to fit the store code to
            // the column size.
            DescriptionChamp cn = _IExtracteur.InfoTables["ref_magasin"].Champs["code_magasin"];

            if (_InfoImportation[Common.ChampDImportation.Magasin].Actif)
            {
                // When MagasinPolaris is False, the store code goes through _CalculNo, which also
                // fills newItem.Magasin. Otherwise NoMagasin resolves it directly and Magasin
                // stays empty.
                if (_InfoImportation[Common.OptionImportion.MagasinPolaris].TBool == Common.TBool.False)
                {
                    newItem.No_Magasin = _CalculNo(Source,
                        ALaBonneTaille(_InfoImportation[Common.ChampDImportation.Magasin].Champ, cn),
                        _ErrMagasin, _RMagasin, ref _OpenMagasin, ref newItem.Magasin, "ref_magasin", "code_magasin",
                        LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref NewReturn);
                }
                else
                {
                    // Single quotes are doubled, the same escaping applied before every SQL
                    // literal built in this file.
                    newItem.No_Magasin = NoMagasin(Source, ALaBonneTaille(_InfoImportation[Common.ChampDImportation.Magasin].Champ, cn).Replace("'", "''"));

                }
            }
            else
                throw new UEG_Exception((int)ErrorIntegration.EF_ChampObligatoireVide, LoadPack.Translate("Magasin"));

            if (_InfoImportation[Common.ChampDImportation.DateVte].Actif)
                newItem.Date_Vte = DeFormatDate(_InfoImportation[Common.ChampDImportation.DateVte].Champ, Common.OptionImportion.TypeDate);
            else
                throw new UEG_Exception((int)ErrorIntegration.EF_ChampObligatoireVide, LoadPack.Translate("Date de ventes"));

            // The key joins the store number and the short-formatted date, so all lines of one
            // store and day share one EntVente whatever their register.
            _Key = string.Format("{0}-{1:d}", newItem.No_Magasin, newItem.Date_Vte);


            // Only the first header for a key is stored. _Key still moves to that key, so the
            // following lines attach to the existing entry.
            if (!_EntVente.ContainsKey(_Key))
                _EntVente.Add(_Key, newItem);

            if (_InfoImportation[Common.ChampDImportation.Caisse].Actif)
            {
                // Convert.ToInt32 throws on a non-numeric register value, which stops the import.
                _Caisse = Convert.ToInt32(_InfoImportation[Common.ChampDImportation.Caisse].Champ);
                if (!_EntVente[_Key].DCaisse.ContainsKey(_Caisse))
                {
                    EntCaisse nEntCaisse = new EntCaisse();
                    nEntCaisse.Caisse = Convert.ToInt32(_InfoImportation[Common.ChampDImportation.Caisse].Champ);
                    _EntVente[_Key].DCaisse.Add(_Caisse, nEntCaisse);
                }

            }
            else
            {
                // Without a register field, all sales of the store-day go to register 0.
                _Caisse = 0;
                if (!_EntVente[_Key].DCaisse.ContainsKey(_Caisse))
                {
                    EntCaisse nEntCaisse = new EntCaisse();
                    nEntCaisse.Caisse = 0;
                    _EntVente[_Key].DCaisse.Add(_Caisse, nEntCaisse);
                }
            }

            // Registers outside 0..9999 stop the import with an exception; for example, 10000
            // throws. The check runs after the register was added to the tree.
            if (_EntVente[_Key].DCaisse[_Caisse].Caisse < 0 || _EntVente[_Key].DCaisse[_Caisse].Caisse > 9999)
            {
                throw new UEG_Exception((int)ErrorIntegration.EF_ChampObligatoireVide,LoadPack.StringFormat("Caisse {0} non supporté par le systéme",_EntVente[_Key].DCaisse[_Caisse].Caisse));
            }

        }

        /// <summary>
        /// Parses a debit line under the current header. It may switch register, resolves the
        /// cashier, collects the customer and label fields, and computes the debit key into
        /// _NDebit. A new key adds a DebitVente and increments _CptDebit. An unknown cashier code
        /// is reported through MessageErr and the line is dropped before _NDebit is recomputed.
        /// </summary>
        private void _ImportDebit(ProgressTraitment Source, string Ligne)
        {
            // No header seen yet: the line is reported and skipped instead of throwing.
            if (_Key == "")
            {
                MessageErr(LoadPack.StringFormat("Entête de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            // CaisseDebit overrides the register chosen by the header and creates it under the
            // current store-day if needed.
            if (_InfoImportation[Common.ChampDImportation.CaisseDebit].Actif)
            {
                _Caisse = Convert.ToInt32(_InfoImportation[Common.ChampDImportation.CaisseDebit].Champ);
                if (!_EntVente[_Key].DCaisse.ContainsKey(_Caisse))
                {
                    EntCaisse nEntCaisse = new EntCaisse();
                    nEntCaisse.Caisse = Convert.ToInt32(_InfoImportation[Common.ChampDImportation.CaisseDebit].Champ);
                    _EntVente[_Key].DCaisse.Add(_Caisse, nEntCaisse);
                }
            }

            if (_EntVente[_Key].DCaisse[_Caisse].Caisse < 0 || _EntVente[_Key].DCaisse[_Caisse].Caisse > 9999)
            {
                throw new UEG_Exception((int)ErrorIntegration.EF_ChampObligatoireVide, LoadPack.StringFormat("Caisse {0} non supporté par le systéme", _EntVente[_Key].DCaisse[_Caisse].Caisse));
            }


            // Starts from the default seller given to the constructor; it is replaced only when
            // the cashier field is active.
            string No_Vendeur = this._No_Vendeur;
            if (_InfoImportation[Common.ChampDImportation.Caisier].Actif)
            {
                DescriptionChamp cn = _IExtracteur.InfoTables["vendeur"].Champs["code_vendeur"];

                // _RVendeur is a query format that receives the escaped, size-fitted cashier code;
                // an empty result means the seller does not exist.
                No_Vendeur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format(_RVendeur,ALaBonneTaille(_InfoImportation[Common.ChampDImportation.Caisier].Champ,cn).Replace("'", "''")));
                if (No_Vendeur == "")
                {
                    MessageErr(LoadPack.StringFormat("Le code vendeur {0} n'existe pas", ALaBonneTaille(_InfoImportation[Common.ChampDImportation.Caisier].Champ, cn)));
                    return;
                }
            }

            string CodeClient = "";
            string Nom = "";
            string Prenom = "";
            string Libelle = "";
            // These column descriptions are read only to cut the customer names and the label to
            // their column sizes.
            InfoTable membre = _IExtracteur.InfoTables["membre"];
            InfoTable ligvte = _IExtracteur.InfoTables["ligvte"];
            DescriptionChamp nom = membre.Champs["nom"];
            DescriptionChamp prenom = membre.Champs["prenom"];
            DescriptionChamp lib = ligvte.Champs["libelle"];

            if (_InfoImportation[Common.ChampDImportation.CodeClient].Actif)
                CodeClient = _InfoImportation[Common.ChampDImportation.CodeClient].Champ;
            if (_InfoImportation[Common.ChampDImportation.NomClient].Actif)
                Nom = ALaBonneTaille(_InfoImportation[Common.ChampDImportation.NomClient].Champ,nom);

            if (_InfoImportation[Common.ChampDImportation.PrenomClient].Actif)
                Prenom = ALaBonneTaille(_InfoImportation[Common.ChampDImportation.PrenomClient].Champ, prenom);

            if (_InfoImportation[Common.ChampDImportation.LibelleVente].Actif)
                Libelle = ALaBonneTaille(_InfoImportation[Common.ChampDImportation.LibelleVente].Champ, lib);

            // The debit number is mandatory and throws when its field is inactive. The key keeps
            // the number at bit 14 and up, leaving the low 14 bits for a second part.
            if (_InfoImportation[Common.ChampDImportation.Code_debit].Actif)
            {
                // With DebFormat, a value 'a-b' gives a + (b << 14); for example, '5-3' gives 5 +
                // 3*16384 = 49157. A value without '-' is used as is. Without DebFormat, the whole
                // number is shifted; for example, '12' gives 12 << 14 = 196608, whose low 14 bits
                // are zero.
                if (_InfoImportation[Common.OptionImportion.DebFormat].TBool == Common.TBool.True)
                {
                    string[] n = _InfoImportation[Common.ChampDImportation.Code_debit].Champ.Split('-');
                    if (n.Length > 1)
                        _NDebit = Convert.ToInt64(n[0]) + (Convert.ToInt64(n[1]) << 14);
                    else
                        _NDebit = Convert.ToInt64(n[0]);
                }
                else
                    _NDebit = Convert.ToInt64(_InfoImportation[Common.ChampDImportation.Code_debit].Champ) << 14;

                // The first occurrence of a key wins: its customer, cashier and label are kept,
                // and only new keys increment _CptDebit.
                if (!_EntVente[_Key].DCaisse[_Caisse].ListDebit.ContainsKey(_NDebit))
                {
                    DebitVente nDebit = new DebitVente();
                    nDebit.N_Debit = _NDebit;
                    // The customer code is trimmed and stripped of leading zeros. For example,
                    // '00123' becomes '123', and '000' becomes '', which Enregistrement treats as
                    // no customer.
                    nDebit.CodeClient = CodeClient.Trim().TrimStart('0');
                    nDebit.Nom = Nom.Trim();
                    nDebit.Prenom = Prenom.Trim();
                    nDebit.No_Caissier = No_Vendeur;
                    nDebit.Libelle = Libelle;

                    _EntVente[_Key].DCaisse[_Caisse].ListDebit.Add(_NDebit, nDebit);
                    _CptDebit++;
                }
            }
            else
                throw new UEG_Exception((int)ErrorIntegration.EF_ChampObligatoireVide, LoadPack.Translate("N_Débit"));
        }

        /// <summary>
        /// Reads the cards carrying a customer code inside a new business context. It returns what
        /// LCartes.CreateOnCode produced in the reader delegate, or null if the delegate did not
        /// assign it.
        /// </summary>
        private LCartes _LectureCarte(ProgressTraitment Source, string CodeClient)
        {
            LCartes newCartes = null;
            ContexteMetier Famille = _IExtracteur.CreateContexteMetier(Source);
            Famille.SQLReader(delegate(SQLDirectReader Reader)
            {
                newCartes = LCartes.CreateOnCode(CodeClient, Famille);
            });

            return newCartes;
        }
    
        /// <summary>
        /// Parses a sold-item line into the current debit: EAN, sub-family, seller, quantity,
        /// prices and time. It needs a current header and debit; otherwise the line is reported and
        /// skipped. A missing quantity field throws, and an unknown seller drops the line with a
        /// message.
        /// </summary>
        private void _ImportDetail(ProgressTraitment Source, string Ligne)
        {

            if (_Key == "")
            {
                MessageErr(LoadPack.StringFormat("Entête de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            // A _NDebit of 0 means no debit line has been accepted yet in this run.
            if (_NDebit == 0)
            {
                MessageErr(LoadPack.StringFormat("Débit de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            DetailVente newDetail = new DetailVente();

            // The EAN is taken through Ean(Ligne) only when its field is active and non-empty. An
            // empty EAN makes Enregistrement sell the line on its sub-family.
            if (_InfoImportation[Common.ChampDImportation.Ean].Actif)
            {
                if (_InfoImportation[Common.ChampDImportation.Ean].Champ != "")
                    newDetail.Ean13 = Ean(Ligne);
                else
                    newDetail.Ean13 = "";
            }
            else
            {
                newDetail.Ean13 = "";
            }

            string NewReturn = "";
            DescriptionChamp cn = _IExtracteur.InfoTables["ref_sous_famille"].Champs["code_sous_famille"];

            // Starts at the default sub-family, which stays unless group fields resolve to another
            // one.
            newDetail.No_Sous_Famille = _No_Sous_Famille;

            // In RFSPolaris mode, only Groupe3 is used, resolved through the _RSousFamilleNormal
            // query.
            if (_InfoImportation[Common.OptionImportion.RFSPolaris].TBool == Common.TBool.True)
            {
                if (_InfoImportation[Common.ChampDImportation.Groupe3].Actif)
                {
                    newDetail.No_Sous_Famille = _CalculNo(Source,
                        _InfoImportation[Common.ChampDImportation.Groupe3].Champ,
                        _ErrSous_Famille, _RSousFamilleNormal, ref _OpenSous_Famille, ref newDetail.Sous_Famille,
                        "ref_sous_famille", "code_sous_famille", LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref NewReturn);
                }
                else
                    newDetail.No_Sous_Famille = _No_Sous_Famille;

            }
            else
            {
                // Otherwise the active group fields 0 to 3 are joined with SepRFS, and inactive
                // ones are skipped without a separator. Example: Groupe0 'A', Groupe1 inactive,
                // Groupe2 'B' and SepRFS '/' give 'A/B'.
                Common.InfoChamp g3_0 = _InfoImportation[Common.ChampDImportation.Groupe0];
                Common.InfoChamp g3_1 = _InfoImportation[Common.ChampDImportation.Groupe1];
                Common.InfoChamp g3_2 = _InfoImportation[Common.ChampDImportation.Groupe2];
                Common.InfoChamp g3_3 = _InfoImportation[Common.ChampDImportation.Groupe3];
                string SepRFS = _InfoImportation[Common.OptionImportion.SepRFS].String;

                string ChampGroupe3 = "";
                int nbchamp = 0;
                if (g3_0.Actif)
                {
                    ChampGroupe3 += g3_0.Champ;
                    nbchamp++;
                }

                if (g3_1.Actif)
                {
                    if (nbchamp > 0)
                        ChampGroupe3 += SepRFS;

                    ChampGroupe3 += g3_1.Champ;
                    nbchamp++;
                }

                if (g3_2.Actif)
                {
                    if (nbchamp > 0)
                        ChampGroupe3 += SepRFS;

                    ChampGroupe3 += g3_2.Champ;
                    nbchamp++;
                }

                if (g3_3.Actif)
                {
                    if (nbchamp > 0)
                        ChampGroupe3 += SepRFS;

                    ChampGroupe3 += g3_3.Champ;
                    nbchamp++;
                }

                // A combined code longer than the code_sous_famille column throws
                // EF_SousFamilleTrop. A column size of 0 disables the check.
                if (cn.Taille > 0 && ChampGroupe3.Length > cn.Taille)
                    throw new UEG_Exception((int)ErrorIntegration.EF_SousFamilleTrop);

                // An empty combined code with at least one active group throws as a missing
                // sub-family. With no active group, the default sub-family stays.
                if (ChampGroupe3 != "")
                {
                    newDetail.No_Sous_Famille = _CalculNo(Source,
                        ChampGroupe3,
                        _ErrSous_Famille, _RSousFamille, ref _OpenSous_Famille, ref newDetail.Sous_Famille,
                        "ref_sous_famille", "code_sous_famille", LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref NewReturn);
                }
                else
                    if (nbchamp != 0)
                        throw new UEG_Exception((int)ErrorIntegration.EF_ChampObligatoireVide, LoadPack.Translate("Sous-Famille"));


            }

            if (_InfoImportation[Common.ChampDImportation.Vendeur].Actif)
            {
                DescriptionChamp cn2 = _IExtracteur.InfoTables["vendeur"].Champs["code_vendeur"];
                // Same seller lookup as the cashier in _ImportDebit, but applied per detail line.
                // An empty result drops only this detail.
                newDetail.No_Vendeur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format(_RVendeur, ALaBonneTaille(_InfoImportation[Common.ChampDImportation.Vendeur].Champ, cn2).Replace("'", "''")));
                if (newDetail.No_Vendeur == "")
                {
                    MessageErr(LoadPack.StringFormat("Le code vendeur {0} n'existe pas", ALaBonneTaille(_InfoImportation[Common.ChampDImportation.Vendeur].Champ, cn2)));
                    return;
                }
            }

            if (_InfoImportation[Common.ChampDImportation.Qte].Actif)
                newDetail.Qte = _InfoImportation[Common.ChampDImportation.Qte].ChampInt;
            else
                throw new UEG_Exception((int)ErrorIntegration.EF_ChampObligatoireVide, LoadPack.Translate("Quantité"));

            if (_InfoImportation[Common.ChampDImportation.PA].Actif)
                newDetail.Pamp = _InfoImportation[Common.ChampDImportation.PA].ChampNumeric;

            if (_InfoImportation[Common.ChampDImportation.PVU].Actif)
                newDetail.PVU = _InfoImportation[Common.ChampDImportation.PVU].ChampNumeric;

            if (_InfoImportation[Common.ChampDImportation.PVT].Actif)
                newDetail.PVT = _InfoImportation[Common.ChampDImportation.PVT].ChampNumeric;

            // When TypeDePrix is True, prices are in hundredths and divided by 100; for example,
            // 1250 becomes 12.50. Only active price fields are scaled.
            if ((Common.TBool)_InfoImportation[Common.OptionImportion.TypeDePrix].Donnee == Common.TBool.True)
            {
                if (_InfoImportation[Common.ChampDImportation.PA].Actif)
                    newDetail.Pamp = newDetail.Pamp / 100;

                if (_InfoImportation[Common.ChampDImportation.PVU].Actif)
                    newDetail.PVU = newDetail.PVU / 100;

                if (_InfoImportation[Common.ChampDImportation.PVT].Actif)
                    newDetail.PVT = newDetail.PVT / 100;
            }

            // Convert.ToDateTime throws on an unparseable time. Without the field, the time stays
            // DateTime.MinValue.
            if (_InfoImportation[Common.ChampDImportation.Heure].Actif)
                newDetail.Heure =  Convert.ToDateTime(_InfoImportation[Common.ChampDImportation.Heure].Champ);

            // Appended under the current store-day, register and debit. File order is kept because
            // modification mode later matches details to stored ones by position.
            _EntVente[_Key].DCaisse[_Caisse].ListDebit[_NDebit].ListDetail.Add(newDetail);
        }

        /// <summary>
        /// Parses a payment line into the current debit, with the same header and debit
        /// preconditions as detail lines. Only active fields are read; the others keep their
        /// defaults, such as 0 amounts and DateTime.MinValue.
        /// </summary>
        private void _ImportReglement(ProgressTraitment Source, string Ligne)
        {
            if (_Key == "")
            {
                MessageErr(LoadPack.StringFormat("Entête de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            if (_NDebit == 0)
            {
                MessageErr(LoadPack.StringFormat("Débit de vente non définie la ligne suivante ne peut pas être importée : {0}", Ligne));
                return;
            }

            RegVente newReg = new RegVente();

            if (_InfoImportation[Common.ChampDImportation.MontantRg].Actif)
                newReg.Rg = _InfoImportation[Common.ChampDImportation.MontantRg].ChampNumeric;

            if (_InfoImportation[Common.ChampDImportation.DeviseRg].Actif)
                newReg.Devise = _InfoImportation[Common.ChampDImportation.DeviseRg].ChampNumeric;

            // Same hundredths scaling as for prices, applied to the amount and to the currency
            // value.
            if ((Common.TBool)_InfoImportation[Common.OptionImportion.TypeDePrix].Donnee == Common.TBool.True)
            {
                if (_InfoImportation[Common.ChampDImportation.DeviseRg].Actif)
                    newReg.Devise = newReg.Devise / 100;

                if (_InfoImportation[Common.ChampDImportation.MontantRg].Actif)
                    newReg.Rg = newReg.Rg / 100;
            }

            if (_InfoImportation[Common.ChampDImportation.Devise].Actif)
                newReg.NomDevise = _InfoImportation[Common.ChampDImportation.Devise].Champ.ToLower();

            // The deferred date is parsed only when present and non-empty, so an empty column
            // leaves DateTime.MinValue.
            if (_InfoImportation[Common.ChampDImportation.DateRg].Actif && _InfoImportation[Common.ChampDImportation.DateRg].Champ != "")
                newReg.DateDif = DeFormatDate(_InfoImportation[Common.ChampDImportation.DateRg].Champ, Common.OptionImportion.TypeDate);

            if (_InfoImportation[Common.ChampDImportation.Rg].Actif)
                newReg.TypeReg = _InfoImportation[Common.ChampDImportation.Rg].Champ.ToLower();

            // TypeRg holds the integer value of ComportementReglement; non-numeric text throws.
            if (_InfoImportation[Common.ChampDImportation.TypeRg].Actif)
                newReg.OReg = (RepCommon.ComportementReglement)Convert.ToInt32(_InfoImportation[Common.ChampDImportation.TypeRg].Champ);

            // Payments keep file order, which drives the positional reuse of stored payments when
            // a debit is rewritten.
            _EntVente[_Key].DCaisse[_Caisse].ListDebit[_NDebit].ListReg.Add(newReg);
        }

        /// <summary>
        /// Sets up one progress step for parsing and resets the tree and the debit counter before
        /// lines are read. _Key, _Caisse and _NDebit keep their values.
        /// </summary>
        protected override void Init(ProgressTraitment Source)
        {
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des ventes"), LoadPack.Translate("Traitement du fichier"), false));
            Source.Stats.Invalidate();
            IExtracteur.Message(LoadPack.Translate("Traitement des ventes"));
            _EntVente = new Dictionary<string, EntVente>();
            _CptDebit = 0;
        }

        /// <summary>
        /// Runs after parsing. If any error was counted, _ToBeContinue is cleared and nothing is
        /// written. Without errors, writing happens here only in graphical mode; Enregistrement is
        /// public for other callers.
        /// </summary>
        protected override void Fin(ProgressTraitment Source)
        {
            if (CptError != 0)
            {
                _ToBeContinue = false;
                return;
            }

            if (_IExtracteur.Graphique)
                Enregistrement(Source);
        }

        /// <summary>
        /// Writes the parsed tree inside one SQLReader call. For each store-day and each register
        /// with debits, it resolves the store and finds or creates the entvte row. For each debit,
        /// it resolves or creates the customer card, creates a ligvte or rewrites a stored one,
        /// fills details and payments, cancels surplus stored entries, sends the instructions and
        /// checks that payments match sales. Each register ends with a MAJVTE request, and a
        /// control file instruction closes the run.
        /// </summary>
        public override void Enregistrement(ProgressTraitment Source)
        {
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des ventes"), LoadPack.Translate("Ecriture dans la base"), true));
            // The progress total is the number of distinct debits; every debit reached, written or
            // skipped, advances it by one.
            Source.Stats.ChangeToStep(0,_CptDebit);
            Source.Stats.Invalidate();


            ContexteMetier Famille = _IExtracteur.CreateContexteMetier(Source);
            Famille.SQLReader(delegate(SQLDirectReader Reader)
            {
                // Despite its name, this holds the store field; it decides whether the store can
                // be looked up again from its code.
                Common.InfoChamp caisse = _InfoImportation[Common.ChampDImportation.Magasin];
                int I = 0;
				Common.InfoChamp i_f2_3 = _InfoImportation[Common.ChampDImportation.Groupe3];
                if (_InfoImportation[Common.OptionImportion.RFSPolaris].TBool == Common.TBool.False)
                {
                    Common.InfoChamp i_f2_0 = _InfoImportation[Common.ChampDImportation.Groupe0];
					Common.InfoChamp i_f2_1 = _InfoImportation[Common.ChampDImportation.Groupe1];
					Common.InfoChamp i_f2_2 = _InfoImportation[Common.ChampDImportation.Groupe2];
					if (i_f2_0.Actif)
						I++;
						
					if (i_f2_1.Actif)
						I++;
						
					if (i_f2_2.Actif)
						I++;
						
					if (i_f2_3.Actif)
						I++;
                }
                else
                    if (i_f2_3.Actif)
                        I++;


                foreach (EntVente EntVte in _EntVente.Values)
                {
                    // Tax group cache for one store-day, shared by all its registers because
                    // groups are loaded for that store and date.
                    Dictionary<string, LGroupe_Taxe> DGroupeTaxes = new Dictionary<string, LGroupe_Taxe>();
                    foreach (EntCaisse E in EntVte.DCaisse.Values)
                    {
                        // Registers without debits get no entvte row and no MAJVTE request.
                        if (E.ListDebit.Count > 0)
                        {
                            // If _AModifier rejects the store number and the store field is
                            // active, the store is looked up again from its code. If that also
                            // fails, return leaves the whole SQLReader delegate: no later
                            // store-day is written and the control file sent inside the delegate
                            // is skipped.
                            if (!_AModifier(EntVte.No_Magasin))
                            {
                                if (caisse.Actif)
                                {
                                    EntVte.No_Magasin = NoMagasin(Source, EntVte.Magasin.Replace("'","''"));
                                    if (!_AModifier(EntVte.No_Magasin))
                                    {
                                        MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", EntVte.Magasin.ToUpper()));
                                        return;
                                    }
                                }
                            }

                            // The numeric store code is read for messages and for the header info
                            // of each TLigVte.
                            EntVte.Code_Magasin = Convert.ToInt32(IExtracteur.DonneeMoiLeNoDe(Reader, string.Format("SELECT code_magasin FROM magasin WHERE no_magasin = '{0}'", EntVte.No_Magasin)));
                            // Création de l'entete

                            IDbCommand Command = Reader.CreateCommand(string.Format("SELECT no_entvte, cloture FROM entvte WHERE no_magasin = '{0}' AND caisse = '{1}' AND date_vte = '{2}' ", EntVte.No_Magasin, E.Caisse, StringSQL.FormatSQLDate(EntVte.Date_Vte)));
                            // The query looks for the day header of this store, register and date;
                            // its command is closed in finally whatever happens.
                            try
                            {

                                using (IDataReader W = Command.ExecuteReader())
                                {
                                    string No_EntVte = "";
                                    // An existing header is reused even when closed. A closed day
                                    // only produces a message, and the debits are still written
                                    // into it.
                                    if (W.Read())
                                    {
                                        No_EntVte = W.GetString(0);
                                        if (W.GetBoolean(1))
                                            MessageErr(LoadPack.StringFormat("Journée de vente du {0:d} du magasin [MAG({1})] de la caisse {2} est clôturée ", EntVte.Date_Vte, EntVte.Code_Magasin, E.Caisse));
                                    }

                                    // No header yet: one is inserted through the replicator, and
                                    // its internal number is read back from the result.
                                    if (No_EntVte == "")
                                    {
                                        RepGestionBase.Replication.InstructionInsert Inst = new RepGestionBase.Replication.InstructionInsert("entvte", new RepGestionBase.Replication.Field("no_magasin", EntVte.No_Magasin), new RepGestionBase.Replication.Field("caisse", E.Caisse), new RepGestionBase.Replication.Field("date_vte", EntVte.Date_Vte), new RepGestionBase.Replication.Field("libelle", LoadPack.Translate("Importation des ventes")));
                                        No_EntVte = _IExtracteur.SendToReplicateur(Reader, Inst).ReturnNo_Interne("entvte");
                                    }

                                    E.No_EntVte = No_EntVte;
                                }
                            }
                            finally
                            {
                                Reader.CloseCommand(Command);
                            }

                            // Country of the store, needed to load a stored ligvte.
                            string No_Pays = _IExtracteur.DonneeMoiLeNoDe(Reader, string.Format("SELECT no_pays FROM magasin WHERE no_magasin = '{0}'", EntVte.No_Magasin));
                            foreach (DebitVente Debit in E.ListDebit.Values)
                            {
                                // An empty customer code means no card. After the leading-zero
                                // trim in _ImportDebit, a code made only of zeros also ends up
                                // here.
                                if (Debit.CodeClient != "" && Debit.CodeClient != "0")
                                {
                                    LCartes lCarte = _LectureCarte(Reader, Debit.CodeClient);

                                    // The first card found wins. Otherwise a new customer family
                                    // is built from its first member, address and card. Names and
                                    // code are lowercased, and the default country and card type
                                    // come from user parameters. The family is sent to the
                                    // replicator and the card is read back.
                                    if (lCarte != null && lCarte.Count > 0)
                                    {
                                        Debit.Carte = lCarte[0];
                                    }
                                    else
                                    {
                                        TFamilleClient client = TFamilleClient.CreateFamilleClient();
                                        TMembre mb = client.Membres[0];

                                        TAdresses adrs = client.Adresses;

                                        TCarte car = mb.Cartes[0];

                                        mb.Nom = Debit.Nom.ToLower();
                                        mb.Prenom = Debit.Prenom.ToLower();
                                        mb.TypeMailingMembre = RepCommon.TypeMailingMembre.Standart;

                                        client.No_Magasin = EntVte.No_Magasin;
                                        client.Date_Create = EntVte.Date_Vte;

                                        adrs.No_Pays = _UserParams.LocalComportement.PaysDefaut;

                                        car.No_TypeCarte = _UserParams.GetString("ParamsCarteDefaut");
                                        car.Date_Emit = EntVte.Date_Vte;

                                        car.CodeCartes[0].Code.Code = Debit.CodeClient.ToLower();

                                        _IExtracteur.SendToReplicateur(Reader, client.InstructionWrite());

                                        lCarte = _LectureCarte(Reader, Debit.CodeClient);

                                        if (lCarte.Count > 0)
                                        {
                                            Debit.Carte = lCarte[0];
                                        }

                                    }
                                }
                                else { Debit.Carte = null; }

                                // Création de la ligne de vente
                                int cpDetail = 0;
                                int cpReg = 0;

                                string No_LigVte = "";

                                string Key = "";

                                // When the low 14 bits are zero, stored keys are compared on their
                                // upper bits only ('n_debit & -16384', the formatted ~0x3FFF). A
                                // stored debit that already received the extractor ID is therefore
                                // found again; for example, key 196608 matches a stored 196608
                                // plus any value from 0 to 16383. Otherwise the exact value must
                                // match.
                                if ((Debit.N_Debit & 0x3FFF) == 0)
                                    Key = string.Format("SELECT no_ligvte FROM ligvte WHERE no_entvte = '{0}' AND n_debit & {2} = '{1}'", E.No_EntVte, Debit.N_Debit, ~0x3FFF);
                                else
                                    Key = string.Format("SELECT no_ligvte FROM ligvte WHERE no_entvte = '{0}' AND n_debit = '{1}'", E.No_EntVte, Debit.N_Debit, ~0x3FFF);
                                Command = Reader.CreateCommand(Key);
                                try
                                {
                                    using (IDataReader reader = Command.ExecuteReader())
                                    {
                                        if (reader.Read())
                                        {
                                            No_LigVte = reader.GetString(0);
                                        }
                                    }
                                    
                                }
                                finally
                                {
                                    Reader.CloseCommand(Command);
                                }


                                // The debit is processed when no line exists yet, or when one
                                // exists and _ModifVte allows rewriting. Otherwise it is left
                                // untouched but still counted in progress.
                                if ((No_LigVte != "" && _ModifVte) || No_LigVte == "")
                                {
                                    LGroupe_Taxe GroupeTaxe = null;

                                    TLigVte LigVte = null;
                                    // Modification loads the stored line with its details and
                                    // payments and marks it as a debit modification. A new line
                                    // starts empty with the same header info and update options.
                                    if (No_LigVte != "" && _ModifVte)
                                    {
                                        // Modification 
                                        LigVte = TLigVte.CreateOnLigVte(No_LigVte, No_Pays, new TLigVte.TInfoEntete(EntVte.Date_Vte, EntVte.No_Magasin, E.Caisse, EntVte.Code_Magasin, _IExtracteur.No_Profil), new TLigVte.TOptionMaj(false, false, _UserParams.LocalComportement.RbRemise, _UserParams.LocalComportement.DateDActivation,_UserParams.LocalComportement.TailleDecimal), Famille);
                                        LigVte.ModificationDebit = true;

                                    }
                                    else
                                        // Nouvelle ligne de vente
                                        LigVte = new TLigVte(new TLigVte.TInfoEntete(EntVte.Date_Vte, EntVte.No_Magasin, E.Caisse, EntVte.Code_Magasin, _IExtracteur.No_Profil), new TLigVte.TOptionMaj(false, false, _UserParams.LocalComportement.RbRemise, _UserParams.LocalComportement.DateDActivation,_UserParams.LocalComportement.TailleDecimal));

                                    // After the line is linked to the day header, a key whose low
                                    // 14 bits are empty gets _IExtracteur.ID added; for example,
                                    // 196608 with ID 7 becomes 196615. The line stores the decimal
                                    // text of the result.
                                    LigVte.No_EntVte = E.No_EntVte;
                                    // Création du débit

                                    if ((Debit.N_Debit & 0x3FFF) == 0)
                                        Debit.N_Debit += _IExtracteur.ID;

                                    LigVte.N_Debit = Debit.N_Debit.ToString();

                                    // Cashier from the debit line, otherwise the default seller.
                                    if (Debit.No_Caissier != "")
                                        LigVte.No_Vendeur = Debit.No_Caissier;
                                    else
                                        LigVte.No_Vendeur = _No_Vendeur;

                                    LigVte.SetCarte(Debit.Carte);

                                    LigVte.Libelle = Debit.Libelle;
                                    
                                    // Details are matched to stored ones by position. cpDetail
                                    // counts processed lines, so in modification mode detail k
                                    // overwrites stored detail k, and extra ones are appended.
                                    foreach (DetailVente Detail in Debit.ListDetail)
                                    {
                                        bool Force = false;
                                        // The EAN lookup returns the code's tax group, its critmod
                                        // and the article of that critmod and size in this store;
                                        // only codes of type CB or AUTRE qualify. An unknown EAN
                                        // is cleared, so the line falls back to the sub-family
                                        // path below.
                                        if (Detail.Ean13 != "")
                                        {
                                            IDbCommand Cn = Reader.CreateCommand(string.Format("SELECT co.no_code, " +
                                                "m.no_groupe_taxe," +
                                                "c.no_critmod," +
                                                "a.no_article " +                                       
                                                "FROM code AS co " +
                                                 "LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) " +
                                                    "LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) " +
                                                        "LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) " +
                                                        "LEFT JOIN article AS a ON(a.no_libtaille = cc.no_libtaille AND a.no_critmod = cc.no_critmod AND a.no_magasin = '{3}') " +
                                                "WHERE co.code = '{0}' AND (co.type = '{1}' OR co.type = '{2}')",
                                                Detail.Ean13.Replace("'", "''"), (int)RepCommon.Constantes.TypeCode.CB, (int)RepCommon.Constantes.TypeCode.AUTRE, EntVte.No_Magasin));
                                            try
                                            {
                                                using (IDataReader Record = Cn.ExecuteReader())
                                                {
                                                    if (Record.Read())
                                                    {
                                                        Detail.No_Groupe_Taxe = Record.GetString(1);
                                                        Detail.No_CritMod = Record.GetString(2);

                                                        // The article may be absent in this store, which
                                                        // leaves '%nil%'.
                                                        if (!Record.IsDBNull(3))
                                                            Detail.No_Article = Record.GetString(3);


                                                    }
                                                    else
                                                        Detail.Ean13 = "";
                                                }

                                                // Tax groups are loaded once per store-day and
                                                // reused from DGroupeTaxes afterwards.
                                                if (Detail.No_Groupe_Taxe != "")
                                                {

                                                    if (DGroupeTaxes.ContainsKey(Detail.No_Groupe_Taxe))
                                                        GroupeTaxe = DGroupeTaxes[Detail.No_Groupe_Taxe];
                                                    else
                                                    {
                                                        GroupeTaxe = LGroupe_Taxe.CreateOnGroupe_Taxe(Detail.No_Groupe_Taxe, EntVte.Date_Vte, EntVte.No_Magasin, Reader);
                                                        DGroupeTaxes.Add(Detail.No_Groupe_Taxe, GroupeTaxe);
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                Reader.CloseCommand(Cn);
                                            }
                                                                  
                                        }
                                        
                                        TDetVte newDetVte = null;
                                        // Force marks objects that are new and must be added to
                                        // the line; reused ones are updated in place.
                                        if (No_LigVte != "" && _ModifVte)
                                        {
                                            if (cpDetail >= LigVte.DetVtes.Count)
                                            {
                                                newDetVte = new TDetVte();
                                                Force = true;
                                            }
                                            else
                                                newDetVte = LigVte.DetVtes[cpDetail];
                                        }
                                        else
                                            if (No_LigVte == "")
                                            {
                                                newDetVte = new TDetVte();
                                                Force = true;
                                            }
                                            else
                                                continue;



                                        // No EAN: the line is sold on its sub-family, with
                                        // article, critmod and code set to '%nil%'.
                                        if (Detail.Ean13 == "")
                                        {
                                            // If _AModifier rejects the parsed sub-family and
                                            // group fields exist, the code is looked up again
                                            // through _RSousFamille with the referencing parameter
                                            // (skipped in RFSPolaris mode). A code that is still
                                            // unknown is reported and replaced by the default
                                            // sub-family, so the detail is kept.
                                            if (!_AModifier(Detail.No_Sous_Famille))
                                            {
                                                if (I > 0)
                                                {
                                                    if (_InfoImportation[Common.OptionImportion.RFSPolaris].TBool == Common.TBool.False)
                                                        Detail.No_Sous_Famille = IExtracteur.DonneeMoiLeNoDe(Reader, string.Format(_RSousFamille, Detail.Sous_Famille.Replace("'","''"), _No_Param_Referencier));

                                                    if (!_AModifier(Detail.No_Sous_Famille))
                                                    {
                                                        MessageErr(LoadPack.StringFormat("Le code sous-famille ({0}) n'est pas défini", Detail.Sous_Famille.ToUpper()));
                                                        Detail.No_Sous_Famille = _No_Sous_Famille;
                                                    }
                                                }
                                            }

                                            // The tax group comes from the sub-family row. A
                                            // missing row or a null gives '' through
                                            // Convert.ToString, and the group loaded for '' is
                                            // cached under that key.
                                            IDbCommand Cn = Reader.CreateCommand(string.Format("SELECT no_groupe_taxe FROM sous_famille WHERE no_sous_famille = '{0}'", Detail.No_Sous_Famille));
                                            try
                                            {
                                                Object o = Cn.ExecuteScalar();

                                                string No_Groupe = Convert.ToString(o);

                                                if (DGroupeTaxes.ContainsKey(No_Groupe))
                                                    GroupeTaxe = DGroupeTaxes[No_Groupe];
                                                else
                                                {
                                                    GroupeTaxe = LGroupe_Taxe.CreateOnGroupe_Taxe(No_Groupe, EntVte.Date_Vte, EntVte.No_Magasin, Reader);
                                                    DGroupeTaxes.Add(No_Groupe, GroupeTaxe);
                                                }
                                            }
                                            finally
                                            {
                                                Reader.CloseCommand(Cn);
                                            }

                                            newDetVte.No_Sous_Famille = Detail.No_Sous_Famille;
                                            newDetVte.No_Article = "%nil%";
                                            newDetVte.No_Critmod = "%nil%";
                                            newDetVte.Code = "%nil%";
                                        }
                                        else
                                        {
                                            // EAN lines keep the looked-up code, article and
                                            // critmod; their sub-family is not set here.
                                            newDetVte.Code = Detail.Ean13;
                                            newDetVte.No_Article = Detail.No_Article;
                                            newDetVte.No_Critmod = Detail.No_CritMod;
                                        }
                                        newDetVte.Quarantaine = RepCommon.TypeQuarantaine.Normal;
                                        newDetVte.Heure = Detail.Heure;
                                        if (Detail.No_Vendeur != "")
                                            newDetVte.No_Vendeur = Detail.No_Vendeur;
                                        else
                                            newDetVte.No_Vendeur = _No_Vendeur;

                                        newDetVte.PAMP = Detail.Pamp;
                                        newDetVte.PV = Detail.PVU;
                                        newDetVte.QT_Vte = Detail.Qte;
                                        newDetVte.TypeVente = RepCommon.TTypeVente.Normal;
                                        newDetVte.PVT = Detail.PVT;
                                        // Taxes come from GroupeTaxe as chosen above for this
                                        // detail, either through its EAN or through its
                                        // sub-family.
                                        newDetVte.SetTaxes(GroupeTaxe.Taxes);
                                        newDetVte.Quarantaine = RepCommon.TypeQuarantaine.Normal;
                                        // _SansModifStock tags the detail with OpMaj.D, the same
                                        // flag given below to cancelled surplus details.
                                        if (_SansModifStock)
                                            newDetVte.MAJ = RepCommon.OpMaj.D;

                                        // New details are appended and linked to the line's
                                        // internal number; positional ones already belong to the
                                        // line.
                                        if (Force)
                                        {
                                            LigVte.DetVtes.Add(newDetVte);
                                            newDetVte.No_LigVte = LigVte.No_Interne;
                                        }
                                        cpDetail++;
                                    }

                                    // Payments follow the same positional scheme as details,
                                    // counted by cpReg.
                                    foreach (RegVente Reg in Debit.ListReg)
                                    {
                                        bool Force = false;
                                        TModReg newReg = null;

                                        if (No_LigVte != "" && _ModifVte)
                                        {
                                            if (cpReg >= LigVte.ModRegs.Count)
                                            {
                                                newReg = new TModReg();
                                                Force = true;
                                            }
                                            else
                                                newReg = LigVte.ModRegs[cpReg];
                                        }
                                        else
                                            if (No_LigVte == "")
                                            {
                                                newReg = new TModReg();
                                                Force = true;
                                            }
                                            else
                                                continue;



                                        // The payment mode is resolved from its lowercased type.
                                        // An unknown type is reported, and return leaves the whole
                                        // SQLReader delegate, so this line is not written and no
                                        // later debit, register or store-day is processed.
                                        IDbCommand i = Reader.CreateCommand(string.Format("SELECT no_reglement FROM reglement WHERE lower(type_reg) = '{0}'",
                                                Reg.TypeReg.Replace("'", "''")));
                                        try
                                        {
                                            using (IDataReader jeu = i.ExecuteReader())
                                            {
                                                if (jeu.Read())
                                                {
                                                    newReg.No_Reglement = jeu.GetString(0);
                                                }
                                                else
                                                {
                                                    MessageErr(LoadPack.StringFormat("Mode de règlement {0} inconnue", Reg.TypeReg));
                                                    return;
                                                }
                                            }

                                        }
                                        finally
                                        {
                                            Reader.CloseCommand(i);
                                        }

                                        // Mode de règlement
                                        TReglement Reglement = TReglement.CreateOnReglement(newReg.No_Reglement, EntVte.Date_Vte, Reader);

                                        // The mode is loaded for the sale date and attached before
                                        // the date and amounts are copied.
                                        newReg.SetReglement(Reglement);

                                        // Date
                                        newReg.Date_Dif = Reg.DateDif;
                                        // Montant
                                        newReg.Rg = Reg.Rg;

                                        newReg.ValeurDevise = Reg.Devise;

                                        newReg.Quarantaine = RepCommon.TypeQuarantaine.Normal;

                                        if (Force)
                                        {
                                            LigVte.ModRegs.Add(newReg);
                                            newReg.No_LigVte = LigVte.No_Interne;
                                        }
                                        cpReg++;
                                    }

                                    // Stored details beyond those in the file are cancelled rather
                                    // than removed: quarantine Annule, quantity and total set to
                                    // zero, MAJ set to D. Example: with 5 stored and 3 imported,
                                    // indices 3 and 4 are cancelled.
                                    if (cpDetail < LigVte.DetVtes.Count)
                                    {
                                        for (int k = cpDetail; k < LigVte.DetVtes.Count; k++)
                                        {
                                            TDetVte DV = LigVte.DetVtes[k];
                                            DV.MAJ = RepCommon.OpMaj.D;
                                            DV.NoMAJ = false;
                                            DV.Quarantaine = RepCommon.TypeQuarantaine.Annule;
                                            DV.QT_Vte = 0;
                                            DV.PVT = 0;
                                        }
                                    }

                                    // Surplus stored payments are cancelled the same way, with
                                    // amount and currency value set to zero.
                                    if (cpReg < LigVte.ModRegs.Count)
                                    {
                                        for (int k = cpReg; k < LigVte.ModRegs.Count; k++)
                                        {
                                            TModReg MR = LigVte.ModRegs[k];
                                            MR.Quarantaine = RepCommon.TypeQuarantaine.Annule;
                                            MR.Rg = 0;
                                            MR.ValeurDevise = 0;
                                        }
                                    }

                                    // Only non-empty instruction sets are sent to the replicator.
                                    Instructions Is = LigVte.InstructionWrite();

                                    if (Is.Count > 0)
                                        _IExtracteur.SendToReplicateur(Reader, Is);

                                    // Balance check over all details and payments of the line,
                                    // where cancelled entries count as 0. Example: details of
                                    // 10.00 and 5.50 against one payment of 15.00 compare 15.50
                                    // with 15.00 and produce a message. The line was already sent,
                                    // so the check does not block the write.
                                    decimal TtetMAD = 0;
                                    decimal TtetMR = 0;

                                    foreach (TDetVte D in LigVte.DetVtes)
                                    {
                                        TtetMAD += D.PVT;
                                    }

                                    foreach (TModReg M in LigVte.ModRegs)
                                    {
                                        TtetMR += M.Rg;
                                    }

                                    if (TtetMR != TtetMAD)
                                    {
                                        MessageErr(LoadPack.StringFormat("Erreur débit {0} à la date du {1:d} du magasin [MAG({2})] de la caisse {3} est déséquilibré ", ProcedureFormatage.PCode(_UserParams, null, LigVte.N_Debit), EntVte.Date_Vte, EntVte.Code_Magasin, E.Caisse));
                                    }

                                }

                                // Incremented for every debit reached, whether written or skipped,
                                // matching the _CptDebit total.
                                Source.Stats.CurrentNbMade++;
                            }

                            // After its debits, each register gets one MAJVTE request limited to
                            // this store, this day and this single register.
                            ParameCaisse Param = new ParameCaisse();
                            Param.DateDeb = EntVte.Date_Vte;
                            Param.DateFin = EntVte.Date_Vte;
                            List<string> ListMagasin = new List<string>();
                            ListMagasin.Add(EntVte.No_Magasin);
                            Param.ListMagasin = ListMagasin;
                            Param.CaisseDeb = E.Caisse;
                            Param.CaisseFin = E.Caisse;
                            Param.AllCaisse = false;
                            Param.OptionAuto = ParameCaisse.TOptionAuto.Stock;
                            Param.No_SousFamille = _No_Sous_Famille;

                            List<int> LMTraite = new List<int>();
                            Param.ListMagasinTra = LMTraite;
                            Param.Retour = true;
                            // Overrides the OptionAuto set above: Stock when _ForceMAJ is true,
                            // NonPossible otherwise.
                            if (_ForceMAJ)
                                Param.OptionAuto = ParameCaisse.TOptionAuto.Stock;
                            else
                                Param.OptionAuto = ParameCaisse.TOptionAuto.NonPossible;

                            _IExtracteur.SendToReplicateur(Reader, "MAJVTE", Param);
                        }
                    }


                }

                // Control file instruction sent through the reader at the end of the delegate; an
                // early return inside the delegate skips it.
                _IExtracteur.SendToReplicateur(Reader, AddControlFile());
            });

            // Sent again through Source after the delegate; this one also runs when the delegate
            // returned early.
            _IExtracteur.SendToReplicateur(Source, AddControlFile());
        }
    }
}
