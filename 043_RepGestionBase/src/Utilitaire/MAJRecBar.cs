/*
 * Posts a barcode reception entry (an entrecbar header with its reccode lines) into stock
 * movements. SetParams parses the entry number, a force flag and optional brand-to-supplier
 * overrides. Run then reads the header and the validated lines in one SQLDirectReader pass, and
 * for each barcode it resolves the model, size, article, supplier, prices and tax multipliers,
 * creating the article in the store when it is missing. The rows are grouped by supplier and then
 * by model; each supplier group becomes one entmvt movement with ligmvt lines, a purchase plan,
 * detmvt details and price/PAMP updates. Source rows and headers are then flagged as updated, and
 * the log is written last with its error level attached to the returned result.
 */
using System;
using System.Collections.Generic;
using TemplateObjet.API;
using RepCommon;
using RepGestionSQL;
using RepGestionBase.Replication;
using IOLicence;
using LoadResources;

namespace RepGestionBase.Utilitaire
{
	/// <summary>
	/// Update job driven by MAJGeneric: SetParams must run before Run, since Run's queries are
	/// built from the fields it fills.
	/// </summary>
	public class MAJRecBar : MAJGeneric
	{
		#region Membres privees
		
		/// <summary>
		/// Threshold of top-level instructions: once an Operation holds this many or more, it is
		/// executed and a fresh one is started.
		/// </summary>
		const int _LignesBlocInstructions = 10;
		/// <summary>
		/// Entry number, normalised through Int64 so that for example "0042" becomes "42" before it
		/// is used in the queries and the final entrecbar update.
		/// </summary>
		private String _NoEntRecBar = "";
		
		/// <summary>
		/// Brand number to supplier number overrides from the optional third argument; a brand
		/// found here skips the supplier computed by SQL.
		/// </summary>
		Dictionary<String, String> _ListNo_Fournisseurs = new Dictionary<String, String>();
		
		private LogWriter _LogWriter;
		
		/// <summary>
		/// When true, lines already marked as updated are selected again and their posted quantity
		/// is taken as 0, so the full entered quantity is posted again.
		/// </summary>
		private bool _ForceMaj;
		
		/// <summary>
		/// Header values read by query 1. This is a struct held in a field, so the delegate assigns
		/// its members in place on this field.
		/// </summary>
		private EnteteCB _EnteteCB;
		
		#endregion
		
		protected override void SetParams(String Args)
		{
			// Expects at least two space-separated tokens: the entry number and the force flag.
			String[] ArgsSplit = Args.Trim().Split(' ');
			
			// Only "on", in any letter case, enables forcing; any other value disables it.
			if(ArgsSplit[1].ToLower() == "on")
				_ForceMaj = true;
			else
				_ForceMaj = false;
			
			// A token that is not an integer makes Convert.ToInt64 throw a FormatException here.
			_NoEntRecBar = Convert.ToString(Convert.ToInt64(ArgsSplit[0]));
			
			if(ArgsSplit.Length>2)
			{
				String[] ListFourn=ArgsSplit[2].Split(',');
				// The list is read as brand,supplier pairs: "5,12,7,30" gives 5→12 and 7→30.
				// Length/2 truncates, so an odd trailing element is ignored.
				for(int i=0; i<ListFourn.Length/2; i++) {
					String NoMarque = ListFourn[i*2];
					String NoFournisseur = ListFourn[i*2+1];
					// Add throws on a brand that is already present and the exception is
					// swallowed, so the first pair given for a brand is the one kept.
					try {
						_ListNo_Fournisseurs.Add(NoMarque, NoFournisseur);
					} catch {}
				}
			}
		}
		
		/// <summary>
		/// License right checked before this job may run.
		/// </summary>
		public override CSTRights[] NeedRights()
		{
			return new CSTRights[]{IOLicence.CSTRights.MAJ_Fichier_Reception};
		}
		
		public override string GetTraitmentName()
		{
			return LoadPack.Translate("Mise à jour de fichier de réception");
		}
		
