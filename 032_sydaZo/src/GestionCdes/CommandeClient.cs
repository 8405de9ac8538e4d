/*
 * Loads client orders in bulk and serves them to order handling: one call reads the order headers,
 * their lines and their per-size details in three queries, then attaches each order's site and
 * delivery address in further reads. Each loaded order keeps the progress handler, connection pool
 * and user parameters it was read with, so its parcels can be read later on first demand. Order
 * totals, delivery state, the day's sales header, invoices and shipping mails are then built from
 * this loaded data. An order only becomes usable through CreateFromNoCdesClient or its wrappers,
 * because only that path sets the stored context its parcel reads need.
 */
#region Usings
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using GestionBase.ClassWrite;
using InfosReaders;
using LoadResources;
using norroZo.IMail;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
#endregion

namespace sydaZo.GestionCdes
{
	/// <summary>Mails envoyés au client d'une commande internet</summary>
	public enum TypeMailSiteInternet
	{	/// <summary>Le dernier colis de la commande est parti</summary>
		Expedition,
		/// <summary>Un colis est parti, il reste des articles à livrer</summary>
		ExpeditionPartielle
	}

	/// <summary>Site internet d'une commande (si_site) : magasin et caisse où sont passées ses ventes</summary>
	public class InfosSiteInternet
	{	public string NoSite = "";
		public string NomDomaine = "";
		public InfosMagasin Magasin = InfosMagasin.Empty;
		public int Caisse;
		public string No_Vendeur = "";
		public string No_Profil_Preparateur = "";
		public string No_TypeCarte = "";
	}

	/// <summary>
	/// Commande client (si_entcdecli) : commande internet, devis, réservation... ses lignes par modèle (si_ligcdecli),
	/// leurs détails par taille (si_detcdecli) et ses colis (si_colis).
	/// </summary>
	public class CommandeClient : IEnumerable<LigneCommandeClient>
	{
		#region Propriétés
		/// <summary>
		/// Stays "" until the order is read; CodeCdeFormated returns "" in that case.
		/// </summary>
		private string _NoCde = "";
		public string NoCde { get { return _NoCde; } }
		private TypeCdeClient _CdeClient = TypeCdeClient.Commande;
		public TypeCdeClient CdeClient { get { return _CdeClient; } }
		public DateTime Date_Cde = DateTime.MinValue;
		/// <summary>Date de fin de validité (DateTime.MinValue : sans fin)</summary>
		public DateTime Date_Annulation = DateTime.MinValue;
		public string Etat = "";
		public InfosClient Client = InfosClient.Empty;
		public InfosAdresse AdresseLivraison = InfosAdresse.Empty;
		public InfosSiteInternet SiteInternet = new InfosSiteInternet();
		public decimal TotalFraisDePortTTC;
		public decimal TotalRemise;
		private readonly List<LigneCommandeClient> _Lignes = new List<LigneCommandeClient>();
		/// <summary>
		/// null means the parcels have not been read yet; GetColis fills and then keeps this array.
		/// </summary>
		private Colis[] _Colis = null;
		/// <summary>
		/// These three are set only by the loading loop in CreateFromNoCdesClient; GetColis passes
		/// them on to the parcel read.
		/// </summary>
		private ProgressTraitment _Traitment;
		private ISqlConnectionsPool _Pool;
		private IParamsValues _UserParams;

		/// <summary>Code de la commande : comme celui des colis, les 14 bits bas puis le reste sur six chiffres</summary>
		public string CodeCdeFormated { get {
			if(_NoCde == "") return "";
			long no = Convert.ToInt64(_NoCde);
			// The low 14 bits come first, then the rest shifted down. For example, 16385 gives
			// 16385 & 0x3FFF = 1 and 16385 >> 14 = 1, so the code is "1-000001".
			return string.Format("{0}-{1:000000}", no & 0x3FFF, no >> 14); } }
		/// <summary>Total TTC des articles commandés</summary>
		public decimal TotalArticlesTTC { get { decimal t = 0; foreach(LigneCommandeClient l in this) foreach(DetailLigneCommandeClient d in l) t += d.Qte * d.Pvuttc; return t; } }
		#endregion

