/*
 * Models one parcel of a customer order, with its delivered quantities per order detail, and
 * handles loading it, saving it, turning it into a sale and mailing it. Loading runs
 * SQLDirectReader queries whose static callbacks share state through ContextData (lookup tables
 * in) and ContextReturnData (results out): parcels are read first, then their detail rows are
 * matched to the order's lines. Edits change _CurrentData, and Sauvegarde compares it with
 * _OriginData to build insert or update Instructions rather than running SQL. Sauvegarde then
 * passes the parcel instruction to LinkVte, which builds a sale debit once the parcel is sent.
 * SendMailEnvoi renders the invoice and delivery note to temporary PDFs and attaches them to the
 * shipping mail.
 */
#region Usings
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using GestionBase.ClassWrite;

using InfosReaders;

using LoadResources;

using sydaZo.Parametrage;

using norroZo.IMail;

using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;

using TemplateObjet;
using TemplateObjet.ParamsControl;
#endregion

namespace sydaZo.GestionCdes
{	
	/// <summary>
	/// Enumerating a Colis yields the DetailColis values of _Details, so ColisQte, the sale lines
	/// in LinkVte and the detail saves in Sauvegarde all walk the same dictionary.
	/// </summary>
	public class Colis : IEnumerable<DetailColis>
	{
		#region Propriétés
		/// <summary>
		/// Stays empty until the parcel is stored; Sauvegarde uses the empty value to choose an
		/// insert over an update, and CodeColisFormated returns "" for it.
		/// </summary>
		private string _NoColis = "";
		public string NoColis
		{ get { return _NoColis; } }

		/// <summary>
		/// Owning order; most lookups (order lines, site, shop, other parcels) go through it, so
		/// Sauvegarde refuses to run without it.
		/// </summary>
		private CommandeClient _Commande = null;
		private InfosProfil _ProfilPreparateur = null;
		private InfosAdresse _AdresseExpedition = null;
		/// <summary>
		/// Starts as InfosTransporteur.Empty rather than null, so the getter returns a value before
		/// any carrier is set.
		/// </summary>
		private InfosTransporteur _Transporteur = InfosTransporteur.Empty;
		/// <summary>
		/// Sale line built by LinkVte or loaded by LoadDebit; HaveDebit also reports true when only
		/// a stored NoLigVte exists and this is still null.
		/// </summary>
		private TLigVte _Debit = null;
		
		/// <summary>Comporte les proprietes de l'enregistrement</summary>
		private class ColisData
		{ public DateTime DateEnvoi = new DateTime(2000, 1, 1), DateReception = new DateTime(2000, 1, 1);
			/// <summary>
			/// String fields start empty and both dates start at the 2000-01-01 sentinel, which
			/// IsSent, IsReceived and DateOrNull all read as "no date".
			/// </summary>
			public string NoTransporteur = "", NoAdresseExpedition = "", NoProfilExpediteur = "", IdColis = "", NoLigVte = "";
		}

		/// <summary>Sauvegarde locale des données de l'enregistrement en cours d'utilisation</summary>
		private readonly ColisData _OriginData = new ColisData(), _CurrentData = new ColisData();

		/// <summary>Liste des détails du colis</summary>
		private readonly Dictionary<string, DetailColis> _Details = new Dictionary<string, DetailColis>();

		/// <summary>Vérifie si un débit sur une ligne de commande et définie</summary>
		public bool HaveDebit { get { return _Debit != null || (_CurrentData.NoLigVte != null && _CurrentData.NoLigVte != ""); } }

		/// <summary>Code du colis formaté</summary>
		public string CodeColisFormated { get {
			// A parcel not yet saved has no number to format.
			if(NoColis == "")return "";
			// Convert.ToInt64 throws if NoColis is not numeric.
			long no = Convert.ToInt64(NoColis);
			// The low 14 bits come first and the remaining high bits are padded to six digits; for
			// NoColis "32771", 32771 & 0x3FFF = 3 and 32771 >> 14 = 2, giving "3-000002".
			return string.Format("{0}-{1:000000}", no & 0x3FFF, no >> 14); } }
		/// <summary>Commandedu colis</summary>
		public CommandeClient Commande { get { return _Commande; } }
		public string NoLigVte { get { return _CurrentData.NoLigVte; } }
		/// <summary>Quantité de la ligne</summary>
		public int ColisQte { get {
			// Sums QteLiv over every detail, so a parcel with no details gives 0.
			int qte = 0; foreach(DetailColis detail in this) qte += detail.QteLiv;
			return qte; } }
		public DateTime DateEnvoi { get { return _CurrentData.DateEnvoi; } }
		public DateTime DateReception { get { return _CurrentData.DateReception; } }
		/// <summary>
		/// Sent means the send date differs from the 2000-01-01 sentinel; SetConfirmationEnvoi is
		/// what sets it.
		/// </summary>
		public bool IsSent { get { return _CurrentData.DateEnvoi != new DateTime(2000, 1, 1); } }
		public bool IsReceived { get { return _CurrentData.DateReception != new DateTime(2000, 1, 1); } }
		/// <summary>
		/// The setter also copies the carrier number into _CurrentData so that Sauvegarde sees the
		/// change.
		/// </summary>
		public InfosTransporteur Transporteur { get {return _Transporteur;} set { _Transporteur = value;
				_CurrentData.NoTransporteur = _Transporteur.NoTransporteur; } }
		/// <summary>
		/// The value must not be null, since its NoAdresse is read at once; the number is mirrored
		/// into _CurrentData for Sauvegarde.
		/// </summary>
		public InfosAdresse AdresseExpedition { get { return _AdresseExpedition; } set { _AdresseExpedition = value;
			_CurrentData.NoAdresseExpedition = value.NoAdresse; } }
		/// <summary>
		/// Same rule as AdresseExpedition: a null value throws when NoProfil is read.
		/// </summary>
		public InfosProfil ProfilExpediteur { get { return _ProfilPreparateur; } set { _ProfilPreparateur = value;
			_CurrentData.NoProfilExpediteur = value.NoProfil; } }
		/// <summary>
		/// Writes only _CurrentData, so the change is saved only if it differs from the loaded
		/// IdColis.
		/// </summary>
		public string IdColis { get { return _CurrentData.IdColis; } set { _CurrentData.IdColis = value; } }
		#endregion
		/***************************************************************************************************************/
		#region Construcitons
		public Colis(CommandeClient Commande)
		{ _Commande = Commande; }