		/// <summary>
		/// Reads and groups all rows first, then writes one movement per supplier. The log is
		/// written in a final operation whose result is returned.
		/// </summary>
		protected override NoReturns Run()
		{
			// Initialisation du log
			_LogWriter = new LogWriter(LoadPack.Translate("Mise à jour du fichier réception"), TypeLogApplicatif.InvRec, _Environment.Daemon.SqlPool.BaseSchema);
			// Timestamp of the log entry, taken at the start of the run.
			_LogWriter.DateTime = DateTime.Now;
			
			#region Construction des requêtes
			
			#region Entete de saisie
			
			// Query 1: the entry header. The LEFT JOIN on magasin adds the store's second
			// currency, which is copied onto each created movement.
			System.Text.StringBuilder EnteteCBReq00 = new System.Text.StringBuilder();
			EnteteCBReq00.Append("SELECT e.date AS e_date, e.no_magasin AS e_no_magasin, e.no_collection AS e_no_collection, ");
			EnteteCBReq00.Append("e.libelle AS e_libelle, e.coef_pa AS e_coef_pa, e.flag AS e_flag, m.no_double_monnaie AS m_no_double_monnaie ");
			EnteteCBReq00.Append("FROM entrecbar AS e LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) ");
			EnteteCBReq00.AppendFormat("WHERE e.no_entrecbar = '{0}'", _NoEntRecBar);
			
			#endregion
			
			#region Saisie des Code Barres
			
			System.Text.StringBuilder CBReq01 = new System.Text.StringBuilder();
			CBReq01.Append("SELECT DISTINCT t.no_reccode AS t_no_reccode, t.code AS t_code, t.qte_d AS t_qte_d, t.qte_m AS t_qte_m, t.pa AS t_pa, ");
			CBReq01.Append("t.pv AS t_pv, t.maj AS t_maj, ");
			// c_code is the smallest code matching either the scanned code exactly under the
			// article condition, or the scanned code without its last character when that code has
			// type 2. It is NULL for an unknown barcode, and such a row is skipped later.
			CBReq01.AppendFormat("(SELECT min(c.code) FROM code AS c WHERE (c.code = t.code AND {0}) or (c.code = substr(t.code ,1 , length(btrim(t.code)) - 1) and c.type = 2))  AS c_code, ",ConditionCode.RetourWhereArticle("c"));
			CBReq01.Append("cc.no_critmod AS cc_no_critmod, cc.no_libtaille AS cc_no_libtaille, ");
			CBReq01.Append("a.no_article AS a_no_article, mag.no_magasin AS mag_no_magasin, mag.code_magasin AS mag_codemag, a.stock AS a_stock, ");
			CBReq01.Append("a.pa_hc AS a_pa, a.pva AS pt_pv, lfm.nofournisseur AS lfm_no_fournisseur, crit.pm AS crit_pm, ");
			// Tax rates come back as multipliers: a rate of 0.2 gives 1.2, and a missing rate
			// gives 1. cpt counts the codes equal to the matched code under the article condition;
			// a count above 1 is rejected in the delegate.
			CBReq01.AppendFormat("COALESCE(tt1.taux,0)+1 AS taxe1, COALESCE(tt2.taux,0)+1 AS taxe2, par1.parite AS par1_parite, par1.flag AS par1_flag, par2.parite AS par2_parite, par2.flag AS par2_flag, c.type, mod.code_modele, n1.libelle AS niv1, n2.libelle AS niv2, n3.libelle AS niv3, n4.libelle AS niv4, lt.libelle AS taille, (SELECT COUNT(*) FROM code AS c1 WHERE c1.code = c.code AND ({0})) AS cpt, mag.no_monnaies AS mag_no_monnaies, marq.no_marque as marq_no_marque" +
			                 " ", ConditionCode.RetourWhereArticle("c1"));
			
			// Joins
			CBReq01.Append("FROM reccode AS t ");
			CBReq01.Append("LEFT JOIN entrecbar AS entt ON (entt.no_entrecbar = t.no_entrecbar) ");
			CBReq01.AppendFormat("LEFT JOIN code AS c ON ((c.code = t.code AND {0}) or (c.code = substr(t.code ,1 , length(btrim(t.code)) - 1) and c.type = 2)) ",ConditionCode.RetourWhereArticle("c"));
			CBReq01.Append("LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code) ");
			// Article of that model and size in the receiving store; a NULL here leads to the
			// article being created.
			CBReq01.Append("LEFT JOIN article AS a ON (a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND entt.no_magasin = a.no_magasin) ");
			CBReq01.Append("LEFT JOIN critmod AS crit ON (cc.no_critmod = crit.no_critmod) ");
			CBReq01.Append("LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = crit.no_niveau1) ");
			CBReq01.Append("LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = crit.no_niveau2) ");
			CBReq01.Append("LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = crit.no_niveau3) ");
			CBReq01.Append("LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = crit.no_niveau4) ");
			CBReq01.Append("LEFT JOIN libtaille AS lt ON (lt.no_libtaille = cc.no_libtaille) ");
			CBReq01.Append("LEFT JOIN modele AS mod ON (crit.no_modele = mod.no_modele) ");
			CBReq01.Append("LEFT JOIN magasin AS mag ON (entt.no_magasin = mag.no_magasin) ");
			CBReq01.Append("LEFT JOIN marque AS marq ON (marq.no_marque = mod.no_marque) ");
			// lfm gives one supplier per brand. If the brand's group has exactly one row, it takes
			// the linked supplier; otherwise it takes the brand's own supplier. Because of the
			// LEFT JOIN, a brand with no link also counts 1 and yields NULL, and that row is then
			// skipped unless the brand has an override.
			CBReq01.Append("LEFT JOIN (");
			CBReq01.Append("SELECT DISTINCT ma.no_marque, ");
			CBReq01.Append("(");
			CBReq01.Append("CASE WHEN count(*) = 1 THEN MIN(fm.no_fournisseur) ELSE ma.no_fournisseur END");
			CBReq01.Append(") as nofournisseur ");
			CBReq01.Append("FROM marque As ma ");
			CBReq01.Append("LEFT JOIN lienfourmarque fm ON(fm.no_marque = ma.no_marque) ");
			CBReq01.Append("GROUP BY ma.no_marque, ma.no_fournisseur ");
			CBReq01.Append(") AS lfm ON(lfm.no_marque = marq.no_marque) ");
			CBReq01.Append("LEFT JOIN taxe AS tax1 ON (mod.no_groupe_taxe = tax1.no_groupe_taxe AND mag.no_pays = tax1.no_pays AND tax1.ordre = 1) ");
			CBReq01.Append("LEFT JOIN tauxtaxe AS tt1 ON (tt1.no_taxe = tax1.no_taxe AND ");
			// Tax rate in force: the latest validated rate dated on or before the header date.
			CBReq01.AppendFormat("tt1.date IN (SELECT MAX(ttx1.date) FROM tauxtaxe AS ttx1 WHERE ttx1.date <= entt.date AND ttx1.no_taxe = tax1.no_taxe AND ttx1.quarantaine = '{0}')) ",(int)OpQuarantaine.Validé);
			CBReq01.Append("LEFT JOIN taxe AS tax2 ON (mod.no_groupe_taxe = tax2.no_groupe_taxe AND mag.no_pays = tax2.no_pays AND tax2.ordre = 10) ");
			CBReq01.Append("LEFT JOIN tauxtaxe AS tt2 ON (tt2.no_taxe = tax2.no_taxe AND ");
			CBReq01.AppendFormat("tt2.date IN (SELECT MAX(ttx2.date) FROM tauxtaxe AS ttx2 WHERE ttx2.date <= entt.date AND ttx2.no_taxe = tax2.no_taxe AND ttx2.quarantaine = '{0}')) ",(int)OpQuarantaine.Validé);
			// The parity must strictly enclose the header date, so a parity starting or ending
			// exactly on that date does not match.
			CBReq01.Append("LEFT JOIN parites AS par1 ON (mag.no_monnaies = par1.no_monnaies AND par1.date_debut < entt.date AND par1.date_fin > entt.date) ");
			CBReq01.Append("LEFT JOIN parites AS par2 ON (mag.no_double_monnaie = par2.no_monnaies AND par2.date_debut < entt.date AND par2.date_fin > entt.date) ");
			
			// Where
			CBReq01.AppendFormat("WHERE t.no_entrecbar = '{0}' AND t.quarantaine = '{1}'", _NoEntRecBar, (int)Quarantaine.Validé);
			// Without forcing, only lines not yet updated or in error are taken, so lines posted
			// successfully are not posted twice.
			if(!_ForceMaj)
				CBReq01.AppendFormat("AND ( t.maj = '{0}' OR t.maj = '{1}' ) ", (int)MajBase.NonMisAjour, (int)MajBase.EnErreur);
			
			// Order
			CBReq01.Append("ORDER BY cc.no_critmod, cc.no_libtaille");
			
			#endregion
			
			#endregion
			
			// Both queries run on the job's connection, and each result set reaches the delegate
			// below tagged with its UID.
			SQLDirectReader SQLQueries = new SQLDirectReader(_SqlConnection,
			                                                 new SQLQuery(1, EnteteCBReq00.ToString(), "Récupération de l'entête de saisie des codes barres"),
			                                                 new SQLQuery(2, CBReq01.ToString(), "Récupération des codes barres"));
			
			String libelle = "";
			
			// Rows grouped by supplier number; each key becomes one entmvt.
			Dictionary<String, _lReception> Reception = new Dictionary<String, _lReception>();
			
			// Fills _EnteteCB from UID 1 and Reception from UID 2. Every row is checked against
			// cancellation before it is read.
			SQLQueries.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
			{
				switch (SqlDataResult.Query.UID)
				{
					case 1: // Entête de saisie
						
						while (SqlDataResult.DataReader.Read())
						{
							Reader.CancelCheck();
							
							// Each header row overwrites the previous values, so the last row read
							// wins.
							libelle = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_libelle"));
							
							_EnteteCB.Date = SqlDataResult.DataReader.GetDateTime(SqlDataResult.DataReader.GetOrdinal("e_date"));
							_EnteteCB.No_Magasin = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_magasin"));
							// A header without a collection gets the user's default collection.
							if (SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_collection")) == null) {
								_EnteteCB.No_Collection = _Environment.UserParams.Comportement.CollectionDefaut.ToString();
							} else {
								_EnteteCB.No_Collection = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_collection"));
							}
							_EnteteCB.Libelle = libelle;
							_EnteteCB.CoefPA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("e_coef_pa"));
							_EnteteCB.Type = (RepCommon.OpRec)SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("e_flag"));
							_EnteteCB.No_Double_Monnaie = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("m_no_double_monnaie"));
							
							_EnteteCB.TypeMvt = RepCommon.TypeMvt.ReceptionCodeBarres;

							_LogWriter.Add(LoadPack.StringFormat("Mise à jour du fichier «{0}»...", libelle), Typeligne.Information);
						}  // Boucle de lecture de l'Entête de saisie CodeBarre
						
