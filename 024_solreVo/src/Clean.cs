/*
 * Runs an end-of-season purge. It checks the selected collections, then builds three successive
 * passes of table criteria that mark rows for quarantine. Each resulting batch is sent to the
 * replicator, and a readable report of what was marked is logged. Traitement is the entry point:
 * it stores the progress object, environment and connection in fields, calls ControlCollection to
 * validate the selection and fix _WorkDate, then asks _CalCulQuarantaine for each pass in turn.
 * _CalCulQuarantaine turns the CronArgsTFS options into InstructionsTable criteria, using _Left
 * and GetArticlesASupprimer to assemble SQL from the schema's relations. Report readers fill
 * shared dictionaries and counters that become log lines only after the last pass.
 */
using System;
using System.Text;
using System.Collections.Generic;
using RepGestionBase;
using RepGestionBase.Utilitaire;
using TemplateObjet;
using TemplateObjet.API;
using RepGestionSQL;
using System.Data;
using logger;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using TemplateObjet.ParamsControl;
using LoadResources;
using Filters;

namespace solreVo
{
    /// <summary>
    /// Each instance holds per-run state in fields (_Traitment, _RepEnvironment, _SqlConnection,
    /// _WorkDate, _ULog). The readers, ControlCollection and both SendToReplicateur overloads read
    /// these fields, so they only work once Traitement has filled them.
    /// </summary>
    public class Clean
    {
        /// <summary>
        /// Number of passes Traitement runs. Each value from 1 to Phase selects a case in
        /// _CalCulQuarantaine; a value with no case there yields an empty criteria list.
        /// </summary>
        public const Int32 Phase = 3;

        /// <summary>
        /// Report accumulator for one collection: its label and the distinct document codes marked
        /// in it. Each code is stored with a trailing ", " so the final summary can concatenate
        /// them and then strip the last separator.
        /// </summary>
        private class SupressionCollection
        {
            public string nom_collection = "";
            public List<string> texte = new List<string>();
        }

        /// <summary>
        /// Base client query for the pass 2 client filter. It is handed to UserFilterComponent as
        /// the query to filter, and the resulting WHERE text is appended to it to build the
        /// subquery of member numbers. Its joins make familleclient and adresses columns available
        /// to that WHERE text.
        /// </summary>
        public static string QueryClient = "SELECT m.no_membre FROM membre AS m LEFT JOIN familleclient AS sf ON(m.no_familleclient = sf.no_familleclient) LEFT JOIN adresses AS ad ON(ad.no_adresses = sf.no_adresses)";

        private ProgressTraitment _Traitment;
        /// <summary>
        /// Cut-off date for the pass 1 criteria tied to the selected collections. ControlCollection
        /// sets it to the start date of the first collection beginning after the selected ones, or
        /// to DateTime.MaxValue when none does. It stays MinValue only when TraitementArticle is
        /// off, and then no criterion reads it.
        /// </summary>
        private DateTime _WorkDate = DateTime.MinValue;

        private RepEnvironment _RepEnvironment;

        private IDbConnection _SqlConnection;
        /// <summary>
        /// Run options: which purges are enabled, the selected collection numbers, and the month or
        /// year ages used to compute the cut-offs.
        /// </summary>
        private CronArgsTFS _DonneeTFS;

        /// <summary>
        /// Report log that the reader callbacks write to, so it has to exist before the first pass
        /// starts.
        /// </summary>
        private ULog _ULog;

        /// <summary>
        /// Only stores the options; the database connection and replication environment are
        /// supplied later to Traitement.
        /// </summary>
        public Clean(CronArgsTFS DonneeTFS)
        {
            _DonneeTFS = DonneeTFS;
        }