		/// <summary>
		/// Used by CreateFromDataReader to rebuild a stored parcel: the database values go into
		/// _OriginData.
		/// </summary>
		internal Colis(string NoSiColis, InfosProfil Profil, CommandeClient CdeCli, InfosAdresse AdresseExpedition,
			string IdColis, string NoLigVte, InfosTransporteur Transporteur,
			string DateEnvoi, string DateReception) : this(CdeCli)
		{ _NoColis = NoSiColis; _ProfilPreparateur = Profil; this.AdresseExpedition = AdresseExpedition;
			// The stored sale line number is kept in origin data; LinkVte checks it there to avoid
			// creating a second debit for a parcel already linked.
			_OriginData.NoLigVte = NoLigVte;
			_OriginData.NoProfilExpediteur = _ProfilPreparateur.NoProfil;
			_OriginData.NoAdresseExpedition = AdresseExpedition.NoAdresse;
			_OriginData.IdColis = IdColis;
			this.Transporteur = Transporteur;
			_OriginData.NoTransporteur = Transporteur.NoTransporteur;
			// An empty date string from the database becomes the 2000-01-01 sentinel, so a parcel
			// never sent reads as not sent.
			_OriginData.DateEnvoi = DateEnvoi != "" ? StringSQL.FromSQLDateTime(DateEnvoi) : new DateTime(2000, 1, 1);
			_OriginData.DateReception = DateReception != "" ? StringSQL.FromSQLDateTime(DateReception) : new DateTime(2000, 1, 1);
			// _CurrentData is rebuilt from _OriginData, replacing what the AdresseExpedition and
			// Transporteur setters wrote above, so a freshly loaded parcel shows no differences
			// when Sauvegarde compares the two.
			_CurrentData = (ColisData)AutoObject.StaticClone(_OriginData);
		}
		#endregion
		#region Methodes
		/// <summary>Protège une valeur texte insérée dans une requête</summary>
		private static string EscapeSql(string value)
		{ return value == null ? null : value.Replace("'", "''"); }

