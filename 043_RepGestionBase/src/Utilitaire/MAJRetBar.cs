/*
 * Reads one scanned-barcode batch (an entmvtbar header and its mvtcode rows) and turns it into
 * stock-movement vouchers: an entmvt header per supplier key, with ligmvt lines per critmod,
 * detmvt details per size and a movement plan per line. SetParams parses the batch number, the
 * force flag and brand-to-supplier overrides, which Run then uses. Run streams two queries through
 * one SQLDirectReader callback. Rows are grouped into _lRetour, _lLigneRetour and _lDetailRetour
 * objects. The vouchers are written afterwards, with the scans, vouchers and batch marked valid.
 * Every skipped or cancelled row leaves a warning in a LogWriter, which is stored as the last
 * step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using RepGestionSQL;
using RepGestionBase.Replication;
using TemplateObjet;
using LoadResources;
using RepCommon;
using IOLicence;
using TemplateObjet.API;

namespace RepGestionBase.Utilitaire
{
    public class MAJRetBar: MAJGeneric
    {
        /// <summary>
        /// Batch number as normalised by SetParams; it is spliced into both queries and into the
        /// final entmvtbar update.
        /// </summary>
        private string _NoEntRetBar = "";
        /// <summary>
        /// No_Marque | No_Fournisseur
        /// </summary>
        private Dictionary<string, string> _ListNo_Fournisseurs = new Dictionary<string, string>();

        /// <summary>
        /// Nombre de lignes par bloc d'instructions
        /// </summary>
        private const int _LignesBlocInstructions = 10;

        /// <summary>
        /// Created at the start of Run and collecting every information, warning and error line;
        /// its instructions are only written by the last operation of Run.
        /// </summary>
        private LogWriter _LogWriter;
        /// <summary>
        /// When true, scans are reprocessed whatever their maj state; otherwise only those still in
        /// state No or Error are picked up.
        /// </summary>
        private bool _ForceMaj = false;
        /// <summary>
        /// Header of the batch, filled by the entmvtbar branch of the reader callback. It is then
        /// read by the mvtcode branch (TypeMvt) and by every voucher written afterwards.
        /// </summary>
        private EnteteCB _EnteteCB;

        /// <summary>
        /// NoEntRetBar ForceMaj NoFour1,NoFour2,NoFour3,...
        /// </summary>
        /// <param name="Args"></param>
        protected override void SetParams(string Args)
        {
            // Tokens are split on single spaces, so at least two tokens are needed: Param[1] is
            // read unconditionally, and a single token makes the indexing throw. Any casing of
            // "on" enables forcing, e.g. "ON".
            string[] Param = Args.Trim().Split(' ');
            if (Param[1].ToLower() == "on")
                this._ForceMaj = true;
            else
                this._ForceMaj = false;

            // Round-tripping through Int64 rejects non-numeric input with an exception and strips
            // leading zeros, e.g. "00042" becomes "42", so the quoted value matches the stored
            // number.
            this._NoEntRetBar = Convert.ToString(Convert.ToInt64(Param[0]));
            if (Param.Length > 2)
            {
                // The third token is read as flat pairs, brand then supplier: "5,12,7,30" maps
                // brand 5 to supplier 12 and brand 7 to supplier 30.
                string[] ListFour = Param[2].Split(',');
                // Integer division drops an unpaired trailing value: "5,12,7" has length 3, so
                // only one pair (5→12) is taken and "7" is ignored.
                for (int i = 0; i < ListFour.Length / 2; i++)
                {
                    string Four1 = ListFour[i * 2];
                    string Four2 = ListFour[i * 2 + 1];
                    try
                    {
                        // A brand given twice makes Add throw; the empty catch swallows it, so the
                        // first supplier listed for a brand wins.
                        this._ListNo_Fournisseurs.Add(Four1, Four2);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Single right a user must hold before this treatment may run.
        /// </summary>
        public override CSTRights[] NeedRights()
        {
            return new CSTRights[] { CSTRights.RepResa.Comptoir.CodeBarres.MiseAJour };
        }

        public override string GetTraitmentName()
        {
            return LoadPack.Translate("Mise à jour de fichier de retour fournisseur");
        }

        /// <summary>
        /// Header values shared by all vouchers created from one batch; Multi is overwritten by
        /// each processed row from its parity.
        /// </summary>
        private struct EnteteCB
        {
            public string No_Collection;
            public string No_Magasin;
            public string No_Double_Monnaie;
            public string Libelle;
            public DateTime Date;
            public bool Multi;
            public decimal CoefPA;
            public TypeMvt TypeMvt;
        }

        /// <summary>
        /// Builds both queries, collects rows into per-supplier returns inside the reader callback,
        /// then writes one voucher per supplier key that kept at least one detail. The log is
        /// stored at the end, and its error level is attached to the returned logapplicatif entry.
        /// </summary>
        protected override NoReturns Run()
        {
            // Log is stamped with the run's start time and tied to the daemon's base schema.
            this._LogWriter = new LogWriter(LoadPack.Translate("Mise à jour du fichier retour fournisseur"), TypeLogApplicatif.InvRet, this._Environment.Daemon.SqlPool.BaseSchema);
            this._LogWriter.DateTime = DateTime.Now;

            // Entete entmvtbar
            StringBuilder RequeteEnteteInv = new StringBuilder();
            // The store is joined only to fetch its second-currency number; a header without a
            // matching store still yields a row.
            RequeteEnteteInv.Append("SELECT e.date AS e_date, e.no_magasin AS e_no_magasin, e.no_collection AS e_no_collection, e.libelle AS e_libelle, e.flag AS e_flag, m.no_double_monnaie AS m_no_double_monnaie ");
            RequeteEnteteInv.Append("FROM entmvtbar AS e LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) ");
            RequeteEnteteInv.AppendFormat("WHERE e.no_entmvtbar = '{0}'", this._NoEntRetBar);

            // No_MvtCode No_CodeBarres No_Critmod Qte Date No_Article No_Magasin Stock PA PV No_Tax1 No_Tax2
            StringBuilder RequeteMvtCode = new StringBuilder();
            // DISTINCT collapses rows that the joins below would duplicate, but a scan can still
            // come back more than once when several codes match it; _lLigneRetour.Add then folds
            // such repeats by No_MvtCode.
            RequeteMvtCode.Append("SELECT DISTINCT m.no_mvtcode AS m_no_mvtcode, m.code AS m_code, m.qte_d AS m_qted, m.qte_m AS m_qtem, ");
            RequeteMvtCode.Append("c.code AS c_code, cc.no_critmod AS cc_no_critmod, cc.no_libtaille AS cc_no_libtaille, a.no_article AS a_no_article, ");
            RequeteMvtCode.Append("mag.no_magasin AS mag_no_magasin, mag.code_magasin AS mag_code_magasin, ");
            // Tax columns come back as 1 + rate, and as exactly 1 when no rate applies, because
            // COALESCE turns a missing rate into 0.
            RequeteMvtCode.Append("a.stock AS a_stock, a.pa AS a_pa, a.pva AS pt_pv, COALESCE(tt1.taux,0)+1 AS taxe1, COALESCE(tt2.taux,0)+1 AS taxe2, ");
            RequeteMvtCode.Append("par1.parite AS par1_parite, par1.flag AS par1_flag, par2.parite AS par2_parite, par2.flag AS par2_flag,");
            // cpt counts codes sharing this code value that satisfy the article condition; a count
            // above 1 marks a duplicate code, which the loop refuses.
            RequeteMvtCode.AppendFormat(" crit.pm AS crit_pm, mon.no_monnaies AS mon_no_monnaies, libt.libelle AS libt_libelle, c.type, mod.code_modele, n1.libelle AS niv1, n2.libelle AS niv2, n3.libelle AS niv3, n4.libelle AS niv4, (SELECT COUNT(*) FROM code AS c1 WHERE c1.code = c.code AND ({0})) AS cpt, mod.no_marque as marq_no_marque,  lfm.nofournisseur ", ConditionCode.RetourWhereArticle("c1"));
            RequeteMvtCode.Append("FROM mvtcode AS m ");
            RequeteMvtCode.Append("LEFT JOIN entmvtbar AS entt ON (entt.no_entmvtbar = m.no_entmvtbar) ");
            // A scan matches a code either exactly, under the article condition, or, for type 2
            // codes, with the last character of its trimmed value removed: scan "12345" matches
            // code "1234".
            RequeteMvtCode.AppendFormat("LEFT JOIN code AS c ON ((c.code = m.code AND {0}) or (c.code = substr(m.code ,1 , length(btrim(m.code)) - 1) and c.type = 2)) ", ConditionCode.RetourWhereArticle("c"));
            RequeteMvtCode.Append("LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code) ");
            RequeteMvtCode.Append("LEFT JOIN libtaille AS libt ON (cc.no_libtaille = libt.no_libtaille) ");
            // Article is looked up in the batch's own store; when none exists there, a_no_article
            // comes back empty and the loop may create the article.
            RequeteMvtCode.Append("LEFT JOIN article AS a ON (a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND entt.no_magasin = a.no_magasin) ");
            RequeteMvtCode.Append("LEFT JOIN critmod AS crit ON (cc.no_critmod = crit.no_critmod) ");
            RequeteMvtCode.Append("LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = crit.no_niveau1) ");
            RequeteMvtCode.Append("LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = crit.no_niveau2) ");
            RequeteMvtCode.Append("LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = crit.no_niveau3) ");
            RequeteMvtCode.Append("LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = crit.no_niveau4) ");
            RequeteMvtCode.Append("LEFT JOIN modele AS mod ON (crit.no_modele = mod.no_modele) ");
            // Derived table giving one supplier per brand. When the brand has exactly one joined
            // link row, that row's supplier is taken; with several links the brand's own
            // no_fournisseur is used. For example, links to suppliers 3 and 8 give the brand's
            // default, while a single link to 3 gives 3. A brand with no link still counts one row
            // with a null supplier, so it yields a null supplier.
            RequeteMvtCode.Append("LEFT JOIN (");
            RequeteMvtCode.Append("SELECT DISTINCT ma.no_marque, ");
            RequeteMvtCode.Append("(");
            RequeteMvtCode.Append("CASE WHEN count(*) = 1 THEN MIN(fm.no_fournisseur) ELSE ma.no_fournisseur END");
            RequeteMvtCode.Append(") as nofournisseur ");
            RequeteMvtCode.Append("FROM marque As ma ");
            RequeteMvtCode.Append("LEFT JOIN lienfourmarque fm ON(fm.no_marque = ma.no_marque) ");
            RequeteMvtCode.Append("GROUP BY ma.no_marque, ma.no_fournisseur ");
            RequeteMvtCode.Append(") AS lfm ON(lfm.no_marque = mod.no_marque) ");
            RequeteMvtCode.Append("LEFT JOIN magasin AS mag ON (entt.no_magasin = mag.no_magasin) ");
            RequeteMvtCode.Append("LEFT JOIN monnaies AS mon ON (mag.no_monnaies = mon.no_monnaies) ");
            // Tax of order 1 and tax of order 10 are looked up in the model's tax group for the
            // store's country; these two give taxe1 and taxe2.
            RequeteMvtCode.Append("LEFT JOIN taxe AS tax1 ON (mod.no_groupe_taxe = tax1.no_groupe_taxe AND mag.no_pays = tax1.no_pays AND tax1.ordre = 1) ");
            RequeteMvtCode.Append("LEFT JOIN tauxtaxe AS tt1 ON (tt1.no_taxe = tax1.no_taxe AND ");
            // Rate in force is the latest non-quarantined rate dated on or before the batch date.
            RequeteMvtCode.AppendFormat("tt1.date IN (SELECT MAX(ttx1.date) FROM tauxtaxe AS ttx1 WHERE ttx1.date <= entt.date AND ttx1.no_taxe = tax1.no_taxe AND ttx1.quarantaine = '{0}')) ", 0);
            RequeteMvtCode.Append("LEFT JOIN taxe AS tax2 ON (mod.no_groupe_taxe = tax2.no_groupe_taxe AND mag.no_pays = tax2.no_pays AND tax2.ordre = 10) ");
            RequeteMvtCode.Append("LEFT JOIN tauxtaxe AS tt2 ON (tt2.no_taxe = tax2.no_taxe AND ");
            RequeteMvtCode.AppendFormat("tt2.date IN (SELECT MAX(ttx2.date) FROM tauxtaxe AS ttx2 WHERE ttx2.date <= entt.date AND ttx2.no_taxe = tax2.no_taxe AND ttx2.quarantaine = '{0}')) ", 0);
            // Parities must bracket the batch date strictly; a date equal to date_debut or
            // date_fin matches no parity row.
            RequeteMvtCode.Append("LEFT JOIN parites AS par1 ON (mag.no_monnaies = par1.no_monnaies AND par1.date_debut < entt.date AND par1.date_fin > entt.date) ");
            RequeteMvtCode.Append("LEFT JOIN parites AS par2 ON (mag.no_double_monnaie = par2.no_monnaies AND par2.date_debut < entt.date AND par2.date_fin > entt.date) ");
            // Quarantined scans are always excluded.
            RequeteMvtCode.AppendFormat("WHERE m.no_entmvtbar = '{0}' AND m.quarantaine = '{1}' ", this._NoEntRetBar, 0);

            // Scans already in another maj state are skipped unless forcing, so a rerun does not
            // count them twice.
            if (!this._ForceMaj)
                RequeteMvtCode.AppendFormat("AND ( m.maj = '{0}' OR m.maj = '{1}' ) ", (int)OpMaj.No, (int)OpMaj.Error);
            
            // Ordering groups all sizes of one critmod together.
            RequeteMvtCode.Append("ORDER BY cc.no_critmod, cc.no_libtaille");

            // Queries are passed in this order; the mvtcode branch reads TypeMvt set by the header
            // branch, so the header is expected to be handled first.
            SQLDirectReader Result = new SQLDirectReader(this._SqlConnection, new SQLQuery[] {
                new SQLQuery((int)Requete.EnteteInv, RequeteEnteteInv.ToString(), "Récupération de l'entête de saisie des codes barres"),
                new SQLQuery((int)Requete.MvtCode, RequeteMvtCode.ToString(), "Récupération des codes barres")
            });

            // No_Fournisseur, _lRetour
            Dictionary<string, _lRetour> Retour = new Dictionary<string, _lRetour>();

            // Callback dispatches on the query UID. The header branch fills _EnteteCB. The mvtcode
            // branch fills Retour, keyed by supplier number or "%nil%".
            Result.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                string Libelle = "";
                switch (SqlDataResult.Query.UID)
                {
                    case (int)Requete.EnteteInv:
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            Libelle = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_libelle"));
                            this._EnteteCB.Date = SqlDataResult.DataReader.GetDateTime(SqlDataResult.DataReader.GetOrdinal("e_date"));
                            this._EnteteCB.No_Magasin = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_magasin"));
                            // A null collection on the header falls back to the user's default
                            // collection.
                            if (SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_collection")) == null)
                            { this._EnteteCB.No_Collection = this._Environment.UserParams.Comportement.CollectionDefaut.ToString(); }
                            else
                            { this._EnteteCB.No_Collection = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_collection")); }
                            this._EnteteCB.Libelle = Libelle;
                            // Coefficient is fixed at 1; the voucher header also writes coef_pa 1
                            // directly.
                            this._EnteteCB.CoefPA = 1m;
                            this._EnteteCB.No_Double_Monnaie = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("m_no_double_monnaie"));
                            // Flag 0 gives an unsold batch; any other value gives a supplier
                            // return, which needs a supplier per brand below.
                            if (SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("e_flag")) == 0)
                            { this._EnteteCB.TypeMvt = TypeMvt.Invendu; }
                            else
                            { this._EnteteCB.TypeMvt = TypeMvt.Retour; }
                            this._LogWriter.Add(LoadPack.StringFormat("Mise à jour du fichier «{0}»...", Libelle), Typeligne.Information);
                        }
                        break;
                    case (int)Requete.MvtCode:
                        // Quantities per barcode string summed over this batch, so the stock check
                        // compares the running total. With stock 4 and two scans of 2 and 3, the
                        // first passes (2 ≤ 4), but the second is refused (5 > 4).
                        Dictionary<string, int> CodesBarres = new Dictionary<string, int>();
                        // One _lLigneRetour per critmod, kept only once a row of that critmod is
                        // accepted.
                        Dictionary<string, _lLigneRetour> Lignes = new Dictionary<string, _lLigneRetour>();
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string NoTaille = "";
                            // Rows with no barcode, no critmod, a duplicate code, an unknown brand
                            // or no supplier are logged and skipped, in that order.
                            string CodeBarres = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("m_code"));
                            if (CodeBarres == null)
                                this._LogWriter.Add(LoadPack.StringFormat("Impossible de définir le code barres"), Typeligne.Warning);
                            else
                            {
                                // A missing critmod means the scan matched no code with criteria,
                                // so nothing can be booked.
                                string NoCritmod = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_critmod"));
                                if (NoCritmod == null)

                                    this._LogWriter.Add(LoadPack.StringFormat("Impossible de définir le critmod du code {0}", CodeBarres.Trim()), Typeligne.Warning);
                                else if (SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("cpt")) > 1)
                                    this._LogWriter.Add(LoadPack.StringFormat("Code {0} de type doublon du modèle {1} {2} {3} n'est pas supporté par le programme de mise à jour",
                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")).Trim(),
                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("code_modele")).ToUpper(),
                                        FormatString.SansChaineVide(
                                            SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv1")),
                                            SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv2")),
                                            SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv3")),
                                            SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv4"))
                                        ),
                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("libt_libelle")).ToUpper()
                                        ), Typeligne.Warning);
                                else
                                {
                                    // Stays "%nil%" for an unsold batch, so all its lines are
                                    // grouped under that one key.
                                    string FourIndef = "%nil%";

                                    // Only supplier returns need a supplier; unsold batches keep
                                    // the "%nil%" key.
                                    if (this._EnteteCB.TypeMvt == TypeMvt.Retour)
                                    {
                                        string NoMarque = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("marq_no_marque"));
                                        if (NoMarque == null)
                                        {
                                            this._LogWriter.Add(LoadPack.StringFormat("Impossible de définir la marque du code {0} du modèle {1} {2} {3}",
                                                SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")).Trim(),
                                                SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("code_modele")).ToUpper(),
                                                FormatString.SansChaineVide(
                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv1")),
                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv2")),
                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv3")),
                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv4"))
                                                ),
                                                SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("libt_libelle")).ToUpper()
                                                ), Typeligne.Warning);
                                            continue;
                                        }
                                        // Command-line overrides take precedence over the supplier
                                        // computed by the query.
                                        if (this._ListNo_Fournisseurs.ContainsKey(NoMarque))
                                        {
                                            FourIndef = this._ListNo_Fournisseurs[NoMarque];
                                        }
                                        else
                                        {
                                            // Null check by ordinal because the supplier is a
                                            // nullable column of the derived table.
                                            int OrdinalFour = SqlDataResult.DataReader.GetOrdinal("nofournisseur");
                                            if (SqlDataResult.DataReader.IsDBNull(OrdinalFour))
                                            {
                                                this._LogWriter.Add(LoadPack.StringFormat("Code {0} du modèle {1} {2} {3} impossible de déterminer un fournisseur",
                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")).Trim(),
                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("code_modele")).ToUpper(),
                                                    FormatString.SansChaineVide(
                                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv1")),
                                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv2")),
                                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv3")),
                                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv4"))
                                                    ),
                                                    SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("libt_libelle")).ToUpper()
                                                    ), Typeligne.Warning);
                                                continue;
                                            }
                                            FourIndef = SqlDataResult.DataReader.GetString(OrdinalFour);
                                        }
                                    }

                                    // Becomes true only when the article is missing and negative
                                    // returns are allowed, which routes this row to article
                                    // creation instead of the stock check.
                                    bool AddNotExist = false;

                                    /// Récupère les données
                                    /// 
                                    string No_MvtCode = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("m_no_mvtcode"));
                                    int Qte_D = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("m_qted"));
                                    int Qte_M = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("m_qtem"));
                                    string No_Code = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code"));
                                    NoTaille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_libtaille"));
                                    string LibTaille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("libt_libelle"));
                                    string No_Art = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_article"));
                                    string No_MagasinCode = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mag_no_magasin"));
                                    string CodeMag = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mag_code_magasin"));
                                    string No_Monnaie = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mon_no_monnaies"));
                                    int Stock = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_stock"));
                                    decimal PA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa"));
                                    decimal PV = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("pt_pv"));
                                    decimal Taxe1 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe1"));
                                    decimal Taxe2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe2"));

                                    decimal Par1_parite = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("par1_parite"));
                                    int Par1_flag = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("par1_flag"));
                                    decimal Par2_parite = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("par2_parite"));
                                    int Par2_flag = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("par2_flag"));

                                    /// Fin de la récupération des données et vérifications
                                    /// 
                                    _lLigneRetour LigneRetour = null;
                                    // Rows of the same critmod share one line object; a new one is
                                    // created per row until one is accepted and stored in Lignes.
                                    if (Lignes.ContainsKey(NoCritmod))
                                    {
                                        LigneRetour = (_lLigneRetour)Lignes[NoCritmod];
                                    }
                                    else
                                    {
                                        LigneRetour = new _lLigneRetour();
                                        // PM flag of the critmod is kept on the line and passed to
                                        // price guessing when an article must be created.
                                        LigneRetour.PM = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("crit_pm"));
                                        LigneRetour.No_Critmod = NoCritmod;
                                    }

                                    #region Vérification pour la création

                                    // Missing article does not stop the row by itself; it only
                                    // decides whether the article is created or left out.
                                    if (No_Art == null)
                                    {
                                        this._LogWriter.Add(LoadPack.StringFormat("Aucun article existant dans le magasin [(MAG {0})] pour le code barres «{1}»", CodeMag, CodeBarres), Typeligne.Warning);
                                        if (!this._Environment.UserParams.Comportement.AllowRetourNegatif)
                                        {
                                            this._LogWriter.Add(LoadPack.StringFormat("Cet article n'a pas été créé."), Typeligne.Warning);
                                        }
                                        // When negative returns are forbidden, AddNotExist stays
                                        // false, and the row is then refused by the stock check,
                                        // because a missing article reads as no stock.
                                        AddNotExist = this._Environment.UserParams.Comportement.AllowRetourNegatif;
                                    }

                                    #endregion

                                    #region Vérification du retour

                                    // These checks run after the article check, so a row can log
                                    // both warnings before being skipped.
                                    if (No_MagasinCode == null)
                                    {
                                        this._LogWriter.Add(LoadPack.StringFormat("Aucun article existant dans le magasin [(MAG {0})] pour le code barres «{1}»", CodeMag, CodeBarres), Typeligne.Warning);
                                        continue;
                                    }

                                    // Barcodes are only counted once the code is known to exist,
                                    // so unknown codes never inflate the totals used for the stock
                                    // check.
                                    if (No_Code == null)
                                    {
                                        this._LogWriter.Add(LoadPack.StringFormat("Le code barres «{0}» est inexistant dans la base", CodeBarres), Typeligne.Warning);
                                        continue;
                                    }
                                    else
                                    {
                                        if (CodesBarres.ContainsKey(CodeBarres))
                                        {
                                            CodesBarres[CodeBarres] += Qte_D;
                                        }
                                        else
                                        {
                                            CodesBarres.Add(CodeBarres, Qte_D);
                                        }
                                    }

                                    #endregion

                                    /// Continue
                                    _lDetailRetour DetailRetour = new _lDetailRetour(No_Art, Qte_D, Qte_M);
                                    DetailRetour.No_MvtCode = No_MvtCode;
                                    DetailRetour.No_Taille = NoTaille;

                                    // Parity built from both currencies' rates and flags; only
                                    // CalculParite1 is used here, to set the header's Multi flag.
                                    Parite P = new Parite();
                                    P = new Parite(Par1_parite, Par1_flag, Par2_parite, Par2_flag);
                                    
                                    // Cost, working cost and PaModif all start from the article's
                                    // purchase price; PV is its first selling price.
                                    DetailRetour.PAHC = PA;
                                    DetailRetour.PA = DetailRetour.PAHC;
                                    DetailRetour.PV = PV;
                                    this._EnteteCB.Multi = Convert.ToBoolean(P.CalculParite1);
                                    DetailRetour.PaModif = DetailRetour.PA;
                                    DetailRetour.Taxe1 = Taxe1;
                                    DetailRetour.Taxe2 = Taxe2;

                                    // A cancelled row keeps its supplier key in Retour but adds no
                                    // detail, which is why suppliers are filtered on having
                                    // details before writing.
                                    bool Cancel = false;
                                    // Création de l'article
                                    if (AddNotExist)
                                    {
                                        this._LogWriter.Add(LoadPack.Translate("Création, si possible, de l'article manquant ..."), Typeligne.Information);
                                        // Creation runs immediately in its own operation, on a
                                        // connection taken from the pool, so the new article
                                        // number can be put into the detail before voucher lines
                                        // exist.
                                        Instruction Inst = this.InstCreateArticle(LigneRetour.PM, NoCritmod, No_MagasinCode, No_Monnaie, DetailRetour, LibTaille, CodeMag);
                                        Operation Op = new Operation();
                                        if (Inst != null)
                                        {
                                            Op.Instructions.Add(Inst);

                                            // Pooled connection is released in finally, even when
                                            // the operation throws.
                                            IDbConnection SqlConnection = this._Environment.Daemon.SqlPool.GetConnection(this._MAJTraitment);
                                            try
                                            {
                                                // Created article's internal number replaces the
                                                // null No_Art on the detail.
                                                NoReturns OpReturn = Op.TraitementOperation(this._MAJTraitment, this._Environment, SqlConnection);
                                                DetailRetour.No_Art = OpReturn.ReturnNo_Interne("article");
                                            }
                                            finally
                                            {
                                                this._Environment.Daemon.SqlPool.Delock(SqlConnection);
                                            }
                                        }
                                        else
                                            Cancel = true;
                                    }
                                    else
                                    {
                                        // Compares the barcode's running total, including this
                                        // row, with the article's stock.
                                        if (Stock < CodesBarres[CodeBarres] && !this._Environment.UserParams.Comportement.AllowRetourNegatif)
                                        {
                                            _LogWriter.Add(LoadPack.StringFormat("La quantité à retourner pour l'article de code barres «{0}» est supérieure à celle disponible en stock.\nCet article n'a pas été mis à jour.", CodeBarres), Typeligne.Warning);
                                            Cancel = true;
                                        }
                                    }

                                    // Detail is merged into its line by No_MvtCode; a repeated
                                    // scan adds its quantities to the earlier detail.
                                    if (!Cancel)
                                        /// Ajoute à la ligne
                                        LigneRetour.Add(DetailRetour);
                                    /// Met à jour le retour
                                    if (!Retour.ContainsKey(FourIndef))
                                        Retour.Add(FourIndef, new _lRetour());
                                    // Line is registered once, under the supplier key of its first
                                    // accepted row. A critmod belongs to one model and thus one
                                    // brand, so its rows share that key.
                                    if (!Cancel)
                                        if (!Lignes.ContainsKey(NoCritmod))
                                        {
                                            Lignes.Add(NoCritmod, LigneRetour);
                                            Retour[FourIndef].Lignes.Add(LigneRetour);
                                        }
                                }
                            }
                        }
                        break;
                }
            };
            // Runs both queries and the callback; Retour is complete once this returns.
            Result.Execute();

            // Enregistre les bons
            foreach (KeyValuePair<string, _lRetour> SRetour in Retour)
            {
                // Supplier keys whose rows were all cancelled have only empty lines or none; they
                // produce no voucher.
                bool Have = false;
                foreach (_lLigneRetour kSLigne in SRetour.Value.Lignes)
                {
                    if (kSLigne.Tailles.Values.Count > 0)
                    {
                        Have = true;
                        break;
                    }
                }
                if (Have)
                {
                    #region Entête des entmvt
                    // Header is inserted in state Erase and switched to Valid only by the last
                    // operation for this supplier. Its code is numbered per collection, and the
                    // supplier key is written as the supplier number.
                    InstructionInsert InstEntmvt = new InstructionInsert("entmvt", new Field[] {
                        new Field("no_collection", this._EnteteCB.No_Collection),
                        new Field("no_magasin", this._EnteteCB.No_Magasin),
                        new Field("no_fournisseur", SRetour.Key),
                        new Field("libelle", this._EnteteCB.Libelle),
                        new Field("date_ent", this._EnteteCB.Date),
                        new Field("maj", Convert.ToInt32(OpMaj.Erase)),
                        new Field("coef_pa", 1),
                        new Field("flag_type", (int)this._EnteteCB.TypeMvt)
                    }, new AutoCalCul[] {
                        new AutoCode("code_ent", "no_collection"),
                        new AutoMulti("entmulti")
                    });

                    Operation Op = new Operation();
                    Op.Instructions.Add(InstEntmvt);

                    // Header is committed on its own so that its internal number can link the
                    // lines and be used to read back the voucher code.
                    string NoEntMvt = Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection).ReturnNo_Interne("entmvt");
                    #endregion

                    #region Récupération du no_bon

                    // Voucher code is read back because it is computed during the insert.
                    string sqlNoBon = string.Format("SELECT code_ent FROM entmvt WHERE no_entmvt = '{0}'", NoEntMvt);

                    SQLDirectReader readerNoBon = new SQLDirectReader(this._SqlConnection, sqlNoBon);
                    readerNoBon.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(getNoBon_DatasTraitment);
                    readerNoBon.Execute(this._MAJTraitment);
                    // Code kept by getNoBon is formatted for display in the log only.
                    string NoBon = RepCommon.ProcedureFormatage.PCode(this._Environment.UserParams, null, Convert.ToString(readerNoBon.ContextReturnData));

                    #endregion

                    this._LogWriter.Add(LoadPack.StringFormat("Bon n° {0} créé.",NoBon), Typeligne.Information);

                    #region Lignes des entmvt

                    // Lignes des entmvt
                    Op = new Operation();
                    // Lines added to the current operation since the last flush.
                    int Cpt = 0;
                    foreach (_lLigneRetour kSLigne in SRetour.Value.Lignes)
                    {
                        // One ligmvt per critmod line; its plan and details are nested
                        // instructions inserted with it.
                        InstructionInsert InstLigmvt = new InstructionInsert("ligmvt", new Field[] {
                        new Field("no_entmvt", NoEntMvt),
                        new Field("no_critmod", kSLigne.No_Critmod)
                    }, new AutoCalCul[] {
                        new AutoCode("code_ligne", "no_entmvt"),
                        new AutoMulti("ligmulti")
                    });

                        // Details regrouped by size: several scans of the same size become one
                        // detmvt, with their Qte_D summed.
                        Dictionary<string, _lDetailRetour> Detmvts = new Dictionary<string, _lDetailRetour>();

                        #region Mise à jour des mvtcodes et récupération des données pour insérer les détailmvts
                        foreach (_lDetailRetour kSDetail in kSLigne.Tailles.Values)
                        {
                            #region mvtcode

                            // The first detail of a size is passed through StaticClone and stored
                            // with its No_MvtCode cleared, since the aggregate stands for several
                            // scans; later ones add only Qte_D.
                            if (!Detmvts.ContainsKey(kSDetail.No_Taille))
                            {
                                _lDetailRetour cloneDetail = ((_lDetailRetour)TemplateObjet.AutoObject.StaticClone(kSDetail));
                                cloneDetail.No_MvtCode = "";
                                Detmvts.Add(kSDetail.No_Taille, cloneDetail);
                            }
                            else
                            {
                                Detmvts[kSDetail.No_Taille].Qte_D += kSDetail.Qte_D;
                            }

                            // Each scan is updated on its own row: marked Valid, with qte_m set to
                            // the quantity booked for it.
                            InstructionUpdate InstMvtCode = new InstructionUpdate("mvtcode", new Field[] {
                            new Field("maj", (int)OpMaj.Valid),
                            new Field("qte_m", kSDetail.Qte_D),
                        }, kSDetail.No_MvtCode);
                            #endregion

                            Op.Instructions.Add(InstMvtCode);
                        }
                        #endregion
                        #region Instruction de transfert
                        // One size level per aggregated size, for the movement plan.
                        List<InstPlantAchat.NiveauTaille> PlanSource = new List<InstPlantAchat.NiveauTaille>();
                        foreach (_lDetailRetour kSDetail in Detmvts.Values)
                        {
                            InstPlantAchat.NiveauTaille NT = new InstPlantAchat.NiveauTaille();
                            NT.No_LibTaille = kSDetail.No_Taille;
                            NT.Qte = kSDetail.Qte_D;
                            // PA on the plan is the total for the size, e.g. 3 units at 12.50 give
                            // 37.50.
                            NT.PA = kSDetail.Qte_D * kSDetail.PA;
                            // Sizes with both zero quantity and zero total are left out of the
                            // plan.
                            if (NT.Qte != 0 || NT.PA != 0)
                                PlanSource.Add(NT);
                        }

                        #region Plan pour les mvts

                        // No plan is attached when every size was filtered out.
                        if (PlanSource.Count != 0)
                        {
                            // Plan is keyed by store, critmod, collection and batch date, as a
                            // movement-type plan.
                            GenPlan PlanMvtMag = new GenPlan(new Field[] {
                                new RepGestionBase.Replication.Field("no_magasin", this._EnteteCB.No_Magasin),
                                new RepGestionBase.Replication.Field("no_critmod", kSLigne.No_Critmod),
                                new RepGestionBase.Replication.Field("no_collection", this._EnteteCB.No_Collection),
                                new RepGestionBase.Replication.Field("date", this._EnteteCB.Date)
                            }, PlanSource, InstPlantAchat.TypeMouvement.Mvt);

                            // Ligmvt is linked to the plan through its instruction id and carries
                            // it as a nested instruction.
                            InstLigmvt.Liens.Add(PlanMvtMag.IdInsttruction);
                            InstLigmvt.Instructions.Add(PlanMvtMag);
                        }

                        #endregion

                        #endregion

                        #region Insertion des détailmvt
                        foreach (_lDetailRetour kSDetail in Detmvts.Values)
                        {
                            // Delivered quantity is always stored negative, whatever the sign
                            // scanned: 3 or -3 both give -3. Second-currency prices are zero.
                            InstructionInsert InstDetmvt = new InstructionInsert("detmvt", new Field[] {
                            new Field("no_article", kSDetail.No_Art),
                            new Field("qt_liv", -Math.Abs(kSDetail.Qte_D) ),
                            new Field("pa_hc", kSDetail.PAHC),
                            new Field("pa", kSDetail.PA),
                            new Field("pv", kSDetail.PV),
                            new Field("pa_hc2", 0),
                            new Field("pa2", 0),
                            new Field("pv2", 0),
                            new Field("taxe1", kSDetail.Taxe1),
                            new Field("taxe2", kSDetail.Taxe2)
                        });
                            InstLigmvt.Instructions.Add(InstDetmvt);
                        }
                        #endregion
                        // Lines are flushed in blocks of _LignesBlocInstructions. With 23 lines,
                        // two blocks of 10 are executed in the loop, and the last 3 go with the
                        // final validation.
                        Cpt++;
                        Op.Instructions.Add(InstLigmvt);

                        // Si on a plus de X lignes on insère les instructions...
                        if (Cpt >= _LignesBlocInstructions)
                        {
                            // Each block is committed separately on the shared connection; the
                            // header stays in state Erase until the final operation.
                            Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                            Op = new Operation(); // Reset de l'opération
                            Cpt = 0;
                        }
                    }
                    #endregion

                    #region maj des entmvt


                        // Voucher is switched from Erase to Valid.
                        InstUpdateNoInterne InstEntMvt = new InstUpdateNoInterne("entmvt", new Field[]{
                        new Field("maj", Convert.ToInt32(OpMaj.Valid))
                    }, NoEntMvt);
                        // The batch header is marked Valid, once for each voucher written from it.
                        InstUpdateNoInterne InstEntMvtBar = new InstUpdateNoInterne("entmvtbar", new Field[]{
                        new Field("maj", Convert.ToInt32(OpMaj.Valid))
                    }, this._NoEntRetBar);

                        #endregion

                        // Validations share the operation holding any lines left after the last
                        // block, so they run together with those lines.
                        Op.Instructions.Add(InstEntMvt);
                        Op.Instructions.Add(InstEntMvtBar);
                        // Always true here, as two validation instructions were just added.
                        if (Op.Instructions.Count > 0)
                            Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                    }
            }
            // Final log entry is written even when no voucher was created.
            this._LogWriter.Add(LoadPack.Translate("Mise à jour terminée."), Typeligne.Information);
            // Log instructions are executed in a last operation, whose result is what Run returns.
            NoReturns Ret = new Operation()
            { 
                Instructions = { this._LogWriter.InstructionsWrite() }
            }.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
            
            // Error level reached by the log is attached as the tag of the logapplicatif entry.
            Ret.ReturnNoReturn("logapplicatif").Tag = this._LogWriter.NiveauErreur;

            return Ret;
        }

        /// <summary>
        /// Keeps the first column of each row read in ContextReturnData, so the last row wins; with
        /// no row, the previous context value stays.
        /// </summary>
        private void getNoBon_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                Reader.ContextReturnData = SqlDataResult.DataReader.GetString(0);
            }
        }


        #region Création article

        /// <summary>
        /// Builds an article insert for the missing size in the given store, with prices guessed
        /// from a similar article. It returns null when no price is found, which makes the caller
        /// cancel the row.
        /// </summary>
        private InstructionInsert InstCreateArticle(bool pm, string no_critmod, string no_magasin, string no_monnaie, _lDetailRetour detail, string libtaille, string code_mag)
        {
            RepGestionBase.Replication.InstArticle Inst = null;
            RepGestionBase.Replication.InstArticle.GuessPrice GuessP = new RepGestionBase.Replication.InstArticle.GuessPrice();
            // Price search uses its own access to the pool, the critmod's PM flag and the user's
            // default currency and decimal setting.
            if (GuessP.FindPrice(
                this._MAJTraitment,
                this._Environment.Daemon.SqlPool,
                pm,
                no_critmod,
                no_magasin,
                detail.No_Taille,
                no_monnaie,
                this._Environment.UserParams.Comportement.MonnaieDefaut,
                this._Environment.UserParams.Comportement.TailleDecimal
            ))
            {
                // First price, current price and average price all take the guessed PA; pa_hc
                // takes PCF and the six selling prices come from the guess.
                Inst = new RepGestionBase.Replication.InstArticle(new Field[] { 
                    new Field("no_critmod", no_critmod),
                    new RepGestionBase.Replication.Field("no_magasin", no_magasin),
                    new Field("no_libtaille", detail.No_Taille),
                    new Field("premier_pa", GuessP.PA),
                    new Field("pa_hc", GuessP.PCF),
                    new Field("pa", GuessP.PA),
                    new Field("pamp", GuessP.PA),
                    new Field("pva", GuessP.PVA),
                    new Field("pvb", GuessP.PVB),
                    new Field("pvc", GuessP.PVC),
                    new Field("pvd", GuessP.PVD),
                    new Field("pve", GuessP.PVE),
                    new Field("pvf", GuessP.PVF),
                });
                _LogWriter.Add(string.Format("Le prix d'achat de l'article de taille {0} dans le magasin «[(MAG {1})]» a été affecté depuis un article similaire. Il se peut que le prix ne soit pas le bon.", libtaille.ToUpper(), code_mag), Typeligne.Warning);
            }
            else
            {
                // No price is logged as an error, not a warning, which raises the log's error
                // level.
                _LogWriter.Add(string.Format("Aucun prix n'a pu être trouvé pour l'article de taille {0} dans le magasin «[(MAG {1})]»", libtaille.ToUpper(), code_mag), Typeligne.Erreur);
            }

            return Inst;
        }

        #endregion

        #region Privates Classes & Enums & Structures

        /// <summary>
        /// UIDs given to the two queries, and matched in the reader callback to tell their results
        /// apart.
        /// </summary>
        private enum Requete
        {
            EnteteInv = 1,
            MvtCode = 2
        }

        /// <summary>
        /// Lines of one supplier key; one entmvt is written per instance that has details.
        /// </summary>
        private class _lRetour
        {

            /// <summary>
            /// Wraps a single detail in a new line of its own.
            /// </summary>
            public void Add(_lDetailRetour Detail)
            {
                _lLigneRetour Ligne = new _lLigneRetour();
                Ligne.Add(Detail);
                Lignes.Add(Ligne);
            }


            public List<_lLigneRetour> Lignes = new List<_lLigneRetour>();
        }

        /// <summary>
        /// One voucher line per critmod; its details are kept per scan.
        /// </summary>
        private class _lLigneRetour
        {
            /// <summary>
            /// Details are keyed by scan number, not by size; sizes are only regrouped when the
            /// detmvt rows are built.
            /// </summary>
            public void Add(_lDetailRetour DetailToAdd)
            {

                // A second detail for a scan already present has its quantities added to the
                // existing detail.
                if (Tailles.ContainsKey(DetailToAdd.No_MvtCode))
                {
                    Tailles[DetailToAdd.No_MvtCode].Add(DetailToAdd);
                }
                else
                {
                    Tailles.Add(DetailToAdd.No_MvtCode, DetailToAdd);
                }
            }

            /// <summary>
            /// Critmod's PM flag, read on the line's first row.
            /// </summary>
            public bool PM;

            // Key = No_MvtCode
            public Dictionary<string, _lDetailRetour> Tailles = new Dictionary<string, _lDetailRetour>();
            public string No_Critmod;
        }

        /// <summary>
        /// One scanned quantity for one article and size, with the prices and tax factors used for
        /// its detmvt.
        /// </summary>
        private class _lDetailRetour
        {
            internal _lDetailRetour() { }
            public _lDetailRetour(string No_Art, int Qte_D, int Qte_M)
            {
                this.No_Art = No_Art;
                this.Qte_D = Qte_D;
                this.Qte_M = Qte_M;
            }


            /// <summary>
            /// Merging is only allowed for the same article; both quantities are summed, while the
            /// prices of this detail are kept.
            /// </summary>
            public void Add(_lDetailRetour OtherDetail)
            {
                // Different articles under one scan number throw instead of merging.
                if (this.No_Art != OtherDetail.No_Art)
                    throw new ArgumentException("void Add(_lDetailRetour OtherDetail)");
                this.Qte_D += OtherDetail.Qte_D;
                this.Qte_M += OtherDetail.Qte_M;
            }


            /// <summary>
            /// No_Art is null when the article is missing and was not created.
            /// </summary>
            public string No_Art;
            public string No_Taille;
            public string No_MvtCode;
            public int Qte_D;
            public int Qte_M;
            public decimal PAHC;
            public decimal PA;
            public decimal PaModif;
            public decimal PV;
            public decimal Taxe1;
            public decimal Taxe2;
        }

        #endregion
    }
}
