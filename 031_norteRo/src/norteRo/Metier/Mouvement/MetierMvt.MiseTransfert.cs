/*
 * Validates a batch of store movement headers, regroups per-size transfer quantities into one line
 * per model and store pair, then imports them inside a transaction. MiseTransfert updates an
 * internal order or a pending transfer receipt; GenerationAvoir sends remaining quantities back
 * from the receiving store to the emitting store. Both methods first obtain a log, then check
 * every header row, then build DicTra2 from DicTra, then register a transaction closing handler
 * that writes the journal and saves the log, and only then import and commit. If any header fails
 * its check, the log is saved and nothing is imported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using RepCommon;
using RepClient;
using GestionBase;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Utilitaire;
using RepGestionBase.Replication;
using TemplateObjet;
using InfosReaders;


namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// GestionStock base de données des mouvements de stock.
    /// </summary>
    public partial class MetierMvt : RepMetier.CMetier, IOptionOArondi
    {
        /// <summary>
        /// Permet de faire une mise à jour de transfert
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="No_MvtMagasins">No_MvtMagasin</param>
        /// <param name="Date"></param>
        /// <param name="No_Collection">collection qui doit être présente dans le magasin destination</param>
        /// <param name="Libelle">Libelle</param>
        /// <param name="Coef"></param>
        /// <param name="Reliquat"></param>
        /// <param name="Preparation"></param>
        /// <param name="DicTra"></param>
        /// <param name="no_logapplicatif"></param>
        /// <param name="NoMvtEnts"></param>
        /// <param name="NoReturns"></param>
        private static void MiseTransfert(ContexteMetier ContexteMetier, List<Int64> No_MvtMagasins, DateTime? Date, Int64 No_Collection, string Libelle, decimal Coef, Boolean Reliquat, Boolean Preparation,
            Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, string no_logapplicatif, List<Int64> NoMvtEnts, NoReturns NoReturns)
        {
            StringBuilder SQL = null;
            // When Reliquat is false, remaining quantities are computed into DicTra before
            // anything else, so the grouping below works on the updated data.
            if (!Reliquat) CalculReliquats(ContexteMetier, No_MvtMagasins, DicTra, false);
            LogWriter log = null;
            SQL = new StringBuilder();
            // Of the selected columns, the row callback reads only the type (0), the update state
            // (2) and the header label (3).
            SQL.Append("SELECT mm.typeent, mm.datevaleur, mm.maj, e.libelle, mm.no_collection  ");
            SQL.Append("FROM mvtmagasin AS mm ");
            SQL.Append("LEFT JOIN mvtent AS e ON(e.no_mvtent = mm.no_mvtent) ");
            SQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(No_MvtMagasins));
            Boolean testerreur = false;
            Boolean cde = false;
            if (log == null)
            {
                // An empty log number starts a new log; any other value reloads the existing log
                // with that number.
                if (no_logapplicatif == "") log = new LogWriter(LoadResources.LoadPack.Translate("Mise à jour de transfert"), TypeLogApplicatif.Mouvement, ContexteMetier.Pool.BaseSchema);
                else
                {
                    var lecture = new SQLDirectReader(ContexteMetier.Pool);
                    // log is assigned only inside this handler, so it is set only once Execute has
                    // delivered the raw result.
                    lecture.RawTraitement += x => log = LogWriter.ReadComplete(x, ContexteMetier.Pool.BaseSchema, no_logapplicatif);
                    lecture.Execute(ContexteMetier.ProgressTraitment);
                }
            }
            // The callback runs once per header row; each return leaves only the current row's
            // check. testerreur records that at least one row failed. When Libelle is null it
            // takes the label of the first row read, and later rows keep that value.
            ContexteMetier.SQLReader(SQL.ToString(), SqlDataResult =>
            {
                TypeRealMvt typeEnt = (TypeRealMvt)SqlDataResult.DataReader.GetInt32(0);
                OpMaj majent = (OpMaj)SqlDataResult.DataReader.GetInt32(2);
                if (Libelle == null) Libelle = SqlDataResult.DataReader.GetString(3);
                // cde becomes true as soon as any row is an internal order, and it then selects
                // the order import path below.
                if (typeEnt == TypeRealMvt.CommandeInterne)
                {
                    cde = true;
                    if (majent != OpMaj.Valide)
                    {
                        log.Add(LoadResources.LoadPack.Translate("Les bons de préparations de transferts ou de commandes internes en brouillons ou en erreur ne peuvent être contrôlés ou validés"), Typeligne.erreur);
                        testerreur = true;
                        return;
                    }
                }
                else if (typeEnt == TypeRealMvt.ReceptionStock)
                {
                    if (majent != OpMaj.Initial)
                    {
                        log.Add(LoadResources.LoadPack.Translate("Seuls les bons en attente de validation peuvent être contrôlés ou validés"), Typeligne.erreur);
                        testerreur = true;
                        return;
                    }
                }
                else
                {
                    log.Add(LoadResources.LoadPack.Translate("Les bons doivent être des commandes internes ou des bons de réceptions de tranferts en attente de validation "), Typeligne.erreur);
                    testerreur = true;
                    return;
                }
            });
            // On a validation failure the log is saved with the caller's NoReturns. No transaction
            // handler has been registered yet, so no journal is written.
            if (testerreur)
            {
                SauveLog(log, ContexteMetier, NoReturns);
                return;
            }
            Instructions i = new Instructions();
            // DicTra2 holds the grouped transfer lines. dicMetierMvt is filled during import and
            // read later by the closing handler.
            Dictionary<string, LigneTra> DicTra2 = new Dictionary<string, LigneTra>();
            Dictionary<string, MetierMvt> dicMetierMvt = new Dictionary<string, MetierMvt>();

            foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> ArticleDic in DicTra)
                foreach (KeyValuePair<int, List<InfoTra>> collectionDico in ArticleDic.Value)
                {
                    // The inner dictionary key becomes the size key as a string: key 3 gives "3".
                    string No_LibTaille = collectionDico.Key.ToString();

                    foreach (InfoTra info in collectionDico.Value)
                    {
                        // Lines are grouped by model, emitter and receiver; for example No_Critmod
                        // 15, emitter 2 and receiver 7 give "15-2-7". All sizes for that
                        // combination then share one LigneTra.
                        string key = string.Format("{0}-{1}-{2}", info.No_Critmod, info.No_MagasinE, info.No_MagasinR);
                        if (!DicTra2.ContainsKey(key))
                        {
                            LigneTra ligneTra = new LigneTra();

                            ligneTra.No_MagasinE = info.No_MagasinE.ToString();
                            ligneTra.No_MagasinR = info.No_MagasinR.ToString();
                            ligneTra.No_CritMod = info.No_Critmod.ToString();
                            // A non-null Date overrides every line's date. When Date is null, the
                            // first InfoTra of each key must carry a DateValeur. Date and Coef_Pa
                            // come from the first InfoTra seen for the key only.
                            ligneTra.DateTra = Date == null ? info.DateValeur.Value : Date.Value;
                            ligneTra.No_Collection = No_Collection.ToString();
                            ligneTra.Coef_Pa = info.Coef_Pa;

                            DicTra2.Add(key, ligneTra);
                        }

                        if (!DicTra2[key].Tailles.ContainsKey(No_LibTaille))
                        {
                            LigneTra.CTailles Cta = new LigneTra.CTailles(info.Ordre);
                            Cta.Qte = 0;
                            Cta.No_LibTaille = info.No_LibTaille;

                            DicTra2[key].Tailles.Add(No_LibTaille, Cta);
                        }

                        // Quantities add up per size: two entries of 4 and 2 for the same key and
                        // size give 6.
                        DicTra2[key].Tailles[No_LibTaille].Qte += info.Qte();
                    }
                }

            var dicModeleErreur = new Dictionary<string, RefErreur>();
            // The handler is subscribed before the import. It therefore sees the dicMetierMvt and
            // dicModeleErreur that the import fills, and it uses the NoReturns supplied by the
            // closing event.
            ContexteMetier.Transaction().EvCloture += (sender, e) =>
            {
                EcritureJournal(ContexteMetier, dicMetierMvt, log, No_MvtMagasins, true, cde, dicModeleErreur, NoMvtEnts);
                SauveLog(log, ContexteMetier, e.NoReturns);
            };
            try
            {
                // Internal orders go through the order import, which takes Coef and Preparation;
                // transfer receipts use the transfer import without them.
                if (cde)
                    ImportationTransfertAJourCommande(ContexteMetier, DicTra2, dicMetierMvt, Libelle, Coef, No_MvtMagasins, Reliquat, Preparation, Date, dicModeleErreur, i, log);
                else
                    ImportationTransfertAJourTransfert(ContexteMetier, DicTra2, dicMetierMvt, Libelle, No_MvtMagasins, Reliquat, Date, dicModeleErreur, i, log);

                // A CancelException rolls back without propagating. Any other exception rolls back
                // and is rethrown.
                ContexteMetier.Commit();
            }
            catch (CancelException) { ContexteMetier.RollBack(); }
            catch { ContexteMetier.RollBack(); throw; }
        }
        /// <summary>
        /// Builds a return of remaining quantities to the emitting store. It always computes the
        /// remaining quantities first (last argument true) and accepts only header rows of type 128
        /// whose state is Initial.
        /// </summary>
        private static void GenerationAvoir(ContexteMetier ContexteMetier, List<Int64> No_MvtMagasins, Int64 No_Collection, string Libelle,
            Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, string no_logapplicatif, NoReturns NoReturns)
        {
            StringBuilder SQL = null;
            CalculReliquats(ContexteMetier, No_MvtMagasins, DicTra, true);
            LogWriter log = null;
            SQL = new StringBuilder();
            SQL.Append("SELECT mm.typeent, mm.datevaleur, mm.maj, e.libelle, mm.no_collection  ");
            SQL.Append("FROM mvtmagasin AS mm ");
            SQL.Append("LEFT JOIN mvtent AS e ON(e.no_mvtent = mm.no_mvtent) ");
            SQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(No_MvtMagasins));
            Boolean testerreur = false;
            Boolean cde = false;
            if (log == null)
            {
                if (no_logapplicatif == "") log = new LogWriter(LoadResources.LoadPack.Translate("retour des reliquats de transfert dans le magasin émetteur"), TypeLogApplicatif.Mouvement, ContexteMetier.Pool.BaseSchema);
                else
                {
                    var lecture = new SQLDirectReader(ContexteMetier.Pool);
                    lecture.RawTraitement += x => log = LogWriter.ReadComplete(x, ContexteMetier.Pool.BaseSchema, no_logapplicatif);
                    lecture.Execute(ContexteMetier.ProgressTraitment);
                }
            }
            // As in MiseTransfert, every row is checked and a single failure is enough to stop the
            // import. Here the type is compared as a raw integer.
            ContexteMetier.SQLReader(SQL.ToString(), SqlDataResult =>
            {
                int typeEnt = SqlDataResult.DataReader.GetInt32(0);
                OpMaj majent = (OpMaj)SqlDataResult.DataReader.GetInt32(2);
                if (Libelle == null) Libelle = SqlDataResult.DataReader.GetString(3);
                if (typeEnt == 128)
                {
                    if (majent != OpMaj.Initial)
                    {
                        log.Add(LoadResources.LoadPack.Translate("Seuls les bons en attente de validation peuvent être contrôlés ou validés"), Typeligne.erreur);
                        testerreur = true;
                        return;
                    }
                }
                else
                {
                    log.Add(LoadResources.LoadPack.Translate("Les bons doivent être des bons de réceptions de transfert en attente de validation "), Typeligne.erreur);
                    testerreur = true;
                    return;
                }
            });
            if (testerreur)
            {
                SauveLog(log, ContexteMetier, NoReturns);
                return;
            }
            Instructions i = new Instructions();
            Dictionary<string, LigneTra> DicTra2 = new Dictionary<string, LigneTra>();
            Dictionary<string, MetierMvt> dicMetierMvt = new Dictionary<string, MetierMvt>();

            foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> ArticleDic in DicTra)
                foreach (KeyValuePair<int, List<InfoTra>> collectionDico in ArticleDic.Value)
                {
                    string No_LibTaille = collectionDico.Key.ToString();

                    foreach (InfoTra info in collectionDico.Value)
                    {
                        // The key also carries the collection and the value date, formatted with
                        // the short date pattern ("d") of the current culture. Lines from
                        // different collections or days therefore stay apart, and receiver comes
                        // before emitter, e.g. "15-7-2-40-" followed by the date.
                        string key = string.Format("{0}-{1}-{2}-{3}-{4:d}", info.No_Critmod, info.No_MagasinR, info.No_MagasinE, info.No_Collection, info.DateValeur);
                        if (!DicTra2.ContainsKey(key))
                        {
                            LigneTra ligneTra = new LigneTra();

                            // Emitter and receiver are swapped, so the generated line moves stock
                            // from the receiving store back to the emitting one.
                            ligneTra.No_MagasinE = info.No_MagasinR.ToString();
                            ligneTra.No_MagasinR = info.No_MagasinE.ToString();
                            ligneTra.No_CritMod = info.No_Critmod.ToString();
                            // The date comes only from DateValeur, so each InfoTra used here must
                            // have one.
                            ligneTra.DateTra = info.DateValeur.Value;
                            ligneTra.No_Collection = info.No_Collection.ToString();
                            ligneTra.Coef_Pa = info.Coef_Pa;
                            DicTra2.Add(key, ligneTra);
                        }
                        if (!DicTra2[key].Tailles.ContainsKey(No_LibTaille))
                        {
                            LigneTra.CTailles Cta = new LigneTra.CTailles(info.Ordre);
                            Cta.Qte = 0;
                            Cta.No_LibTaille = info.No_LibTaille;

                            DicTra2[key].Tailles.Add(No_LibTaille, Cta);
                        }
                        DicTra2[key].Tailles[No_LibTaille].Qte += info.Qte();
                        // The linked movement numbers of every contributing InfoTra are appended
                        // to the grouped line, keeping the link to the original movements.
                        DicTra2[key].No_MvtMagasinsLien.AddRange(info.No_MvtMagasinsLien);
                    }
                }

            var dicModeleErreur = new Dictionary<string, RefErreur>();
            ContexteMetier.Transaction().EvCloture += (sender, e) =>
            {
                // cde is never set in this method, so the journal call always receives false,
                // together with an empty header list.
                EcritureJournal(ContexteMetier, dicMetierMvt, log, No_MvtMagasins, true, cde, dicModeleErreur, new List<Int64>());
                SauveLog(log, ContexteMetier, e.NoReturns);
            };
            try
            {
                // génèration d'un avoir
                MiseTransfert(ContexteMetier, No_MvtMagasins, null, No_Collection, Libelle, -1, false, new List<long>(), ref NoReturns, no_logapplicatif); // mode retour

                if (NoReturns.ReturnNo_Interne("logapplicatif") != "") no_logapplicatif = NoReturns.ReturnNo_Interne("logapplicatif");

                // Importation dans le magasin émetteur
                ImportationTransfert(ContexteMetier, DicTra2, dicMetierMvt, Libelle, 1, TypeUniversalMvt.EmissionRet, PolitiqueDeSaisie.TransfertDirect, null, log, true, false);


                // The commit covers both the return update and the import into the emitting store,
                // so a failure in either step rolls back both.
                ContexteMetier.Commit();
            }
            catch (CancelException) { ContexteMetier.RollBack(); }
            catch { ContexteMetier.RollBack(); throw; }
        }

    }
}