		/// <summary>
		/// Looks up the parcel's order number, loads that whole order through
		/// CommandeClient.CreateFromNoCdeClient and takes the parcel from it with FindColisByNo; it
		/// returns null when no si_colis row matches, and only the first order number read is used.
		/// </summary>
		public static Colis CreateFromNoColis(ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection,
			IParamsValues UserParams, string NoColis)
		{	List<string> listeNoCde = new List<string>();
			SQLDirectReader readerCde = new SQLDirectReader(SqlPoolConnection,
				string.Format("SELECT no_si_entcdecli FROM si_colis WHERE no_si_colis = '{0}'", EscapeSql(NoColis)));
			// The shared callback appends column 0 of each row to the list passed in ContextData.
			readerCde.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
			readerCde.ContextData = listeNoCde;
			readerCde.Execute(Traitment);
			if(listeNoCde.Count == 0) return null;
			return CommandeClient.CreateFromNoCdeClient(Traitment, SqlPoolConnection, UserParams,
				listeNoCde[0]).FindColisByNo(NoColis);
		}
		/// <summary>
		/// Loads every distinct order owning one of the requested parcels, then searches each order
		/// for each requested number; numbers found in no order are left out of the result.
		/// </summary>
		public static Colis[] CreateFromNosColis(ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection,
			IParamsValues UserParams, params string[] NosColis)
		{	List<string> listeNoCdeClient = new List<string>();
			SQLDirectReader readerCde = new SQLDirectReader(SqlPoolConnection,
				string.Format("SELECT DISTINCT no_si_entcdecli FROM si_colis WHERE no_si_colis IN ({0})",
					StringSQL.GenerationINCote(NosColis)));
			readerCde.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(reader_DatasTraitment);
			readerCde.ContextData = listeNoCdeClient;
			readerCde.Execute(Traitment);
			Dictionary<string, Colis> liste = new Dictionary<string, Colis>();
			foreach(CommandeClient cdeCli in CommandeClient.CreateFromNoCdesClient(Traitment, SqlPoolConnection,
				UserParams, listeNoCdeClient.ToArray())) foreach(string noColis1 in NosColis) {
				Colis col = cdeCli.FindColisByNo(noColis1);
				// Keying by NoColis means a number passed twice, or found through more than one
				// order, appears only once in the result.
				if(col != null && !liste.ContainsKey(col.NoColis)) liste.Add(col.NoColis, col); }
			return new List<Colis>(liste.Values).ToArray();
		}
		/// <summary>
		/// Shared row callback for the order-number queries: it fills the List&lt;string&gt; given
		/// as ContextData with the first column.
		/// </summary>
		private static void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{	List<string> liste = (List<string>)Reader.ContextData;
			while(SqlDataResult.DataReader.Read())
			{	Reader.CancelCheck();
				liste.Add(SqlDataResult.DataReader.GetString(0));
			}
		}
		/// <summary>
		/// Every parcel column is aliased with the table alias as prefix, for example alias "c"
		/// gives c_no_si_colis; CreateFromDataReader reads columns by these names, so both calls
		/// must use the same aliases. The two dates go through upper() and are read back with
		/// GetString.
		/// </summary>
		public static string GetSqlFields(string alias_colis, string alias_profil, string alias_adresse,
			string alias_adresse_pays, string alias_transporteur)
		{ return string.Format(@"{0}.no_si_colis AS {0}_no_si_colis, {0}.no_profil AS {0}_no_profil,
{0}.no_si_entcdecli AS {0}_no_si_entcdecli, {0}.no_adresses AS {0}_no_adresses, {0}.id_colis AS {0}_id_colis,
{0}.no_ligvte AS {0}_no_ligvte, upper({0}.date_envoi) AS {0}_date_envoi, upper({0}.date_recu) AS {0}_date_recu, ",
				alias_colis) + InfosAdresse.GetSqlFields(alias_adresse, alias_adresse_pays)
				+ ", " + InfosProfil.GetSqlFields(alias_profil) + ", " + InfosTransporteur.GetSqlFields(alias_transporteur); }
		/// <summary>
		/// Builds an IN condition from the order numbers and keeps the same order objects, so each
		/// loaded parcel is attached to the caller's CommandeClient instance.
		/// </summary>
		public static Colis[] CreateFromCde(ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection,
			IEnumerable<CommandeClient> Cdes)
		{	List<string> liste = new List<string>();
			foreach(CommandeClient cde in Cdes) liste.Add(cde.NoCde);
			return CreateFromCondition(Traitment, SqlPoolConnection, Cdes, @"c.no_si_entcdecli IN ("
				+ StringSQL.GenerationIN(liste) + ")"); }
		/// <summary>
		/// One pooled connection serves both queries and is handed back by Delock in the finally
		/// block, even when a read throws.
		/// </summary>
		private static Colis[] CreateFromCondition(ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection,
			IEnumerable<CommandeClient> CommandesClient, string Condition)
		{	IDbConnection connSQL = SqlPoolConnection.GetConnection(Traitment);
			try
			{	Dictionary<string, CommandeClient> listecli = new Dictionary<string, CommandeClient>();
				// Orders without a number are skipped; two orders with the same NoCde make Add
				// throw.
				foreach(CommandeClient co in CommandesClient) if(co.NoCde != "") listecli.Add(co.NoCde, co);
				Dictionary<string, Colis> liste = new Dictionary<string, Colis>();
				SQLDirectReader reader = new SQLDirectReader(connSQL,
					"SELECT " + GetSqlFields("c", "pp", "a", "pay", "trp")
						+ @" FROM si_colis AS c
LEFT JOIN si_transporteur AS trp ON (trp.no_si_transporteur = c.no_si_transporteur) LEFT JOIN profil AS pp ON (pp.no_profil = c.no_profil)
LEFT JOIN adresses AS a ON (a.no_adresses = c.no_adresses) LEFT JOIN pays AS pay ON (pay.no_pays = a.no_pays) WHERE " + Condition);
				// The parcel dictionary is the output, filled by readColis_DatasTraitment, while
				// ContextData carries the order lookup that the callback needs.
				reader.ContextReturnData = liste;
				reader.ContextData = listecli;
				reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readColis_DatasTraitment);
				reader.Execute(Traitment);
				// Details are read only when at least one parcel was found, and they are sorted by
				// parcel number so readDetColis_DatasTraitment can keep its current parcel between
				// rows.
				if(liste.Count > 0) { SQLDirectReader readerDet = new SQLDirectReader(connSQL,
	 				"SELECT d.no_si_colisdet, d.no_si_colis, d.no_si_detcdecli, d.qte_liv, " + InfosProfil.GetSqlFields("pp")
					 + @" FROM si_colisdet AS d LEFT JOIN profil AS pp ON (pp.no_profil = d.no_profil)
WHERE d.no_si_colis IN (" + StringSQL.GenerationIN(liste.Keys) + ") ORDER BY no_si_colis");
					readerDet.ContextReturnData = liste;
					reader.ContextData = listecli;
					readerDet.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readDetColis_DatasTraitment);
					readerDet.Execute(Traitment); }
				if(liste.Count > 0)
				{	List<Colis> listeRetour = new List<Colis>();
					listeRetour.AddRange(liste.Values);
					return listeRetour.ToArray(); }
				// No parcel gives an empty array, never null.
				return new Colis[0];
			} finally { SqlPoolConnection.Delock(connSQL); }
		}
		/// <summary>
		/// Parcel rows whose order is not in the lookup are skipped; column 2 is no_si_entcdecli
		/// because of the column order in GetSqlFields.
		/// </summary>
		private static void readColis_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{	Dictionary<string, CommandeClient> contextcdecli = (Dictionary<string, CommandeClient>)Reader.ContextData;
			Dictionary<string, Colis> liste = (Dictionary<string, Colis>)Reader.ContextReturnData;
	 		// One instance is shared by every address built during this read.
	 		InfosReaderAntiDoubleInstance adi = new InfosReaderAntiDoubleInstance();
			while(SqlDataResult.DataReader.Read())
			{	Reader.CancelCheck();
				string nocde = SqlDataResult.DataReader.GetString(2);
				if(!contextcdecli.ContainsKey(nocde)) continue;
				Colis col = CreateFromDataReader("c", "pp", "a", "pay", "trp", contextcdecli[nocde], SqlDataResult.DataReader, adi);
				// Add throws if the same parcel number is read twice.
				liste.Add(col.NoColis, col); }
		}
		/// <summary>
		/// Reads each column by its alias-prefixed name as produced by GetSqlFields, then delegates
		/// to the internal constructor, which fills the origin data.
		/// </summary>
		public static Colis CreateFromDataReader(string alias_colis, string alias_profil, string alias_adresse,
			string alias_adresse_pays, string alias_transporteur, CommandeClient Cde, IDataReader DataReader, InfosReaderAntiDoubleInstance adi)
		{ return new Colis(DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_no_si_colis")),
				InfosProfil.CreateFromDataReader(alias_profil, DataReader),
				Cde,
				InfosAdresse.CreateFromDataReader(alias_adresse, alias_adresse_pays, DataReader, adi),
				DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_id_colis")),
				DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_no_ligvte")),
			 	InfosTransporteur.CreateFromDataReader(alias_transporteur, DataReader),
				DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_date_envoi")),
				DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_date_recu")));
		}
		/// <summary>
		/// Detail columns are read by position: 0 is the detail id, 1 the parcel, 2 the order
		/// detail and 3 the delivered quantity.
		/// </summary>
		private static void readDetColis_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{	Dictionary<string, Colis> liste = (Dictionary<string, Colis>)Reader.ContextReturnData;
			Colis ligneCol = null;
			while(SqlDataResult.DataReader.Read())
			{	Reader.CancelCheck();
				string nocol = SqlDataResult.DataReader.GetString(1);
				// Because the rows are sorted by parcel, the dictionary is looked up only when the
				// parcel number changes; rows of an unknown parcel are skipped.
				if(ligneCol == null || ligneCol.NoColis != nocol) {
					if(!liste.ContainsKey(nocol)) continue;
					ligneCol = liste[nocol]; }
                DetailLigneCommandeClient detailCde = null;
				string nocde = SqlDataResult.DataReader.GetString(2);
			 	bool trouve = false;
				// Searches every line of the parcel's order for the order detail with this number;
				// a row whose order detail is not found adds nothing.
				foreach(LigneCommandeClient lcde in ligneCol.Commande)
				{	foreach(DetailLigneCommandeClient dcde in lcde) if(dcde.NoDetail == nocde)
					{ detailCde = dcde; trouve = true; break; }
					// The inner break only leaves the detail loop, so trouve carries the match out
					// of the line loop.
					if(trouve) break; }
				if(detailCde != null)
				{	DetailColis detail = new DetailColis(ligneCol, SqlDataResult.DataReader.GetString(0), detailCde,
						InfosProfil.CreateFromDataReader("pp", SqlDataResult.DataReader),
						SqlDataResult.DataReader.GetInt32(3));
					// Only one DetailColis is kept per order detail: a second row for the same
					// order detail passes its quantity to the existing entry's UnBug instead of
					// adding an entry.
					if(!ligneCol._Details.ContainsKey(detail.DetailCdeClient.NoDetail))
						ligneCol._Details.Add(detail.DetailCdeClient.NoDetail, detail);
					else ligneCol._Details[detail.DetailCdeClient.NoDetail].UnBug(detail.QteLiv);
				}
			}
		}

		/// <summary>
		/// The 2000-01-01 sentinel is written as "%nil%", and any other date is formatted by
		/// StringSQL.
		/// </summary>
		private string DateOrNull(DateTime date)
		{ return date == new DateTime(2000, 1, 1) ? "%nil%" : StringSQL.FormatSQLDateTime(date); }

		/// <summary>Recuperer les infos du debit</summary>
		public void LoadDebit(ContexteMetier ContexteMetier)
		{ if(_CurrentData.NoLigVte != null && _CurrentData.NoLigVte != "")
				_Debit = TLigVte.CreateOnLigVte(_CurrentData.NoLigVte, Commande.SiteInternet.Magasin.Pays.NoPays,
					new TLigVte.TInfoEntete(DateTime.Now, Commande.SiteInternet.Magasin.NoMagasin, Commande.SiteInternet.Caisse,
						Commande.SiteInternet.Magasin.CodeMagasin, Commande.SiteInternet.No_Profil_Preparateur),
					new TLigVte.TOptionMaj(ContexteMetier.UserParam.GetBool("ParamsMajVenteAuto"), ContexteMetier.UserParam.GetBool("ParamsMajNegatif"),
						ContexteMetier.UserParam.GetBool("ParamsRbRemise"), ContexteMetier.UserParam.GetDateTime("ParamsRbRemiseDate"),
						ContexteMetier.UserParam.GetInt32("ParamTailleDecimal")), ContexteMetier); }

		/// <summary>Renvoie les instruction permettant de lier une vente au colis</summary>
		private Instructions LinkVte(ContexteMetier ctx, Instruction InstrColis)
		{	Instructions instrs = new Instructions();
			instrs.Add(InstrColis);
			// No debit is built for a parcel already linked to a sale line when loaded, nor for
			// one that is not sent yet; then only the parcel instruction is returned.
			if((_OriginData.NoLigVte != null && _OriginData.NoLigVte != "") || !IsSent) return instrs;
			
			LCarte carte = Commande.GetCarte(ctx);

			// Everything inside runs with the reader that SQLReader provides, and the helper
			// queries below reuse its connection.
			ctx.SQLReader(delegate(SQLDirectReader Reader) {
				// True when another parcel of the same order is already sent; shipping costs are
				// then left out of this debit.
				bool multis_colis = false;
				foreach(Colis col in Commande.GetColis())
					if(col != this && col.IsSent)
					{ multis_colis = true; break; }
				
				// creation débît
				IParamsValues paramsdebit = ctx.UserParam;
				_Debit = new TLigVte(
					new TLigVte.TInfoEntete(DateTime.Now, Commande.SiteInternet.Magasin.NoMagasin, Commande.SiteInternet.Caisse,
						Commande.SiteInternet.Magasin.CodeMagasin, Commande.SiteInternet.No_Profil_Preparateur),
					new TLigVte.TOptionMaj(paramsdebit.GetBool("ParamsMajVenteAuto"), paramsdebit.GetBool("ParamsMajNegatif"),
						paramsdebit.GetBool("ParamsRbRemise"), paramsdebit.GetDateTime("ParamsRbRemiseDate"),
						paramsdebit.GetInt32("ParamTailleDecimal")));
            
                // May yield an empty or null sale header number; the check after this block
                // decides whether a header must be created.
                _Debit.No_EntVte = Commande.LookForEntVte(Reader, Reader.SQLConnection);
				_Debit.Libelle = LoadPack.StringFormat("Expédition commande internet n°{0}", Commande.CodeCdeFormated);
				_Debit.VenteInternet = true;
				_Debit.DebitEnAttente = false;
				_Debit.SetVendeur(LVendeur.CreateOnVendeur(Commande.SiteInternet.No_Vendeur, Reader));
				_Debit.SetCarte(carte);

				// The amount to settle adds each sale line's PVT and the order's shipping TTC,
				// then subtracts any discount; for lines of 50 and shipping of 5 with a 10
				// discount it ends at 45.
				decimal montant = 0;
				int qte_totale = 0;
				// entrée ventes
				foreach(DetailColis detail in this)
				{	montant += _AddVteItem(Reader, detail, paramsdebit);
					qte_totale += detail.QteLiv;
				}

				// frais de ports
				if(!multis_colis)
				{	_AddFraisDePort(Reader, paramsdebit); montant += Commande.TotalFraisDePortTTC; }

				// remises
				decimal remise = Commande.TotalRemise;
				// The order's discount is applied only when this is the order's only parcel; any
				// other parcel sets it to 0.
				foreach(Colis col in Commande.GetColis()) if(col != this) { remise = 0; break; }
				// A positive discount becomes its own payment line for that amount.
				if(remise > 0)
				{	TModReg regl = new TModReg(); _Debit.ModRegs.Add(regl);
					regl.No_LigVte = _Debit.No_Interne;
					regl.Date_Reg = DateTime.Now;
					regl.Rg = remise;
					regl.SetReglement(TReglement.CreateOnReglement("16384", DateTime.Now, Reader));
					montant -= remise;
				}

				// What is left after the discount becomes one payment line, with a different
				// payment type for a positive or a negative amount; an amount of exactly 0 adds
				// none.
				if(montant > 0)
				{	TModReg regl = new TModReg(); _Debit.ModRegs.Add(regl);
					regl.No_LigVte = _Debit.No_Interne;
					regl.Date_Reg = DateTime.Now;
					regl.Rg = montant;
					regl.SetReglement(TReglement.CreateOnReglement("393216", DateTime.Now, Reader));
				}
				else if(montant < 0)
				{	TModReg regl = new TModReg(); _Debit.ModRegs.Add(regl);
					regl.No_LigVte = _Debit.No_Interne;
					regl.Date_Reg = DateTime.Now;
					regl.Rg = montant;
					regl.SetReglement(TReglement.CreateOnReglement("376832", DateTime.Now, Reader));
				}
			});

			_Debit.InstructionsToRender = instrs;
			// Without an existing sale header, the debit write is nested inside the header
			// creation from Commande.CreateEntVte, and No_EntVte is reset to "" first.
			if(_Debit.No_EntVte == null || _Debit.No_EntVte == "")
			{
				// il faut créer l'entvte, on y associe le débit et le colis
				_Debit.No_EntVte = "";
				Instruction in_entvte = Commande.CreateEntVte();
				in_entvte.Instructions.Add(_Debit.InstructionWrite());
				return new Instructions() { in_entvte };
			}
			// With an existing header, the debit's own write is returned, which carries the parcel
			// instruction through InstructionsToRender.
			return _Debit.InstructionWrite();
		}
		/// <summary>Ajoute à une vente un detail de colis</summary>
		private decimal _AddVteItem(SQLDirectReader Reader, DetailColis DetailColis, IParamsValues UserParams)
		{	if(_Debit == null || DetailColis.QteLiv == 0) return 0;

			// Returns 0 and adds no line when there is no debit or the quantity is 0; otherwise it
			// reads the lowest type 0 code for this size and model.
			SQLDirectReader readerCodeBarre = new SQLDirectReader(Reader.SQLConnection, string.Format(
 @"SELECT c.code FROM critcode AS cc LEFT JOIN code AS c ON (c.no_code = cc.no_code)
WHERE cc.no_libtaille = '{0}' AND cc.no_critmod = '{1}' AND ""type"" = 0 ORDER BY c.code ASC",
				EscapeSql(DetailColis.DetailCdeClient.Taille.NoLibTaille), EscapeSql(DetailColis.DetailCdeClient.LigneCdeClient.Produit.NoCritmod)));
			readerCodeBarre.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(SQLDirectReader.ReadScalarDataTraitment);
			readerCodeBarre.Execute(Reader);
			// When the query returns nothing, ContextReturnData stays null and Convert.ToString
			// turns that into an empty string.
			string codebarre = Convert.ToString(readerCodeBarre.ContextReturnData);

			// The line is attached to the debit before its fields are set; the fields below are
			// taken from the order detail and the priced article.
			TDetVte detvte = new TDetVte(); _Debit.DetVtes.Add(detvte);
			detvte.SetArticle(TarificationArticle.CreateOnArticle(
				DetailColis.DetailCdeClient.LigneCdeClient.Produit.NoCritmod,
				DetailColis.DetailCdeClient.Taille.NoLibTaille,
				Commande.SiteInternet.Magasin.NoMagasin, DateTime.Now, Reader));
			detvte.QT_Vte = DetailColis.QteLiv;
			detvte.PV = DetailColis.DetailCdeClient.PvuttcNormal;
			detvte.PVS = DetailColis.DetailCdeClient.Pvuttc;
			detvte.Code = codebarre;
			detvte.No_Vendeur = _Debit.Vendeur.No_Interne;
			detvte.No_Critmod = DetailColis.DetailCdeClient.LigneCdeClient.Produit.NoCritmod;
			detvte.TypeVente = RepCommon.TTypeVente.Standard;
			detvte.Heure = DateTime.Now;
			detvte.Taxe1 = DetailColis.DetailCdeClient.Taxe1;
			detvte.Taxe2 = DetailColis.DetailCdeClient.Taxe2;
			detvte.No_LigVte = _Debit.No_Interne;
			// PVT comes from TDetVte, and LinkVte adds it to the amount to settle.
			return detvte.PVT;
		}
		/// <summary>Ajoute à la vente les frais de ports le cas échéant</summary>
		private decimal _AddFraisDePort(SQLDirectReader Reader, IParamsValues UserParams)
		{	if(Commande.TotalFraisDePortTTC == 0 || Transporteur == null || Transporteur.NoSousFamille == null
				|| Transporteur.NoSousFamille == "") return 0;

			// Reached only when the order has shipping costs and the carrier has a sub-family;
			// otherwise no line is added and 0 is returned.
			TDetVte detvte = new TDetVte(); _Debit.DetVtes.Add(detvte);
			VSous_Famille sousfam = VSous_Famille.CreateToSousFamille(Transporteur.NoSousFamille,
				Commande.SiteInternet.Magasin.Pays.NoPays, DateTime.Now, Reader);
			detvte.SetSousFamille(sousfam);
			detvte.QT_Vte = 1;
			detvte.PAMP = Commande.TotalFraisDePortTTC;
			detvte.PV = Commande.TotalFraisDePortTTC;
			detvte.PVS = Commande.TotalFraisDePortTTC;
			detvte.No_Vendeur = _Debit.Vendeur.No_Interne;
			detvte.TypeVente = RepCommon.TTypeVente.Standard;
			detvte.Heure = DateTime.Now;
			// Both tax factors start at 1 and stay there when no current rate is found;
			// readTaxe_DatasTraitment overwrites them.
			detvte.Taxe1 = 1;
			detvte.Taxe2 = 1;
			// Rates come from the carrier's sub-family for the shop's country, limited to rows not
			// quarantined whose validity range contains the current date.
			if(_Transporteur != null)
			{	SQLDirectReader readerTVA = new SQLDirectReader(Reader.SQLConnection, string.Format(
					@"SELECT t.ordre, tt.taux FROM sous_famille AS rfs LEFT JOIN taxe AS t ON (t.no_groupe_taxe = rfs.no_groupe_taxe AND t.no_pays = '{1}')
LEFT JOIN tauxtaxe AS tt ON (tt.no_taxe = t.no_taxe)
WHERE rfs.no_sous_famille = '{0}' AND t.ordre IS NOT NULL AND tt.taux IS NOT NULL AND t.quarantaine = 0 AND tt.quarantaine = 0
AND CURRENT_DATE BETWEEN tt.date_debut AND tt.date_fin",
					EscapeSql(_Transporteur.NoSousFamille), EscapeSql(_Commande.SiteInternet.Magasin.Pays.NoPays)));
				readerTVA.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readTaxe_DatasTraitment);
				readerTVA.ContextReturnData = detvte;
				readerTVA.Execute(Reader); }
			detvte.No_LigVte = _Debit.No_Interne;
			return detvte.PVT;
		}
		/// <summary>
		/// Rows with ordre 1 set Taxe1 and rows with ordre 2 set Taxe2 to 1 plus the rate, so a
		/// rate of 0.2 gives 1.2; other orders are ignored, and for repeated orders the last row
		/// wins.
		/// </summary>
		private void readTaxe_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{	TDetVte detvte = (TDetVte)Reader.ContextReturnData;
			while(SqlDataResult.DataReader.Read())
			{	Reader.CancelCheck();
				switch(SqlDataResult.DataReader.GetInt32(0))
				{	case 1: detvte.Taxe1 = 1 + SqlDataResult.DataReader.GetDecimal(1); break;
					case 2: detvte.Taxe2 = 1 + SqlDataResult.DataReader.GetDecimal(1); break; } }
		}
		
