/*
 * Synchronises loyalty customers between the local member database and a remote service reached
 * through FidelisaApi, as a scheduled task that only runs on a TLR replicator. Run first merges
 * local members that share an email, a long phone number or a cachemembre key. It then pages
 * through remote customers changed since shortly before the last run, matches each one to at most
 * one local member by card code, key, email or phone, and writes family, address and card changes
 * as replication instructions. Next it posts local carded members the import did not handle back
 * to the service and, when a reference date is configured, posts unexported sale-line points and
 * marks those lines. Errors from every phase collect in the shared erreur builder and end up in
 * the run's output message; LogClient records both sides of each merge, and ReadDate supplies the
 * last-change subquery used to compare dates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;
using System.Data.SqlTypes;


using logger;
using NpgsqlTypes;
using RepGestionBase;
using RepCommon;
using Constantes = RepCommon.Constantes;
using RepGestionSQL;
using GestionBase.ClassWrite;
using RepGestionBase.Replication;
using TemplateObjet;
using IOLicence;

using norroZo.Utilitaire;
using System.Drawing;

using LoadResources;
using norroZo;

using norteRo.Metier;


namespace torbeZo
{
    /// <summary>
    /// Scheduled task whose settings come from CronArgsFidelisa and are read as _Configuration
    /// (Full, DateRef, NbJ, Magasins). The instance fields erreur and _TypeCartes are shared by Run
    /// and its helpers, so one instance carries the error text and the card-type lookup through a
    /// whole run.
    /// </summary>
    public class TacheFidelisa : CronTacheWithArgs<CronArgsFidelisa>
    {
        /// <summary>
        /// Runs the phases in a fixed order: duplicate merges, card-type load, remote import,
        /// export of local customers, then the optional points export. The order matters because
        /// the import fills _cartes and listemembreupdate, and the export query and filter use them
        /// to leave out members the import already handled. Apart from the TLR check, any exception
        /// that escapes a phase is caught at the end and reported through OutArgs instead of being
        /// thrown.
        /// </summary>
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            // This check runs before the try block, so the exception reaches the caller instead of
            // being reported through OutArgs.
            if (!ctx.IsTLR) throw new Exception("Ce réplicateur n'est pas un TLR");
            // Remote customers are fetched from three days before the last execution, so a last
            // run at day D fetches changes from D minus 3. Customers that are read again and have
            // not changed hit the equal-date skip below. Full mode moves the start to a fixed
            // early date, so every customer is fetched.
            DateTime DateMaj = LastExecution.AddDays(-3);
            if (_Configuration.Full) DateMaj = new DateTime(1950, 1, 1);
            // Adds the SendMailReport option to Flags before any work starts, so the option is set
            // whether the run succeeds or fails.
            Flags = Flags | CronTabOptions.SendMailReport;
            // Starts as success. It becomes true only when erreur is non-empty at the end or an
            // exception escapes a phase.
            OutArgs.IsError = false;
            try
            {
                // Store number given to newly created families. The profile query overwrites this
                // initial value; if several rows come back the last one wins, and if there is no
                // row the initial value stays.
                long no_magasin = 16384;
                ctx.SQLReader(string.Format("SELECT no_magasin from profil where no_profil = {0}",NoProfil),delegate(SQLReaderResult data)
                    {
                        no_magasin = data.DataReader.GetInt64(0);
                    }
                );

                // A single progress step is created here. Every later phase reuses Stats[0] and
                // changes its title, quantifiable flag and total.
                ctx.ProgressTraitment.Stats.AddStep(new ProgressStep());
                // Finds duplicate emails. The inner query keeps non-quarantined members whose mail
                // matches the address pattern and is not the one excluded literal. The outer query
                // groups them by mail and, for each mail held by two or more members, returns the
                // array of their member numbers.
                StringBuilder query = new StringBuilder();
                query.Append("SELECT array_accum(no_membre), mail ");
                query.Append("FROM (");
                query.Append("SELECT no_membre, mail ");
                query.Append("FROM membre As m ");
                query.Append("LEFT JOIN familleclient As fc USING(no_familleclient) ");
                query.Append("WHERE mail like '%@%.%' and mail <> 'non@non.fr' AND m.quarantaine = 0 ");
                // The subquery is sorted by creation date, newest first, before grouping.
                // FusionIci merges every later array element down into element 0, so the array
                // order decides which member remains.
                query.Append("ORDER BY date_create desc");
                query.Append(") as private ");
                query.Append("GROUP BY mail ");
                query.Append("HAVING count(*) > 1");
                
                ctx.ProgressTraitment.Stats[0].Title = LoadResources.LoadPack.Translate("Fusion des clients par mails");
                ctx.ProgressTraitment.Stats[0].Quantifiable = true;
                // Running the merges first reduces the cases where the import lookup below finds
                // several members for one customer and has to skip it.
                FusionIci(ctx, query.ToString());

                // Same grouping on tel1, limited to numbers longer than nine characters, so short
                // or empty numbers never cause a merge.
                query = new StringBuilder();
                query.Append("SELECT array_accum(no_membre), tel1 ");
                query.Append("FROM (");
                query.Append("SELECT no_membre, tel1 ");
                query.Append("FROM membre As m ");
                query.Append("LEFT JOIN familleclient As fc USING(no_familleclient) ");
                query.Append("WHERE length(m.tel1) > 9 AND m.quarantaine = 0 ");
                query.Append("ORDER BY date_create desc");
                query.Append(") as private ");
                query.Append("GROUP BY tel1 ");
                query.Append("HAVING count(*) > 1");
 
                ctx.ProgressTraitment.Stats[0].Title = LoadResources.LoadPack.Translate("Fusion clients par téléphone portable");
                FusionIci(ctx, query.ToString());
                // Same grouping on the cachemembre key. The not-null test excludes members that
                // have no key row, so only members sharing the same remote key are merged.
                query = new StringBuilder();
                query.Append("SELECT array_accum(no_membre), cle ");
                query.Append("FROM (");
                query.Append("SELECT no_membre, cm.cle ");
                query.Append("FROM membre As m ");
                query.Append("LEFT JOIN cachemembre As cm USING(no_membre)");
                query.Append("LEFT JOIN familleclient As fc USING(no_familleclient) ");
                query.Append("WHERE m.quarantaine = 0 and cm.cle is not null ");
                query.Append("ORDER BY date_create desc");
                query.Append(") as private ");
                query.Append("GROUP BY cle ");
                query.Append("HAVING count(*) > 1");
                ctx.ProgressTraitment.Stats[0].Title = LoadResources.LoadPack.Translate("Fusion clients par Clé");
                FusionIci(ctx, query.ToString());
                // Collects the numbers of non-quarantined card types. The libelle column is
                // selected but only column 0 is read.
                List<string> no_cartes = new List<string>();
                ctx.SQLReader("SELECT no_typecarte, libelle FROM typecarte WHERE quarantaine = 0", delegate(SQLReaderResult data)
                {
                    no_cartes.Add(data.DataReader.GetString(0));
                }
                );
                // Builds the lookup used by RetourTypeCarte. Each type's label is lowercased and
                // split on ';', and each trimmed piece maps to that type, so a label 'Gold; VIP'
                // gives the keys 'gold' and 'vip'. When two types share a piece, the type read
                // first keeps it.
                ctx.SQLReader(delegate(SQLDirectReader Reader)
                    {
                        foreach (string no_carte in no_cartes)
                        {
                            TTypeCarte typecarte = TTypeCarte.CreateTypeCarte(no_carte, Reader);
                            foreach (string libelle in typecarte.Libelle.ToLower().Split(';'))
                            {
                                if (!_TypeCartes.ContainsKey(libelle.Trim())) _TypeCartes.Add(libelle.Trim(), typecarte);
                            }
                        }
                    }
                );
                // Each column description's Taille is the maximum length that ALaBonneTaille cuts
                // incoming remote text to before it is stored.
                InfoTable membre = ctx.RepEnvironment.Daemon.SqlPool.BaseSchema["membre"];
                InfoTable adre = ctx.RepEnvironment.Daemon.SqlPool.BaseSchema["adresses"];
                DescriptionChamp DC_nom = membre.Champs["nom"];
                DescriptionChamp DC_prenom = membre.Champs["prenom"];
                DescriptionChamp DC_ident = membre.Champs["ident"];
                DescriptionChamp DC_adresse = adre.Champs["adresse1"];
                DescriptionChamp DC_etage = adre.Champs["adresse2"];
                DescriptionChamp DC_CP = adre.Champs["code_postal"];
                DescriptionChamp DC_Ville = adre.Champs["ville"];
                DescriptionChamp DC_telephone = membre.Champs["tel1"];
                DescriptionChamp DC_mail = membre.Champs["mail"];
                DescriptionChamp DC_mdp = membre.Champs["motdepasse"];
                ctx.ProgressTraitment.Stats[0].Title = LoadResources.LoadPack.Translate("Téléchargement des données clients");
                ctx.ProgressTraitment.Stats[0].Quantifiable = false;
                // The total is zero while the country list and page count are fetched, because the
                // amount of work is not known yet.
                ctx.ProgressTraitment.Stats.ChangeToStep(0, 0);
                FidelisaApi fa = new FidelisaApi(ctx);
                // InfoPays is called before any use of GetPays, GetCountry or GetCountry_Id below.
                fa.InfoPays(ctx);
                // Page count for customers changed since DateMaj. The progress total assumes 500
                // customers per page, so 4 pages give a total of 2000.
                int nbpage = fa.GetClientsInitPage(DateMaj);
                // Normalised card numbers of the remote customers that passed the date checks. The
                // export query leaves out members that own any of these codes.
                List<string> _cartes = new List<string>();
                // Member numbers that are already in step with the remote side or were updated by
                // the import. The export loop skips them so they are not posted back.
                HashSet<string> listemembreupdate = new HashSet<string>();
                ctx.ProgressTraitment.Stats[0].Title = LoadResources.LoadPack.Translate("Importation des clients");
                ctx.ProgressTraitment.Stats[0].Quantifiable = true;
                ctx.ProgressTraitment.Stats.ChangeToStep(0, nbpage*500);
                // The counter only limits how many calls are made, since GetClientsPage takes no
                // page number. A page shorter than 500 ends the loop early.
                for (int ip = 1; ip <= nbpage; ip++)
                {
                    FidelisaApi.Customers clt = fa.GetClientsPage(DateMaj);
                    foreach (var customer in clt.customers)
                    {
                        ctx.ProgressTraitment.Stats.CurrentNbMade++;
                        // Every nullable remote field gets a default so the later Trim, ToLower,
                        // IndexOf and Substring calls never see null. A missing country becomes
                        // FR, and missing timestamps become the current UTC time as text.
                        if (customer.address1 == null) customer.address1 = "";
                        if (customer.address2 == null) customer.address2 = "";
                        if (!customer.birth_day.HasValue) customer.birth_day = 0;
                        if (!customer.birth_month.HasValue) customer.birth_month = 0;
                        if (!customer.birth_year.HasValue) customer.birth_year = 0;
                        if (customer.city == null) customer.city = "";
                        if (customer.country == null) customer.country = "FR";
                        if (customer.email == null) customer.email = "";
                        if (customer.phone == null) customer.phone = "";
                        if (customer.gender == null) customer.gender = "";
                        if (customer.first_name == null) customer.first_name = "";
                        if (customer.last_name == null) customer.last_name = "";
                        if (customer.created_at == null) customer.created_at = DateTime.UtcNow.ToString();
                        if (customer.updated_at == null) customer.updated_at = DateTime.UtcNow.ToString();
                        if (customer.zipcode == null) customer.zipcode = "";
                        if (customer.note == null) customer.note = "";
                        if (customer.local_phone == null) customer.local_phone = "";
                        if (!customer.points.HasValue) customer.points = 0;
                        if (!customer.disallow_message.HasValue) customer.disallow_message = false;
                        // Cards are fetched outside the try below. A failure here is not caught by
                        // the per-customer handler, so it ends the whole run through the outer
                        // catch.
                        FidelisaApi.Cards cards = fa.GetClientCards(customer.uuid);
                        try
                        {
                            List<string> lcode = new List<string>();
                            // Normalises each card number by trimming it and removing leading
                            // zeros, so ' 000123 ' becomes '123'. A number made only of zeros
                            // becomes empty and is not used for the lookup.
                            foreach (var card in cards.cards)
                            {
                                if (card.expired_at == null) card.expired_at = "";
                                if (!card.points.HasValue) card.points = 0;
                                card.card_number = card.card_number.Trim().TrimStart(new char[] { '0' });
                                if (card.card_number != "") lcode.Add(card.card_number);
                            }

                            // Keeps the IN list non-empty when the customer has no usable card.
                            if (lcode.Count == 0) lcode.Add("0");
                            Dictionary<string, TCarte> dcarte = new Dictionary<string, TCarte>();
                            // Looks up the local member. The first branch matches by card code
                            // (restricted by ConditionCode) or by a cachemembre key equal to the
                            // remote uuid, and returns the real last-change date from ReadDate.
                            // Column 2 holds all of the member's keys joined with commas.
                            StringBuilder SQLQuery = new StringBuilder();
                            SQLQuery.Append("SELECT m.no_membre, ");
                            SQLQuery.Append(ReadDate());
                            SQLQuery.AppendFormat(", COALESCE((SELECT COALESCE(array_to_string(array_accum(cm.cle), ','), '') FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '') ");
                            SQLQuery.Append("FROM membre AS m ");
                            SQLQuery.Append("FULL JOIN cachemembre AS cm USING(no_membre) ");
                            SQLQuery.Append("LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) ");
                            SQLQuery.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) ");
                            SQLQuery.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
                            // Single quotes in the uuid are doubled before it goes into the
                            // literal. A null uuid is formatted as empty text.
                            SQLQuery.AppendFormat("WHERE (co.code IN({0}) AND {1}) or COALESCE(cm.cle, '') = '{2}'",
                                StringSQL.GenerationINCote(lcode)
                                , ConditionCode.RetourWhereClient("co")
                                , customer.uuid == null ? null : customer.uuid.Replace("'", "''"));

                            // The optional branches match by email, phone and local phone. They
                            // return a fixed early timestamp instead of the real date, so a member
                            // found only through them never looks newer than the remote customer.
                            // An email is only used when it contains '@'; values are cut to column
                            // size, lowercased and have their quotes escaped.
                            if (customer.email.Trim() != "" && customer.email.Trim().IndexOf("@") >= 0)
                            {
                                SQLQuery.Append(" UNION ");
                                SQLQuery.Append("SELECT m.no_membre, ");
                                SQLQuery.Append("'1950-01-01 00:00:00' :: timestamp ");
                                SQLQuery.Append(", COALESCE((SELECT COALESCE(array_to_string(array_accum(cm.cle), ','), '') FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '') ");
                                SQLQuery.Append("FROM membre AS m ");
                                SQLQuery.Append("LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) ");
                                SQLQuery.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) ");
                                SQLQuery.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
                                SQLQuery.AppendFormat("WHERE m.mail = '{0}' AND m.mail like '%@%.%' AND m.mail <> 'non@non.fr' AND m.quarantaine = 0"
                                    , ALaBonneTaille(customer.email, DC_mail).Trim().ToLower().Replace("'", "''"));
                            }
                            // The phone branches need more than nine characters after trimming,
                            // the same length rule as the phone merge query. Both phone and
                            // local_phone are compared against tel1.
                            if (customer.phone.Trim() != "" && customer.phone.Trim().Length > 9)
                            {
                                SQLQuery.Append(" UNION ");
                                SQLQuery.Append("SELECT m.no_membre, ");
                                SQLQuery.Append("'1950-01-01 00:00:00' :: timestamp ");
                                SQLQuery.Append(", COALESCE((SELECT COALESCE(array_to_string(array_accum(cm.cle), ','), '') FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '') ");
                                SQLQuery.Append("FROM membre AS m ");
                                SQLQuery.Append("LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) ");
                                SQLQuery.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) ");
                                SQLQuery.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
                                SQLQuery.AppendFormat("WHERE m.tel1 = '{0}' AND length(m.tel1) > 9 AND m.quarantaine = 0"
                                    , ALaBonneTaille(customer.phone.Trim(), DC_telephone).Trim().ToLower().Replace("'", "''"));
                            }
                            if (customer.local_phone.Trim() != "" && customer.local_phone.Trim().Length > 9)
                            {
                                SQLQuery.Append(" UNION ");
                                SQLQuery.Append("SELECT m.no_membre, ");
                                SQLQuery.Append("'1950-01-01 00:00:00' :: timestamp ");
                                SQLQuery.Append(", COALESCE((SELECT COALESCE(array_to_string(array_accum(cm.cle), ','), '') FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '') ");
                                SQLQuery.Append("FROM membre AS m ");
                                SQLQuery.Append("LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) ");
                                SQLQuery.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) ");
                                SQLQuery.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
                                SQLQuery.AppendFormat("WHERE m.tel1 = '{0}' AND length(m.tel1) > 9 AND m.quarantaine = 0"
                                    , ALaBonneTaille(customer.local_phone.Trim(), DC_telephone).Trim().ToLower().Replace("'", "''"));
                            }
                            // Results of the lookup. When nothing matches, no_membre stays null
                            // and datemaj stays MinValue, and the customer becomes a new family
                            // below.
                            string no_membre = null;
                            DateTime datemaj = DateTime.MinValue;
                            string clefidelisa = "";
                            SQLDirectReader SQLTest = new SQLDirectReader(ctx.Pool, SQLQuery.ToString());
                            try
                            {
                                HashSet<string> hno_membre = new HashSet<string>();
                                // Every row overwrites no_membre and clefidelisa, while datemaj
                                // comes from the first row of each distinct member. The same
                                // member appearing in several UNION rows, for example by card and
                                // by mail, counts once. A second distinct member records an error
                                // and throws, so ambiguous matches are never written.
                                SQLTest.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    int count = 0;
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Reader.CancelCheck();
                                        no_membre = SqlDataResult.DataReader.GetString(0);
                                        clefidelisa = SqlDataResult.DataReader.GetString(2);
                                        if (!hno_membre.Contains(no_membre))
                                        {
                                            datemaj = SqlDataResult.DataReader.GetDateTime(1);
                                            hno_membre.Add(no_membre);
                                            count++;
                                            if (count > 1)
                                            {
                                                erreur.AppendFormat("Erreur selection multiple de client : {0}\n", StringSQL.GenerationINCote(lcode));
                                                throw new UEG_Exception(16777385, StringSQL.GenerationINCote(lcode));
                                            }
                                        }
                                    }
                                };
                                SQLTest.Execute(ctx.ProgressTraitment);
                            }
                            catch 
                            {
                                // Any lookup failure, including the several-member case, skips the
                                // customer here without reaching the per-customer error handler.
                                continue;
                            }
                            // The date check applies only to members that already carry a key. The
                            // local date and the remote updated_at are formatted the same way and
                            // compared as strings: if local is newer the customer is skipped, if
                            // equal the member is marked as in step and skipped, and if older the
                            // update goes ahead. A member skipped as newer is not added to
                            // listemembreupdate or _cartes, so the export phase can post it back.
                            if (datemaj != DateTime.MinValue && clefidelisa != "")
                            {
                                if (StringSQL.FormatSQLDateTime(datemaj).CompareTo(StringSQL.FormatSQLDateTime(StringSQL.FromSQLDateTime(customer.updated_at))) > 0)
                                {//date de modif local > date de fidelisa
                                    continue;
                                }
                                else if (StringSQL.FormatSQLDateTime(datemaj).CompareTo(StringSQL.FormatSQLDateTime(StringSQL.FromSQLDateTime(customer.updated_at))) == 0)
                                {
                                    //date equal
                                    if (no_membre != null && !listemembreupdate.Contains(no_membre)) listemembreupdate.Add(no_membre);
                                    continue;
                                }
                            }

                            // The normalisation is repeated, and the codes are recorded in _cartes
                            // only for customers that passed the checks above.
                            foreach (var card in cards.cards)
                            {
                                if (card.expired_at == null) card.expired_at = "";
                                if (!card.points.HasValue) card.points = 0;
                                card.card_number = card.card_number.Trim().TrimStart(new char[] { '0' });
                                if (card.card_number != "") _cartes.Add(card.card_number);
                            }
                            TFamilleClient famille = null;
                            // Loads the matched member's existing family, or creates an empty one.
                            // The code below assumes Membres[0] is the member being synchronised.
                            SQLDirectReader SQLfamilleclient = new SQLDirectReader(ctx.Pool);
                            SQLfamilleclient.RawTraitement += delegate(SQLDirectReader Reader)
                            {
                                if (no_membre != null)
                                {
                                    famille = TFamilleClient.CreateFamilleClientToMembre(no_membre, Reader);
                                }
                                else
                                {
                                    famille = TFamilleClient.CreateFamilleClient();
                                }
                            };
                            SQLfamilleclient.Execute(ctx.ProgressTraitment);



                            famille.Membres[0].Nom = ALaBonneTaille(customer.last_name, DC_nom);
                            famille.Membres[0].Prenom = ALaBonneTaille(customer.first_name, DC_prenom);
                            Sexe sexe = Sexe.Indefini;
                            try
                            {
                                // Remote genders 'boy' and 'girl' map to male and female with
                                // their civility ident. Any other value clears the ident and
                                // leaves the sex undefined.
                                switch (customer.gender.ToLower())
                                {
                                    case "boy":
                                        sexe = Sexe.Masculin;
                                        famille.Membres[0].Ident = "m.";
                                        break;
                                    case "girl":
                                        sexe = Sexe.Feminin;
                                        famille.Membres[0].Ident = "mme";
                                        break;
                                    default:
                                        sexe = Sexe.Indefini;
                                        famille.Membres[0].Ident = "";
                                        break;
                                }
                            }
                            catch { }
                            famille.Membres[0].Sexe = sexe;
                            famille.Membres[0].Memo = customer.note;
                            // Birth date parts outside their range are stored as 0: day 0 to 31,
                            // month 0 to 12, year 1800 to 2999. A year sent as 85, for example, is
                            // stored as 0.
                            famille.Membres[0].JJ1 = Convert.ToInt32(customer.birth_day);
                            if (famille.Membres[0].JJ1 < 0 || famille.Membres[0].JJ1 > 31) famille.Membres[0].JJ1 = 0;
                            famille.Membres[0].MM1 = Convert.ToInt32(customer.birth_month);
                            if (famille.Membres[0].MM1 < 0 || famille.Membres[0].MM1 > 12) famille.Membres[0].MM1 = 0;
                            famille.Membres[0].AA1 = Convert.ToInt32(customer.birth_year);
                            if (famille.Membres[0].AA1 < 1800 || famille.Membres[0].AA1 > 2999) famille.Membres[0].AA1 = 0;
                            // When the phone starts with +33, local_phone is stored in tel1
                            // instead of phone.
                            famille.Membres[0].Tel1 =ALaBonneTaille(customer.phone.IndexOf("+33") == 0 ? customer.local_phone : customer.phone,DC_telephone);
                            famille.Membres[0].Mail = ALaBonneTaille(customer.email, DC_mail);
                            // Only a new family (empty No_Interne) gets a password: the hex MD5 of
                            // the UTF-8 bytes of the trimmed email followed by the phone, trimmed
                            // again. Existing passwords are left unchanged.
                            if (famille.No_Interne == "")
                            {
                                famille.Membres[0].ModifMotDePasse = true;
                                famille.Membres[0].MotDePasse = Md5Hash.HexaHash(System.Text.Encoding.UTF8.GetBytes(string.Concat(customer.email.Trim(), customer.phone).Trim()));
                            }
                            // If disallow_message is true the member gets no mailing; otherwise
                            // the member gets personal mailing.
                            famille.Membres[0].TypeMailingMembre = Convert.ToBoolean(customer.disallow_message) ? TypeMailingMembre.AucunMailing : TypeMailingMembre.MailingPerso;
//************************télécharger adresse
                            famille.Adresses.Adresse1 = ALaBonneTaille(customer.address1, DC_adresse);
                            famille.Adresses.Adresse2 = ALaBonneTaille(customer.address2, DC_etage);
                            // Adresse3 is always cleared, because cutting empty text returns empty
                            // text.
                            famille.Adresses.Adresse3 = ALaBonneTaille("", DC_etage);
                            famille.Adresses.Code_Postal = ALaBonneTaille(customer.zipcode,DC_CP);
                            famille.Adresses.Ville = ALaBonneTaille(customer.city,DC_Ville);
                            // The country number comes from the remote country_id through GetPays.
                            // The creation date keeps only its date part.
                            famille.Adresses.No_Pays = (fa.GetPays(customer.country_id)).ToString();
                            famille.Date_Create = StringSQL.FromSQLDateTime(customer.created_at).Date;
                            CultureInfo culture = new CultureInfo("en-GB", true);
                            
                            // New family: the cards are rebuilt from the remote list. dcarte holds
                            // one card per type, so a second remote card of the same type is
                            // reported in erreur and dropped. Each kept card gets one code of type
                            // CodeBar_SuperCodeCarteUniquement, the remote points, and a validity
                            // date, or MinValue when expired_at is empty.
                            if (famille.No_Interne == "")
                            {
                                famille.No_Magasin = no_magasin.ToString();
                                famille.Membres[0].Cartes.Clear();
                                foreach (var card in cards.cards)
                                {
                                    // Titles that are not found get the fallback type number
                                    // returned by RetourTypeCarte.
                                    string notypecarte = RetourTypeCarte(card.title);
                                    TCarte carte = new TCarte();
                                    if (dcarte.ContainsKey(notypecarte))
                                    {
                                        erreur.AppendLine(LoadPack.StringFormat("Erreur sur le code {0}", card.card_number.Trim()));
                                    }
                                    else
                                    {
                                        dcarte.Add(notypecarte, carte);
                                        carte.Date_Emit = famille.Date_Create;
                                        if (card.expired_at != "")
                                        {
                                            carte.Date_Validite = StringSQL.FromSQLDateTime(card.expired_at).Date;
                                        }
                                        else
                                        {
                                            carte.Date_Validite = DateTime.MinValue;
                                        }
                                        carte.No_TypeCarte = notypecarte;
                                        carte.CodeCartes.Clear();
                                        TCodeCarte code = new TCodeCarte();
                                        code.Code.Code = card.card_number;
                                        code.Code.Type = TTypeDeCode.CodeBar_SuperCodeCarteUniquement;
                                        carte.CodeCartes.Add(code);
                                        carte.N_Point = card.points.Value;
                                        famille.Membres[0].Cartes.Add(carte);
                                    }
                                }
                            }
                            // MAJ
                            else
                            {
                                // Existing family: the member is marked as handled so the export
                                // phase leaves it out, even if writing fails later.
                                if (!listemembreupdate.Contains(famille.No_Interne)) listemembreupdate.Add(famille.No_Interne);
                                // Each remote card is matched to a local card by code or type.
                                // Unlike the new-family branch, a duplicate type is reported but
                                // the card is still processed. A card with an empty No_Interne is
                                // added along with its code; an existing card has its type reset
                                // and gets the code appended only if the code is missing. In both
                                // cases the points are overwritten with the remote value.
                                foreach (var card in cards.cards)
                                {
                                    string notypecarte = RetourTypeCarte(card.title);
                                    TCarte carte = RechercheCarte(famille.Membres[0], card.card_number, notypecarte);
                                    if (dcarte.ContainsKey(notypecarte))
                                    {
                                        erreur.AppendLine(LoadPack.StringFormat("Erreur sur le code {0}", card.card_number));
                                    }
                                    else dcarte.Add(notypecarte, carte);
                                    if (card.expired_at != "")
                                    {
                                        carte.Date_Validite = StringSQL.FromSQLDateTime(card.expired_at).Date;
                                    }
                                    else
                                    {
                                        carte.Date_Validite = DateTime.MinValue;
                                    }
                                    if (carte.No_Interne == "")
                                    {
                                        carte.Date_Emit = famille.Date_Create;
                                        carte.No_TypeCarte = notypecarte;
                                        carte.CodeCartes.Clear();
                                        TCodeCarte code = new TCodeCarte();
                                        code.Code.Code = card.card_number;
                                        code.Code.Type = TTypeDeCode.CodeBar_SuperCodeCarteUniquement;
                                        carte.CodeCartes.Add(code);
                                        carte.No_Membre = famille.Membres[0].No_Membre;
                                        famille.Membres[0].Cartes.Add(carte);
                                    }
                                    else
                                    {
                                        carte.No_TypeCarte = notypecarte;
                                        bool findcode = false;
                                        foreach (TCodeCarte code in carte.CodeCartes)
                                        {
                                            if (code.Code.Code == card.card_number)
                                            {
                                                findcode = true;
                                                break;
                                            }
                                        }
                                        if (!findcode)
                                        {
                                            TCodeCarte code = new TCodeCarte();
                                            code.Code.Code = card.card_number;
                                            code.Code.Type = TTypeDeCode.CodeBar_SuperCodeCarteUniquement;
                                            code.No_Carte = carte.No_Interne;
                                            carte.CodeCartes.Add(code);
                                        }
                                    }
                                    carte.N_Point = card.points.Value;
                                }
                            }
                            // Gathers the replication writes for the family. A matched member
                            // whose key list lacks this uuid also gets a cachemembre row; IndexOf
                            // does a substring test on the comma-joined keys.
                            InstructionsWithResults ReplicInstructions = famille.InstructionWrite();
                            if (clefidelisa.IndexOf(customer.uuid)<0 && no_membre != null)
                            {
                                ReplicInstructions.Add(new InsInsertMagic("cachemembre", new Field("cle", customer.uuid), new Field("no_membre", no_membre)));
                            }
                            // When the family produced no instruction, nothing is sent, but
                            // barcode assignment still runs with the matched member number.
                            if (ReplicInstructions.Count > 0)
                            {
                                // This first send has to finish before the rest. For a new member,
                                // its number is read from the returned ids, and the key row,
                                // barcode assignment and t_lastmaj updates all depend on that
                                // number.
                                NoReturns returnid = ctx.SendToReplicateur(ReplicInstructions, Constantes.RepPriorities.tour_replicateur, Constantes.JobTypes.TESTpresence, new string[0], false);
                                ReplicInstructions.Clear();
                                if (no_membre == null)
                                {
                                    no_membre = returnid.ReturnNo_Interne("membre");
                                    if (clefidelisa.IndexOf(customer.uuid) < 0)
                                    {
                                        ReplicInstructions.Add(new InsInsertMagic("cachemembre", new Field("cle", customer.uuid), new Field("no_membre", no_membre)));
                                    }
                                }
                                fa.AffectationDuCodeCodeBarres(ctx, cards, Convert.ToInt64(no_membre), customer);
                                // Sets t_lastmaj on the member, its addresses, cards and family to
                                // the remote updated_at. ReadDate takes the maximum of these, so
                                // on the next run the dates compare equal and the unchanged
                                // customer is skipped.
                                ReplicInstructions.Add(new InstUpdateNoInterne("membre", new Field("t_lastmaj", StringSQL.FromSQLDateTime(customer.updated_at)), no_membre));
                                ReplicInstructions.Add(new InstructionUpdateWithCondition("adresses", new Field("t_lastmaj", StringSQL.FormatSQLDateTime(StringSQL.FromSQLDateTime(customer.updated_at))), "no_adresses IN(SELECT no_adresses FROM familleclient LEFT JOIN membre USING(no_familleclient) WHERE no_membre = {0})", new Field("nombre", no_membre), true));
                                ReplicInstructions.Add(new InstructionUpdateWithCondition("carte", new Field("t_lastmaj", StringSQL.FormatSQLDateTime(StringSQL.FromSQLDateTime(customer.updated_at))), "no_membre = {0}", new Field("nombre", no_membre), true));
                                ReplicInstructions.Add(new InstructionUpdateWithCondition("familleclient", new Field("t_lastmaj", StringSQL.FormatSQLDateTime(StringSQL.FromSQLDateTime(customer.updated_at))), "no_familleclient IN(SELECT no_familleclient FROM familleclient LEFT JOIN membre USING(no_familleclient) WHERE no_membre = {0})", new Field("nombre", no_membre), true));
                                returnid = ctx.SendToReplicateur(ReplicInstructions, Constantes.RepPriorities.tour_replicateur, Constantes.JobTypes.TESTpresence, new string[0], false);
                            }
                            else
                            {
                                fa.AffectationDuCodeCodeBarres(ctx, cards, Convert.ToInt64(no_membre), customer);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors while building or sending one customer are logged together
                            // with its data, and the loop continues with the next customer.
                            erreur.AppendLine(customer.ToString());
                            erreur.AppendLine(ex.ToString());
                        }
                    }
                    // A short page is taken as the last one. For example, 320 customers on page 2
                    // stop the loop even if nbpage was larger.
                    if (clt.customers.Count < 500) break;
                }
                ctx.ProgressTraitment.Stats[0].Title = LoadResources.LoadPack.Translate("Exportation des clients");
                ctx.ProgressTraitment.Stats[0].Quantifiable = false;
                ctx.ProgressTraitment.Stats.ChangeToStep(0, 0);
                List<FidelisaApi.customer> listcustomer = new List<FidelisaApi.customer>();
                // Selects non-quarantined members with a mail or phone who own a code of type 3, 4
                // or 8, minus those owning a code listed in _cartes. Rows are grouped by member
                // and by card points, so a member whose cards hold different points produces
                // several rows. Column 13 is true when the lowest bit of flag is clear, and column
                // 17 is the greatest local key or empty text.
                ctx.SQLReader(
                            string.Format("SELECT nom, prenom , adresse1, adresse2, code_postal, ville, no_pays, sexe, m.tel1, m.mail, jj1, mm1, aa1, (m.flag & 1) = 0, m.memo, n_point, m.no_membre, COALESCE((SELECT MAX(cle) FROM cachemembre as cm WHERE cm.no_membre = m.no_membre), '')\r\nFROM membre as m\r\nLEFT JOIN carte ON(carte.no_membre = m.no_membre)\r\nLEFT JOIN familleclient USING(no_familleclient) \r\nLEFT JOIN adresses USING(no_adresses)\r\n\r\nWHERE m.quarantaine = 0 and (m.mail <> '' or m.tel1 <> '') AND m.no_membre IN(\r\nSELECT distinct no_membre \r\nFROM carte \r\nLEFT JOIN codecarte USING(no_carte)\r\nLEFT JOIN code as c1 USING(no_code)\r\nWHERE (c1.type = '3' OR c1.type = '4' OR c1.type = '8')\r\nEXCEPT ALL\r\nSELECT distinct no_membre \r\nFROM carte \r\nLEFT JOIN codecarte USING(no_carte)\r\nLEFT JOIN code as c1 USING(no_code)\r\nWHERE {0} and c1.code IN({1}))\r\nGROUP BY nom, prenom , adresse1, adresse2, code_postal, ville, no_pays, sexe, m.tel1, m.mail, jj1, mm1, aa1, m.flag , m.memo, n_point, m.no_membre", ConditionCode.RetourWhereClient("c1"), StringSQL.GenerationINCote(_cartes))
                            , delegate(SQLReaderResult data)
                            {
                                // Skips members the import already reconciled. Column 16, the
                                // member number, is stored as third_id so the result can be linked
                                // back. disallow_message is true when the flag bit is set, and
                                // replace_points is sent as false.
                                if (!listemembreupdate.Contains(data.DataReader.GetString(16)))
                                {
                                    FidelisaApi.customer cust = new FidelisaApi.customer();
                                    cust.last_name = data.DataReader.GetString(0);
                                    cust.first_name = data.DataReader.GetString(1);
                                    cust.address1 = data.DataReader.GetString(2);
                                    cust.address2 = data.DataReader.GetString(3);
                                    cust.zipcode = data.DataReader.GetString(4);
                                    cust.city = data.DataReader.GetString(5);
                                    cust.country = fa.GetCountry(data.DataReader.GetInt64(6));
                                    cust.country_id = fa.GetCountry_Id(data.DataReader.GetInt64(6));
                                    cust.gender = fa.GetGenre(data.DataReader.GetInt32(7));
                                    cust.phone = data.DataReader.GetString(8);
                                    cust.email = data.DataReader.GetString(9);
                                    cust.birth_day = data.DataReader.GetInt32(10);
                                    cust.birth_month = data.DataReader.GetInt32(11);
                                    cust.birth_year = data.DataReader.GetInt32(12);
                                    cust.disallow_message = !data.DataReader.GetBoolean(13);
                                    cust.note = data.DataReader.GetString(14);
                                    cust.replace_points = false;
                                    cust.third_id = data.DataReader.GetString(16);
                                    cust.uuid = data.DataReader.GetString(17);
                                    listcustomer.Add(cust);
                                }
                            }
                );
                ctx.ProgressTraitment.Stats[0].Quantifiable = true;
                ctx.ProgressTraitment.Stats.ChangeToStep(0, listcustomer.Count);
                foreach (var customer in listcustomer)
                {
                    ctx.ProgressTraitment.Stats.CurrentNbMade++;
                    try
                    {
                        // third_id is removed from the posted object and kept locally. If the
                        // response has no uuid, the posted customer, which carries the local key
                        // from column 17, is used instead. Barcode assignment runs only when a
                        // uuid exists.
                        string thirdid = customer.third_id;
                        customer.third_id = null;
                        FidelisaApi.customer result = fa.PostClient(customer);
                        if (result.uuid == null) result = customer;
                        if (result.uuid != null) fa.AffectationDuCodeCodeBarres(ctx, Convert.ToInt64(thirdid), result);
                    }
                    catch (Exception ex)
                    {
                        erreur.AppendLine(customer.ToString());
                        erreur.AppendLine(ex.ToString());
                    }
                }
                // The points export runs only when a reference date is configured and is not
                // earlier than the same fixed lower bound used for Full mode.
                if (_Configuration.DateRef.HasValue && _Configuration.DateRef.Value >= new DateTime(1950, 1, 1))
                {
                    // Store and till pairs from quarantined si_site rows. Recent sales from these
                    // pairs are held back below.
                    List<site> sites = new List<site>();
                    ctx.SQLReader("SELECT no_magasin, caisse\r\nFROM si_site as s\r\nWHERE quarantaine = 1", delegate(SQLReaderResult data)
                    {
                        site unsite = new site();
                        unsite.no_magasin = data.DataReader.GetInt64(0);
                        unsite.caisse = data.DataReader.GetInt32(1);
                        sites.Add(unsite);
                    }
                    );
                    ctx.ProgressTraitment.Stats[0].Title = LoadResources.LoadPack.Translate("Exportation de la fidélisation");
                    ctx.ProgressTraitment.Stats[0].Quantifiable = false;
                    ctx.ProgressTraitment.Stats.ChangeToStep(0, 0);
                    List<DonneeMAj> listmaj = new List<DonneeMAj>();
                    // Selects sale lines with non-zero points, fidelite still 0 or null, a card
                    // owned by a member, a sale date on or after DateRef, and a store in the
                    // configured list. Column 8 repeats caisse for the site comparison.
                    ctx.SQLReader(
                        string.Format("SELECT no_carte, l.n_point, no_ligvte, no_magasin, n_debit, caisse, date_vte, code_magasin, caisse \r\nFROM ligvte as l\r\nLEFT JOIN entvte USING(no_entvte)\r\nLEFT JOIN carte USING(no_carte) \r\nLEFT JOIN magasin USING(no_magasin)\r\n\r\nWHERE COALESCE(l.fidelite, 0) = 0 AND l.n_point <> 0 and carte.no_membre is not null and date_vte >= '{0}' AND entvte.no_magasin IN({1})", StringSQL.FormatSQLDate(_Configuration.DateRef.Value), StringSQL.GenerationIN(_Configuration.Magasins))
                        , delegate(SQLReaderResult data)
                        {
                            DonneeMAj maj = new DonneeMAj();
                            maj.no_carte = data.DataReader.GetInt64(0);
                            maj.n_point = data.DataReader.GetInt32(1);
                            maj.no_ligvte = data.DataReader.GetInt64(2);
                            maj.no_magasin = data.DataReader.GetInt64(3);
                            maj.n_debit = data.DataReader.GetInt64(4);
                            maj.caisse = data.DataReader.GetInt32(5);
                            maj.date_vte = data.DataReader.GetDateTime(6);
                            maj.code_magasin = data.DataReader.GetInt32(7);
                            bool aexporter = true;
                            // Lines newer than NbJ days are dropped when their store and till
                            // match a site above; older lines are exported whatever their till.
                            // With NbJ at 7, a sale two days old on a listed till waits, while one
                            // ten days old is exported.
                            if (maj.date_vte > DateTime.UtcNow.AddDays(-_Configuration.NbJ))
                            {
                                foreach (site unsite in sites)
                                {
                                    if (unsite.no_magasin == maj.no_magasin && data.DataReader.GetInt32(8) == unsite.caisse)
                                    {
                                        aexporter = false;
                                        break;
                                    }
                                }
                            }
                            if (aexporter) listmaj.Add(maj);
                        }
                    );
                    ctx.ProgressTraitment.Stats[0].Description = LoadResources.LoadPack.Translate("Exportation de la fidélisation");
                    ctx.ProgressTraitment.Stats[0].Quantifiable = true;
                    ctx.ProgressTraitment.Stats.ChangeToStep(0, listmaj.Count);
                    foreach (DonneeMAj maj in listmaj)
                    {
                        ctx.ProgressTraitment.Stats.CurrentNbMade++;
                        try
                        {
                            // The label splits n_debit into its low 14 bits and its remaining high
                            // bits, with the high part padded to six digits. For example, n_debit
                            // 32771 gives 3-000002.
                            string libelle = string.Format("Correction point sur vente {0}-{1:000000} caisse {2} magasin {3} du {4:d}", maj.n_debit & 16383, maj.n_debit >> 14, maj.caisse, maj.code_magasin, maj.date_vte);
                            fa.PostPoint(ctx, maj.no_carte, maj.n_point, libelle);
                            // After a successful post, fidelite on the line is raised by 1 through
                            // the store's replication queue, so the query above, which requires
                            // fidelite 0, no longer selects it. If the post fails, the update is
                            // skipped and the line is selected again on the next run.
                            Instructions majligne = new Instructions();
                            majligne.Add(new InsUpdateMagic("ligvte", new Field[] { new UField("fidelite", 1, "+", "0") }, maj.no_ligvte.ToString()));
                            ctx.SendToReplicateur(majligne, Constantes.RepPriorities.tour_magasin, Constantes.JobTypes.TESTpresence, new string[] { maj.no_magasin.ToString() }, false);
                        }
                        catch (Exception ex)
                        {
                            erreur.AppendLine(ex.ToString());
                        }
                    }
                }
                // Errors collected in any phase turn the run into an error, with the whole erreur
                // text as its message.
                if (erreur.Length > 0)
                {
                    OutArgs.IsError = true;
                    OutArgs.Message = erreur.ToString();
                }
            }
            catch (Exception ex)
            {
                // An unexpected failure keeps the messages gathered so far and appends the
                // exception to them.
                OutArgs.IsError = true;
                erreur.AppendLine(ex.ToString());
                OutArgs.Message = erreur.ToString();
            }
        }

        /// <summary>
        /// Writes one semicolon-separated line per result row to ctx.Logs, describing a member and
        /// its cards and prefixed with info ('De' or 'Vers' when called from FusionIci). Text
        /// columns have ';' replaced by ',' so the separator stays unambiguous. Per-card values
        /// come back as arrays and are joined with commas by the _build helpers.
        /// </summary>
        private void LogClient(ContexteReplicateur ctx, long no_membre, string info)
        {
            StringBuilder query = new StringBuilder();
            // Null validity dates are replaced by the Npgsql epoch so the array has no nulls, and
            // _builddate turns that value back into %nil%. Only members with at least one card
            // return a row, so a member without cards logs nothing.
            query.AppendFormat("SELECT m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, m.jj1, m.jj2, m.jj3, m.mm1, m.mm2, m.mm3, m.aa1, m.aa2, m.aa3, m.crit1, m.crit2, m.crit3, m.mail, m.motdepasse, m.flag & 1, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, ad.tel1, ad.fax, ad.no_pays, fc.date_create, '', '', '', array_accum(COALESCE(ca.date_validite, '{0}' :: date)), array_accum(ca.date_emit), array_accum(ca.p_rem), array_accum(c.code), array_accum(no_carte), ", NpgsqlDate.Epoch.ToString());
            query.Append(ReadDate());
            query.Append("FROM membre As m ");
            query.Append("LEFT JOIN carte AS ca USING(no_membre) ");
            query.Append("LEFT JOIN familleclient AS fc USING(no_familleclient) ");
            query.Append("LEFT JOIN adresses AS ad USING(no_adresses) ");
            query.Append("LEFT JOIN codecarte AS cc USING(no_carte) ");
            query.Append("LEFT JOIN code AS c USING(no_code) ");
            query.AppendFormat("WHERE m.no_membre is not null and ca.no_carte is not null AND m.no_membre = {0} ", no_membre);
            // The grouping repeats the selected non-aggregate columns and the ReadDate expression,
            // which gives one row per member.
            query.Append("GROUP BY m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, m.jj1, m.jj2, m.jj3, m.mm1, m.mm2, m.mm3, m.aa1, m.aa2, m.aa3, m.mail, m.motdepasse,m.flag & 1, m.crit1, m.crit2, m.crit3, m.mail, m.motdepasse, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, ad.tel1, ad.fax, ad.no_pays, fc.date_create, ");
            query.Append(ReadDate());
            // Makes sure a LogClient folder exists under the zone path. The lines themselves go to
            // ctx.Logs.
            Directory.CreateDirectory(Path.Combine(ctx.RepEnvironment.Daemon.Config.ZonePath, "LogClient"));
            SQLDirectReader SQlclient = new SQLDirectReader(ctx.Pool, query.ToString());
            SQlclient.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    StringBuilder result = new StringBuilder();
                    result.Append(info);
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(0).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(1).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(2).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(3).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(4).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(5));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(6));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(7));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(8));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(9));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(10));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(11));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(12));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(13));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(14));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(15));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(16));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(17));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(18).Replace(';', ','));
                    result.Append(";");
                    // The password column (index 19) is written as a fixed mask instead of its
                    // value.
                    result.Append("***");
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(20));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(21).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(22).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(23).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(24).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(25).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(26).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(27).Replace(';', ','));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(28));
                    result.Append(";");
                    result.Append(StringSQL.FormatSQLDate(SqlDataResult.DataReader.GetDateTime(29)));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(30));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(31));
                    result.Append(";");
                    result.Append(SqlDataResult.DataReader.GetString(32));
                    result.Append(";");
                    // Columns 33 to 37 are per-card arrays, each written as a comma-separated
                    // list.
                    result.Append(_builddate((NpgsqlDate[])SqlDataResult.DataReader.GetValue(33)));
                    result.Append(";");
                    result.Append(_builddate((NpgsqlDate[])SqlDataResult.DataReader.GetValue(34)));
                    result.Append(";");
                    result.Append(_builddecimal((decimal[])SqlDataResult.DataReader.GetValue(35)));
                    result.Append(";");
                    result.Append(_buildstring((string[])SqlDataResult.DataReader.GetValue(36)));
                    result.Append(";");
                    result.Append(_buildlong((long[])SqlDataResult.DataReader.GetValue(37)));
                    result.Append(";");
                    result.Append(StringSQL.FormatSQLDateTime(SqlDataResult.DataReader.GetDateTime(38)));
                    ctx.Logs.Info(result.ToString());
                }
            };
            SQlclient.Execute(ctx.ProgressTraitment);
        }

        /// <summary>
        /// Runs one duplicate query and merges each returned group into a single member. Each group
        /// is an array of member numbers, and both sides of every pair are logged through LogClient
        /// before the merge is sent. A failed merge is recorded in erreur and the next pair is
        /// still tried.
        /// </summary>
        private void FusionIci(ContexteReplicateur contexte, string query)
        {
            FusionClient3 fusion = new FusionClient3();
            // A log scope named 'Fusion client' wraps all the merges of this call.
            using (contexte.UseLog("Fusion client", true, true, false, false, null))
            {
                SQLDirectReader sqlmagasin = new SQLDirectReader(contexte.Pool, query.ToString());

                sqlmagasin.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    // All rows are read first so the group count is known for the progress total
                    // before any merge begins.
                    List<long[]> listlong = new List<long[]>();
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        long[] tlong = (long[])SqlDataResult.DataReader.GetValue(0);
                        listlong.Add(tlong);
                    }
                    contexte.ProgressTraitment.Stats.ChangeToStep(0, listlong.Count);
                    foreach (var tlong in listlong)
                    {
                        contexte.ProgressTraitment.Stats.CurrentNbMade++;
                        // Merges from the end of the array toward index 0, each element into the
                        // one before it. For [a, b, c], c is merged into b and then b into a, so
                        // all three end up in a. A one-element array does nothing.
                        for (int ifj = tlong.Length - 1; ifj > 0; ifj--)
                        {
                            LogClient(contexte, Convert.ToInt64(tlong[ifj]), "De");
                            LogClient(contexte, Convert.ToInt64(tlong[ifj-1]), "Vers");
                            try
                            {
                                contexte.SendToReplicateur(fusion.FusionUnClient(contexte, Convert.ToInt64(tlong[ifj-1]), Convert.ToInt64(tlong[ifj])), Constantes.RepPriorities.fusionClient, Constantes.JobTypes.TESTpresence, new string[0], false);
                            }
                            catch (Exception exfus)
                            {
                                erreur.AppendLine(exfus.ToString());
                            }
                        }
                    }
                };
                sqlmagasin.Execute(contexte.ProgressTraitment);
            }
        }
        /// <summary>
        /// Joins dates with commas and no trailing separator. An entry whose text equals the
        /// epoch's text becomes %nil%, so the nulls replaced in LogClient show as %nil%. An empty
        /// array gives empty text.
        /// </summary>
        private StringBuilder _builddate(NpgsqlDate[] TDate)
        {
            System.Text.StringBuilder result = new StringBuilder();
            int i = 0;
            foreach (var date in TDate)
            {
                if (i > 0) result.Append(',');

                string tst = date.ToString();
                if (!tst.Equals(NpgsqlDate.Epoch.ToString()))
                {
                    result.Append(StringSQL.FormatSQLDate((DateTime)date));
                }
                else
                {
                    result.Append("%nil%");
                }
                i++;
            }
            return result;
        }
        /// <summary>
        /// Joins the values formatted by FormatSQLDecimal with single commas. An empty array gives
        /// empty text.
        /// </summary>
        private StringBuilder _builddecimal(decimal[] TDecimal)
        {
            System.Text.StringBuilder result = new StringBuilder();
            int i = 0;
            foreach (var value in TDecimal)
            {
                if (i > 0) result.Append(',');
                result.Append(StringSQL.FormatSQLDecimal(Convert.ToDecimal(value)));
                i++;
            }
            return result;
        }
        /// <summary>
        /// Joins the numbers with commas, with no trailing separator.
        /// </summary>
        private StringBuilder _buildlong(long[] TLong)
        {
            System.Text.StringBuilder result = new StringBuilder();
            int i = 0;
            foreach (var Long in TLong)
            {
                if (i > 0) result.Append(',');
                result.Append(Convert.ToInt64(Long).ToString());
                i++;
            }
            return result;
        }
        /// <summary>
        /// Joins the strings with commas as they are, without escaping commas inside them.
        /// </summary>
        private StringBuilder _buildstring(string[] TString)
        {
            System.Text.StringBuilder result = new StringBuilder();
            int i = 0;
            foreach (var stgx in TString)
            {
                if (i > 0) result.Append(',');
                result.Append(stgx);
                i++;
            }
            return result;
        }

        /// <summary>
        /// Returns the first card of the member that has a code equal to card_number, or a type
        /// equal to no_type_carte, provided the card has at least one code. A card with no codes is
        /// never returned. When nothing matches, a new TCarte is returned, and the caller treats it
        /// as a new card because its No_Interne is empty.
        /// </summary>
        private TCarte RechercheCarte(TMembre tMembre, string card_number, string no_type_carte)
        {
            foreach (TCarte carte in tMembre.Cartes)
            {
                foreach (TCodeCarte codeCarte in carte.CodeCartes)
                {
                    if (codeCarte.Code.Code == card_number || carte.No_TypeCarte == no_type_carte)
                    {
                        return carte;
                    }
                }
            }
            return new TCarte();
        }

        /// <summary>
        /// Maps a remote card title to a local card-type number through _TypeCartes, matching on
        /// trimmed lowercase text. Titles that are not found get the fallback number.
        /// </summary>
        private string RetourTypeCarte(string titre)
        {
            if (_TypeCartes.ContainsKey(titre.Trim().ToLower()))
            {
                return _TypeCartes[titre.Trim().ToLower()].No_Interne;
            }
            else
            {
                return "16384";
            }
        }

        /// <summary>
        /// Deletes everything inside a directory, depth first: each subdirectory is emptied by a
        /// recursive call before it is itself deleted. Child paths are built with a backslash after
        /// trailing separators are trimmed. The directory itself remains.
        /// </summary>
        private void DeleteDossier(string chemindetravail)
        {
            DirectoryInfo dossier = new DirectoryInfo(chemindetravail);
            foreach (FileSystemInfo fsi_tab in dossier.GetFileSystemInfos())
            {
                if ((fsi_tab.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    DeleteDossier(chemindetravail.TrimEnd('\\', '/') + "\\" + fsi_tab.Name);
                }
                fsi_tab.Delete();
            }
        }
        /// <summary>
        /// Cuts text to the column's Taille. For example, Taille 5 turns 'Dupontel' into 'Dupon'
        /// and leaves 'Li' unchanged. A null input throws, which is why Run replaces null remote
        /// fields first.
        /// </summary>
        protected string ALaBonneTaille(string Donnne, DescriptionChamp DChamp)
        {
            return Donnne.Substring(0, Math.Min(Convert.ToInt32(DChamp.Taille), Donnne.Length));
        }

        /// <summary>
        /// Builds an SQL fragment giving the latest t_lastmaj across the member, its addresses, its
        /// cards and its family. It refers to the alias m, so the outer query must name membre as
        /// m. MAX ignores nulls, and a member with no dated row gives null.
        /// </summary>
        public static StringBuilder ReadDate()
        {
            StringBuilder result = new StringBuilder();
            result.Append("(SELECT MAX(datemodif.t_lastmaj) ");
            result.Append("FROM ");
            result.Append("(");
            result.Append("SELECT t_lastmaj FROM membre WHERE no_membre = m.no_membre ");
            result.Append("UNION ");
            result.Append("SELECT t_lastmaj FROM adresses WHERE no_membre = m.no_membre ");
            result.Append("UNION ");
            result.Append("SELECT t_lastmaj FROM carte WHERE no_membre = m.no_membre ");
            result.Append("UNION ");
            result.Append("SELECT t_lastmaj FROM familleclient WHERE no_familleclient  = m.no_familleclient ");
            result.Append(") As datemodif ) ");
            return result;
        }

        /// <summary>
        /// Error text shared by Run, FusionIci and every per-customer handler. Run copies it into
        /// OutArgs.Message at the end.
        /// </summary>
        StringBuilder erreur = new StringBuilder("");
        /// <summary>
        /// Maps lowercase card-type label pieces to their types. Run fills it before the import,
        /// and RetourTypeCarte reads it.
        /// </summary>
        Dictionary<string, TTypeCarte> _TypeCartes = new Dictionary<string, TTypeCarte>();

        /// <summary>
        /// One sale line whose points are to be posted: its card, line, store and till numbers, its
        /// points, n_debit and the sale date.
        /// </summary>
        public class DonneeMAj
        {
            public long no_carte;
            public long no_ligvte;
            public int n_point;
            public long no_magasin;
            public long n_debit;
            public int caisse;
            public DateTime date_vte;
            public int code_magasin;
        }

        /// <summary>
        /// A store and till pair read from quarantined si_site rows, used to hold back recent
        /// sales.
        /// </summary>
        private class site
        {
            public long no_magasin;
            public int caisse;
        }
    }
}