        /// <summary>
        /// Runs the whole purge and report, and the steps must keep this order. The fields are set
        /// first because ControlCollection and the readers use them. The collection check follows
        /// and can throw before any criterion is built or sent. Then come the three passes, and the
        /// summaries are written last, once every pass has filled the accumulators.
        /// </summary>
        public void Traitement(ProgressTraitment Traitment, RepEnvironment RepEnvironment, IDbConnection SqlConnection)
        {
            // Locking the instance stops two calls on the same object from overwriting each
            // other's fields in the middle of a run.
            lock (this)
            {
                _Traitment = Traitment;

                _RepEnvironment = RepEnvironment;
                _SqlConnection = SqlConnection;

                // Must run before the passes because it sets _WorkDate for pass 1. A failed check
                // throws UEG_Exception before the log below is created, so a rejected selection
                // leaves neither marks nor report.
                ControlCollection();

                _ULog = Traitment.Logs.CreateLogOperation("TFS");
                _ULog.Propagate = true;
                _ULog.Info(LoadPack.Translate("Rapport des travaux de fin de saisons..."));

                // Counters for tables that are only counted, not listed by name. They accumulate
                // over all three passes and are logged at the end only when above zero.
                int w_ventes = 0;
                int inv_bar = 0;
                int rec_bar = 0;
                int trans_bar = 0;
                int mvt_bar = 0;
                int prc_bar = 0;
                int cp_carte = 0;
                int log_app = 0;
                // Per-collection accumulators for orders (entcde), receptions (entmvt) and
                // transfers (mvtent), keyed by collection number. The reader callbacks fill them
                // across passes, and each becomes one summary log line at the end.
                Dictionary<long, SupressionCollection> ComColDel = new Dictionary<long, SupressionCollection>();
                Dictionary<long, SupressionCollection> RecColDel = new Dictionary<long, SupressionCollection>();
                Dictionary<long, SupressionCollection> TraColDel = new Dictionary<long, SupressionCollection>();
                // Pass order matters: the pass 3 criteria look for models and client families with
                // no remaining row at quarantaine = 0 in critmod and membre, the tables pass 2
                // targets.
                for (int QuarantainePasse = 1; QuarantainePasse <= Phase; QuarantainePasse++)
                {
                    // Criteria are recomputed for every pass. The new SqlDirectConnection,
                    // wrapping the shared pool and the current connection, is only used by the
                    // client filter builder in pass 2.
                    List<InstructionsTable> CriteresSupression = _CalCulQuarantaine(new SqlDirectConnection(_RepEnvironment.Daemon.SqlPool, SqlConnection),
                                            _RepEnvironment.UserParams, QuarantainePasse);

                    // Gathers what each criterion's InstructionsWrite returns into one list, kept
                    // in criterion order.
                    Instructions RetourInstructionCritmod = new Instructions();
                    foreach (InstructionsTable CritereTable in CriteresSupression)
                    {
                        RetourInstructionCritmod.Add(CritereTable.InstructionsWrite(Traitment, SqlConnection));
                    }

                    // The foreach casts every gathered element to InstQuarantaineMasse, which
                    // carries the table name and the row numbers (ListNo) that the report queries
                    // and counters use.
                    foreach (InstQuarantaineMasse Valeur in RetourInstructionCritmod)
                    {
                        // Tables without a case here are still sent to the replicator below; they
                        // are only left out of the report.
                        switch (Valeur.Table)
                        {
                            case "critmod":
                                // Lists the marked critmod rows with brand, model code and the
                                // four level labels, sorted by brand so that rows of one brand
                                // arrive together.
                                SQLDirectReader Srdmod = new SQLDirectReader(_SqlConnection, "SELECT " +
                                    "ma.nom, code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle " +
                                    "FROM modele AS m " +
                                    "LEFT JOIN critmod AS c " +
                                    "ON (c.no_modele = m.no_modele) " +
                                    "LEFT JOIN niveau1 as n1 " +
                                    "ON (n1.no_niveau1 = c.no_niveau1) " +
                                    "LEFT JOIN niveau2 AS n2 " +
                                    "ON (n2.no_niveau2 = c.no_niveau2) " +
                                    "LEFT JOIN niveau3 AS n3 " +
                                    "ON (n3.no_niveau3 = c.no_niveau3) " +
                                    "LEFT JOIN niveau4 AS n4 " +
                                    "ON (n4.no_niveau4 = c.no_niveau4) " +
                                    "LEFT JOIN marque AS ma " +
                                    "ON (ma.no_marque =  m.no_marque) " +
                                    "WHERE " +
                                    "c.no_critmod IN (" + StringSQL.GenerationIN(Valeur.ListNo) + ") " +
                                    "GROUP BY ma.nom, m.code_modele, c.no_critmod, n1.libelle, n2.libelle, n3.libelle, n4.libelle " +
                                    "ORDER BY ma.nom, m.code_modele, c.no_critmod "
                                );
                                // The same timeout value is set on every reader in this class.
                                Srdmod.QueryTimeOut = 172800000;
                                Srdmod.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {

                                    // Rows arrive sorted by brand, so a change of the upper-cased
                                    // brand closes the current line and starts a new one. For
                                    // example, rows with brands A, A, B give one log line for A
                                    // with two models and one line for B.
                                    String marqueComp = null;
                                    StringBuilder listArt = null;

                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        // Upper-casing before the comparison makes brands that
                                        // differ only in letter case share one line.
                                        string newMarque = SqlDataResult.DataReader.GetString(0).ToUpper();

                                        if (newMarque != marqueComp)
                                        {
                                            if (listArt != null)
                                            {
                                                // Removes the trailing " ; " (three characters) left
                                                // by the previous model and ends the line with a
                                                // period before logging it.
                                                _ULog.Info(listArt.Remove(listArt.Length - 3, 3).Append(".").ToString());
                                            }

                                            listArt = new StringBuilder();
                                            listArt.Append(LoadPack.StringFormat("Les modèles suivants de la marque {0} ont été marqués pour suppression : ", newMarque));

                                            marqueComp = newMarque;
                                        }

                                        // The four level labels are styled and combined into one
                                        // text that follows the upper-cased model code.
                                        string niv = FormatString.SansChaineVide(FormatString.Style(SqlDataResult.DataReader.GetString(2)),
                                            FormatString.Style(SqlDataResult.DataReader.GetString(3)),
                                            FormatString.Style(SqlDataResult.DataReader.GetString(4)),
                                            FormatString.Style(SqlDataResult.DataReader.GetString(5)));

                                        listArt.Append(FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(1).ToUpper(), niv));
                                        listArt.Append(" ; ");
                                    }
                                    // Flushes the last brand's line. listArt stays null when no
                                    // row was read, so an empty result logs nothing.
                                    if (listArt != null)
                                    {
                                        _ULog.Info(listArt.Remove(listArt.Length - 3, 3).Append(".").ToString());
                                    }

                                };
                                Srdmod.Execute(Traitment);
                                break;

                            case "entcde":
                                // Fetches code, collection number and collection label for the
                                // marked orders. Each distinct code is filed under its collection
                                // in ComColDel for the final summary instead of being logged now.
                                SQLDirectReader Srdcde = new SQLDirectReader(_SqlConnection, "SELECT e.code_ent, e.no_collection, col.libelle FROM entcde AS e" +
                                " LEFT JOIN collection AS col ON (e.no_collection=col.no_collection)" +
                                " WHERE e.no_entcde IN (" + StringSQL.GenerationIN(Valeur.ListNo) + ") GROUP BY e.no_collection, code_ent, e.date_ent, col.libelle ORDER BY e.date_ent");
                                Srdcde.QueryTimeOut = 172800000;
                                Srdcde.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Int64 no_col = SqlDataResult.DataReader.GetInt64(1);
                                        string code_ent = SqlDataResult.DataReader.GetString(0);
                                        string LibCol = SqlDataResult.DataReader.GetString(2);
                                        // A code is added only once per collection, compared
                                        // together with its stored ", " suffix. The first row of a
                                        // collection creates the entry and supplies the label
                                        // shown in the summary.
                                        if (ComColDel.ContainsKey(no_col))
                                        {
                                            if (!ComColDel[no_col].texte.Contains(code_ent + ", "))
                                            {
                                                ComColDel[no_col].texte.Add(code_ent + ", ");
                                            }
                                        }
                                        else
                                        {
                                            SupressionCollection new_cde = new SupressionCollection();
                                            new_cde.nom_collection = LibCol;
                                            new_cde.texte.Add(code_ent + ", ");
                                            ComColDel.Add(no_col, new_cde);
                                        }
                                    }
                                };
                                Srdcde.Execute(Traitment);
                                break;
                            case "entmvt":
                                // Same grouping as the entcde case, for entmvt rows, into
                                // RecColDel.
                                SQLDirectReader Srdmvt = new SQLDirectReader(_SqlConnection, "SELECT e.code_ent, e.no_collection, col.libelle FROM entmvt AS e" +
                                " LEFT JOIN collection AS col ON (e.no_collection=col.no_collection)" +
                                " WHERE e.no_entmvt IN (" + StringSQL.GenerationIN(Valeur.ListNo) + ") GROUP BY e.no_collection, e.code_ent, e.date_ent, col.libelle ORDER BY e.date_ent");
                                Srdmvt.QueryTimeOut = 172800000;
                                Srdmvt.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Int64 no_col = SqlDataResult.DataReader.GetInt64(1);
                                        string code_ent = SqlDataResult.DataReader.GetString(0);
                                        string LibCol = SqlDataResult.DataReader.GetString(2);
                                        if (RecColDel.ContainsKey(no_col))
                                        {
                                            if (!RecColDel[no_col].texte.Contains(code_ent + ", "))
                                            {
                                                RecColDel[no_col].texte.Add(code_ent + ", ");
                                            }
                                        }
                                        else
                                        {
                                            SupressionCollection new_rec = new SupressionCollection();
                                            new_rec.texte.Add(code_ent + ", ");
                                            new_rec.nom_collection = LibCol;
                                            RecColDel.Add(no_col, new_rec);
                                        }
                                    }

                                };
                                Srdmvt.Execute(Traitment);
                                break;
                            case "mvtent":
                                // The code is taken from the mvtmagasin rows linked to each
                                // mvtent, sorted by their datevaleur. The results are grouped into
                                // TraColDel the same way as orders.
                                SQLDirectReader Srdent = new SQLDirectReader(_SqlConnection, "SELECT mm.code_ent, e.no_collection, col.libelle FROM mvtent AS e" +
                                " LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtent = e.no_mvtent)" +
                                " LEFT JOIN collection AS col ON (e.no_collection=col.no_collection)" +
                                " WHERE e.no_mvtent IN (" + StringSQL.GenerationIN(Valeur.ListNo) + ") GROUP BY e.no_collection, mm.code_ent, mm.datevaleur, col.libelle ORDER BY mm.datevaleur");
                                Srdent.QueryTimeOut = 172800000;
                                Srdent.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Int64 no_col = SqlDataResult.DataReader.GetInt64(1);
                                        string code_ent = SqlDataResult.DataReader.GetString(0);
                                        string LibCol = SqlDataResult.DataReader.GetString(2);
                                        if (TraColDel.ContainsKey(no_col))
                                        {
                                            if (!TraColDel[no_col].texte.Contains(code_ent + ", "))
                                            {
                                                TraColDel[no_col].texte.Add(code_ent + ", ");
                                            }
                                        }
                                        else
                                        {
                                            SupressionCollection new_tra = new SupressionCollection();
                                            new_tra.texte.Add(code_ent + ", ");
                                            new_tra.nom_collection = LibCol;
                                            TraColDel.Add(no_col, new_tra);
                                        }
                                    }

                                };
                                Srdent.Execute(Traitment);
                                break;
                            case "membre":

                                // Lists the marked clients in one log line, each as upper-cased
                                // surname plus styled first name, sorted by surname then first
                                // name.
                                SQLDirectReader Srdmembrecomp = new SQLDirectReader(_SqlConnection, "SELECT nom, prenom FROM membre AS m " +
                                    "WHERE m.no_membre IN (" + StringSQL.GenerationIN(Valeur.ListNo) + ") ORDER BY m.nom, m.prenom");
                                Srdmembrecomp.QueryTimeOut = 172800000;
                                Srdmembrecomp.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    StringBuilder listMembre = new StringBuilder();
                                    listMembre.Append(LoadPack.Translate("Les clients suivants ont été marqués pour suppression : "));
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        listMembre.Append(SqlDataResult.DataReader.GetString(0).ToUpper() + " " + FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)) + ", ");
                                    }
                                    // Removes the final ", " separator (two characters) and closes
                                    // the line with a period.
                                    _ULog.Info(listMembre.Remove(listMembre.Length - 2, 2).Append(".").ToString());
                                };

                                Srdmembrecomp.Execute(Traitment);


                                break;
                            case "bon":
                                // Lists the trimmed code values of the marked bon rows, found
                                // through code by no_code, in one log line.
                                SQLDirectReader Srdbon = new SQLDirectReader(_SqlConnection, "SELECT c.code FROM bon AS b " +
                                    "LEFT JOIN code AS c " +
                                    "ON (b.no_code = c.no_code) WHERE b.no_bon IN (" + StringSQL.GenerationIN(Valeur.ListNo) + ") ORDER BY c.code");
                                Srdbon.QueryTimeOut = 172800000;
                                Srdbon.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    StringBuilder listBon = new StringBuilder();
                                    listBon.Append(LoadPack.Translate("Les bons suivants ont été marqués pour suppression : "));
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        listBon.Append(SqlDataResult.DataReader.GetString(0).Trim() + ", ");
                                    }
                                    _ULog.Info(listBon.Remove(listBon.Length - 2, 2).Append(".").ToString());
                                };

                                Srdbon.Execute(Traitment);
                                break;
                            case "cp_carte":
                                // Counted tables add the size of each batch. A table that appears
                                // in several criteria or passes adds once per batch.
                                cp_carte += Valeur.ListNo.Count;
                                break;
                            case "entvte":
                                w_ventes += Valeur.ListNo.Count;
                                break;
                            case "entinvbar":
                                inv_bar += Valeur.ListNo.Count;
                                break;
                            case "entrecbar":
                                rec_bar += Valeur.ListNo.Count;
                                break;
                            case "enttrabar":
                                trans_bar += Valeur.ListNo.Count;
                                break;
                            case "entmvtbar":
                                mvt_bar += Valeur.ListNo.Count;
                                break;
                            case "entprixbar":
                                prc_bar += Valeur.ListNo.Count;
                                break;
                            case "logapplicatif":
                                log_app += Valeur.ListNo.Count;
                                break;
                        }
                        // Every batch, reported or not, is sent to the replicator after its report
                        // query has been set up and run.
                        SendToReplicateur(Traitment, Valeur);
                    }
                }

                // Each dictionary becomes one log line. For every collection the line holds a
                // header with its label, then the stored codes, with the last ", " replaced by ".
                // ". Example: label S with codes C1 and C2 gives "Les commandes de la collection S
                // ont été marquées pour suppression : C1, C2. ".
                StringBuilder textComCol = new StringBuilder();
                StringBuilder textRecCol = new StringBuilder();
                StringBuilder textTraCol = new StringBuilder();

                foreach (KeyValuePair<long, SupressionCollection> cc in ComColDel)
                {
                    textComCol.AppendFormat("Les commandes de la collection {0} ont été marquées pour suppression : ", cc.Value.nom_collection);
                    foreach (string texte in cc.Value.texte)
                    {
                        textComCol.Append(texte);
                    }
                    textComCol = textComCol.Remove(textComCol.Length - 2, 2).Append(". ");
                }

                // Logged only when at least one collection received an order.
                if (textComCol.Length > 0)
                {
                    _ULog.Info(textComCol.ToString(), Typeligne.NORMAL);
                }

                // Same construction for receptions, using the RecColDel entries.
                foreach (KeyValuePair<long, SupressionCollection> cc in RecColDel)
                {
                    textRecCol.AppendFormat("Les réceptions de la collection {0} ont été marquées pour suppression : ", cc.Value.nom_collection);
                    foreach (string texte in cc.Value.texte)
                    {
                        textRecCol.Append(texte);
                    }
                    textRecCol = textRecCol.Remove(textRecCol.Length - 2, 2).Append(". ");
                }

                if (textRecCol.Length > 0)
                {
                    _ULog.Info(textRecCol.ToString(), Typeligne.NORMAL);
                }

                // Same construction for transfers, using the TraColDel entries.
                foreach (KeyValuePair<long, SupressionCollection> cc in TraColDel)
                {
                    textTraCol.AppendFormat("Les transferts de la collection {0} ont été marqués pour suppression : ", cc.Value.nom_collection);
                    foreach (string texte in cc.Value.texte)
                    {
                        textTraCol.Append(texte);
                    }
                    textTraCol = textTraCol.Remove(textTraCol.Length - 2, 2).Append(". ");
                }

                if (textTraCol.Length > 0)
                {
                    _ULog.Info(textTraCol.ToString(), Typeligne.NORMAL);
                }

                // Count lines are written after the collection summaries, and only for counters
                // above zero.
                if (w_ventes > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} ventes ont été suprimées.", w_ventes.ToString()));
                }
                if (inv_bar > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} fichiers d'inventaires par CB ont été supprimés.", inv_bar.ToString()));
                }
                if (rec_bar > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} fichiers de receptions par CB ont été supprimés.", rec_bar.ToString()));
                }
                if (trans_bar > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} fichiers de transfert par CB ont été supprimés.", trans_bar.ToString()));
                }
                if (mvt_bar > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} fichiers de retour fournisseur par CB ont été supprimés.", mvt_bar.ToString()));
                }
                if (prc_bar > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} fichiers de changement de prix par CB ont été supprimés.", prc_bar.ToString()));
                }
                if (cp_carte > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} cartes prépayées ont été supprimés.", cp_carte.ToString()));
                }
                if (log_app > 0)
                {
                    _ULog.Info(LoadPack.StringFormat("{0} entrées du journal ont été supprimées.", log_app.ToString()));
                }

                _ULog.Info(LoadPack.Translate("Fin du rapport des travaux de fin de saisons..."));
            }
        }

        /// <summary>
        /// Validates the selected collections and sets _WorkDate, and does nothing when
        /// TraitementArticle is off. It throws UEG_Exception in two cases: a selected collection
        /// has no date_debut, or the resulting work date is less than a year old.
        /// </summary>
        private void ControlCollection()
        {
            //schecker que les collections sélectionnées ce ne sont pas mélangé avec les collections ouvert en retour
            //les collectionss coché ne peuvent pas être plus ancienne que 1an.
            if (_DonneeTFS.TraitementArticle)
            {
                // First check: any selected collection whose date_debut is NULL stops the run.
                SQLDirectReader Srd1 = new SQLDirectReader(_SqlConnection, String.Format("SELECT date_debut FROM collection WHERE no_collection IN({0})",
                    StringSQL.GenerationIN(_DonneeTFS.ListeDesCollection)));
                Srd1.QueryTimeOut = 172800000;
                Srd1.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        if (SqlDataResult.DataReader.IsDBNull(0))
                        {
                            throw new UEG_Exception(16777353);
                        }
                    }
                };
                Srd1.Execute(_Traitment);

                // Second query: the earliest date_debut among collections starting strictly after
                // the latest start of the selected ones. NULL starts count as the lowest possible
                // date, so they never come after. UPPER returns the date as text, which is why it
                // is read with GetString and parsed with FromSQLDateTime.
                SQLDirectReader Srd2 = new SQLDirectReader(_SqlConnection, String.Format(
                    "SELECT UPPER(MIN(date_debut)) FROM collection WHERE COALESCE(date_debut,  '0001-01-01'::date) > (SELECT MAX(COALESCE(date_debut,  '0001-01-01'::date)) FROM collection WHERE no_collection IN({0}))",
                    StringSQL.GenerationIN(_DonneeTFS.ListeDesCollection)));
                Srd2.QueryTimeOut = 172800000;
                Srd2.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    // MaxValue stands for no later collection. It always fails the one-year test
                    // below, so a selection that includes the newest collection is always
                    // rejected.
                    _WorkDate = DateTime.MaxValue;
                    if (SqlDataResult.DataReader.Read())
                    {
                        if (!SqlDataResult.DataReader.IsDBNull(0))
                        {
                            _WorkDate = StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0));
                        }
                    }

                    // Passes only when the work date falls on or before the same day one year ago.
                    // A next collection that started fourteen months ago gives that day as
                    // _WorkDate; one that started eight months ago throws.
                    if (_WorkDate.Date > DateTime.Now.AddYears(-1).Date)
                    {
                        throw new UEG_Exception(16777354);
                    }
                };
                Srd2.Execute(_Traitment);
            }
        }


        /// <summary>
        /// enregistrement des instructions au répilcateur
        /// </summary>
        /// <param name="Instruction"></param>
        public NoReturns SendToReplicateur(ProgressTraitment Source, Instruction Instruction)
        {
            // Wraps one instruction in a new Operation and processes it with the environment and
            // connection stored by Traitement, returning the TraitementOperation result as is.
            Operation Ope = new Operation();
            Ope.Instructions.Add(Instruction);
            return Ope.TraitementOperation(Source, _RepEnvironment, _SqlConnection);
        }

        /// <summary>
        /// enregistrement des instructions au répilcateur
        /// </summary>
        /// <param name="Instructions"></param>
        public NoReturns SendToReplicateur(ProgressTraitment Source, Instructions Instructions)
        {
            // Same as the single-instruction overload, but for a whole Instructions set, with the
            // operation priority set to RepPriorities.Low.
            Operation Ope = new Operation();
            Ope.Instructions.Add(Instructions);
            Ope.Priority = RepPriorities.Low;
            return Ope.TraitementOperation(Source, _RepEnvironment, _SqlConnection);
        }

        /// <summary>
        /// Builds the criteria for one pass from the run options. Passe 1 covers date and
        /// collection cut-offs; 2 covers critmod and clients; 3 covers models, client families,
        /// photos and articles. Any other value returns an empty list. Criteria come back in the
        /// order they are added, which is the order Traitement reports and sends them.
        /// </summary>
        private List<InstructionsTable> _CalCulQuarantaine(ISqlConnectionsPool Pool, IParamsValues Params, Int32 Passe)
        {
            // The current time is read once, so every month-based cut-off in the pass uses the
            // same instant.
            DateTime DateTimeNow = DateTime.Now;
            List<InstructionsTable> CritereWhere = new List<InstructionsTable>();
            switch (Passe)
            {
                case 1:
                    if (_DonneeTFS.TraitementArticle)
                    {
                        //vider les entmvt des collections coché avec une date dans l'interval
                        CritereWhere.Add(new InstructionsTable("entmvt", "no_collection", _DonneeTFS.ListeDesCollection));

                        //vider les mvtent des collections coché avec une date dans l'interval
                        CritereWhere.Add(new InstructionsTable("mvtent", "no_collection", _DonneeTFS.ListeDesCollection));

                        // With RelicatCde, the extra condition keeps only orders whose remaining
                        // quantity (qt_cde - qt_liv - qt_ann) is zero or less. Without it, every
                        // order of the selected collections is included.
                        if (_DonneeTFS.RelicatCde)
                        {
                            //vider les entcde des collections coché
                            CritereWhere.Add(new InstructionsTable("entcde", "no_collection", _DonneeTFS.ListeDesCollection, "qt_cde - qt_liv - qt_ann <= 0"));
                        }
                        else
                        {
                            CritereWhere.Add(new InstructionsTable("entcde", "no_collection", _DonneeTFS.ListeDesCollection));
                        }




                        //vider les sifetechent des collections coché dont les bral sont vite (soldeentete)
                        CritereWhere.Add(new InstructionsTable("soldeentete", "date_fin", _WorkDate));

                        //vider les ventes des collections coché
                        CritereWhere.Add(new InstructionsTable("entvte", "date_vte", _WorkDate));

                        //vider les detventes et les barcommentaires des collections coché sans ventes,  (detventes)
                        CritereWhere.Add(new InstructionsTable("detvte", "date_vte IS NULL OR no_ligvte IS NULL"));

                        // These date criteria use _WorkDate, the cut-off fixed by
                        // ControlCollection, rather than the current date.
                        CritereWhere.Add(new InstructionsTable("compterpassage", "date", _WorkDate));
                        CritereWhere.Add(new InstructionsTable("entremisebanque", "date", _WorkDate));
                        CritereWhere.Add(new InstructionsTable("remisebanque", "date_vte", _WorkDate));

                        CritereWhere.Add(new InstructionsTable("objectif", "date_vte", _WorkDate));
                        CritereWhere.Add(new InstructionsTable("objectifs_vendeur", "date_vte", _WorkDate));

                        CritereWhere.Add(new InstructionsTable("si_colis", "date_recu", _WorkDate));
                        // Client orders dated before the cut-off and in one of three listed
                        // states; the enum values are written into the condition as integers.
                        CritereWhere.Add(new InstructionsTable("si_entcdecli", String.Format("date_cde < '{0}' AND (si_entcdecli.etat = '{1}' OR si_entcdecli.etat = '{2}' OR si_entcdecli.etat = '{3}')",
                            StringSQL.FormatSQLDateTime(_WorkDate), (int)Enum_temps_etat.ecommandeEtatDemandeRecu,
                            (int)Enum_temps_etat.ecommandeEtatSupervisionValide,
                            (int)Enum_temps_etat.ecommandeEtatExportWeb)));

                        //détruire toutes les lignes pour les collections coché (planguelte)
                        CritereWhere.Add(new InstructionsTable("entplan", "no_collection", _DonneeTFS.ListeDesCollection));

                        //Vider les entête des barres dont les collections sont coché (entprixbar)
                        CritereWhere.Add(new InstructionsTable("entprixbar", "no_collection", _DonneeTFS.ListeDesCollection));

                        //Vider les entête des barres dont les collections sont coché (entmvtbar)
                        CritereWhere.Add(new InstructionsTable("entmvtbar", "no_collection", _DonneeTFS.ListeDesCollection));

                        //Vider les entête des barres dont les collections sont coché (entrecbar )
                        CritereWhere.Add(new InstructionsTable("entrecbar ", "no_collection", _DonneeTFS.ListeDesCollection));

                        //Vider les entête des barres dont les collections sont coché (enttrabar )
                        CritereWhere.Add(new InstructionsTable("enttrabar ", "no_collection", _DonneeTFS.ListeDesCollection));



                        CritereWhere.Add(new InstructionsTable("entinvbar", "date", _WorkDate));
                        CritereWhere.Add(new InstructionsTable("planguelte", "datefin", _WorkDate));

                        CritereWhere.Add(new InstructionsTable("logapplicatif", "datetime", _WorkDate));

                        CritereWhere.Add(new InstructionsTable("lotplan", "datefin", _WorkDate));
                        // lot and promogroup rows are selected through their lotplan, whose
                        // datefin must be before the cut-off. Rows without a lotplan get a NULL
                        // datefin from the LEFT JOIN, and comparing NULL never succeeds, so they
                        // are not selected.
                        CritereWhere.Add(new InstructionsTable("lot", String.Format("lot.no_lot IN(SELECT l.no_lot FROM lot AS l LEFT JOIN lotplan AS pl ON(pl.no_lotplan = l.no_lotplan) WHERE pl.datefin < '{0}')",
                            StringSQL.FormatSQLDate(_WorkDate))));
                        CritereWhere.Add(new InstructionsTable("promogroup", String.Format("promogroup.no_promogroup IN(SELECT pg.no_promogroup FROM promogroup AS pg LEFT JOIN lotplan AS pl ON(pl.no_lotplan = pg.no_lotplan) WHERE pl.datefin < '{0}')",
                            StringSQL.FormatSQLDate(_WorkDate))));

                        // bon rows whose validity ended before the cut-off, or that were returned
                        // before it. A NULL date_validite on its own never qualifies.
                        CritereWhere.Add(new InstructionsTable("bon", "(date_validite < '" + StringSQL.FormatSQLDate(_WorkDate) + "' " +
                            "AND date_validite IS not null) OR date_retour < '" + StringSQL.FormatSQLDate(_WorkDate) + "' ORDER BY no_bon "));

                        // cp_carte rows whose validity ended before the cut-off, or any locked row
                        // (verrou) whatever its dates.
                        CritereWhere.Add(new InstructionsTable("cp_carte", "(date_validite < '" + StringSQL.FormatSQLDate(_WorkDate) + "' " +
                            "AND date_validite IS not null) OR verrou"));


                        CritereWhere.Add(new InstructionsTable("entinvbar", "date < '" + StringSQL.FormatSQLDate(_WorkDate) + "' ORDER BY no_entinvbar"));

                        CritereWhere.Add(new InstructionsTable("entmvtbar", "date < '" + StringSQL.FormatSQLDate(_WorkDate) + "' ORDER BY no_entmvtbar"));

                        CritereWhere.Add(new InstructionsTable("entprixbar", "date < '" + StringSQL.FormatSQLDate(_WorkDate) + "' ORDER BY no_entprixbar"));

                        CritereWhere.Add(new InstructionsTable("entrecbar", "date < '" + StringSQL.FormatSQLDate(_WorkDate) + "' ORDER BY no_entrecbar"));

                        CritereWhere.Add(new InstructionsTable("enttrabar", "date < '" + StringSQL.FormatSQLDate(_WorkDate) + "' ORDER BY no_enttrabar"));

                    }

                    // Age-based purges need their flag and a positive month count, and they run
                    // whether or not TraitementArticle is set. Example: MoisBon = 6 selects bons
                    // emitted more than six months before now.
                    if (_DonneeTFS.TraitementBon && _DonneeTFS.MoisBon > 0)
                    {
                        CritereWhere.Add(new InstructionsTable("bon", "date_emis < '" + StringSQL.FormatSQLDate(DateTimeNow.AddMonths(-_DonneeTFS.MoisBon)) + "' ORDER BY no_bon"));
                    }

                    // All five barcode header tables share the single MoisBarres cut-off.
                    if (_DonneeTFS.Barres && _DonneeTFS.MoisBarres > 0)
                    {
                        //Vider les inventaires par CB plus ancien que la date coché (inv_bar)
                        CritereWhere.Add(new InstructionsTable("entinvbar", "date < '" + StringSQL.FormatSQLDate(DateTimeNow.AddMonths(-_DonneeTFS.MoisBarres)) + "' ORDER BY no_entinvbar"));
                        //Vider les mouvements de stocks par CB plus ancien que la date coché (mvt_bar)
                        CritereWhere.Add(new InstructionsTable("entmvtbar", "date < '" + StringSQL.FormatSQLDate(DateTimeNow.AddMonths(-_DonneeTFS.MoisBarres)) + "' ORDER BY no_entmvtbar"));
                        //Vider les changements de prix par CB plus ancien que la date coché (prc_bar)
                        CritereWhere.Add(new InstructionsTable("entprixbar", "date < '" + StringSQL.FormatSQLDate(DateTimeNow.AddMonths(-_DonneeTFS.MoisBarres)) + "' ORDER BY no_entprixbar"));
                        //Vider les receptions par CB plus ancien que la date coché (rec_bar)
                        CritereWhere.Add(new InstructionsTable("entrecbar", "date < '" + StringSQL.FormatSQLDate(DateTimeNow.AddMonths(-_DonneeTFS.MoisBarres)) + "' ORDER BY no_entrecbar"));
                        //Vider les transfert par CB plus ancien que la date coché (tra_bar)
                        CritereWhere.Add(new InstructionsTable("enttrabar", "date < '" + StringSQL.FormatSQLDate(DateTimeNow.AddMonths(-_DonneeTFS.MoisBarres)) + "' ORDER BY no_enttrabar"));
                    }

                    // Prepaid cards must be older than MoisCarteP months and, in addition, either
                    // past their validity date as of now or locked.
                    if (_DonneeTFS.TraitementCarteP && _DonneeTFS.MoisCarteP > 0)
                    {
                        //Vider les cartes prépayées plus ancien que la date coché ou expiré(cp_carte)
                        CritereWhere.Add(new InstructionsTable("cp_carte", "date_emit < '" + StringSQL.FormatSQLDate(DateTimeNow.AddMonths(-_DonneeTFS.MoisCarteP)) + "' " +
                            "AND ((date_validite IS not null AND date_validite < '" + StringSQL.FormatSQLDate(DateTimeNow) + "') OR verrou) "));
                    }

                    if (_DonneeTFS.Journaux && _DonneeTFS.MoisJournaux > 0)
                    {
                        CritereWhere.Add(new InstructionsTable("logapplicatif", "datetime", DateTimeNow.AddMonths(-_DonneeTFS.MoisJournaux)));
                    }

                    // History cut-off counts Annee years back from now.
                    if (_DonneeTFS.Historique)
                    {
                        //historique
                        CritereWhere.Add(new InstructionsTable("historique", "date", DateTimeNow.AddYears(-_DonneeTFS.Annee)));
                    }

                    break;

                case 2:
                    if (_DonneeTFS.TraitementArticle)
                    {
                        // Starts from critmod rows of the selected collections that have no stock
                        // left (t_n_artenstock <= 0) and are not yet in quarantine.
                        StringBuilder Where = new StringBuilder("critmod.no_critmod IN (SELECT c.no_critmod FROM critmod AS c ");
                        Where.AppendFormat("WHERE c.t_n_artenstock <= 0 AND c.quarantaine = 0 AND c.no_collection IN({0})) ",
                            StringSQL.GenerationIN(_DonneeTFS.ListeDesCollection));

                        // i counts the subqueries added: the first opens the NOT IN list, each
                        // later one is joined with UNION, and the list is closed only if at least
                        // one was added. With none, the condition stays as it started.
                        int i = 0;
                        // Each child table referencing critmod with a Cascade or SetDefault delete
                        // rule contributes the critmod numbers it still uses, and those critmod
                        // are kept. Tables named with a leading '_' and lotcomposant are skipped.
                        foreach (DescriptionRelation Relation in _RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject("critmod").RelationDescendante)
                        {
                            // A fresh JoinWhere for each relation lets every subquery start its
                            // own WHERE clause.
                            StringBuilder JoinWhere = new StringBuilder();
                            if (Relation.ForeignTable[0] != '_')
                            {
                                if (Relation.TypeDelete == ActionRule.Cascade || Relation.TypeDelete == ActionRule.SetDefault)
                                {
                                    if (Relation.ForeignTable != "lotcomposant")
                                    {
                                        DescriptionChamps Champs = _RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject(Relation.ForeignTable).Champs;


                                        if (i == 0)
                                        {
                                            Where.Append("AND critmod.no_critmod NOT IN (");
                                        }
                                        else
                                        {
                                            Where.Append("UNION ");
                                        }
                                        i++;
                                        // COALESCE turns NULL references into 0, because one NULL
                                        // in a NOT IN list makes the test unknown for every row
                                        // and would select no critmod. With child tables A and B,
                                        // the clause reads "AND critmod.no_critmod NOT IN (SELECT
                                        // COALESCE(A.no_critmod, 0) FROM A ... UNION SELECT
                                        // COALESCE(B.no_critmod, 0) FROM B ...) ".
                                        Where.AppendFormat("SELECT COALESCE({0}.no_critmod, 0) FROM {0} ", Relation.ForeignTable);
                                        // _Left adds LEFT JOINs to the child's NoAction parents,
                                        // and puts conditions that those parents are not
                                        // quarantined into JoinWhere. A child row hanging off a
                                        // quarantined parent therefore does not protect a critmod.
                                        _Left(Where, JoinWhere, Relation.ForeignTable);
                                        Where.Append(JoinWhere);
                                    }

                                }
                            }
                        }
                        if (i != 0)
                        {
                            Where.Append(") ");
                        }


                        CritereWhere.Add(new InstructionsTable("critmod", Where.ToString()));
                    }
                    if (_DonneeTFS.TraiementClient)
                    {
                        //filtre
                        UserFilterComponent Ufc;
                        // The client filter is built from the saved XML filter and applied to
                        // QueryClient; SQLFilter then gives the WHERE text.
                        Ufc = new UserFilterComponent(Pool, Params, "", "");
                        Ufc.ActifDynamique = true;
                        Ufc.FilterQuery(QueryClient);
                        Ufc.XMLFilter = _DonneeTFS.FiltreXMLClient;


                        string where = Ufc.SQLFilter;
                        // An empty filter adds no criterion, so no client is selected rather than
                        // every client.
                        if (where != "")
                        {
                            CritereWhere.Add(new InstructionsTable("membre", string.Format("membre.no_membre IN({0} WHERE {1}) ORDER BY membre.nom ", QueryClient, where)));
                        }

                    }

                    break;

                // Pass 3 selects parent rows by counting their remaining active children. A model
                // qualifies when no critmod with quarantaine = 0 points to it, and a client family
                // when no such member does; a parent with no children at all also qualifies.
                case 3:
                    if (_DonneeTFS.TraitementArticle)
                    {
                        //modele (sans critmod)
                        CritereWhere.Add(new InstructionsTable("modele", "(SELECT COUNT(*) FROM critmod AS c WHERE c.no_modele = modele.no_modele AND c.quarantaine = 0) = 0"));


                    }

                    if (_DonneeTFS.TraiementClient)
                    {
                        //famclcli (sans membre)
                        CritereWhere.Add(new InstructionsTable("familleclient", "(SELECT COUNT(*) FROM membre AS m WHERE m.no_familleclient = familleclient.no_familleclient AND m.quarantaine = 0) = 0"));

                    }

                    if (_DonneeTFS.Photo)
                    {
                        // A photo sequence qualifies when no active societe, critmod, profil or
                        // magasin (through magasinphoto) refers to it. COALESCE to 0 keeps NULL
                        // references from emptying each NOT IN test.
                        StringBuilder hWhere = new StringBuilder();
                        hWhere.Append("sequencephoto.no_sequencephoto IN(");
                        hWhere.Append("SELECT s.no_sequencephoto ");
                        hWhere.Append("FROM sequencephoto AS s ");
                        hWhere.Append("WHERE ");

                        hWhere.Append("s.no_sequencephoto NOT IN(");
                        hWhere.Append("SELECT COALESCE(s.no_sequencephoto, 0) ");
                        hWhere.Append("FROM societe AS s ");
                        hWhere.Append("WHERE s.quarantaine = 0");
                        hWhere.Append(") ");

                        hWhere.Append("AND s.no_sequencephoto NOT IN(");
                        hWhere.Append("SELECT COALESCE(c.no_sequencephoto, 0) ");
                        hWhere.Append("FROM critmod AS c ");
                        hWhere.Append("WHERE c.quarantaine = 0");
                        hWhere.Append(") ");

                        hWhere.Append("AND s.no_sequencephoto NOT IN(");
                        hWhere.Append("SELECT COALESCE(p.no_sequencephoto, 0) ");
                        hWhere.Append("FROM profil AS p ");
                        hWhere.Append("WHERE p.quarantaine = 0");
                        hWhere.Append(") ");

                        hWhere.Append("AND s.no_sequencephoto NOT IN(");
                        hWhere.Append("SELECT COALESCE(pm.no_sequencephoto, 0) ");
                        // For magasinphoto the quarantine flag comes from the joined magasin.
                        // Links whose magasin row is missing give a NULL flag, fail the = 0 test
                        // and do not count as active.
                        hWhere.Append("FROM magasinphoto AS pm LEFT JOIN magasin AS m ON(pm.no_magasin = m.no_magasin) ");
                        hWhere.Append("WHERE m.quarantaine = 0");
                        hWhere.Append(")");

                        hWhere.Append(")");//Fin where

                        CritereWhere.Add(new InstructionsTable("sequencephoto", hWhere.ToString()));

                        // A photo qualifies when every sequence linking it has quarantaine 1:
                        // bit_and over the flags is 1 only if all of them are 1, and a photo with
                        // no sequence gets 1 from COALESCE. Example: flags 1 and 0 give 0, so that
                        // photo is kept.
                        hWhere = new StringBuilder();
                        hWhere.Append("SELECT p.no_photo ");
                        hWhere.Append("FROM photo AS p ");
                        hWhere.Append("LEFT JOIN listesequencephoto AS lsp ON(p.no_photo = lsp.no_photo) ");
                        hWhere.Append("LEFT JOIN sequencephoto AS s ON(s.no_sequencephoto = lsp.no_sequencephoto) ");
                        hWhere.Append("GROUP BY p.no_photo ");
                        hWhere.Append("HAVING bit_and(COALESCE(s.quarantaine, 1)) = 1");

                        CritereWhere.Add(new InstructionsTable("photo", "no_photo IN (" + hWhere.ToString() + ")"));


                    }

                    if (_DonneeTFS.TraitementTableArticle)
                    {
                        // An empty list adds no criterion, so no empty IN list is generated.
                        List<string> ListArticle = GetArticlesASupprimer();
                        if (ListArticle.Count > 0)//Pour pas avoir un article vide
                        {
                            CritereWhere.Add(new InstructionsTable("article", "no_article IN (" + StringSQL.GenerationIN(ListArticle) + ")"));
                        }
                    }



                    break;
            }


            return CritereWhere;
        }

        /// <summary>
        /// For each parent that Table references with a NoAction delete rule, appends a LEFT JOIN
        /// to build, skipping names starting with '_'. The join assumes key columns named
        /// no_&lt;parent&gt; on both sides. If the parent has a quarantaine column, Where gets
        /// "parent.quarantaine = 0" (WHERE for the first condition, AND for later ones); otherwise
        /// the walk continues to that parent's own parents. Example: table X with parent magasin
        /// gives "LEFT JOIN magasin ON(X.no_magasin = magasin.no_magasin) " and "WHERE
        /// magasin.quarantaine = 0 ".
        /// </summary>
        private void _Left(StringBuilder build, StringBuilder Where, string Table)
        {
            foreach (DescriptionRelation Relation in _RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject(Table).RelationMontante)
            {
                if (Relation.ForeignTable[0] != '_')
                {
                    if (Relation.TypeDelete == ActionRule.NoAction)
                    {
                        build.AppendFormat("LEFT JOIN {0} ON({1}.no_{0} = {0}.no_{0}) ", Relation.ForeignTable, Table);
                        DescriptionChamps Champs = _RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject(Relation.ForeignTable).Champs;
                        int isActiveChamps = 0;

                        // Only the presence of a quarantaine column matters, so the loop stops at
                        // the first match.
                        foreach (DescriptionChamp hChamps in Champs)
                        {

                            if (hChamps.Nom == "quarantaine")
                            {
                                isActiveChamps++;
                                if (Where.Length == 0)
                                {
                                    Where.AppendFormat("WHERE {0}.quarantaine = 0 ", Relation.ForeignTable);
                                }
                                else
                                {
                                    Where.AppendFormat("AND {0}.quarantaine = 0 ", Relation.ForeignTable);
                                }
                                break;
                            }

                        }
                        // The walk goes up only through parents without a quarantaine column,
                        // joining each in turn off the previous table.
                        if (isActiveChamps == 0)
                        {
                            _Left(build, Where, Relation.ForeignTable);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Queries the articles to remove in pass 3 and returns their numbers as strings.
        /// Candidates have stock &lt;= 0 and an active critmod in a selected collection, and are
        /// not referenced by a Cascade or SetDefault child table whose linked article and critmod
        /// are active in those collections.
        /// </summary>
        private List<string> GetArticlesASupprimer()
        {
            List<string> res = new List<string>();
            StringBuilder hWhere = new StringBuilder();
            hWhere.Append("SELECT article.no_article, article.no_critmod, article.no_libtaille ");
            hWhere.Append("FROM article ");
            hWhere.Append("LEFT JOIN critmod AS c ON (article.no_critmod = c.no_critmod) ");
            hWhere.Append("WHERE no_article NOT IN (");

            // i places a UNION between the child subqueries, one per qualifying relation.
            int i = 0;
            foreach (DescriptionRelation Relation in _RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject("article").RelationDescendante)
            {
                if (Relation.ForeignTable[0] != '_')
                {
                    if (Relation.TypeDelete == ActionRule.Cascade || Relation.TypeDelete == ActionRule.SetDefault)
                    {

                        if (i != 0)
                        {
                            hWhere.Append(" UNION ");
                        }
                        hWhere.Append("SELECT DISTINCT a.no_article ");
                        hWhere.AppendFormat("FROM {0} ", Relation.ForeignTable);
                        // The child's referencing column name is read from its field list at the
                        // relation's first foreign index, and the same name is used in the join
                        // and in the NOT NULL test.
                        hWhere.AppendFormat("LEFT JOIN article a ON ({0}.{1} = a.no_article) ", Relation.ForeignTable,
                            _RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject(Relation.ForeignTable).Champs[Relation.ForeignIndex[0]].Nom);
                        hWhere.Append("LEFT JOIN critmod AS c ON (a.no_critmod = c.no_critmod) ");
                        // "IS NOT NULL" keeps only child rows that really reference an article, so
                        // rows with an empty reference do not add a NULL to the NOT IN list.
                        hWhere.AppendFormat("WHERE {1}.{2} IS NOT NULL AND a.quarantaine = 0 AND c.no_collection IN ({0}) AND c.quarantaine = 0",
                            StringSQL.GenerationIN(_DonneeTFS.ListeDesCollection), Relation.ForeignTable,
                            _RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject(Relation.ForeignTable).Champs[Relation.ForeignIndex[0]].Nom);

                        i++;
                    }
                }
            }

            hWhere.Append(") AND ");
            hWhere.AppendFormat("article.stock <= 0 AND c.no_collection IN ({0}) AND c.quarantaine = 0  ",
                StringSQL.GenerationIN(_DonneeTFS.ListeDesCollection));
            // Sorting by critmod then no_libtaille puts articles sharing both values next to each
            // other, which the callback below relies on.
            hWhere.Append("ORDER BY no_critmod, no_libtaille");

            SQLDirectReader Srd5 = new SQLDirectReader(_SqlConnection, hWhere.ToString());
            Srd5.QueryTimeOut = 172800000;
            Srd5.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                // marqueComp and nom_col hold the previous row's critmod and no_libtaille. An
                // article is returned only when both match the previous row, so the first article
                // of each pair is kept and the rest are returned. Example: rows (10, 100, 1), (11,
                // 100, 1), (12, 100, 2) return only "11".
                String marqueComp = "";
                String nom_col = "";

                while (SqlDataResult.DataReader.Read())
                {
                    string coll = SqlDataResult.DataReader.GetString(1);
                    string newMarque = SqlDataResult.DataReader.GetString(2);

                    if (marqueComp != "" && marqueComp == coll && nom_col != "" && nom_col == newMarque)
                    {
                        res.Add(SqlDataResult.DataReader.GetString(0));
                    }

                    // Both values are updated on every row, so each row is compared only with the
                    // row just before it.
                    marqueComp = coll;
                    nom_col = newMarque;

                }
            };
            Srd5.Execute(_Traitment);

            return res;
        }
    }
}