		/// <summary>
		/// Builds the invoice code in SQL as annee followed by the low 14 bits of codefacture
		/// padded to four digits and the high bits padded to six; codefacture 16389 gives "0005"
		/// then "000001". Returns null when no invoice matches.
		/// </summary>
		public static string GetFactureCode(ContexteMetier ctx, string no_facture)
		{	string code = null;
			ctx.SQLReader(string.Format("SELECT CONCAT(annee, CONCAT(LPAD((codefacture&16383)::varchar, 4, '0')::varchar, CONCAT(LPAD((codefacture>>14)::varchar, 6, '0')::varchar))) FROM facture WHERE no_facture = '{0}'",
				EscapeSql(no_facture)), delegate(SQLReaderResult result)
			{	code = result.DataReader.GetString(0); });
			return code;
		}
		/// <summary>
		/// Follows each parcel to its sale line and then to its invoices, keeping only parcels that
		/// have both and rows where f.nolien equals f.t_nolien, ordered by creation date then
		/// number.
		/// </summary>
		public static string[] GetExistingFactureNo(ContexteMetier ctx, params string[] no_colis)
		{	List<string> no_factures = new List<string>();
			SQLDirectReader reader = new SQLDirectReader(ctx.Pool,
@"SELECT DISTINCT f.no_facture, f.datecreation FROM si_colis AS c LEFT JOIN ligvte AS v ON (v.no_ligvte = c.no_ligvte)
LEFT JOIN ligvtefacture AS vf ON (vf.no_ligvte = v.no_ligvte) LEFT JOIN facture AS f ON (f.no_facture = vf.no_facture) WHERE c.no_si_colis IN ("
				+ StringSQL.GenerationIN(no_colis, false, false) + ") AND c.no_ligvte IS NOT NULL AND f.no_facture IS NOT NULL AND f.nolien = f.t_nolien ORDER BY f.datecreation, f.no_facture");
			reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
				while(SqlDataResult.DataReader.Read()) { no_factures.Add(SqlDataResult.DataReader.GetString(0)); }; };
			reader.Execute(ctx.ProgressTraitment);
			return no_factures.ToArray();
		}
		/// <summary>
		/// Returns the distinct order numbers owning the given parcels, in the order the database
		/// returns them.
		/// </summary>
		public static string[] GetCommandes(ContexteMetier ctx, params string[] no_colis)
		{	List<string> no_cde = new List<string>();
			SQLDirectReader reader = new SQLDirectReader(ctx.Pool,
@"SELECT DISTINCT c.no_si_entcdecli FROM si_colis AS c WHERE c.no_si_colis IN ("
				+ StringSQL.GenerationIN(no_colis, false, false) + ")");
			reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
				while(SqlDataResult.DataReader.Read()) { no_cde.Add(SqlDataResult.DataReader.GetString(0)); }; };
			reader.Execute(ctx.ProgressTraitment);
			return no_cde.ToArray();
		}
		/// <summary>
		/// Invoices for the parcels' orders are created first, so that GetExistingFactureNo can
		/// then find them for the INTERNET_FACTURE report.
		/// </summary>
		public static VReport.Formaters.IPrintableFormater GetFactures(ContexteMetier ctx,
			ManagedReports.Elements.EMElementLibrary library = null, params string[] no_colis)
		{	CommandeClient.CreateFactures(ctx, GetCommandes(ctx, no_colis));
			CustomReports.CustomReport cr = new CustomReports.CustomReport(ctx, "INTERNET_FACTURE");
			return cr.BuildAndRender(ctx, library, null, null, GetExistingFactureNo(ctx, no_colis)); }
		/// <summary>
		/// Restricts the static version to this one parcel.
		/// </summary>
		public VReport.Formaters.IPrintableFormater GetFactures(ContexteMetier ctx, ManagedReports.Elements.EMElementLibrary library = null)
		{ return GetFactures(ctx, library, new string[] { NoColis }); }
		/// <summary>
		/// The INTERNET_CDE_BL report is built from this parcel number only, so the parcel must
		/// already be saved.
		/// </summary>
		public VReport.Formaters.IPrintableFormater GetBonLivraison(ContexteMetier ctx, ManagedReports.Elements.EMElementLibrary library)
		{ return new CustomReports.CustomReport(ctx, "INTERNET_CDE_BL")
				.BuildAndRender(ctx, library, null, null, new string[] { NoColis }); }

