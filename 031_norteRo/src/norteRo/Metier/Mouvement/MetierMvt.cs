/*
 * Turns scanned barcode quantities, or the open quantities of existing store movements, into
 * transfer lines grouped by model, sending store and receiving store, and hands them to import and
 * journal routines inside the business context's transaction. MiseTransfertBarre merges the
 * scanned codes and resolves them through CalculInfoTra into a dictionary keyed
 * "critmod-emitting-receiving" and then by size order. It checks the target movements with
 * ControlMvtMagasins, picks an import routine from their type and update state, then commits or
 * rolls back. Journal writing and log saving are attached to the transaction's close event. The
 * reliquat helpers read detail rows whose qt_cde minus qt_mvtcde minus qt_a is positive and pass
 * them on with the same grouping.
 */
using System;
using LoadResources;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using RepGestionBase;
using RepGestionBase.Utilitaire;
using RepMetier;
using TemplateObjet;
using RepCommon;
using Npgsql;
using RepGestionSQL;
using RepGestionBase.Replication;
using norteRo.Metier.Mouvement;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {

        public static void MiseTransfertBarre(ContexteMetier ContexteMetier, List<CodeQte> CodeBarres, long NoMvtMagasin, ref LogWriter LogWriter, DateTime DateValeur, bool Reliquat = true, TypeUniversalMvt typeuniversalmvt = TypeUniversalMvt.ControleTraCI, string libelle = "", decimal CoefPA = 1, Instructions InsExterieur = null)
        {
            // Merges duplicate codes after trimming, so " ABC" with 2 and "ABC" with 3 become one
            // entry "ABC" with 5. Fresh CodeQte objects are stored, so the += below never changes
            // the caller's list entries.
            Dictionary<string, CodeQte> dicbarres = new Dictionary<string, CodeQte>();
            foreach (CodeQte CodeBarre in CodeBarres)
            {
                string Codebarre = CodeBarre.Code.Trim();
                if (dicbarres.ContainsKey(Codebarre))
                {
                    dicbarres[Codebarre].Qte += CodeBarre.Qte;
                }
                else
                {
                    dicbarres.Add(Codebarre, new CodeQte(Codebarre, CodeBarre.Qte));
                }
            }

            // Outer key is "No_Critmod-No_MagasinE-No_MagasinR", for example "12-3-7". The inner
            // key is the size order, and each list holds every resolved InfoTra for that size.
            Dictionary<string, Dictionary<int, List<InfoTra>>> dicTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
            Dictionary<string, int> dicCoderreur = new Dictionary<string, int>();

            // Cpt counts every row returned by the lookup and Cpt2 only the rows that resolved to
            // a model; dicbarres is emptied of each code the lookup returned.
            int Cpt = 0;
            int Cpt2 = 0;

            CalculInfoTra(ContexteMetier, dicTra, dicCoderreur, ref Cpt, ref Cpt2, dicbarres, NoMvtMagasin);
            // No row came back for any code, so the method returns before a log is even created
            // and the unknown codes are not reported.
            if (Cpt == 0) return;

            // LogWriter is passed by ref, so a writer created here goes back to the caller.
            if (LogWriter == null)
            {
                LogWriter = new LogWriter(LoadPack.Translate("Mise à jour de transfert"), TypeLogApplicatif.Liaison, ContexteMetier.Pool.BaseSchema);
            }
            // A ref parameter cannot be captured by a lambda in C#, so the close handler below
            // uses this local copy.
            LogWriter logwriter = LogWriter;

            logwriter.Add(LoadPack.StringFormat("Mise à jour de transfert :  {0}", libelle), Typeligne.Titre);
            foreach (KeyValuePair<string, int> Err in dicCoderreur)
            {
                // Each unknown code is logged once, with the total quantity requested for it.
                logwriter.Add(LoadPack.StringFormat("Quantité(s) demandé(s) {0} pour le code barres inconnue {1}", Err.Value, Err.Key), Typeligne.Entete);
            }

            // Unknown codes have been logged, but nothing resolved, so there are no lines to
            // write.
            if (Cpt2 == 0) return;

            // One LigneTra per model and store pair; its Tailles are keyed by the size order as
            // text and sum the quantities for that size.
            Dictionary<string, LigneTra> dicLigneTra = new Dictionary<string, LigneTra>();
            Dictionary<string, MetierMvt> dicMetierMvt = new Dictionary<string, MetierMvt>();

            foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> M_CriMod in dicTra)
            {
                foreach (KeyValuePair<int, List<InfoTra>> M_LibTaille in M_CriMod.Value)
                {
                    string key_t = M_LibTaille.Key.ToString();
                    foreach (InfoTra M_InfoTra in M_LibTaille.Value)
                    {
                        // Same key format as dicTra, so each outer dictionary entry maps to
                        // exactly one LigneTra.
                        string key = string.Format("{0}-{1}-{2}", M_InfoTra.No_Critmod, M_InfoTra.No_MagasinE, M_InfoTra.No_MagasinR);
                        if (!dicLigneTra.ContainsKey(key))
                        {
                            LigneTra Lig = new LigneTra();
                            Lig.No_MagasinE = M_InfoTra.No_MagasinE.ToString();
                            Lig.No_MagasinR = M_InfoTra.No_MagasinR.ToString();
                            Lig.No_CritMod = M_InfoTra.No_Critmod.ToString();
                            Lig.DateTra = DateValeur;
                            Lig.No_Collection = M_InfoTra.No_Collection.ToString();
                            Lig.Coef_Pa = M_InfoTra.Coef_Pa;
                            dicLigneTra.Add(key, Lig);
                        }
                        if (!dicLigneTra[key].Tailles.ContainsKey(key_t))
                        {
                            // The size entry starts at zero and accumulates below; two InfoTra of
                            // the same size order each add their Qte() to one total.
                            LigneTra.CTailles T1 = new MetierMvt.LigneTra.CTailles(M_InfoTra.Ordre);
                            T1.Qte = 0;
                            T1.No_LibTaille = M_InfoTra.No_LibTaille;
                            dicLigneTra[key].Tailles.Add(key_t, T1);
                        }
                        dicLigneTra[key].Tailles[key_t].Qte += M_InfoTra.Qte();
                    }
                }
            }
            if (InsExterieur == null) InsExterieur = new Instructions();

            Dictionary<string, RefErreur> dicModeleErreur = new Dictionary<string, RefErreur>();

            // Seeded with the single target movement; ControlMvtMagasins clears and refills it
            // with the movements it accepts.
            List<long> mvtmagasins = new List<long>();
            mvtmagasins.Add(NoMvtMagasin);

            // These are captured variables, not values, so the close handler sees whatever the
            // switch below assigns, not these initial false values.
            bool Cde = false;
            bool negatif = false;
            // Subscribed before any import so that the journal and log are written when the
            // transaction closes, using the NoReturns carried by the event.
            ContexteMetier.Transaction().EvCloture += (sender, e) =>
            {
                // Unlike mvtmagasins, this list always holds only the original NoMvtMagasin.
                List<long> MvtMagasins = new List<long>();
                MvtMagasins.Add(NoMvtMagasin);

                EcritureJournal(ContexteMetier, dicMetierMvt, logwriter, mvtmagasins, negatif, Cde, dicModeleErreur, MvtMagasins);

                if (logwriter != null)
                {
                    SauveLog(logwriter, ContexteMetier, e.NoReturns);
                }
            };

            try
            {
                if (typeuniversalmvt == TypeUniversalMvt.ControleTraCI || typeuniversalmvt == TypeUniversalMvt.ControleTraRE)
                {
                    // -2 stays as the result when no movement row is read.
                    int result = -2;
                    int result2 = -2;
                    // Stops without committing when the selected movements differ in type or
                    // state, are none, or are draft or in error; the rollback does not run the
                    // close handler, so the log that holds the reasons is saved here.
                    if (!ControlMvtMagasins(ContexteMetier, logwriter, mvtmagasins, ref result, ref result2))
                    {
                        ContexteMetier.RollBack();
                        SauveLog(logwriter, ContexteMetier, new NoReturns());
                        return;
                    }


                    // result is the shared typeent of the checked movements and result2 their
                    // shared maj value.
                    switch ((TypeRealMvt)result)
                    {
                        case TypeRealMvt.CommandeInterne:
                            ImportationTransfertAJourCommande(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, -1, mvtmagasins, Reliquat, false, DateValeur, dicModeleErreur, InsExterieur, logwriter);

                            // An internal order is journalled as an order with negative sign.
                            Cde = true;
                            negatif = true;
                            break;
                        case TypeRealMvt.ReceptionFournisseur:
                        case TypeRealMvt.ReceptionStock:
                            // A stock reception imports nothing, but both receptions still set Cde
                            // false and negatif true.
                            switch ((OpMaj)result2)
                            {
                                case OpMaj.ReceptionTransfert:
                                    ImportationTransfertAJourTransfert(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, mvtmagasins, Reliquat, DateValeur, dicModeleErreur, InsExterieur, logwriter);
                                    break;
                                case OpMaj.ReceptionStock:
                                    // rien à faire
                                    break;
                            }
                            Cde = false;
                            negatif = true;
                            break;
                        // Any other type imports nothing and leaves both flags false, yet the
                        // transaction is still committed.
                        default:
                            break;

                    }
                }
                else
                {
                    // Non-control types import the lines directly, applying the caller's CoefPA.
                    ImportationTransfert(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, CoefPA, typeuniversalmvt, PolitiqueDeSaisie.Aucune, InsExterieur, logwriter, true, false);
                    // The real movement kind sits in the upper 16 bits of the universal type; for
                    // example, a value of 0x00030005 shifted right by 16 gives 3.
                    switch ((TypeRealMvt)(((int)(typeuniversalmvt)) >> 16))
                    {
                        case TypeRealMvt.ReceptionFournisseur:
                        case TypeRealMvt.ReceptionStock:
                        case TypeRealMvt.EmissionStock:
                        case TypeRealMvt.AjustementStock:
                        case TypeRealMvt.VenteClient:
                            negatif = true;
                            break;
                    }

                    // Every non-control import is journalled as an order, and the sign depends
                    // only on the kind matched above.
                    Cde = true;
                }
                ContexteMetier.Commit();
            }
            catch (CancelException)
            {
                // A cancellation only undoes the work and is not rethrown to the caller.
                ContexteMetier.RollBack();
            }
            catch
            {
                // Any other failure undoes the transaction and is rethrown unchanged.
                ContexteMetier.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Checks every movement linked to a barcode transfer header in the same way as
        /// ControlMvtMagasins, but appends to mvtmagasins without clearing it first. TypeEnt and
        /// Maj receive the shared values, or -2 when no row was read.
        /// </summary>
        private static bool ControlEntTraBar(ContexteMetier ContexteMetier, string No_EntTraBar, LogWriter logwriter, List<long> mvtmagasins, ref int TypeEnt, ref int Maj)
        {

            StringBuilder sSQL = new StringBuilder();
            sSQL.Append("SELECT DISTINCT t.no_mvtmagasin, mm.typeent, mm.maj, e.libelle ");
            sSQL.Append("FROM tralienbar AS t ");
            sSQL.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = t.no_mvtmagasin) ");
            sSQL.Append("LEFT JOIN enttrabar AS e ON(e.no_enttrabar = t.no_enttrabar) ");
            // A null header number becomes an empty string, and single quotes are doubled before
            // the number is inlined.
            sSQL.AppendFormat("WHERE t.no_enttrabar = '{0}'", (No_EntTraBar ?? "").Replace("'", "''"));

            int typeent = -2;
            int maj = -2;
            bool testerreur = false;
            string libelle = "";

            // The first row sets the reference type and state. A later row that differs is logged
            // and skipped without being added; for example, typeent 5, 5, 7 adds two movements and
            // flags an error.
            ContexteMetier.SQLReader(sSQL.ToString(), SqlDataResult =>
            {
                libelle = SqlDataResult.DataReader.GetString(3);
                if (typeent != -2 && typeent != SqlDataResult.DataReader.GetInt32(1))
                {
                    logwriter.Add(LoadPack.StringFormat("{0} : Tous les bons doivent être du même type", libelle), Typeligne.Erreur);
                    testerreur = true;
                }
                else if (maj != -2 && maj != SqlDataResult.DataReader.GetInt32(2))
                {
                    logwriter.Add(LoadPack.StringFormat("{0} : Tous les bons doivent dans le même état de mise à jour", libelle), Typeligne.Erreur);
                    testerreur = true;
                }
                else
                {
                    typeent = SqlDataResult.DataReader.GetInt32(1);
                    maj = SqlDataResult.DataReader.GetInt32(2);
                    mvtmagasins.Add(SqlDataResult.DataReader.GetInt64(0));
                }
            });

            // The out values are set even when the check fails below.
            TypeEnt = typeent;
            Maj = maj;
            if (testerreur) return false;

            // With no rows, libelle is still empty, so the message starts with an empty label.
            if (mvtmagasins.Count == 0)
            {
                logwriter.Add(LoadPack.StringFormat("{0} : Aucun bon sélectionne ne peut être contrôlé ou validé", libelle), Typeligne.Entete);
                return false;
            }

            // A state below 1 rejects the whole set; -2 cannot reach here, because at least one
            // accepted row has set maj.
            if (maj < 1)
            {
                logwriter.Add(LoadPack.StringFormat("{0} : Les bons en brouillons ou en erreur ne peuvent être contrôlés ou validés", libelle), Typeligne.Entete);
                return false;
            }


            return true;

        }

        private static bool ControlMvtMagasins(ContexteMetier ContexteMetier, LogWriter logwriter, List<long> mvtmagasins, ref int TypeEnt, ref int Maj)
        {

            StringBuilder sSQL = new StringBuilder();
            sSQL.Append("SELECT DISTINCT mm.no_mvtmagasin, mm.typeent, mm.maj, e.libelle ");
            sSQL.Append("FROM mvtmagasin AS mm ");
            sSQL.Append("LEFT JOIN mvtent AS e USING(no_mvtent) ");
            // The IN list is built from the incoming ids before the list is cleared, so this order
            // must be kept.
            sSQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(mvtmagasins));
            // From here the list holds only the ids returned by the query that passed the checks;
            // an id with no mvtmagasin row is dropped silently.
            mvtmagasins.Clear();

            int typeent = -2;
            int maj = -2;
            bool testerreur = false;
            string libelle = "";


            ContexteMetier.SQLReader(sSQL.ToString(), SqlDataResult =>
            {
                libelle = SqlDataResult.DataReader.GetString(3);
                // Same rule as ControlEntTraBar: the first row fixes type and state, and each
                // mismatching row is logged and excluded.
                if (typeent != -2 && typeent != SqlDataResult.DataReader.GetInt32(1))
                {
                    logwriter.Add(LoadPack.StringFormat("{0} : Tous les bons doivent être du même type", libelle), Typeligne.Erreur);
                    testerreur = true;
                }
                else if (maj != -2 && maj != SqlDataResult.DataReader.GetInt32(2))
                {
                    logwriter.Add(LoadPack.StringFormat("{0} : Tous les bons doivent dans le même état de mise à jour", libelle), Typeligne.Erreur);
                    testerreur = true;
                }
                else
                {
                    typeent = SqlDataResult.DataReader.GetInt32(1);
                    maj = SqlDataResult.DataReader.GetInt32(2);
                    mvtmagasins.Add(SqlDataResult.DataReader.GetInt64(0));
                }
            });

            TypeEnt = typeent;
            Maj = maj;
            if (testerreur) return false;

            if (mvtmagasins.Count == 0)
            {
                logwriter.Add(LoadPack.StringFormat("{0} : Aucun bon sélectionne ne peut être contrôlé ou validé", libelle), Typeligne.Entete);
                return false;
            }

            // Draft or error movements (maj below 1) stop the whole operation, even when type and
            // state agree.
            if (maj < 1)
            {
                logwriter.Add(LoadPack.StringFormat("{0} : Les bons en brouillons ou en erreur ne peuvent être contrôlés ou validés", libelle), Typeligne.Entete);
                return false;
            }


            return true;

        }

        private static void CalculInfoTra(ContexteMetier ContexteMetier, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, Dictionary<string, int> DicCodeErreur, ref int Cpt, ref int Cpt2, string No_EntTraBar)
        {

            // Local counters are needed because the ref parameters cannot be used inside the
            // reader lambda; they are written back after the read.
            int cpt = Cpt;
            int cpt2 = Cpt2;

            StringBuilder sSQL = new StringBuilder();
            sSQL.Append("SELECT c.no_critmod, t.no_magasinlien, t.no_magasin, lt.ordre, t.qte_d, t.qte_m, t.no_tracode, t.code, lt.no_libtaille, e.coef_pa ");
            sSQL.Append("FROM enttrabar AS e ");
            sSQL.Append("LEFT JOIN tracode AS t ON(e.no_enttrabar = t.no_enttrabar) ");
            // A scanned code matches either an article code meeting the article condition exactly,
            // or a type 2 code equal to the scan minus its last character. For example, "12345678"
            // also matches "1234567" if that code has type 2.
            sSQL.AppendFormat("LEFT JOIN code AS co ON((co.code = t.code AND {0}) or (co.code = substr(t.code ,1 , length(btrim(t.code)) - 1) and co.type = 2)) ", ConditionCode.RetourWhereArticle("co"));
            sSQL.Append("LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) ");
            sSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
            sSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) ");
            // Only lines with a positive qte_d that are not in quarantine are read.
            sSQL.AppendFormat("WHERE e.no_enttrabar = '{0}' AND t.qte_d > 0 and t.quarantaine = 0", (No_EntTraBar ?? "").Replace("'", "''"));
            ContexteMetier.SQLReader(sSQL.ToString(), SqlDataResult =>
            {
                // A line whose code has no model is unknown, and its qte_d is added to that code's
                // error total.
                if (SqlDataResult.DataReader.IsDBNull(0))
                {
                    string code = SqlDataResult.DataReader.GetString(7).Trim();
                    if (!DicCodeErreur.ContainsKey(code)) DicCodeErreur.Add(code, 0);
                    DicCodeErreur[code] += SqlDataResult.DataReader.GetInt32(4);
                }
                else
                {
                    // Column 1 is passed both as the second and as the tenth argument.
                    InfoTra Infos = new InfoTra(SqlDataResult.DataReader.GetInt64(0), SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetInt64(2), SqlDataResult.DataReader.GetInt32(3), SqlDataResult.DataReader.GetInt32(4), SqlDataResult.DataReader.GetInt32(5), SqlDataResult.DataReader.GetInt64(6), SqlDataResult.DataReader.GetInt64(8), 0, SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetDecimal(9), 0, null, null);

                    string key = string.Format("{0}-{1}-{2}", Infos.No_Critmod, Infos.No_MagasinE, Infos.No_MagasinR);
                    if (!DicTra.ContainsKey(key)) DicTra.Add(key, new Dictionary<int, List<InfoTra>>());
                    if (!DicTra[key].ContainsKey(Infos.Ordre)) DicTra[key].Add(Infos.Ordre, new List<InfoTra>());
                    DicTra[key][Infos.Ordre].Add(Infos);
                    cpt2++;
                }
                // Each row read, resolved or not, increases cpt, while only resolved rows increase
                // cpt2.
                cpt++;

            });

            Cpt = cpt;
            Cpt2 = cpt2;
        }

        private static void CalculInfoTra(ContexteMetier ContexteMetier, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, Dictionary<string, int> DicCodeErreur, ref int Cpt, ref int Cpt2, Dictionary<string, CodeQte> dicbarres, long No_MvtMagasin)
        {
            // The codes are already trimmed and unique, because MiseTransfertBarre merged them.
            List<string> codebarres = new List<string>();
            foreach (CodeQte item in dicbarres.Values)
            {
                codebarres.Add(item.Code);
            }

            int cpt = Cpt;
            int cpt2 = Cpt2;

            StringBuilder sSQL = new StringBuilder();
            sSQL.Append("SELECT c.no_critmod, mm.no_magasinlien, mm.no_magasin, lt.ordre, 0, 0, 0, co.code, lt.no_libtaille, mm.coef_pa, mm.no_collection ");
            sSQL.Append("FROM code AS co ");
            sSQL.Append("LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) ");
            sSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
            sSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) ");
            // Every row joins the same movement, so all lines take its stores, PA coefficient and
            // collection.
            sSQL.AppendFormat("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = {0}) ", No_MvtMagasin);
            sSQL.Append("LEFT JOIN mvtent AS e USING(no_mvtent) ");
            sSQL.AppendFormat("WHERE co.code IN({0})", StringSQL.GenerationINCote(codebarres));
            ContexteMetier.SQLReader(sSQL.ToString(), SqlDataResult =>
            {
                string Codebarre = SqlDataResult.DataReader.GetString(7).Trim();
                int qte = 0;
                // The quantity is taken once and the code is removed, so if a code maps to two
                // size rows, the first gets the full quantity (say 5) and the second gets 0.
                if (dicbarres.ContainsKey(Codebarre))
                {
                    qte = dicbarres[Codebarre].Qte;
                    dicbarres.Remove(Codebarre);
                }

                // A known code without a linked model goes to the error totals with its scanned
                // quantity.
                if (SqlDataResult.DataReader.IsDBNull(0))
                {
                    if (!DicCodeErreur.ContainsKey(Codebarre)) DicCodeErreur.Add(Codebarre, 0);
                    DicCodeErreur[Codebarre] += qte;
                }
                else
                {
                    InfoTra Infos = new InfoTra(SqlDataResult.DataReader.GetInt64(0), SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetInt64(2), SqlDataResult.DataReader.GetInt32(3), qte, 0, 0, SqlDataResult.DataReader.GetInt64(8), 0, SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetDecimal(9), SqlDataResult.DataReader.GetInt64(10), null, null);

                    string key = string.Format("{0}-{1}-{2}", Infos.No_Critmod, Infos.No_MagasinE, Infos.No_MagasinR);
                    if (!DicTra.ContainsKey(key)) DicTra.Add(key, new Dictionary<int, List<InfoTra>>());
                    if (!DicTra[key].ContainsKey(Infos.Ordre)) DicTra[key].Add(Infos.Ordre, new List<InfoTra>());
                    DicTra[key][Infos.Ordre].Add(Infos);
                    cpt2++;
                }
                cpt++;

            });

            // The codes still left were never returned by the query, so their whole quantity is
            // reported as unknown.
            foreach (CodeQte CodeBarre in dicbarres.Values)
            {
                if (!DicCodeErreur.ContainsKey(CodeBarre.Code)) DicCodeErreur.Add(CodeBarre.Code, 0);
                DicCodeErreur[CodeBarre.Code] += CodeBarre.Qte;
            }

            Cpt = cpt;
            Cpt2 = cpt2;
        }

        public static void MiseTransfert(ContexteMetier ContexteMetier, List<long> No_MvtMagasins, DateTime? Date, long No_Collection, string Libelle, decimal Coef, bool Preparation, List<long> NoMvtEnts, ref NoReturns NoReturns, string no_logapplicatif = "")
        {
            StringBuilder sSQL = new StringBuilder();
            // When typeent equals the x'80' value, the movement's store and linked store are
            // swapped in the two store columns, so the emitting and receiving stores in the key
            // follow the direction of the movement.
            sSQL.Append("SELECT c.no_critmod, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, lt.ordre, d.qt_cde - d.qt_mvtcde - d.qt_a, lt.no_libtaille, l.no_mvtlig, mm.no_magasin, mm.coef_pa, mm.datevaleur ");
            sSQL.Append("FROM mvtdet AS d ");
            sSQL.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
            sSQL.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
            sSQL.Append("LEFT JOIN mvtent AS e ON(mm.no_mvtent = e.no_mvtent) ");
            sSQL.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
            sSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = a.no_critmod) ");
            sSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
            // Only details with a positive remainder (qt_cde minus qt_mvtcde minus qt_a) are read,
            // in order of line code.
            sSQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0}) AND d.qt_cde - d.qt_mvtcde - d.qt_a > 0 ORDER BY l.code_ligne", StringSQL.GenerationIN(No_MvtMagasins));

            int cpt = 0;
            Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
            ContexteMetier.SQLReader(sSQL.ToString(), SqlDataResult =>
            {
                // The quantity is that remainder, so each InfoTra carries what is still open on
                // its detail.
                InfoTra Infos = new InfoTra(SqlDataResult.DataReader.GetInt64(0), SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetInt64(2), SqlDataResult.DataReader.GetInt32(3), SqlDataResult.DataReader.GetInt32(4), 0, 0, SqlDataResult.DataReader.GetInt64(5), SqlDataResult.DataReader.GetInt64(6), SqlDataResult.DataReader.GetInt64(7), SqlDataResult.DataReader.GetDecimal(8), 0, SqlDataResult.DataReader.GetDateTime(9), null);
                string key = string.Format("{0}-{1}-{2}", Infos.No_Critmod, Infos.No_MagasinE, Infos.No_MagasinR);
                if (!DicTra.ContainsKey(key)) DicTra.Add(key, new Dictionary<int, List<InfoTra>>());
                if (!DicTra[key].ContainsKey(Infos.Ordre)) DicTra[key].Add(Infos.Ordre, new List<InfoTra>());
                DicTra[key][Infos.Ordre].Add(Infos);
                cpt++;
            });

            // When no open quantity remains, nothing is passed on and NoReturns is left untouched.
            if (cpt == 0) return;

            // The grouped remainders are handed to the full overload, together with the caller's
            // Preparation flag and the NoReturns it was given.
            MiseTransfert(ContexteMetier, No_MvtMagasins, Date, No_Collection, Libelle, Coef, true, Preparation, DicTra, no_logapplicatif, NoMvtEnts, NoReturns);

        }
        public static void AnnulationReliquat(ContexteMetier ContexteMetier, long No_MvtMagasins)
        {
            // Wraps the single movement in a list and uses the list overload.
            List<long> lstmagasins = new List<long>();
            lstmagasins.Add(No_MvtMagasins);
            AnnulationReliquat(ContexteMetier, lstmagasins);
        }

        public static void AnnulationReliquat(ContexteMetier ContexteMetier, List<long> No_MvtMagasins)
        {
            NoReturns NoReturns = new NoReturns();
            // Passes an empty line dictionary, coefficient -1 and both flags false to the full
            // overload, with a fresh NoReturns that is not returned to the caller.
            MiseTransfert(ContexteMetier, No_MvtMagasins, null, 0, "", -1, false, false, new Dictionary<string, Dictionary<int, List<InfoTra>>>(), "", new List<long>(), NoReturns);

        }

        public static void AvoirSurReliquat(ContexteMetier ContexteMetier, long No_MvtMagasins)
        {
            // Wraps the single movement in a list and uses the list overload.
            List<long> lstmagasins = new List<long>();
            lstmagasins.Add(No_MvtMagasins);
            AvoirSurReliquat(ContexteMetier, lstmagasins);
        }

        public static void AvoirSurReliquat(ContexteMetier ContexteMetier, List<long> No_MvtMagasins)
        {
            NoReturns NoReturns = new NoReturns();
            // Passes an empty line dictionary to GenerationAvoir with a fresh NoReturns; the
            // caller gets no numbers back.
            GenerationAvoir(ContexteMetier, No_MvtMagasins, 0, "", new Dictionary<string, Dictionary<int, List<InfoTra>>>(), "", NoReturns);

        }

        private static void CalculReliquats(ContexteMetier ContexteMetier, List<long> No_MvtMagasins, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra, bool Qte = false)
        {
            StringBuilder sSQL = new StringBuilder();
            // GREATEST keeps the quantity from going below zero, and the store columns are swapped
            // for x'80' movements as in MiseTransfert.
            sSQL.Append("SELECT c.no_critmod, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, lt.ordre, GREATEST(d.qt_cde - d.qt_mvtcde - d.qt_a, 0), lt.no_libtaille, l.no_mvtlig, mm.no_magasin, mm.coef_pa, mm.no_collection, mm.datevaleur, mm.no_mvtmagasin ");
            sSQL.Append("FROM mvtdet AS d ");
            sSQL.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
            sSQL.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
            sSQL.Append("LEFT JOIN mvtent AS e ON(mm.no_mvtent = e.no_mvtent) ");
            sSQL.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
            sSQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = a.no_critmod) ");
            sSQL.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
            sSQL.AppendFormat("WHERE mm.no_mvtmagasin IN({0}) AND d.qt_cde - d.qt_mvtcde - d.qt_a > 0 ORDER BY l.code_ligne", StringSQL.GenerationIN(No_MvtMagasins));
            ContexteMetier.SQLReader(sSQL.ToString(), SqlDataResult =>
            {
                // With Qte false, each InfoTra gets quantity 0 and records only the size, its
                // detail line and its movement.
                InfoTra Infos = new InfoTra(SqlDataResult.DataReader.GetInt64(0), SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetInt64(2), SqlDataResult.DataReader.GetInt32(3), (Qte) ? SqlDataResult.DataReader.GetInt32(4) : 0, 0, 0, SqlDataResult.DataReader.GetInt64(5), SqlDataResult.DataReader.GetInt64(6), SqlDataResult.DataReader.GetInt64(7), SqlDataResult.DataReader.GetDecimal(8), SqlDataResult.DataReader.GetInt64(9), SqlDataResult.DataReader.GetDateTime(10), SqlDataResult.DataReader.GetInt64(11));

                string key = string.Format("{0}-{1}-{2}", Infos.No_Critmod, Infos.No_MagasinE, Infos.No_MagasinR);
                if (!DicTra.ContainsKey(key)) DicTra.Add(key, new Dictionary<int, List<InfoTra>>());
                // Only the first detail per size order is kept, in line code order; a second line
                // of the same model, store pair and size order is dropped, not appended.
                if (!DicTra[key].ContainsKey(Infos.Ordre))
                {
                    DicTra[key].Add(Infos.Ordre, new List<InfoTra>());
                    DicTra[key][Infos.Ordre].Add(Infos);
                }
            });
        }
    }

}
