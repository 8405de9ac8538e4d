/*
 * Generates invoices automatically from sale lines (ligvte) and store movements (mvtmagasin) that
 * are not yet on a non-cancelled invoice. AutoCreateAllFactures reads user parameters for three
 * flows (detail, internal and wholesale) and computes each billing window with
 * GetDatesWithIntervaleFacturation. It passes each window to AutoCreateFactDebits or
 * AutoCreateFactTra, which run one SQL query and bucket the row numbers into dictionaries keyed by
 * (receiver, issuer). One MetierFacture is then built per key through AddLigVte or AddMvtMagasin,
 * and it is saved only if at least one row was accepted. Each created invoice comes back as a
 * "year-low-high" code string, and the results are logged through the replicator. Helpers also
 * build invoices from argument objects and list unprinted invoices with their recipient country
 * and mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepGestionBase;
using RepMetier;
using RepCommon;
using RepCommon.Constantes;
using logger;
using LoadResources;
using System.ComponentModel;
using RepGestionSQL;
using norteRo.Metier.Mouvement;
using TemplateObjet;
using TemplateObjet.API;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using CustomReports;
using ManagedReports.Elements;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierFacture
    {
        /// <summary>
        /// Informations necessaires à la génération des facture de vente détaillé.
        /// </summary>
        public class SaisieFactureArgsDet
        {
            /// <summary>
            /// Constructeur par défaut
            /// </summary>
            public SaisieFactureArgsDet()
            {
            }

            /// <summary>
            /// Constructeur par paramètres.
            /// </summary>
            /// <param name="TypeFact">Définit le type de facture à émettre.</param>
            /// <param name="ModeMembre">Définit le mode de facturation.</param>
            /// <param name="NoEmet">Le numéro de l'emetteur de la facture.</param>
            /// <param name="NoRecept">Le destinataire de la facture.</param>
            /// <param name="NosLigVte">Les lignes de ventes qui doivent être facturées.</param>
            public SaisieFactureArgsDet(MetierFacture.TypeRecepteurFacture TypeFact, ModeFacturationMembre ModeMembre, long NoEmet, long NoRecept, params string[] NosLigVte)
            {
                // The params array is kept as passed. A call with no trailing line numbers yields
                // an empty array, the same as the field's default, and the invoice then has no
                // line to add.
                Type = TypeFact;
                this.ModeMembre = ModeMembre;
                this.NoEmet = NoEmet;
                this.NoRecept = NoRecept;
                Nos = NosLigVte;
            }

            /// <summary>
            /// Le type de facture à émettre.
            /// </summary>
            public TypeRecepteurFacture Type;

            /// <summary>
            /// Le mode de l'entité émettrice de la facture.
            /// </summary>
            public ModeFacturationMembre ModeMembre;

            /// <summary>
            /// Le numéro de l'emetteur.
            /// </summary>
            public long NoEmet;

            /// <summary>
            /// Le numéro du destinataire de la facture.
            /// </summary>
            public long NoRecept;

            /// <summary>
            /// les numéros de lignes de ventes à facturer.
            /// </summary>
            public string[] Nos = new string[0];
        }

        /// <summary>
        /// Informations nécessaires à la création d'une facture de vente en gros / interne.
        /// </summary>
        public class SaisieFactureArgsTra
        {
            /// <summary>
            /// Constructeur par défaut.
            /// </summary>
            public SaisieFactureArgsTra()
            {
            }

            /// <summary>
            /// Constructeur par paramètres
            /// </summary>
            /// <param name="TypeFact">Définit le type de la facture (Client / Famille / magasin / société)</param>
            /// <param name="ModeTra">Le mode du magasin émettrice de la facture.</param>
            /// <param name="NoEmet">Le numéro de l'entité emettrice de la facture (société)</param>
            /// <param name="NoRecept">Le numéro de l'entité réceptrice de la facture (clients/magasin/famille)</param>
            /// <param name="NosMvtMag">Les numéros des mouvements d'exports.</param>
            public SaisieFactureArgsTra(MetierFacture.TypeRecepteurFacture TypeFact, ModeFacturationTra ModeTra, long NoEmet, long NoRecept, params string[] NosMvtMag)
            {
                // The numbers are kept as strings. GenerateFacturesTra parses each one with
                // long.Parse, so any non-numeric entry throws a FormatException there.
                Type = TypeFact;
                this.ModeTra = ModeTra;
                this.NoEmet = NoEmet;
                this.NoRecept = NoRecept;
                Nos = NosMvtMag;
            }

            /// <summary>
            /// Le type d'entité réceptrice de la facture.
            /// </summary>
            public TypeRecepteurFacture Type;

            /// <summary>
            /// Le mode de l'entité émettrice
            /// </summary>
            public ModeFacturationTra ModeTra;

            /// <summary>
            /// le numéro de l'entité émettrice de la facture
            /// </summary>
            public long NoEmet;

            /// <summary>
            /// Le numéro de l'entité réceptrice.
            /// </summary>
            public long NoRecept;

            /// <summary>
            /// Les mouvements magasin d'exports concernés.
            /// </summary>
            public string[] Nos = new string[0];
        }

        /// <summary>
        /// Liste des modes de facturations possibles d'après les tables de tra.
        /// </summary>
        public enum ModeFacturationTra
        {
            /// <summary>
            /// Facturation de société à société (ceci nécessite deux transferts distincts).
            /// </summary>
            [Description("Facturation inter-sociétés")]
            Societe,

            /// <summary>
            /// Facturation de magasin à magasin (l'utilisation directe de la réception et émission est autorisée).
            /// </summary>
            [Description("Facturation inter-magasins")]
            Magasin,
        }

        /// <summary>
        /// Liste des modes de facturations possibles d'après les tables de mvtent.
        /// </summary>
        public enum ModeFacturationMembre
        {
            /// <summary>
            /// Facturation depuis la société.
            /// </summary>
            [Description("Facturation depuis les sociétés")]
            Societe,

            /// <summary>
            /// Facturation depuis les magasins.
            /// </summary>
            [Description("Facturation depuis les magasins")]
            Magasin,
        }

        /// <summary>
        /// Intervale de facturation possible.
        /// </summary>
        public enum IntervaleFacturation
        {
            /// <summary>
            /// Fait la facturation tous les jours
            /// </summary>
            [Description("Journalière")]
            Journaliere,

            /// <summary>
            /// Faire la facturation toutes les semaines.
            /// </summary>
            [Description("Hebdomadaire")]
            Hebdomadaire,

            /// <summary>
            /// Faire la facturation tous les mois.
            /// </summary>
            [Description("Mensuelle")]
            Mensuelle,
        }

        /// <summary>
        /// Génère automatiquement les factures de ventes au détail, internes et en gros selon les paramètres utilisateur,
        /// et trace les factures créées dans le journal applicatif.
        /// </summary>
        /// <param name="Contexte">Le contexte du métier.</param>
        public static void AutoCreateAllFactures(ContexteMetier Contexte)
        {
            // These three lists only gather invoice identifiers. They are used at the end to
            // decide whether to write the application log and what to put in it.
            List<string> factDetail = new List<string>();
            // Every window below is computed from this single midnight value, so all calls in one
            // run share the same reference day.
            DateTime today = DateTime.Today;

            // Each flow is gated by its own boolean user parameter. A disabled flow leaves its
            // list empty and reads none of its other parameters.
            if (Contexte.UserParam.GetBool("AutoFactDebit"))
            {
                // GetValue returns an object that is unboxed straight into the enum. The stored
                // value must therefore be the boxed enum or an int, or the cast throws.
                IntervaleFacturation interval = (IntervaleFacturation)Contexte.UserParam.GetValue("FactDebitInterval");
                int delay = Contexte.UserParam.GetInt32("FactDebitDelay");
                bool onlyCredit = Contexte.UserParam.GetBool("FactDebitOnlyCredit");
                ModeFacturationMembre mode = (ModeFacturationMembre)Contexte.UserParam.GetValue("FactCliMode");
                DayOfWeek weekStart = (DayOfWeek)Contexte.UserParam.GetValue("FactDebitWeekStart");
                int monthStart = Contexte.UserParam.GetInt32("FactDebitMonthStart");

                // Item1 is the window start and Item2 its last second. AutoCreateFactDebits
                // returns nothing when that end is still in the future.
                Tuple<DateTime, DateTime> dates = GetDatesWithIntervaleFacturation(interval, today, weekStart, monthStart);
                factDetail.AddRange(AutoCreateFactDebits(Contexte, dates.Item1, dates.Item2, onlyCredit, mode, delay));
                // For a daily interval the 59 previous days are also processed (i from 1 to 59),
                // so days skipped by earlier runs are caught up. Sale lines already on a
                // non-cancelled invoice are rejected by AddLigVte, so rerunning a window creates
                // no second invoice for them.
                if (interval == IntervaleFacturation.Journaliere)
                {
                    for (int i = 1; i < 60; i++)
                    {
                        // GetDatesWithIntervaleFacturation with a daily interval returns the day
                        // before its reference date. today minus i therefore covers the day i+1
                        // days back.
                        dates = GetDatesWithIntervaleFacturation(interval, today.AddDays(-i), weekStart, monthStart);
                        factDetail.AddRange(AutoCreateFactDebits(Contexte, dates.Item1, dates.Item2, onlyCredit, mode, delay));
                    }
                }
                Contexte.Logs.Debug("Création de {0} factures de ventes au détail", factDetail.Count);
            }

            List<string> factInterne = new List<string>();
            // The internal flow runs if either flag is set. Both flags are passed on, and
            // AutoCreateFactTra uses them to pick which VenteClient movements qualify.
            bool autoFactTraNoCoef = Contexte.UserParam.GetBool("AutoFactTraNoCoef");
            bool autoFactVteInt = Contexte.UserParam.GetBool("AutoFactTra");
            if (autoFactVteInt || autoFactTraNoCoef)
            {
                IntervaleFacturation interval = (IntervaleFacturation)Contexte.UserParam.GetValue("FactTraInterval");
                ModeFacturationTra mode = (ModeFacturationTra)Contexte.UserParam.GetValue("FactTraMode");
                DayOfWeek weekStart = (DayOfWeek)Contexte.UserParam.GetValue("FactTraWeekStart");
                int monthStart = Contexte.UserParam.GetInt32("FactTraMonthStart");
                int delay = Contexte.UserParam.GetInt32("FactTraDelay");

                Tuple<DateTime, DateTime> dates = GetDatesWithIntervaleFacturation(interval, today, weekStart, monthStart);
                // Membre = false selects billing between stores or companies, with the receiver
                // taken from the linked store.
                factInterne.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, mode, delay, false, autoFactVteInt, autoFactTraNoCoef));
                if (interval == IntervaleFacturation.Journaliere)
                {
                    for (int i = 1; i < 60; i++)
                    {
                        dates = GetDatesWithIntervaleFacturation(interval, today.AddDays(-i), weekStart, monthStart);
                        factInterne.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, mode, delay, false, autoFactVteInt, autoFactTraNoCoef));
                    }
                }
                Contexte.Logs.Debug("Création de {0} factures de ventes internes", factInterne.Count);
            }

            List<string> factGros = new List<string>();
            // The wholesale flow bills members (Membre = true). The two internal flags are passed
            // as false because the member query ignores them.
            if (Contexte.UserParam.GetBool("AutoFactTraMembre"))
            {
                IntervaleFacturation interval = (IntervaleFacturation)Contexte.UserParam.GetValue("FactTraMembreInterval");
                ModeFacturationTra mode = (ModeFacturationTra)Contexte.UserParam.GetValue("FactTraMembreMode");
                int delay = Contexte.UserParam.GetInt32("FactTraMembreDelay");
                DayOfWeek weekStart = (DayOfWeek)Contexte.UserParam.GetValue("FactTraMembreWeekStart");
                int monthStart = Contexte.UserParam.GetInt32("FactTraMembreMonthStart");

                // This overload uses DateTime.Now, but only its date part is kept, so the window
                // equals the one computed from today.
                Tuple<DateTime, DateTime> dates = GetDatesWithIntervaleFacturation(interval, weekStart, monthStart);
                factGros.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, mode, delay, true, false, false));
                if (interval == IntervaleFacturation.Journaliere)
                {
                    for (int i = 1; i < 60; i++)
                    {
                        dates = GetDatesWithIntervaleFacturation(interval, DateTime.Today.AddDays(-i), weekStart, monthStart);
                        factGros.AddRange(AutoCreateFactTra(Contexte, dates.Item1, dates.Item2, mode, delay, true, false, false));
                    }
                }
                Contexte.Logs.Debug("Création de {0} factures de ventes en gros", factGros.Count);
            }

            // The application log is written only when at least one invoice was created in any
            // flow.
            if (factDetail.Count > 0 || factInterne.Count > 0 || factGros.Count > 0)
            {
                // One LogWriter gets one entry per non-empty flow, listing the identifiers through
                // GenerationINCote. The resulting instructions are sent to the replicator with
                // AutreSQL priority rather than run on the pool.
                LogWriter log = new LogWriter(LoadPack.Translate("Génération automatique de factures"), TypeLogApplicatif.Facturation, Contexte.Pool.BaseSchema);
                if (factDetail.Count > 0)
                    log.Add(LoadPack.StringFormat("Création de {0} factures de ventes au détail : {1}", factDetail.Count, StringSQL.GenerationINCote(factDetail)));
                if (factInterne.Count > 0)
                    log.Add(LoadPack.StringFormat("Création de {0} factures de ventes internes : {1}", factInterne.Count, StringSQL.GenerationINCote(factInterne)));
                if (factGros.Count > 0)
                    log.Add(LoadPack.StringFormat("Création de {0} factures de ventes en gros : {1}", factGros.Count, StringSQL.GenerationINCote(factGros)));
                Contexte.SendToReplicateur(log.InstructionsWrite(), RepPriorities.AutreSQL);
            }
        }

        /// <summary>
        /// Retourne la liste des factures générées.
        /// </summary>
        /// <param name="Contexte">Le contexte du métier.</param>
        /// <param name="Debut">La date de début de traitement.</param>
        /// <param name="Fin">La date de fin de traitement.</param>
        /// <param name="OnlyCredit">Indique s'il faut ne retenir que les débits réglés à crédit.</param>
        /// <param name="Mode">Le mode de facturation des membres.</param>
        /// <param name="PaymentDelay">Le délai de paiement en jours.</param>
        /// <returns>La liste des factures crées : annee-codefacture</returns>
        public static List<string> AutoCreateFactDebits(ContexteMetier Contexte, DateTime Debut, DateTime Fin, bool OnlyCredit, ModeFacturationMembre Mode, int PaymentDelay)
        {
            // NowDate is read once. It serves both for the future-window test and as the base of
            // member due dates.
            DateTime NowDate = DateTime.Now;
            // Only closed periods are billed. For example, a monthly window whose end is tomorrow
            // at 23:59:59 returns an empty list without querying.
            if (Fin > NowDate)
                return new List<string>();

            // Lines are grouped per (family or member, issuer) pair, where the issuer is a store
            // or a company depending on Mode. One invoice is built per key, so a family buying
            // from two issuers gets two invoices.
            Dictionary<Tuple<long, long>, List<long>> debitsForFamille = new Dictionary<Tuple<long, long>, List<long>>();
            Dictionary<Tuple<long, long>, List<long>> debitsForMembre = new Dictionary<Tuple<long, long>, List<long>>();

            StringBuilder builder = new StringBuilder();
            // The column order is fixed because the reader below reads by index. The columns are:
            // 0 no_ligvte, 1 no_membre, 2 no_familleclient, 3 the boolean f.flag > 0, and 4 the
            // issuer number.
            builder.Append("SELECT l.no_ligvte, me.no_membre, me.no_familleclient, f.flag > 0, ");
            if (Mode == ModeFacturationMembre.Magasin)
                builder.Append("e.no_magasin ");
            else
                builder.Append("mag.no_societe ");
            builder.Append("FROM entvte AS e LEFT JOIN ligvte AS l ON (l.no_entvte = e.no_entvte) LEFT JOIN carte AS c ON (l.no_carte = c.no_carte) ");
            builder.Append("LEFT JOIN detvte AS d ON (l.no_ligvte = d.no_ligvte)");
            // magasin is joined only in company mode, because only that mode selects
            // mag.no_societe.
            if (Mode == ModeFacturationMembre.Societe)
                builder.Append("LEFT JOIN magasin AS mag ON (e.no_magasin = mag.no_magasin) ");
            builder.Append("LEFT JOIN membre AS me ON (c.no_membre = me.no_membre) LEFT JOIN familleclient AS f ON (me.no_familleclient = f.no_familleclient) ");
            // With OnlyCredit, the payment modes and settlements of each line are joined so that
            // the settlement flags can be tested below.
            if (OnlyCredit)
                builder.Append("LEFT JOIN modreg AS m ON (l.no_ligvte = m.no_ligvte) LEFT JOIN reglement AS r ON (m.no_reglement = r.no_reglement)");
            // Both ends of the window are inclusive, on the sale header date.
            builder.AppendFormat(" WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(Debut), StringSQL.FormatSQLDate(Fin));
            // Only lines with a card (and so with a member), maj = 2 and without the bit of value
            // 4 in l.flag are kept.
            builder.AppendFormat("AND c.no_carte IS NOT NULL AND l.maj = 2 AND l.flag & {0} != {0} ", 4);
            // With OnlyCredit, a settlement must have both the RgltAchat and TypeCash bits set in
            // r.flag.
            if (OnlyCredit)
                builder.AppendFormat("AND r.flag & {0} = {0} AND r.flag & {1} = {1} ", (int)ReglementType.RgltAchat, (int)ReglementType.TypeCash);
            // Grouping gives one row per sale line despite the detail and payment joins. HAVING
            // drops lines without any detvte, and with OnlyCredit it also drops lines without a
            // modreg.
            builder.Append("GROUP BY l.no_ligvte, me.no_membre, me.no_familleclient, f.flag > 0");
            if (Mode == ModeFacturationMembre.Magasin)
                builder.Append(", e.no_magasin ");
            else
                builder.Append(", mag.no_societe ");
            if (OnlyCredit)
            {
                builder.AppendFormat("HAVING COUNT(m.no_modreg) > 0 AND COUNT(d.no_detvte) > 0", new object[0]);
            }
            else
                builder.AppendFormat("HAVING COUNT(d.no_detvte) > 0", new object[0]);

            SQLDirectReader reader = new SQLDirectReader(Contexte.Pool, builder.ToString());
            // The handler loops over every row and fills the two dictionaries. The loops further
            // down read them only after Execute returns.
            reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                while (SqlDataResult.DataReader.Read())
                {
                    // True sends the line to its family's invoice. False sends it to an invoice
                    // for the card's member.
                    bool isFromFamille = SqlDataResult.DataReader.GetBoolean(3);
                    long nolig = SqlDataResult.DataReader.GetInt64(0);
                    // Despite its name, this holds a store number in Magasin mode, because column
                    // 4 is e.no_magasin then.
                    long societe = SqlDataResult.DataReader.GetInt64(4);

                    if (isFromFamille)
                    {
                        Tuple<long, long> famille = new Tuple<long, long>(SqlDataResult.DataReader.GetInt64(2), societe);
                        if (debitsForFamille.ContainsKey(famille))
                            debitsForFamille[famille].Add(nolig);
                        else
                        {
                            List<long> nos = new List<long>();
                            nos.Add(nolig);
                            debitsForFamille.Add(famille, nos);
                        }
                    }
                    else
                    {
                        Tuple<long, long> membre = new Tuple<long, long>(SqlDataResult.DataReader.GetInt64(1), societe);
                        if (debitsForMembre.ContainsKey(membre))
                            debitsForMembre[membre].Add(nolig);
                        else
                        {
                            List<long> nos = new List<long>();
                            nos.Add(nolig);
                            debitsForMembre.Add(membre, nos);
                        }
                    }
                }
            };
            // Execute runs the query and the handler above. Nothing is created if no row matches.
            reader.Execute(Contexte.ProgressTraitment);

            List<string> ret = new List<string>();
            foreach (KeyValuePair<Tuple<long, long>, List<long>> Clubs in debitsForFamille)
            {
                bool needSave = false;
                MetierFacture Facture = new MetierFacture();
                // This setter nulls the other receiver columns and sets the receiver type to
                // Famille. The issuer setter next clears only the other issuer column.
                Facture.SetFactureNoFamilleClient(Clubs.Key.Item1);
                if (Mode == ModeFacturationMembre.Magasin)
                    Facture.SetFactureNoMagasinE(Clubs.Key.Item2);
                else
                    Facture.SetFactureNoSocieteE(Clubs.Key.Item2);

                // AddLigVte returns null for a line already on another non-cancelled invoice. It
                // throws for a line it finds incompatible, and that exception is not caught in
                // this method.
                foreach (long no_lig in Clubs.Value)
                {
                    if (Facture.AddLigVte(Contexte, no_lig) != null)
                        needSave = true;
                }

                // A group whose lines were all rejected creates nothing, which keeps reruns over
                // the same window idempotent.
                if (needSave)
                {
                    // Family invoices fall due PaymentDelay days after the window end, with the
                    // time dropped by the setter. For example, Fin = day D at 23:59:59 with a
                    // delay of 30 gives D+30. Member invoices below count from NowDate instead.
                    Facture.SetFactureDateExigibilite(Fin.AddDays(PaymentDelay));
                    // Only family invoices get the FactDebitNote text. SetFactureNote trims it,
                    // and it throws if the parameter returns null.
                    Facture.SetFactureNote(Contexte.UserParam.GetString("FactDebitNote"));
                    Facture.Sauvegarde(Contexte);
                    // The identifier uses the creation year, then codefacture & 16383 (its low 14
                    // bits, padded to 4 digits), then codefacture >> 14 (padded to 6 digits). For
                    // codefacture 49177 = 3×16384 + 25 this gives year-0025-000003. codefacture is
                    // read after Sauvegarde.
                    ret.Add(string.Format("{0}-{1:0000}-{2:000000}", Facture.GetFactureDateCreation().Year, Facture.GetFactureCodeFacture() & 16383, Facture.GetFactureCodeFacture() >> 14));
                }
            }

            foreach (KeyValuePair<Tuple<long, long>, List<long>> Membres in debitsForMembre)
            {
                bool needSave = false;
                MetierFacture Facture = new MetierFacture();
                Facture.SetFactureNoMembre(Membres.Key.Item1);
                if (Mode == ModeFacturationMembre.Magasin)
                    Facture.SetFactureNoMagasinE(Membres.Key.Item2);
                else
                    Facture.SetFactureNoSocieteE(Membres.Key.Item2);

                foreach (long no_lig in Membres.Value)
                {
                    if (Facture.AddLigVte(Contexte, no_lig) != null)
                        needSave = true;
                }

                if (needSave)
                {
                    Facture.SetFactureDateExigibilite(NowDate.AddDays(PaymentDelay));
                    Facture.Sauvegarde(Contexte);
                    ret.Add(string.Format("{0}-{1:0000}-{2:000000}", Facture.GetFactureDateCreation().Year, Facture.GetFactureCodeFacture() & 16383, Facture.GetFactureCodeFacture() >> 14));
                }
            }
            return ret;
        }

        /// <summary>
        /// Bills sent, non-cancelled store movements dated in [Debut, Fin] that are not linked to
        /// any non-cancelled invoice. It splits them into two groups per (receiver, issuer) pair
        /// and hands both to CreateFacture. Membre selects member (wholesale) billing rather than
        /// store or company billing, and the two flags select which VenteClient movements qualify.
        /// </summary>
        public static List<string> AutoCreateFactTra(ContexteMetier Contexte, DateTime Debut, DateTime Fin, ModeFacturationTra Mode, int PaymentDelay, bool Membre, bool AutoFactVteInt, bool AutoFactTraNoCoef)
        {
            // With no flow requested there is nothing to select, so an empty list is returned
            // before any query.
            if (!Membre && !AutoFactTraNoCoef && !AutoFactVteInt)
                return new List<string>();

            DateTime NowDate = DateTime.Now;
            if (Fin > NowDate)
                return new List<string>();

            Dictionary<Tuple<long, long>, List<long>> traForEntityFacture = new Dictionary<Tuple<long, long>, List<long>>();
            Dictionary<Tuple<long, long>, List<long>> traForEntityAvoir = new Dictionary<Tuple<long, long>, List<long>>();

            StringBuilder builder = new StringBuilder();
            // Column 0 is the receiver and column 1 the issuer, as CreateFacture expects. In
            // company mode mag is the company of the linked store (receiver) and mage that of the
            // movement's store (issuer). In store mode these are no_magasinlien and no_magasin
            // directly.
            if (Membre == false)
            {
                if (Mode == ModeFacturationTra.Societe)
                    builder.AppendFormat("SELECT mag.no_societe, mage.no_societe ", MetierMvt.TypeUniversalMvt.EmissionRet);
                else
                    builder.AppendFormat("SELECT m.no_magasinlien, m.no_magasin ", MetierMvt.TypeUniversalMvt.EmissionRet);
            }
            else
            {
                if (Mode == ModeFacturationTra.Societe)
                    builder.Append("SELECT me.no_membre, mag.no_societe");
                else
                    builder.Append("SELECT me.no_membre, m.no_magasin");

            }
            // Columns 2 to 4 are the movement number, its soustype (read as the type in the
            // handler) and typeent.
            builder.Append(", m.no_mvtmagasin, m.soustype, m.typeent  ");

            builder.Append("FROM mvtmagasin AS m ");
            if (Membre)
            {
                // For members, the buyer comes from the movement's mvtent. That column is null
                // when the movement has no mvtent.
                builder.Append("LEFT JOIN mvtent AS me ON (m.no_mvtent = me.no_mvtent) ");
                if (Mode == ModeFacturationTra.Societe)
                    builder.Append("LEFT JOIN magasin AS mag ON (m.no_magasin = mag.no_magasin) ");
            }
            else
            {
                if (Mode == ModeFacturationTra.Societe)
                {
                    builder.Append("LEFT JOIN magasin AS mag ON (m.no_magasinlien = mag.no_magasin) ");
                    builder.Append("LEFT JOIN magasin AS mage ON (m.no_magasin = mage.no_magasin) ");
                }
            }
            // These joins let the WHERE clause keep movements never invoiced, or invoiced only on
            // cancelled invoices.
            builder.Append(" LEFT JOIN mvtmagasinfacture AS mmf ON(mmf.no_mvtmagasin = m.no_mvtmagasin) LEFT JOIN facture AS f ON(mmf.no_facture = f.no_facture) ");
            // datevaleur is inclusive at both ends. The movement must be sent (OpMaj.Envoyee) and
            // not cancelled.
            builder.AppendFormat("WHERE datevaleur >= '{0}' AND datevaleur <= '{1}' AND maj = {2} AND annulation = false ", StringSQL.FormatSQLDate(Debut), StringSQL.FormatSQLDate(Fin), (int)OpMaj.Envoyee);
            if (Membre)
            {
                // Members are billed only for EmissionStock movements. A movement whose soustype
                // low byte is FF is kept only when the correlated subquery count equals exactly 1.
                builder.AppendFormat("AND typeent = {0} ", (int)MetierMvt.TypeRealMvt.EmissionStock);
                builder.Append("AND (mmf.no_mvtmagasin is null or f.t_annulation = true) AND ((soustype & x'FF'::integer) <> x'FF'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) FROM mvtmagasinlien AS maglien LEFT JOIN mvtmagasin AS m1  ON (m1.no_mvtmagasin = maglien.no_mvtmagasinvers and m.annulation) LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m.no_mvtmagasin) LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) WHERE m.no_mvtmagasin = maglien.no_mvtmagasinref and facture.t_annulation = false) = 1))");
            }
            else if (AutoFactVteInt & AutoFactTraNoCoef)
            {
                // With both flags, VenteClient movements qualify except those whose soustype is
                // exactly EmissionRet|EstVirInterne. Movements whose soustype is exactly
                // EmissionRet|ReceptionRet|EstVirInterne also qualify.
                builder.AppendFormat(" AND (mmf.no_mvtmagasin is null or f.t_annulation = true) AND ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND ((soustype & x'FF'::integer) <> x'FF'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) FROM mvtmagasinlien AS maglien LEFT JOIN mvtmagasin AS m1 ON (m1.no_mvtmagasin = maglien.no_mvtmagasinref and m1.annulation) LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m1.no_mvtmagasin) LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) WHERE m.no_mvtmagasin = maglien.no_mvtmagasinvers and facture.t_annulation = false) = 1))",
                    (int)MetierMvt.TypeRealMvt.VenteClient,
                    (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.EstVirInterne),
                    (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.ReceptionRet | MetierMvt.TypeUniversalMvt.EstVirInterne));
            }
            else if (AutoFactTraNoCoef)
            {
                // With only AutoFactTraNoCoef, VenteClient movements must have the bit x'1000'
                // clear in soustype.
                builder.AppendFormat(" AND (mmf.no_mvtmagasin is null or f.t_annulation = true) AND ((m.typeent = {0} and m.soustype <> {1} and (soustype & x'1000'::integer) <> x'1000'::integer) or (m.soustype = {2})) AND ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND ((soustype & x'FF'::integer) <> x'FF'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) FROM mvtmagasinlien AS maglien LEFT JOIN mvtmagasin AS m1 ON (m1.no_mvtmagasin = maglien.no_mvtmagasinref and m1.annulation) LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m1.no_mvtmagasin) LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) WHERE m.no_mvtmagasin = maglien.no_mvtmagasinvers and facture.t_annulation = false) = 1))",
                    (int)MetierMvt.TypeRealMvt.VenteClient,
                    (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.EstVirInterne),
                    (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.ReceptionRet | MetierMvt.TypeUniversalMvt.EstVirInterne));
            }
            else
            {
                // This branch runs only when AutoFactVteInt alone is set, since the guard above
                // excludes the case where no flag is set. It requires the bit x'1000' set, so the
                // two single-flag queries split the VenteClient movements and both flags together
                // take both halves.
                builder.AppendFormat(" AND (mmf.no_mvtmagasin is null or f.t_annulation = true) AND ((m.typeent = {0} and m.soustype <> {1} and (soustype & x'1000'::integer) = x'1000'::integer) or (m.soustype = {2})) AND ((m.typeent = {0} and m.soustype <> {1}) or (m.soustype = {2})) AND ((soustype & x'FF'::integer) <> x'FF'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND (SELECT count(*) FROM mvtmagasinlien AS maglien LEFT JOIN mvtmagasin AS m1 ON (m1.no_mvtmagasin = maglien.no_mvtmagasinref and m1.annulation) LEFT JOIN mvtmagasinfacture ON (mvtmagasinfacture.no_mvtmagasin = m1.no_mvtmagasin) LEFT JOIN facture ON(facture.no_facture = mvtmagasinfacture.no_facture) WHERE m.no_mvtmagasin = maglien.no_mvtmagasinvers and facture.t_annulation = false) = 1))",
                    (int)MetierMvt.TypeRealMvt.VenteClient,
                    (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.EstVirInterne),
                    (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.ReceptionRet | MetierMvt.TypeUniversalMvt.EstVirInterne));
            }

            // The handler reads the columns of the current row directly, with no Read loop. Each
            // call adds one movement to a bucket.
            Contexte.SQLReader(builder.ToString(), delegate(SQLReaderResult SqlDataResult)
            {
                long no_emet = SqlDataResult.DataReader.GetInt64(0);
                long no_recept = SqlDataResult.DataReader.GetInt64(1);
                // Pairs where both entities are the same are skipped; for members, the movements sold to none.
                if (Membre ? !SqlDataResult.DataReader.IsDBNull(0) : no_emet != no_recept)
                {
                    Tuple<long, long> couple = new Tuple<long, long>(no_emet, no_recept);
                    // type is column 3, the soustype. typeent (column 4) is not read here.
                    int type = SqlDataResult.DataReader.GetInt32(3);
                    // Rows whose low byte is 255, or whose soustype is exactly one of the two
                    // EmissionRet|EstVirInterne combinations, go to traForEntityAvoir. Every other
                    // row goes to traForEntityFacture. For example, soustype 0x1FF has low byte
                    // 255 and goes to Avoir.
                    if ((type & 255) == 255 || type == (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.EstVirInterne) || type == (int)(MetierMvt.TypeUniversalMvt.EmissionRet | MetierMvt.TypeUniversalMvt.ReceptionRet | MetierMvt.TypeUniversalMvt.EstVirInterne))
                    {
                        if (traForEntityAvoir.ContainsKey(couple))
                            traForEntityAvoir[couple].Add(SqlDataResult.DataReader.GetInt64(2));
                        else
                        {
                            List<long> Ops = new List<long>();
                            Ops.Add(SqlDataResult.DataReader.GetInt64(2));
                            traForEntityAvoir.Add(couple, Ops);
                        }
                    }
                    else
                    {
                        if (traForEntityFacture.ContainsKey(couple))
                            traForEntityFacture[couple].Add(SqlDataResult.DataReader.GetInt64(2));
                        else
                        {
                            List<long> Ops = new List<long>();
                            Ops.Add(SqlDataResult.DataReader.GetInt64(2));
                            traForEntityFacture.Add(couple, Ops);
                        }
                    }
                }
            });

            // The two groups are invoiced separately, so a pair present in both gets two invoices.
            List<string> ret = new List<string>();
            ret.AddRange(CreateFacture(Contexte, Membre, Mode, NowDate, PaymentDelay, traForEntityFacture));
            ret.AddRange(CreateFacture(Contexte, Membre, Mode, NowDate, PaymentDelay, traForEntityAvoir));
            return ret;
        }

        /// <summary>
        /// Builds one invoice per key, with Item1 as receiver and Item2 as issuer. Mode decides
        /// whether each side is a company or a store, except that a member receiver is always set
        /// through SetFactureNoMembre.
        /// </summary>
        private static List<string> CreateFacture(ContexteMetier Contexte, bool Membre, ModeFacturationTra Mode, DateTime traitmentStart, int PaymentDelay, Dictionary<Tuple<long, long>, List<long>> traForEntity)
        {
            List<string> ret = new List<string>();
            foreach (KeyValuePair<Tuple<long, long>, List<long>> orders in traForEntity)
            {
                MetierFacture Facture = new MetierFacture();
                if (!Membre)
                {
                    if (Mode == ModeFacturationTra.Societe)
                        Facture.SetFactureNoSociete(orders.Key.Item1);
                    else
                        Facture.SetFactureNoMagasin(orders.Key.Item1);
                }
                else
                    Facture.SetFactureNoMembre(orders.Key.Item1);
                if (Mode == ModeFacturationTra.Societe)
                    Facture.SetFactureNoSocieteE(orders.Key.Item2);
                else
                    Facture.SetFactureNoMagasinE(orders.Key.Item2);
                bool facturable = false;
                // AddMvtMagasin returns null for movements already billed, not sent, or of a
                // non-billable type. It throws if the movement row does not exist.
                foreach (long undo in orders.Value)
                {
                    if (Facture.AddMvtMagasin(Contexte, undo) != null)
                        facturable = true;
                }
                if (facturable)
                {
                    // The due date counts from the day this run started, not from the window end.
                    Facture.SetFactureDateExigibilite(traitmentStart.Date.AddDays(PaymentDelay));
                    // The note parameter depends on the flow: FactTraMembreNote for members and
                    // FactTraNote for stores or companies.
                    if (Membre)
                        Facture.SetFactureNote(Contexte.UserParam.GetString("FactTraMembreNote"));
                    else
                        Facture.SetFactureNote(Contexte.UserParam.GetString("FactTraNote"));
                    Facture.Sauvegarde(Contexte);
                    ret.Add(string.Format("{0}-{1:0000}-{2:000000}", Facture.GetFactureDateCreation().Year, Facture.GetFactureCodeFacture() & 16383, Facture.GetFactureCodeFacture() >> 14));
                }
            }

            return ret;
        }

        /// <summary>
        /// Obtien la requette qui permet de récupérer tous les mvtmagasins de type bon d'entrée pour une période donnée.
        /// </summary>
        /// <param name="Debut">La date de début de la facturation.</param>
        /// <param name="Fin">La date de fin de la facturation.</param>
        /// <returns>La chaine de caractère d'une requète SQL : Indique le no_mvtmagasin pour les résultats.</returns>
        public static string RetourSQlMvtBon(DateTime Debut, DateTime Fin, bool Membre, bool AutoFactVteInt, bool AutoFactTraNoCoef)
        {
            // Only builds a query string whose single column is no_mvtmagasin; nothing is executed
            // here. mvtmagasinlien is joined on its vers side, so maglien.no_mvtmagasinref is the
            // movement referenced by this one.
            StringBuilder builder = new StringBuilder();
            builder.Append("SELECT mvtmagasin.no_mvtmagasin ");
            builder.Append("FROM mvtmagasin LEFT JOIN mvtmagasinlien AS maglien ON (maglien.no_mvtmagasinvers = mvtmagasin.no_mvtmagasin) ");
            // The movement must be sent, not cancelled, and have a value date inside the inclusive
            // range.
            builder.AppendFormat("WHERE maj = {0} AND annulation = false ", (int)OpMaj.Envoyee);
            builder.AppendFormat("AND datevaleur >= '{0}' AND datevaleur <= '{1}' ", StringSQL.FormatSQLDate(Debut), StringSQL.FormatSQLDate(Fin));
            if (Membre)
            {
                // For members, only EmissionStock movements without the bit x'2000' qualify. A
                // movement whose soustype low byte is FF also needs its referenced movement in the
                // subquery's list of movements on non-cancelled invoices.
                builder.AppendFormat("AND typeent = {0} AND (soustype & x'2000'::integer) <> x'2000'::integer ", (int)MetierMvt.TypeRealMvt.EmissionStock);
                builder.Append("AND ((soustype & x'FF'::integer) <> x'FF'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) WHERE facture.t_annulation = false)))");
            }
            else if (AutoFactVteInt && AutoFactTraNoCoef)
            {
                // With both flags, VenteClient movements without the bit x'2000' qualify, under
                // the same FF rule as members.
                builder.AppendFormat("AND typeent = {0} AND (soustype & x'2000'::integer) <> x'2000'::integer ", (int)MetierMvt.TypeRealMvt.VenteClient);
                builder.Append("AND ((soustype & x'FF'::integer) <> x'FF'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) WHERE facture.t_annulation = false)))");
            }
            else
            {
                // The single-flag variants split VenteClient movements on the bit x'1000', as
                // AutoCreateFactTra does. NoCoef wants it clear and the other flag wants it set.
                // FF movements with an invoiced reference pass in either case.
                string complement = "";
                if (AutoFactTraNoCoef)
                    complement = string.Format("((soustype & x'1000'::integer) <> x'1000'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) WHERE facture.t_annulation = false))) ");
                else
                    complement = string.Format("((soustype & x'1000'::integer) = x'1000'::integer OR ((soustype & x'FF'::integer) = x'FF'::integer AND maglien.no_mvtmagasinref IS NOT NULL AND maglien.no_mvtmagasinref IN (SELECT no_mvtmagasin FROM facture LEFT JOIN mvtmagasinfacture ON (facture.no_facture = mvtmagasinfacture.no_facture) WHERE facture.t_annulation = false))) ");
                builder.AppendFormat(" AND typeent = {0} AND {1} ", (int)MetierMvt.TypeRealMvt.VenteClient, complement);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Retourne les numéros des factures crées pour les membres à partir des lignes de ventes données.
        /// </summary>
        /// <param name="Contexte">Le context du métier.</param>
        /// <param name="PaymentDelay">Le délai de paiement en jours.</param>
        /// <param name="Tras">Les lignes de ventes par couple membre / entité émettrice.</param>
        /// <param name="Mode">Le mode de l'entité émettrice.</param>
        /// <returns>Les identifiants des factures : annee-codefacture</returns>
        public static List<string> GenerateFacturesMembre(ContexteMetier Contexte, int PaymentDelay, Dictionary<Tuple<long, long>, List<long>> Tras, ModeFacturationTra Mode)
        {
            // Despite its name, the lists hold sale line numbers, which are added through
            // AddLigVte. Each key is (member, issuer), with the issuer interpreted as a store or
            // company according to Mode. The due date counts from now and no note is set.
            List<string> ret = new List<string>();
            foreach (KeyValuePair<Tuple<long, long>, List<long>> orders in Tras)
            {
                MetierFacture Facture = new MetierFacture();
                Facture.SetFactureNoMembre(orders.Key.Item1);
                if (Mode == ModeFacturationTra.Magasin)
                    Facture.SetFactureNoMagasinE(orders.Key.Item2);
                else
                    Facture.SetFactureNoSocieteE(orders.Key.Item2);
                bool facturable = false;
                foreach (long undo in orders.Value)
                {
                    // AddLigVte may throw for an incompatible line. That exception leaves this
                    // method and stops the remaining groups.
                    if (Facture.AddLigVte(Contexte, undo) != null)
                        facturable = true;
                }
                if (facturable)
                {
                    Facture.SetFactureDateExigibilite(DateTime.Now.AddDays(PaymentDelay));
                    Facture.Sauvegarde(Contexte);
                    ret.Add(string.Format("{0}-{1:0000}-{2:000000}", Facture.GetFactureDateCreation().Year, Facture.GetFactureCodeFacture() & 16383, Facture.GetFactureCodeFacture() >> 14));
                }
            }

            return ret;
        }

        /// <summary>
        /// Retourne les numéros des factures crées à partir des mouvements magasin donnés.
        /// </summary>
        /// <param name="Contexte">Le context du métier.</param>
        /// <param name="PaymentDelay">Le délai de paiement en jours.</param>
        /// <param name="Tras">Les informations des factures à créer.</param>
        /// <param name="Mode">Le mode de l'entité émettrice.</param>
        /// <returns>Les identifiants des factures : annee-codefacture</returns>
        public static List<string> GenerateFacturesTra(ContexteMetier Contexte, int PaymentDelay, IEnumerable<SaisieFactureArgsTra> Tras, ModeFacturationTra Mode)
        {
            List<string> ret = new List<string>();
            foreach (SaisieFactureArgsTra orders in Tras)
            {
                MetierFacture Facture = new MetierFacture();
                // For store or company receivers, ModeTra alone decides whether both sides are
                // stores or companies. For example, Type Magasin with ModeTra Societe sets
                // no_societe and no_societee.
                if (orders.Type == TypeRecepteurFacture.Magasin || orders.Type == TypeRecepteurFacture.Societe)
                {
                    if (orders.ModeTra == ModeFacturationTra.Societe)
                    {
                        Facture.SetFactureNoSociete(orders.NoRecept);
                        Facture.SetFactureNoSocieteE(orders.NoEmet);
                    }
                    else
                    {
                        Facture.SetFactureNoMagasin(orders.NoRecept);
                        Facture.SetFactureNoMagasinE(orders.NoEmet);
                    }
                }
                else
                {
                    // Here the issuer is set first. Client bills the member, and any other type
                    // value bills a familleclient.
                    if (orders.ModeTra == ModeFacturationTra.Societe)
                        Facture.SetFactureNoSocieteE(orders.NoEmet);
                    else
                        Facture.SetFactureNoMagasinE(orders.NoEmet);

                    if (orders.Type == TypeRecepteurFacture.Client)
                        Facture.SetFactureNoMembre(orders.NoRecept);
                    else
                        Facture.SetFactureNoFamilleClient(orders.NoRecept);
                }
                bool facturable = false;
                foreach (string undo in orders.Nos)
                {
                    // long.Parse throws on a non-numeric entry, so the invoice being built is
                    // abandoned along with the rest of the list.
                    if (Facture.AddMvtMagasin(Contexte, long.Parse(undo)) != null)
                        facturable = true;
                }
                if (facturable)
                {
                    // The due date counts from today's date, regardless of the movement dates.
                    Facture.SetFactureDateExigibilite(System.DateTime.Now.Date.AddDays(PaymentDelay));
                    Facture.Sauvegarde(Contexte);
                    ret.Add(string.Format("{0}-{1:0000}-{2:000000}", Facture.GetFactureDateCreation().Year, Facture.GetFactureCodeFacture() & 16383, Facture.GetFactureCodeFacture() >> 14));
                }
            }

            return ret;
        }

        /// <summary>
        /// Retourne les dates de début et de fin d'examen des factures d'après l'intervale donnée.
        /// </summary>
        /// <param name="Interval">La prédiode d'intervale de jours.</param>
        /// <param name="DoW">Le jour de la semaine pour les facturations hebdomadaires.</param>
        /// <param name="DayOfMonth">Numéro du jour pour les facturations mensuelles.</param>
        /// <returns>Un tuple : Début-Fin de facturation</returns>
        public static Tuple<DateTime, DateTime> GetDatesWithIntervaleFacturation(IntervaleFacturation Interval, DayOfWeek DoW, int DayOfMonth)
        {
            // Uses the current time as reference. Only its date is kept by the overload below.
            return GetDatesWithIntervaleFacturation(Interval, DateTime.Now, DoW, DayOfMonth);
        }

        /// <summary>
        /// Retourne les dates de début et de fin d'examen des factures d'après l'intervale donnée.
        /// </summary>
        /// <param name="Interval">La prédiode d'intervale de jours.</param>
        /// <param name="DoW">Le jour de la semaine pour les facturations hebdomadaires.</param>
        /// <param name="DayOfMonth">Numéro du jour pour les facturations mensuelles.</param>
        /// <returns>Un tuple : Début-Fin de facturation</returns>
        public static Tuple<DateTime, DateTime> GetDatesWithIntervaleFacturation(IntervaleFacturation Interval, DateTime PeriodEnd, DayOfWeek DoW, int DayOfMonth)
        {
            // End is midnight of the reference day, and the returned end is always one second
            // before a midnight.
            DateTime End = PeriodEnd.Date;
            DateTime Start = new DateTime();

            DateTime ret = End;
            switch (Interval)
            {
                case IntervaleFacturation.Hebdomadaire:
                    // The end moves to the day returned by GetPrevDateForDay. Start is seven days
                    // before that day and the end is that day's last second. For example, if that
                    // day is Monday M, the window runs from the Monday before M at 00:00 to M at
                    // 23:59:59.
                    ret = ret.GetPrevDateForDay(DoW);
                    Start = ret.AddDays(-7);
                    ret = ret.AddDays(1);
                    ret = ret.AddSeconds(-1);
                    break;
                case IntervaleFacturation.Journaliere:
                    // A daily window is the day before the reference date. For example, reference
                    // day D at 15:00 gives D-1 00:00 to D-1 23:59:59.
                    ret = ret.AddSeconds(-1);
                    Start = End.AddDays(-1);
                    break;
                case IntervaleFacturation.Mensuelle:
                    // If the chosen day of month has not been reached yet, the end moves to the
                    // day before the current month's start, which is in the previous month.
                    if (DayOfMonth > ret.Day)
                    {
                        ret = ret.FirstDayOfMonth();
                        ret = ret.AddDays(-1);
                    }

                    // The anchor is the month start plus DayOfMonth days, capped at the month
                    // length. For example, DayOfMonth 5 on the 20th gives an anchor on the 6th and
                    // a window from the 6th of the previous month to the 5th at 23:59:59.
                    // DayOfMonth 31 in a 30-day month gives an anchor on the next month's 1st, so
                    // the window ends on the 30th.
                    int lastMonthtDay = System.DateTime.DaysInMonth(ret.Year, ret.Month);

                    if (lastMonthtDay < DayOfMonth)
                    {
                        ret = ret.FirstDayOfMonth();
                        ret = ret.AddDays(lastMonthtDay);
                    }
                    else
                    {
                        ret = ret.FirstDayOfMonth();
                        ret = ret.AddDays(DayOfMonth);
                    }

                    Start = ret.AddMonths(-1);
                    ret = ret.AddSeconds(-1);
                    break;
                default:
                    // Any value outside the three listed intervals throws.
                    throw new NotImplementedException();
            }
            return new Tuple<DateTime, DateTime>(Start, ret);
        }

        /// <summary>
        /// Retourne les infos sur les factures non imprimées.
        /// </summary>
        /// <returns>Les infos sur les factures.</returns>
        public static List<InfosFacture> GetFacturesNotPrintedForType(ContexteMetier Contexte, TypeRecepteurFacture[] WantedTypes, string NoMagasinE, string NoSocieteE)
        {
            // A main query lists the unprinted invoices with their receiver and issuer countries.
            // Four follow-up queries, one per receiver kind, then fill NoPaysCli and MailCli.
            List<InfosFacture> noFacts = new List<InfosFacture>();
            StringBuilder builder = new StringBuilder();
            // The columns are: 0 invoice number, 1 to 4 the family, member, company and store
            // receivers, 5 the issuing company's country, 6 the issuing store's country, and 7 the
            // number of linked movements.
            builder.Append("SELECT f.no_facture, f.no_familleclient, f.no_membre, f.no_societe, f.no_magasin, se.no_pays, me.no_pays, COUNT(mvt.no_mvtmagasin) FROM facture AS f ");
            builder.Append("FULL JOIN societe AS se ON (f.no_societee = se.no_societe) ");
            builder.Append("FULL JOIN magasin AS me ON (me.no_magasin = f.no_magasine) ");
            builder.Append("FULL JOIN mvtmagasinfacture AS mvt ON (mvt.no_facture = f.no_facture) ");
            builder.Append("WHERE f.dateimpression IS NULL ");
            // The issuer filters are converted with Convert.ToInt64, so a non-numeric value throws
            // before any query runs.
            if (NoMagasinE != "")
                builder.AppendFormat("AND f.no_magasine = {0} ", System.Convert.ToInt64(NoMagasinE));
            if (NoSocieteE != "")
                builder.AppendFormat("AND f.no_societee = {0} ", System.Convert.ToInt64(NoSocieteE));
            // The receiver filter is added only when fewer types are requested than Enum.GetValues
            // returns. Every requested type must carry a FieldAttribute, because element [0] is
            // read without a check. For example, {Client, Societe} gives "and (f.no_membre IS NOT
            // NULL OR f.no_societe IS NOT NULL)".
            if (Enum.GetValues(typeof(TypeRecepteurFacture)).Length > WantedTypes.Length)
            {
                int i = 0;
                builder.AppendFormat("and (", new object[0]);
                foreach (TypeRecepteurFacture Type in WantedTypes)
                {
                    Type E = Type.GetType();
                    string NomDB = ((FieldAttribute)E.GetField(Enum.GetName(E, Type)).GetCustomAttributes(typeof(FieldAttribute), false)[0]).Field;
                    if (i > 0)
                        builder.AppendFormat(" OR ", new object[0]);
                    builder.AppendFormat("f.{0} IS NOT NULL", NomDB);
                    i++;
                }
                builder.AppendFormat(") ", new object[0]);
            }
            // The sort uses the year, then the low 14 bits, then the high bits of codefacture, the
            // same parts as the printed identifier.
            builder.Append("GROUP BY f.no_facture, f.no_familleclient, f.no_membre, f.no_societe, f.no_magasin, se.no_pays, me.no_pays, f.annee, f.codefacture ORDER BY f.annee, f.codefacture & 16383, f.codefacture >> 14 ");

            // Entity numbers per receiver kind. They decide which follow-up queries run and feed
            // their IN lists.
            List<long> magsFamille = new List<long>();
            List<long> magsMembre = new List<long>();
            List<long> magsSoc = new List<long>();
            List<long> magsMag = new List<long>();
            SQLDirectReader readerPrincipal = new SQLDirectReader(Contexte.Pool, builder.ToString());
            readerPrincipal.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                while (SqlDataResult.DataReader.Read())
                {
                    InfosFacture Infos = new InfosFacture();
                    Infos.NoFacture = SqlDataResult.DataReader.GetInt64(0);
                    long familleC = SqlDataResult.DataReader.GetInt64(1);
                    long membreC = SqlDataResult.DataReader.GetInt64(2);
                    long SocC = SqlDataResult.DataReader.GetInt64(3);
                    long MagC = SqlDataResult.DataReader.GetInt64(4);
                    Infos.NoPaysSoc = SqlDataResult.DataReader.GetInt64(5);
                    Infos.NoPaysMag = SqlDataResult.DataReader.GetInt64(6);
                    Infos.NbMvtMagasin = SqlDataResult.DataReader.GetInt32(7);
                    // The receiver is the first positive column in the order family, member,
                    // company, store. A row with none keeps the defaults Type Client (0) and
                    // NoEntity 0.
                    if (familleC > 0)
                    {
                        magsFamille.Add(familleC);
                        Infos.Type = TypeRecepteurFacture.Famille;
                        Infos.NoEntity = familleC;
                    }
                    else if (membreC > 0)
                    {
                        magsMembre.Add(membreC);
                        Infos.Type = TypeRecepteurFacture.Client;
                        Infos.NoEntity = membreC;
                    }
                    else if (SocC > 0)
                    {
                        magsSoc.Add(SocC);
                        Infos.Type = TypeRecepteurFacture.Societe;
                        Infos.NoEntity = SocC;
                    }
                    else if (MagC > 0)
                    {
                        magsMag.Add(MagC);
                        Infos.Type = TypeRecepteurFacture.Magasin;
                        Infos.NoEntity = MagC;
                    }
                    noFacts.Add(Infos);
                }
            };

            readerPrincipal.Execute(Contexte.ProgressTraitment);

            if (magsFamille.Count > 0)
            {
                // Recherche dans les familles clients
                SQLDirectReader readerPrincSoc = new SQLDirectReader(Contexte.Pool, string.Format("SELECT fc.no_familleclient, a.no_pays, m.mail FROM familleclient AS fc LEFT JOIN adresses AS a ON (fc.no_adresses = a.no_adresses) LEFT JOIN membre AS m ON (fc.no_familleclient = m.no_familleclient AND m.chef = true) WHERE fc.no_familleclient IN ({0})", StringSQL.GenerationIN(magsFamille)));
                // A family's country comes from its address. Its mail comes from the member
                // flagged chef. The nested loop updates every matching invoice.
                readerPrincSoc.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long no_famille = SqlDataResult.DataReader.GetInt64(0);
                        long no_pays = SqlDataResult.DataReader.GetInt64(1);
                        string mail = SqlDataResult.DataReader.GetString(2);
                        foreach (InfosFacture Info in noFacts)
                        {
                            if(Info.Type == TypeRecepteurFacture.Famille && Info.NoEntity == no_famille)
                            {
                                Info.NoPaysCli = no_pays;
                                // For families and members, a found mail replaces the default only
                                // when it is non-empty. Companies and stores below assign mail1
                                // unconditionally.
                                if (mail != "")
                                    Info.MailCli = mail;
                            }
                        }
                    }
                };
                readerPrincSoc.Execute(Contexte.ProgressTraitment);
            }

            if (magsMembre.Count > 0)
            {
                // Recherche dans les membres
                SQLDirectReader readerPrincSoc = new SQLDirectReader(Contexte.Pool, string.Format("SELECT m.no_membre, a.no_pays, m.mail FROM membre AS m LEFT JOIN familleclient AS fc ON (m.no_familleclient = fc.no_familleclient) LEFT JOIN adresses AS a ON (fc.no_adresses = a.no_adresses) WHERE m.no_membre IN ({0})", StringSQL.GenerationIN(magsMembre)));
                // A member's country comes from the address of the member's family, not from the
                // member row.
                readerPrincSoc.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long no_membre = SqlDataResult.DataReader.GetInt64(0);
                        long no_pays = SqlDataResult.DataReader.GetInt64(1);
                        string mail = SqlDataResult.DataReader.GetString(2);
                        foreach (InfosFacture Info in noFacts)
                        {
                            if (Info.Type == TypeRecepteurFacture.Client && Info.NoEntity == no_membre)
                            {
                                Info.NoPaysCli = no_pays;
                                if (mail != "")
                                    Info.MailCli = mail;
                            }
                        }
                    }
                };
                readerPrincSoc.Execute(Contexte.ProgressTraitment);
            }

            if (magsSoc.Count > 0)
            {
                // Companies supply their own country and mail1 columns.
                SQLDirectReader readerPrincSoc = new SQLDirectReader(Contexte.Pool, string.Format("SELECT s.no_societe, s.no_pays, s.mail1 FROM societe AS s WHERE s.no_societe IN ({0})", StringSQL.GenerationIN(magsSoc)));
                readerPrincSoc.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long no_soc = SqlDataResult.DataReader.GetInt64(0);
                        long no_pays = SqlDataResult.DataReader.GetInt64(1);
                        foreach (InfosFacture Info in noFacts)
                        {
                            if (Info.Type == TypeRecepteurFacture.Societe && Info.NoEntity == no_soc)
                            {
                                Info.NoPaysCli = no_pays;
                                Info.MailCli = SqlDataResult.DataReader.GetString(2);
                            }
                        }
                    }
                };
                readerPrincSoc.Execute(Contexte.ProgressTraitment);
            }

            if (magsMag.Count > 0)
            {
                SQLDirectReader readerPrincSoc = new SQLDirectReader(Contexte.Pool, string.Format("SELECT m.no_magasin, m.no_pays, m.mail1 FROM magasin AS m WHERE m.no_magasin IN ({0})", StringSQL.GenerationIN(magsMag)));
                readerPrincSoc.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        long no_mag = SqlDataResult.DataReader.GetInt64(0);
                        long no_pays = SqlDataResult.DataReader.GetInt64(1);
                        foreach (InfosFacture Info in noFacts)
                        {
                            if (Info.Type == TypeRecepteurFacture.Magasin && Info.NoEntity == no_mag)
                            {
                                Info.NoPaysCli = no_pays;
                                Info.MailCli = SqlDataResult.DataReader.GetString(2);
                            }
                        }
                    }
                };
                readerPrincSoc.Execute(Contexte.ProgressTraitment);
            }

            // The list keeps the order of the main query.
            return noFacts;
        }
    }
}