		/// <summary>Sauvegarde l'enregistrement en cours d'edition</summary>
		public Instructions Sauvegarde(ContexteMetier ctx)
		{	if(_Commande == null)
				throw new ArgumentException(
					LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "Commande");
			// vérification des propriétés obligatoires
			if(_CurrentData.NoAdresseExpedition == "")
				throw new ArgumentException(
					LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoAdresseExpedition");
			// The address and the preparer profile are required, so a parcel missing either throws
			// before any instruction is built.
			if(_CurrentData.NoProfilExpediteur == "")
				throw new ArgumentException(
					LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoProfilExpediteur");
	
			// An empty parcel number means a new parcel, saved as an insert; otherwise only the
			// changed fields are updated.
			if(_NoColis == "")
			{	// enregistrement
				// An empty carrier number is written as "%nil%", like an unset date.
				string notrans = _CurrentData.NoTransporteur; if(notrans == "") notrans = "%nil%";
				// Each detail's instruction is nested under the parcel insert; a detail whose
				// Sauvegarde returns null adds nothing.
				Instruction return_in = new InstructionInsert("si_colis", new Field("no_profil", _CurrentData.NoProfilExpediteur),
					new Field("no_si_entcdecli", _Commande.NoCde),
					new Field("no_adresses", _CurrentData.NoAdresseExpedition), new Field("id_colis", _CurrentData.IdColis),
					new Field("no_si_transporteur", notrans),
					new Field("date_envoi", DateOrNull(_CurrentData.DateEnvoi)), new Field("date_recu", DateOrNull(_CurrentData.DateReception)));
				
				// sauvegarde des détails de commande
				foreach(DetailColis detail in _Details.Values)
				{	Instruction ins_detail = detail.Sauvegarde();
					if(ins_detail != null) return_in.Instructions.Add(ins_detail); }
				return LinkVte(ctx, return_in);
			} else { // sauvegarde d'une édition
				// Each field goes into the update only when it differs from the loaded value, so
				// unchanged columns are not written.
				Fields champs_update = new Fields();
				if(_CurrentData.DateEnvoi != _OriginData.DateEnvoi)
					champs_update.Add(new Field("date_envoi", DateOrNull(_CurrentData.DateEnvoi)));
				if(_CurrentData.DateReception != _OriginData.DateReception)
					champs_update.Add(new Field("date_recu", DateOrNull(_CurrentData.DateReception)));
				if(_CurrentData.NoTransporteur != _OriginData.NoTransporteur)
				{ if(_CurrentData.NoTransporteur != "") champs_update.Add(new Field("no_si_transporteur", _CurrentData.NoTransporteur));
					else champs_update.Add(new Field("no_si_transporteur", "%nil%")); }
				if(_CurrentData.NoAdresseExpedition != _OriginData.NoAdresseExpedition)
					champs_update.Add(new Field("no_adresses", _CurrentData.NoAdresseExpedition));
				if(_CurrentData.NoProfilExpediteur != _OriginData.NoProfilExpediteur)
					champs_update.Add(new Field("no_profil", _CurrentData.NoProfilExpediteur));
				if(_CurrentData.IdColis != _OriginData.IdColis) champs_update.Add(new Field("id_colis", _CurrentData.IdColis));

				// The update is keyed by the parcel number.
				Instruction return_in = new InstructionUpdate("si_colis", champs_update, _NoColis);
				// sauvegarde des détails de commande
				foreach(DetailColis detail in _Details.Values)
				{	Instruction ins_detail = detail.Sauvegarde();
					if(ins_detail != null) return_in.Instructions.Add(ins_detail); }
				// When no field and no detail changed, nothing is built and Sauvegarde returns
				// null, so callers must handle a null result.
				if(return_in.Instructions.Count > 0 || champs_update.Count > 0) return LinkVte(ctx, return_in);
			}
			return null;
		}

		/// <summary>Switch of the packing as sent</summary>
		internal void SetConfirmationEnvoi()
		{ _CurrentData.DateEnvoi = DateTime.Now; }
		/// <summary>
		/// Marks the parcel as received now; IsReceived becomes true and Sauvegarde writes the date
		/// on the next save.
		/// </summary>
		public void ConfirmationReception()
		{ _CurrentData.DateReception = DateTime.Now; }
		/// <summary>
		/// Setting the sentinel back makes IsReceived false, and Sauvegarde then writes "%nil%" for
		/// the date.
		/// </summary>
		public void ConfirmationNonReception()
		{ _CurrentData.DateReception = new DateTime(2000, 1, 1); }

		/// <summary>Query the quantity for the specified detail</summary>
		public int QueryQty(DetailLigneCommandeClient Detail)
		{ if(!_Details.ContainsKey(Detail.NoDetail)) return 0;
			// An order detail that is not in the parcel counts as 0.
			return _Details[Detail.NoDetail].QteLiv; }
		/// <summary>Change the quantity for the specified detail order</summary>
		public void ChangeQty(DetailLigneCommandeClient Detail, int Qte)
		{ DetailColis det;
			// A detail is created the first time a quantity is set for an order detail, so the
			// dictionary holds at most one entry per NoDetail.
			if(!_Details.ContainsKey(Detail.NoDetail)) { det = new DetailColis(this, Detail); _Details.Add(Detail.NoDetail, det); }
			else det = _Details[Detail.NoDetail];
			det.ChangeQty(Qte); }
		/// <summary>Change the quantity for the specified detail order</summary>
		public void ChangeQty(string no_critmod, string no_libtaille, int Qte)
		{ LigneCommandeClient lig = Commande.FindLigneByNoCritmod(no_critmod);
			// Throws when the model is not part of the order; an unknown size for a known model
			// throws below.
			if(lig == null) throw new Exception(LoadPack.Translate("Ce modèle ne fait pas partie de la commande spécifiée !"));
			DetailLigneCommandeClient det = lig.FindDetailByNoLibTaille(no_libtaille);
			if(det == null) throw new Exception(LoadPack.Translate("Cette taille ne fait pas partie de la commande spécifiée !"));
			ChangeQty(det, Qte); }
		/// <summary>Empty all details of this packing</summary>
		public void Vider() { foreach(DetailColis det in _Details.Values) det.ChangeQty(-det.QteLiv); }
		/// <summary>Send the mail if necessary</summary>
		public void SendMailEnvoi(ContexteMetier ctx)
		{	List<UMessage> messages = new List<UMessage>();
			// Documents and mails are built only for a sent parcel with at least one item;
			// otherwise SendMessages gets an empty list.
			if(IsSent && ColisQte > 0)
            {
                ManagedReports.Elements.EMElementLibrary library = ManagedReports.Elements.EMElementLibrary.CreateFromBdd(ctx, false);
                List<UMessageAttachment> pdfs = new List<UMessageAttachment>();
                // The invoice PDF goes to a temporary file that is deleted when rendering fails.
                string pdf_file = System.IO.Path.GetTempFileName();
                try
                { VReport.Formaters.IPrintableFormater facture = GetFactures(ctx, library);
                    try
                    {
                        new VReport.Renderer.PDF(facture).Render(ctx.ProgressTraitment, ctx.UserParam, pdf_file);
                        string file_name;
                        string[] fact_no = GetExistingFactureNo(ctx, new string[] { _NoColis });
                        // No invoice means no invoice attachment; a single invoice gives "Facture
                        // n°X.pdf".
                        if (fact_no.Length == 0) file_name = null;
                        else if (fact_no.Length == 1) file_name = LoadPack.StringFormat("Facture n°{0}.pdf", GetFactureCode(ctx, fact_no[0]));
                        else
                        {
                            // Several invoices are joined as "n°A, n°B et n°C.pdf": the first has
                            // no separator, middle ones get ", ", and the last gets the translated
                            // " et ".
                            System.Text.StringBuilder name = new System.Text.StringBuilder();
                            int i = 0;
                            foreach (string no_fact in fact_no)
                            {
                                i++;
                                if (i == fact_no.Length) name.Append(LoadPack.Translate(" et "));
                                else if (name.Length > 0) name.Append(", ");
                                name.Append(LoadPack.StringFormat("n°{0}", GetFactureCode(ctx, no_fact)));
                            }
                            name.Append(".pdf");
                            file_name = name.ToString();
                        }
                        // The attachment is made from the temporary file under the display name
                        // just built.
                        if (file_name != null) pdfs.Add(UMessageAttachment.CreateFromFile(pdf_file, file_name, "application/pdf", true));
                    }
                    catch (Exception ex)
                    { System.IO.File.Delete(pdf_file); throw new Exception(LoadPack.Translate("Erreur lors du rendu de la facture"), ex); }
                }
                catch { System.IO.File.Delete(pdf_file); }
                // The delivery note is rendered separately, so a failure in the invoice does not
                // stop it; a failure in either leaves only that attachment out and the mail is
                // still built.
                try
                {
                    string pdf_file_bl = System.IO.Path.GetTempFileName();
                    try
                    {
                        new VReport.Renderer.PDF(GetBonLivraison(ctx, library)).Render(ctx.ProgressTraitment, ctx.UserParam, pdf_file_bl);
                        // The delivery note name uses CodeColisFormated.
                        pdfs.Add(UMessageAttachment.CreateFromFile(pdf_file_bl, LoadPack.StringFormat("Bon de Livraison n°{0}.pdf", CodeColisFormated), "application/pdf", true));
                    }
                    catch (Exception ex)
                    { System.IO.File.Delete(pdf_file_bl); throw new Exception(LoadPack.Translate("Erreur lors du rendu de la facture"), ex); }
                }
                catch { }
                
				// on va tester si la commande est entiérement complette, en fonction de cela on envoit un mail différent
				if(Commande.PlusRienALivrer())
					messages.AddRange(CommandeClient.GetMessages(ctx, TypeMailSiteInternet.Expedition, Commande, this, null, pdfs));
				else messages.AddRange(CommandeClient.GetMessages(ctx, TypeMailSiteInternet.ExpeditionPartielle, Commande, this, null, pdfs));
			}
			// Messages are chosen before this point by whether the order still has something to
			// deliver, full shipping or partial shipping, and are sent through the order.
			Commande.SendMessages(ctx, messages);
		}
		#endregion
	
		#region IEnumerable
		/// <summary>
		/// Enumerates the dictionary values directly, so adding a detail through ChangeQty during a
		/// loop over the parcel would make the enumerator throw.
		/// </summary>
		public IEnumerator<DetailColis> GetEnumerator()
		{ return _Details.Values.GetEnumerator(); }
		/// <summary>
		/// The non-generic enumerator goes through the generic one, so both give the same sequence.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{ return ((IEnumerable<DetailColis>)this).GetEnumerator(); }
		#endregion
	}
}