		#region Lecture
		private static string EscapeSql(string value) { return value == null ? null : value.Replace("'", "''"); }

		public static CommandeClient CreateFromNoCdeClient(ContexteMetier ctx, string NoCdeClient)
		{ return CreateFromNoCdeClient(ctx.ProgressTraitment, ctx.Pool, ctx.UserParam, NoCdeClient); }
		/// <summary>La commande, null si elle n'existe pas</summary>
		public static CommandeClient CreateFromNoCdeClient(ProgressTraitment Traitment, ISqlConnectionsPool SqlPool, IParamsValues UserParams, string NoCdeClient)
		{	CommandeClient[] cdes = CreateFromNoCdesClient(Traitment, SqlPool, UserParams, NoCdeClient);
			// A single number can match at most one order, so the first element is the only
			// possible result.
			return cdes.Length == 0 ? null : cdes[0]; }
		/// <summary>Les commandes existantes parmi les numéros donnés, dans l'ordre de leur numéro</summary>
		public static CommandeClient[] CreateFromNoCdesClient(ProgressTraitment Traitment, ISqlConnectionsPool SqlPool, IParamsValues UserParams, params string[] NosCdeClient)
		{	List<string> nos = new List<string>();
			// Each number is parsed and rewritten in canonical form, so "007" becomes "7".
			// Non-numeric entries are skipped, and duplicates are kept once, so only digits reach
			// the IN list below.
			foreach(string no in NosCdeClient) { long n; if(long.TryParse(no, out n) && !nos.Contains(n.ToString())) nos.Add(n.ToString()); }
			// No valid number means no query is run at all.
			if(nos.Count == 0) return new CommandeClient[0];
			// cdes routes line rows to their order, lignes routes detail rows to their line, and
			// sites makes each site row read only once per call.
			Dictionary<string, CommandeClient> cdes = new Dictionary<string, CommandeClient>();
			Dictionary<string, LigneCommandeClient> lignes = new Dictionary<string, LigneCommandeClient>();
			Dictionary<string, InfosSiteInternet> sites = new Dictionary<string, InfosSiteInternet>();
			string inCdes = StringSQL.GenerationIN(nos);
			// All three queries filter on the same order list. The detail query reaches the order
			// through its line, and its subselect sums qte_liv over every parcel, sent or not, to
			// give QteLivree.
			SQLDirectReader reader = new SQLDirectReader(SqlPool, new SQLQuery[] {
				new SQLQuery(0, "SELECT e.no_si_entcdecli, e.type_cde, e.date_cde, e.date_annulation, e.etat, e.frais_port, e.remise, e.no_si_site, e.no_adresses, "
					+ InfosClient.GetSqlFields("m") + " FROM si_entcdecli AS e LEFT JOIN membre AS m ON (m.no_membre = e.no_membre) WHERE e.no_si_entcdecli IN (" + inCdes + ") ORDER BY e.no_si_entcdecli"),
				new SQLQuery(1, "SELECT l.no_si_ligcdecli, l.no_si_entcdecli, " + InfosProduit.GetSqlFields("cm")
					+ " FROM si_ligcdecli AS l LEFT JOIN critmod AS cm ON (cm.no_critmod = l.no_critmod) WHERE l.no_si_entcdecli IN (" + inCdes + ") ORDER BY l.no_si_ligcdecli"),
				new SQLQuery(2, "SELECT d.no_si_detcdecli, d.no_si_ligcdecli, d.qte, d.pvuttc, d.pvuttc_normal, d.taxe1, d.taxe2, "
					+ "(SELECT COALESCE(SUM(cd.qte_liv), 0) FROM si_colisdet AS cd WHERE cd.no_si_detcdecli = d.no_si_detcdecli), " + InfosTaille.GetSqlFields("t")
					+ " FROM si_detcdecli AS d LEFT JOIN libtaille AS t ON (t.no_libtaille = d.no_libtaille) LEFT JOIN si_ligcdecli AS l ON (l.no_si_ligcdecli = d.no_si_ligcdecli)"
					+ " WHERE l.no_si_entcdecli IN (" + inCdes + ") ORDER BY d.no_si_detcdecli") });
			// Collects delivery address numbers so they can all be read in one batch after the
			// main queries.
			List<string> adresses = new List<string>();
			reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Result)
			{	IDataReader dr = Result.DataReader;
				while(dr.Read())
				{	Reader.CancelCheck();
					// A line or detail is attached only if its parent was already read, so header
					// rows must be handled before line rows, and line rows before detail rows.
					switch(Result.Query.UID)
					{	case 0:
							CommandeClient cde = new CommandeClient();
							cde._NoCde = dr.GetString(0);
							// A null type is read as a plain Commande.
							cde._CdeClient = dr.IsDBNull(1) ? TypeCdeClient.Commande : (TypeCdeClient)dr.GetInt32(1);
							if(!dr.IsDBNull(2)) cde.Date_Cde = dr.GetDateTime(2);
							if(!dr.IsDBNull(3)) cde.Date_Annulation = dr.GetDateTime(3);
							cde.Etat = dr.GetString(4) ?? "";
							cde.TotalFraisDePortTTC = dr.IsDBNull(5) ? 0 : dr.GetDecimal(5);
							cde.TotalRemise = dr.IsDBNull(6) ? 0 : dr.GetDecimal(6);
							cde.SiteInternet.NoSite = dr.GetString(7) ?? "";
							cde._AdresseLivraisonNo = dr.GetString(8);
							if(cde._AdresseLivraisonNo != null) adresses.Add(cde._AdresseLivraisonNo);
							// The client is filled only when the join found a member; otherwise it
							// stays InfosClient.Empty.
							if(dr.GetString(dr.GetOrdinal("m_no_membre")) != null) cde.Client = InfosClient.CreateFromDataReader("m", dr);
							cdes.Add(cde._NoCde, cde); break;
						case 1:
							CommandeClient mere;
							if(!cdes.TryGetValue(dr.GetString(1), out mere)) break;
							LigneCommandeClient lig = new LigneCommandeClient(mere, dr.GetString(0), InfosProduit.CreateFromDataReader("cm", dr));
							// The line is registered in lignes so that later detail rows can find
							// it by number.
							mere._Lignes.Add(lig); lignes.Add(lig.NoLigne, lig); break;
						default:
							LigneCommandeClient ligne;
							if(!lignes.TryGetValue(dr.GetString(1), out ligne)) break;
							// A null quantity or price becomes 0, and a null tax becomes 1, a
							// multiplier meaning no tax. Column 7 is the COALESCE sum, so it is
							// never null.
							ligne._Details.Add(new DetailLigneCommandeClient(ligne, dr.GetString(0), InfosTaille.CreateFromDataReader("t", dr),
								dr.IsDBNull(2) ? 0 : dr.GetInt32(2), dr.IsDBNull(3) ? 0 : dr.GetDecimal(3), dr.IsDBNull(4) ? 0 : dr.GetDecimal(4),
								dr.IsDBNull(5) ? 1 : dr.GetDecimal(5), dr.IsDBNull(6) ? 1 : dr.GetDecimal(6), dr.GetInt32(7))); break;
					}
				}
			};
			reader.Execute(Traitment);
			// sites des commandes : magasin, caisse, vendeur et préparateur des ventes qui en découlent
			foreach(CommandeClient cde in cdes.Values)
			{	cde._Traitment = Traitment; cde._Pool = SqlPool; cde._UserParams = UserParams;
				// An order without a site keeps its own default InfosSiteInternet, whose Magasin
				// is InfosMagasin.Empty.
				if(cde.SiteInternet.NoSite == "") continue;
				InfosSiteInternet site;
				// Orders sharing a site number receive the same InfosSiteInternet instance, so a
				// change to one order's site fields is seen by the others.
				if(!sites.TryGetValue(cde.SiteInternet.NoSite, out site))
				{	site = new InfosSiteInternet { NoSite = cde.SiteInternet.NoSite };
					string no_magasin = null;
					SQLDirectReader readerSite = new SQLDirectReader(SqlPool, string.Format(
						"SELECT no_magasin, caisse, no_vendeur, no_profil, main_domain_name, no_typecarte FROM si_site WHERE no_si_site = {0}", Convert.ToInt64(site.NoSite)));
					readerSite.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Result)
					{	IDataReader dr = Result.DataReader;
						while(dr.Read())
						{	no_magasin = dr.GetString(0);
							site.Caisse = dr.IsDBNull(1) ? 0 : dr.GetInt32(1);
							site.No_Vendeur = dr.GetString(2) ?? "";
							site.No_Profil_Preparateur = dr.GetString(3) ?? "";
							site.NomDomaine = dr.GetString(4) ?? "";
							site.No_TypeCarte = dr.GetString(5) ?? ""; }
					};
					readerSite.Execute(Traitment);
					// If there is no si_site row, or the shop lookup finds nothing, Magasin stays
					// InfosMagasin.Empty.
					if(no_magasin != null) site.Magasin = InfosMagasin.CreateFromNo(Traitment, SqlPool, no_magasin) ?? InfosMagasin.Empty;
					sites.Add(site.NoSite, site);
				}
				cde.SiteInternet = site;
			}
			if(adresses.Count > 0)
			{	Dictionary<string, InfosAdresse> adr = new Dictionary<string, InfosAdresse>();
				// Addresses are indexed by number. An order whose address was not found keeps
				// InfosAdresse.Empty.
				foreach(InfosAdresse a in InfosAdresse.CreateFromNos(Traitment, SqlPool, adresses.ToArray())) adr[a.NoAdresse] = a;
				foreach(CommandeClient cde in cdes.Values)
					if(cde._AdresseLivraisonNo != null && adr.ContainsKey(cde._AdresseLivraisonNo)) cde.AdresseLivraison = adr[cde._AdresseLivraisonNo];
			}
			return new List<CommandeClient>(cdes.Values).ToArray();
		}
		/// <summary>
		/// Used only while loading, to link each order to its delivery address.
		/// </summary>
		private string _AdresseLivraisonNo;
		#endregion

		#region Lignes et colis
		public LigneCommandeClient FindLigneByNoCritmod(string NoCritmod)
		{ foreach(LigneCommandeClient l in _Lignes) if(l.Produit.NoCritmod == NoCritmod) return l; return null; }
		/// <summary>Colis de la commande, lus à la première demande</summary>
		public Colis[] GetColis()
		{ if(_Colis == null) _Colis = Colis.CreateFromCde(_Traitment, _Pool, new CommandeClient[] { this }); return _Colis; }
		public Colis FindColisByNo(string NoColis)
		{ foreach(Colis c in GetColis()) if(c.NoColis == NoColis) return c; return null; }
		/// <summary>Vrai quand chaque détail a été livré en entier par les colis envoyés</summary>
		public bool PlusRienALivrer()
		{	foreach(LigneCommandeClient l in _Lignes) foreach(DetailLigneCommandeClient d in l)
			{	int livre = 0;
				// Only sent parcels count here, unlike QteLivree, which sums every parcel.
				// Example: a detail with Qte 3, a sent parcel holding 2 and an unsent one holding
				// 1 gives livre = 2 < 3, so the result is false. An order with no lines returns
				// true.
				foreach(Colis c in GetColis()) if(c.IsSent) livre += c.QueryQty(d);
				if(livre < d.Qte) return false; }
			return true; }
		#endregion

		#region Vente
		/// <summary>Entête de ventes du jour pour le magasin et la caisse du site, null s'il n'y en a pas</summary>
		public string LookForEntVte(SQLDirectReader Reader, IDbConnection Connection)
		{	string no = null;
			// Looks for today's header, from DateTime.Now, for the site's shop and till. When
			// several exist, the lowest no_entvte comes first.
			SQLDirectReader r = new SQLDirectReader(Connection, string.Format("SELECT no_entvte FROM entvte WHERE no_magasin = {0} AND caisse = {1} AND date_vte = '{2}' ORDER BY no_entvte",
				Convert.ToInt64(SiteInternet.Magasin.NoMagasin), SiteInternet.Caisse, StringSQL.FormatSQLDate(DateTime.Now)));
			// Only the first row is read; no stays null when nothing matches.
			r.DatasTraitment += delegate(SQLDirectReader R, SQLReaderResult Result) { if(Result.DataReader.Read()) no = Result.DataReader.GetString(0); };
			r.Execute(Reader);
			return no; }
		/// <summary>Instruction de création de l'entête de ventes du jour pour le site</summary>
		public Instruction CreateEntVte()
		{ return GestionBase.Add.EntVte(DateTime.Now, SiteInternet.Magasin.NoMagasin, SiteInternet.Caisse,
				LoadPack.Translate("Ventes internet"), new List<GestionBase.ChampsFondCaisse>()); }
		/// <summary>Carte de fidélité du client à passer sur la vente (null sans client)</summary>
		public LCarte GetCarte(ContexteMetier ctx)
		{	if(Client.NoMembre == "") return null;
			return Client.SelectCarteFidelite(ctx, SiteInternet.Magasin.NoMagasin, SiteInternet.No_TypeCarte); }
		/// <summary>Factures des ventes liées aux colis envoyés des commandes (créées si elles n'existent pas)</summary>
		public static void CreateFactures(ContexteMetier ctx, params string[] NosCde)
		{	foreach(CommandeClient cde in CreateFromNoCdesClient(ctx.ProgressTraitment, ctx.Pool, ctx.UserParam, NosCde))
				foreach(Colis col in cde.GetColis())
					if(!string.IsNullOrEmpty(col.NoLigVte))
					{	InfosAdresse a = col.AdresseExpedition ?? cde.AdresseLivraison;
						norteRo.Metier.Mouvement.MetierFacture.CreateOrReturnNoFacture(ctx, col.NoLigVte, true,
							cde.Client.NoMembre == "" ? null : cde.Client.NoMembre, (cde.Client.Prenom + " " + cde.Client.Nom).Trim(),
							a.Adresse1, a.Adresse2, a.Adresse3, a.Ville, a.CodePostal, a.Pays.Libelle, a.RaisonSociale); }
		}
		#endregion

		#region Mails
		/// <summary>Mails au client pour l'évènement donné (aucun sans adresse mail)</summary>
		public static List<UMessage> GetMessages(ContexteMetier ctx, TypeMailSiteInternet Type, CommandeClient Commande, Colis Colis,
			string Commentaire, List<UMessageAttachment> PiecesJointes)
		{	List<UMessage> messages = new List<UMessage>();
			// With no order or no email address, the list is empty; otherwise it holds exactly one
			// message.
			if(Commande == null || string.IsNullOrEmpty(Commande.Client.Email)) return messages;
			UMessage m = new UMessage();
			m.AddRecipient(Commande.Client.Email);
			string site = Commande.SiteInternet.NomDomaine;
			m.Subject = Type == TypeMailSiteInternet.Expedition
				? LoadPack.StringFormat("{0} : votre commande n°{1} a été expédiée", site, Commande.CodeCdeFormated)
				: LoadPack.StringFormat("{0} : une partie de votre commande n°{1} a été expédiée", site, Commande.CodeCdeFormated);
			StringBuilder corps = new StringBuilder();
			corps.AppendFormat("<p>{0}</p>", LoadPack.StringFormat("Bonjour {0} {1},", Commande.Client.Prenom, Commande.Client.Nom));
			corps.AppendFormat("<p>{0}</p>", Type == TypeMailSiteInternet.Expedition
				? LoadPack.StringFormat("Le colis n°{0} termine l'expédition de votre commande n°{1}.", Colis == null ? "" : Colis.CodeColisFormated, Commande.CodeCdeFormated)
				: LoadPack.StringFormat("Le colis n°{0} est parti, le reste de votre commande n°{1} suivra.", Colis == null ? "" : Colis.CodeColisFormated, Commande.CodeCdeFormated));
			// Without a parcel, its number shows as blank in the text and no item list is added.
			if(Colis != null)
			{	corps.Append("<ul>");
				// Only details with a positive packed quantity are listed.
				foreach(DetailColis d in Colis) if(d.QteLiv > 0)
					corps.AppendFormat("<li>{0} x {1} ({2})</li>", d.QteLiv, d.DetailCdeClient.LigneCdeClient.Produit.Libelle, d.DetailCdeClient.Taille.Libelle);
				corps.Append("</ul>");
				// The carrier line is written only when the carrier label is not empty.
				if(Colis.Transporteur.Libelle != "")
					corps.AppendFormat("<p>{0}</p>", LoadPack.StringFormat("Transporteur : {0} {1}", Colis.Transporteur.Libelle, Colis.IdColis));
			}
			// The comment is inserted into the HTML body as given.
			if(!string.IsNullOrEmpty(Commentaire)) corps.AppendFormat("<p>{0}</p>", Commentaire);
			m.BigBody = corps.ToString();
			if(PiecesJointes != null) m.Attachments.AddRange(PiecesJointes);
			messages.Add(m);
			return messages; }
		/// <summary>Met les mails en file sur le service de réplication</summary>
		public void SendMessages(ContexteMetier ctx, IEnumerable<UMessage> Messages)
		{ foreach(UMessage m in Messages) ctx.EnqueueWork(m); }
		#endregion

		#region IEnumerable
		/// <summary>
		/// Enumerating an order yields its lines in the order they were read, by line number.
		/// </summary>
		public IEnumerator<LigneCommandeClient> GetEnumerator() { return _Lignes.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return _Lignes.GetEnumerator(); }
		#endregion
	}

	/// <summary>Ligne d'une commande client : un modèle (si_ligcdecli), détaillé par taille</summary>
	public class LigneCommandeClient : IEnumerable<DetailLigneCommandeClient>
	{	internal readonly List<DetailLigneCommandeClient> _Details = new List<DetailLigneCommandeClient>();
		public readonly CommandeClient Commande;
		public readonly string NoLigne;
		public readonly InfosProduit Produit;
		internal LigneCommandeClient(CommandeClient Commande, string NoLigne, InfosProduit Produit)
		{ this.Commande = Commande; this.NoLigne = NoLigne; this.Produit = Produit; }
		public DetailLigneCommandeClient FindDetailByNoLibTaille(string NoLibTaille)
		{ foreach(DetailLigneCommandeClient d in _Details) if(d.Taille.NoLibTaille == NoLibTaille) return d; return null; }
		public IEnumerator<DetailLigneCommandeClient> GetEnumerator() { return _Details.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return _Details.GetEnumerator(); }
	}

	/// <summary>Détail d'une ligne de commande : une taille, sa quantité et ses prix (si_detcdecli)</summary>
	public class DetailLigneCommandeClient
	{	public readonly LigneCommandeClient LigneCdeClient;
		public readonly string NoDetail;
		public readonly InfosTaille Taille;
		public readonly int Qte;
		/// <summary>Prix unitaire TTC consenti</summary>
		public readonly decimal Pvuttc;
		/// <summary>Prix unitaire TTC avant remise</summary>
		public readonly decimal PvuttcNormal;
		/// <summary>Multiplicateurs de taxe (1,2 pour 20 %)</summary>
		public readonly decimal Taxe1, Taxe2;
		/// <summary>Quantité déjà mise en colis</summary>
		public readonly int QteLivree;
		/// <summary>
		/// For example, Qte 5 with QteLivree 2 gives 3. The result is negative when parcels hold
		/// more than was ordered.
		/// </summary>
		public int Qte_restante { get { return Qte - QteLivree; } }
		internal DetailLigneCommandeClient(LigneCommandeClient Ligne, string NoDetail, InfosTaille Taille, int Qte, decimal Pvuttc, decimal PvuttcNormal,
			decimal Taxe1, decimal Taxe2, int QteLivree)
		{ LigneCdeClient = Ligne; this.NoDetail = NoDetail; this.Taille = Taille; this.Qte = Qte; this.Pvuttc = Pvuttc;
			this.PvuttcNormal = PvuttcNormal; this.Taxe1 = Taxe1; this.Taxe2 = Taxe2; this.QteLivree = QteLivree; }
	}
}