						break;

					case 2: // Saisie CodeBarre
						
						String oldcodemod = "";
						// Model line that receives the detail when its model is not yet present in
						// the supplier's group.
						_lLigneReception _LLR = null;
						
						while (SqlDataResult.DataReader.Read())
						{
							Reader.CancelCheck();
							
							String code = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("t_code"));
							
							// Rows missing a barcode, a model, a unique code, a brand or a
							// supplier are logged as warnings and skipped without being marked in
							// reccode.
							if (code == null) {
								_LogWriter.Add(LoadPack.StringFormat("Impossible de définir le code barres"), Typeligne.Warning);
								continue;
							}
							
							String no_critmod = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_critmod"));
							
							if (no_critmod == null) {
								_LogWriter.Add(LoadPack.StringFormat("Impossible de définir le critmod du code {0}", code.Trim()), Typeligne.Warning);
								continue;
							}
							
							// A matched code found more than once under the article condition is
							// reported as a duplicate and not processed.
							if (SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("cpt")) > 1) {
								_LogWriter.Add(LoadPack.StringFormat("Code {0} de type doublon du modèle {1} {2} {3} n'est pas supporté par le programme de mise à jour",
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")).Trim(),
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("code_modele")).ToUpper(),
								                                     FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv1")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv2")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv3")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv4"))),
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("taille")).ToUpper()), Typeligne.Warning);
								continue;
							}
							
							String no_marque = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("marq_no_marque"));
							
							if (no_marque == null) {
								_LogWriter.Add(LoadPack.StringFormat("Impossible de définir la marque du code {0} du modèle {1} {2} {3}",
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")).Trim(),
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("code_modele")).ToUpper(),
								                                     FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv1")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv2")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv3")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv4"))),
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("taille")).ToUpper()), Typeligne.Warning);
								continue;
							}
							
							// Supplier resolution: the override for the brand comes first, then
							// lfm; if neither gives one, the row is skipped.
							String LastNoFournisseur = "";
							if (_ListNo_Fournisseurs.ContainsKey(no_marque)) {
								LastNoFournisseur = _ListNo_Fournisseurs[no_marque];
							} else {
								int ordf = SqlDataResult.DataReader.GetOrdinal("lfm_no_fournisseur");
								if (SqlDataResult.DataReader.IsDBNull(ordf)) {
									_LogWriter.Add(LoadPack.StringFormat("Code {0} du modèle {1} {2} {3} impossible de déterminer un fournisseur",
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code")).Trim(),
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("code_modele")).ToUpper(),
								                                     FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv1")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv2")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv3")),
								                                                                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("niv4"))),
								                                     SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("taille")).ToUpper()), Typeligne.Warning);
									continue;
								}
								LastNoFournisseur = SqlDataResult.DataReader.GetString(ordf);
							}
							
							if (no_critmod != oldcodemod) {
								_LLR = new _lLigneReception();
							}
							
							bool blNew = false;
							
							// Code necessitant une creation d'article
							String CodexNonTrouve = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code"));
							String no_article = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_article"));
							String no_magasin = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mag_no_magasin"));
							String codemag = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mag_codemag"));
							String NoMonnaie = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mag_no_monnaies"));
							
							// PM comes from critmod and later decides between per-size price
							// updates and a single model-level price update.
							_LLR.PM = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("crit_pm"));
							
							_LLR.No_Critmod = no_critmod;
							
							// No article in the store: the row is kept and the article is created
							// below, after the remaining checks pass.
							if (no_article == null) {
								_LogWriter.Add(LoadPack.StringFormat("Aucun article existant dans le magasin [(MAG {0})] pour le code barres «{1}»", codemag, code), Typeligne.Warning);
								blNew = true;
							}
							
							// Without a store the row cannot be posted, so it is skipped.
							if (no_magasin == null) {
								_LogWriter.Add(LoadPack.StringFormat("Aucun article existant dans le magasin [(MAG {0})] pour le code barres «{1}»", codemag, code), Typeligne.Warning);
								continue;
							}
							
							// Unknown barcode: checked after the article test, so one row can log
							// both the missing-article and the unknown-code warnings.
							if (CodexNonTrouve == null) {
								_LogWriter.Add(LoadPack.StringFormat("Le code barres «{0}» est inexistant dans la base", code), Typeligne.Warning);
								continue;
							}
							
							// When forcing, the posted quantity is passed as 0, so the net
							// quantity equals the entered quantity.
							_lDetailReception _DetailReception = new _lDetailReception(no_article,
							                                                           SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("t_qte_d")),
							                                                           (_ForceMaj ? 0 : SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("t_qte_m"))) );
							
							_DetailReception.No_RecCode = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("t_no_reccode"));
							_DetailReception.No_Taille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_libtaille"));
							
							decimal PA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("t_pa"));
							decimal PV = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("t_pv"));
							
							Parite par = new Parite();
							
							// Parity built from the store's main-currency and second-currency
							// parity rows.
							par = new Parite(SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("par1_parite")), SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("par1_flag")), SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("par2_parite")), SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("par2_flag")));
							
							// For a new article, a zero purchase or sale price is filled in from
							// the catalogue price found by GuessPrice.
							if (blNew) {
								if (PA == 0 || PV == 0) {
									// Recherche du prix catalogue pour l'article à créer
									Replication.InstArticle.GuessPrice gp = new Replication.InstArticle.GuessPrice();
									
									gp.FindPrice(Reader, _Environment.Daemon.SqlPool, _LLR.PM, _LLR.No_Critmod, no_magasin, _DetailReception.No_Taille, NoMonnaie, _Environment.UserParams.Comportement.MonnaieDefaut, _Environment.UserParams.Comportement.TailleDecimal);
									if (PA == 0)
										PA = gp.PCF;
									if (PV == 0)
										PV = gp.PVA;
								}
							}
							
							// Prices still at zero fall back to the article's stored purchase and
							// sale prices.
							if (PA == 0)
								PA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa"));
							if (PV == 0)
								PV = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("pt_pv"));
							
							// PAHC keeps the raw purchase price, and PA applies the header
							// coefficient: 10 with CoefPA 1.2 gives 12.
							_DetailReception.PAHC = PA;
							_DetailReception.PA = PA * _EnteteCB.CoefPA;
 							_DetailReception.PV = PV;
 							
 							// Multi is set again from the parity on every row read.
 							_EnteteCB.Multi = Convert.ToBoolean(par.CalculParite1);
							
							_DetailReception.PaModif = _DetailReception.PA;
							
							_DetailReception.Taxe1 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe1"));
							_DetailReception.Taxe2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe2"));
							
							// The article is created at once on a separate pooled connection so
							// that its new number becomes No_Art before the detail is grouped. The
							// finally block returns the connection even if creation throws.
							if (blNew) {
								Replication.InstructionInsert ILigArticle = InstCreateArticle(no_critmod, no_magasin, _DetailReception);
								
								_LogWriter.Add(LoadPack.Translate("Création de l'article manquant"));
								
								Operation op7 = new Replication.Operation();
								op7.Instructions.Add(ILigArticle);
								
								var conn = _Environment.Daemon.SqlPool.GetConnection(_MAJTraitment);
								try {
									NoReturns nrart = op7.TraitementOperation(_MAJTraitment, _Environment, conn);
									
									_DetailReception.No_Art = nrart.ReturnNo_Interne("article");
								} finally {
									_Environment.Daemon.SqlPool.Delock(conn);
								}
							}
							
							// Grouping: a model already present under this supplier gets the
							// detail appended; otherwise the current _LLR receives it and is
							// registered for the model.
							if (!Reception.ContainsKey(LastNoFournisseur))
								Reception.Add(LastNoFournisseur, new _lReception());
							
							if (Reception[LastNoFournisseur].Lignes.ContainsKey(no_critmod)) {
								Reception[LastNoFournisseur].Lignes[no_critmod].Add(_DetailReception);
							} else {
								_LLR.Add(_DetailReception);
								Reception[LastNoFournisseur].Lignes.Add(no_critmod, _LLR);
							}
						} // Fin de lecture des codes barres
						
						break;
				}
			};

			// Runs both queries through the delegate; everything below works only on Reception and
			// _EnteteCB.
			SQLQueries.Execute();

			// One movement per supplier group.
			foreach (KeyValuePair<String, _lReception> Rcp in Reception) {
				#region Test si certaines lignes ont des tailles

				bool has_taille = false;
				foreach (_lLigneReception Lig in Rcp.Value.Lignes.Values) {
					if (Lig.Tailles.Count > 0) {
						has_taille = true;
						break;
					}
				}
				// A group whose lines hold no details creates no movement.
				if (!has_taille)
					continue;

				#endregion

				#region Création du bon

				// Movement header carrying the supplier key and the header data. code_ent is
				// generated per collection, and maj is set to non-recuperable until the final
				// update.
				Replication.InstructionInsert InstEntMvt = new Replication.InstructionInsert
					("entmvt",
					  new[] {new Replication.Field("no_collection", _EnteteCB.No_Collection),
					             new Replication.Field("no_magasin", _EnteteCB.No_Magasin),
					             new Replication.Field("no_double_monnaie", _EnteteCB.No_Double_Monnaie),
					             new Replication.Field("no_fournisseur", Rcp.Key),
					             new Replication.Field("libelle", _EnteteCB.Libelle),
					             new Replication.Field("date_ent", _EnteteCB.Date),
					             new Replication.Field("flag_type", ((int)_EnteteCB.TypeMvt).ToString()),
					             new Replication.Field("coef_pa", _EnteteCB.CoefPA),
					             new Replication.Field("maj", Convert.ToInt32(RepCommon.OpMaj.NonRecuperable)),
					             new Replication.Field("flag", ((int)_EnteteCB.Type).ToString())},
					  new Replication.AutoCode("code_ent", "no_collection", "", ""),
					  new AutoMulti("entmulti"));

				Replication.Operation Op7 = new Replication.Operation();
				Op7.Instructions.Add(InstEntMvt);

				// Executed immediately because every ligmvt below needs the returned no_entmvt.
				String no_entmvt = Op7.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection).ReturnNo_Interne("entmvt");

				// Récupération du code entête

				String Req8 = String.Format("SELECT code_ent FROM entmvt WHERE no_entmvt = '{0}'", no_entmvt);

				// Reads back the generated code_ent through getNoBon_DatasTraitment, then formats
				// it for the log message.
				SQLDirectReader SQLNoBon = new SQLDirectReader(_SqlConnection, Req8);
				SQLNoBon.DatasTraitment += getNoBon_DatasTraitment;
				SQLNoBon.Execute(_MAJTraitment);
				String no_bon = ProcedureFormatage.PCode(_Environment.UserParams, null, Convert.ToString(SQLNoBon.ContextReturnData));
				_LogWriter.Add(LoadPack.StringFormat("Bon n° {0} créé.", no_bon), Typeligne.Information);

				#endregion

				// Fresh operation that collects this supplier's line and reccode instructions for
				// batched execution.
				Op7 = new Replication.Operation();

				foreach (_lLigneReception Lig in Rcp.Value.Lignes.Values)  {
					// One ligmvt per model, numbered within the movement.
					Replication.InstructionInsert InstLigMvt = new Replication.InstructionInsert
						("ligmvt", new[] {new Replication.Field("no_entmvt", no_entmvt),
						                  new Replication.Field("no_critmod", Lig.No_Critmod)},
						 new Replication.AutoCode("code_ligne", "no_entmvt", "", ""),
						 new AutoMulti("ligmulti"));

					#region Génération du plan d'achat

					List<Replication.InstPlantAchat.NiveauTaille> LstTaille = new List<Replication.InstPlantAchat.NiveauTaille>();
					foreach (_lDetailReception Detail in Lig.Tailles) {
						Replication.InstPlantAchat.NiveauTaille ntv = new Replication.InstPlantAchat.NiveauTaille();

						ntv.No_LibTaille = Detail.No_Taille;
						// Net quantity per size: Qte_D 5 and Qte_M 2 give 3, and with PA 12 the
						// plan amount is 36. A size with both values at zero is left out.
						ntv.Qte = Detail.Qte_D - Detail.Qte_M;
						ntv.PA = ntv.Qte * Detail.PA;

						if (ntv.Qte != 0 || ntv.PA != 0)
							LstTaille.Add(ntv);
					}

					if (LstTaille.Count > 0) {
						Replication.GenPlan Pln = new Replication.GenPlan(
							new[] {new Replication.Field("no_magasin", _EnteteCB.No_Magasin),
							       new Replication.Field("no_critmod", Lig.No_Critmod),
							       new Replication.Field("no_collection", _EnteteCB.No_Collection),
							       new Replication.Field("date", _EnteteCB.Date)},
							LstTaille,
							Replication.InstPlantAchat.TypeMouvement.Mvt);

						// The plan is attached as a child of the line and linked to it, so it runs
						// within the line's instruction.
						InstLigMvt.Liens.Add(Pln.IdInsttruction);
						InstLigMvt.Instructions.Add(Pln);
					}

					#endregion

					if (Lig.Tailles.Count > 0) {
						#region Mise à jour de l'ancienne base

						Replication.InstructionUpdate InstRecCode;

						// Each source row is marked as updated with qte_m set to qte_d. Later runs
						// without forcing then skip it, and a forced run starts again from the
						// entered quantity.
						foreach (_lDetailReception Detail in Lig.Tailles) {
							InstRecCode = new Replication.InstructionUpdate
								("reccode",
								 new[] {new Replication.Field("maj", (int)Replication.MajBase.MiseAJourSansErreur),
								        new Replication.Field("qte_m", Detail.Qte_D)},
								 Detail.No_RecCode);

							Op7.Instructions.Add(InstRecCode);

							// Flushes at the threshold so that large entries are written in
							// blocks.
							if (Op7.Instructions.Count >= _LignesBlocInstructions) {
								Op7.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);
								Op7 = new Replication.Operation();
							}
						}

						#endregion

						#region Mise à jour détaillée

						// Details of the same article (several barcodes) are summed into the first
						// detail seen. This changes those objects, but the reccode updates above
						// already captured the per-row quantities.
						Dictionary<String, _lDetailReception> MergeDetail = new Dictionary<String, _lDetailReception>();

						foreach (_lDetailReception Detail in Lig.Tailles) {
							if (MergeDetail.ContainsKey(Detail.No_Art)) {
								MergeDetail[Detail.No_Art].Qte_D += Detail.Qte_D;
								MergeDetail[Detail.No_Art].Qte_M += Detail.Qte_M;
							} else {
								MergeDetail.Add(Detail.No_Art, Detail);
							}
						}

						foreach (_lDetailReception Detail in MergeDetail.Values) {
							// Articles with no positive net quantity get no detmvt.
							if (Detail.Qte_D - Detail.Qte_M <= 0)
								continue;

							// Movement detail at the net quantity; the second-currency amounts are
							// written as 0.
							Replication.InstructionInsert InstDetMvt = new Replication.InstructionInsert
								("detmvt",
								 new[] {new Replication.Field("no_article", Detail.No_Art),
								        new Replication.Field("qt_liv", Detail.Qte_D - Detail.Qte_M),
								        new Replication.Field("pa_hc", Detail.PAHC),
								        new Replication.Field("pa", Detail.PA),
								        new Replication.Field("pv", Detail.PV),
								        new Replication.Field("pa_hc2", 0),
								        new Replication.Field("pa2", 0),
								        new Replication.Field("pv2", 0),
								        new Replication.Field("taxe1", Detail.Taxe1),
								        new Replication.Field("taxe2", Detail.Taxe2)});

							InstLigMvt.Instructions.Add(InstDetMvt);

							// Models with PM set update each article's sale price and the
							// size-level PAMP with that article's net quantity.
							if (Lig.PM && Detail.Qte_D-Detail.Qte_M > 0) {

								// Mise à jour du prix de vente

								Replication.InstructionUpdate InstArticle = new Replication.InstructionUpdate
									("article",
									 new[] {new Replication.Field("pva", Detail.PV)}, // Maj prix vente
									 Detail.No_Art);

								InstArticle.Erreur = false;
								InstLigMvt.Instructions.Add(InstArticle);

								// Mise à jour du PAMP

								InstLigMvt.Instructions.Add(new Replication.InstMajPAMP(Lig.No_Critmod, _EnteteCB.No_Magasin,
									                                                        Detail.No_Taille, Detail.PA,
									                                                        Detail.Qte_D - Detail.Qte_M));
							}
						}

						// Models without PM get a single model-level price update with size 0 and
						// PrixFictif, and one PAMP update. PA and PV come from the last positive
						// detail visited, and the quantity is the total: sizes of 3 and 2 give 5.
						if (MergeDetail.Values.Count > 0 && Lig.PM == false) {
							decimal PA_init = 0;
							decimal PV_init = 0;
							int Qte_init = 0;

							foreach (_lDetailReception Detail in MergeDetail.Values) {
								if (Detail.Qte_D - Detail.Qte_M > 0) {
									PA_init = Detail.PA;
									PV_init = Detail.PV;
									Qte_init += Detail.Qte_D - Detail.Qte_M;
								}
							}

							if (Qte_init > 0) {
								InstLigMvt.Instructions.Add(new Replication.InstMajPrix(Lig.No_Critmod, _EnteteCB.No_Magasin, 0, PA_init,
									                                                        PV_init, RepCommon.Tarification.PrixFictif));
								InstLigMvt.Instructions.Add(new Replication.InstMajPAMP(Lig.No_Critmod, _EnteteCB.No_Magasin,
									                                                        PA_init, Qte_init));
							}
						}

						// The line, with its plan, details and updates, counts as one top-level
						// instruction for the threshold.
						Op7.Instructions.Add(InstLigMvt);

						#endregion
					}
					// Same block flush, applied after each model line.
					if (Op7.Instructions.Count >= _LignesBlocInstructions) {
						Op7.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);
						Op7 = new Replication.Operation();
					}
				}

				#region Fin (mise à jour de l'ancienne base)

				// Closing flags: the movement and the source header are marked as updated. The
				// entrecbar flag is written once per supplier group.
				Replication.InstUpdateNoInterne InstUpdEnt = new Replication.InstUpdateNoInterne
					("entmvt", new[] {new Replication.Field("maj", (int)Replication.MajBase.MiseAJourSansErreur)}, no_entmvt);

				Replication.InstUpdateNoInterne InstUpdEntRecBar = new Replication.InstUpdateNoInterne
					("entrecbar", new[] {new Replication.Field("maj", (int)Replication.MajBase.MiseAJourSansErreur)}, _NoEntRecBar);

				// Executed together with any instructions still pending from the loop above.
				Op7.Instructions.Add(InstUpdEnt);
				Op7.Instructions.Add(InstUpdEntRecBar);

				if (Op7.Instructions.Count > 0)
					Op7.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);

				#endregion
			}
			// Log lines are turned into instructions and written in their own operation; the
			// logapplicatif return carries the error level in its Tag.
			_LogWriter.Add(LoadPack.Translate("Mise à jour terminée"), Typeligne.Information);
			Operation op5 = new Operation();
			op5.Instructions.AddRange(_LogWriter.InstructionsWrite());
			NoReturns rtn = op5.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);
			rtn.ReturnNoReturn("logapplicatif").Tag=_LogWriter.NiveauErreur;
			return rtn;
		}
		
		/// <summary>
		/// Keeps the first column of each row in ContextReturnData, so the last row read is what
		/// the caller gets.
		/// </summary>
		private void getNoBon_DatasTraitment(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
		{
			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				Reader.ContextReturnData = SqlDataResult.DataReader.GetString(0);
			}
		}
		
		/// <summary>
		/// Article insert for a missing article, built from its model, store and size.
		/// </summary>
		private RepGestionBase.Replication.InstructionInsert InstCreateArticle(String no_critmod, String no_magasin, _lDetailReception detail)
		{
			return new Replication.InstArticle(no_critmod, no_magasin, detail.No_Taille);
		}
		
		#region Classes

		/// <summary>
		/// Supplier group: model lines keyed by no_critmod.
		/// </summary>
		class _lReception
		{
			public Dictionary<String, _lLigneReception> Lignes = new Dictionary<String, _lLigneReception>();

			public String no_entmvt = "";
		}

		/// <summary>
		/// Model line: one detail per accepted barcode row, plus the PM flag copied from the row.
		/// </summary>
		class _lLigneReception
		{
			public void Add(_lDetailReception DetailToAdd)
			{
				Tailles.Add(DetailToAdd);
			}

			public List<_lDetailReception> Tailles = new List<_lDetailReception>();

			public String No_Critmod;
			
			public bool PM;
		}

		/// <summary>
		/// Detail of one barcode row. Qte_D is the entered quantity and Qte_M the part already
		/// posted, so Qte_D - Qte_M is what gets posted.
		/// </summary>
		class _lDetailReception
		{
			public _lDetailReception(String No_Art, int Qte_D, int Qte_M)
			{
				this.No_Art = No_Art;
				this.Qte_D = Qte_D;
				this.Qte_M = Qte_M;
			}

			public String No_Art;
			public String No_Taille;
			public String No_RecCode;
			public int Qte_D;
			public int Qte_M;

			public decimal PAHC = 0;
			public decimal PA = 0;
			public decimal PaModif = 0;
			public decimal PV = 0;
			public decimal Taxe1 = 0;
			public decimal Taxe2 = 0;
		}

		/// <summary>
		/// Header data shared by every movement created in a run.
		/// </summary>
		struct EnteteCB
		{
			public String No_Collection;
			public String No_Magasin;
			public String No_Double_Monnaie;
			public String Libelle;
			public DateTime Date;
			public bool Multi;
			public decimal CoefPA;

			public TypeMvt TypeMvt;
			public RepCommon.OpRec Type;
		}
		#endregion
	
	}
}
