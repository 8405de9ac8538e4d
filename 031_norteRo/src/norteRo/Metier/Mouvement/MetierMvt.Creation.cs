/*
 * Builds and fills stock transfer movements from existing order documents. LectureBonMaj reads
 * what is still open on each size of the given documents into a dictionary keyed
 * "critmod-sender-receiver", and also records which documents belong to which store.
 * CalculMiseAJour splits an available quantity over one ordered size at a time. CreateTransfert
 * and AjoutTailleTranfert find or create one MetierMvt per uniqueness key in a shared
 * DicMetierMvt, set its quantities and prices, and queue database instructions in a dictionary of
 * Instructions. ControlMetier rolls back every gathered movement when checks fail. The static Load
 * and CreateMvt factories build a MetierMvt from the database or as a new movement of a given
 * type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RepGestionBase;
using RepMetier;

using RepGestionBase.Utilitaire;
using RepGestionSQL;
using Npgsql;
using RepGestionBase.Replication;
using RepCommon;
using TemplateObjet.ParamsControl;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        /// <summary>
        /// Spends qtetotal, the quantity still to move, on one ordered size. On return, mvt is the
        /// quantity moved, mvtcde is the share of the order it covers, and a is the quantity that
        /// goes to the qt_a side. Quantities are compared by magnitude with Math.Abs, so negative
        /// quantities follow the same branches. fin at zero or below marks the last line: that line
        /// takes everything left.
        /// </summary>
        private static void CalculMiseAJour(bool Reliquat, LigneTra.CTailles taillecde, int fin, ref int qtetotal, ref int mvt, ref int mvtcde, ref int a)
        {
            // Last line with enough quantity: the whole surplus is moved here but only the ordered
            // quantity counts as covered. For example, with an ordered quantity of 5, qtetotal 8
            // and fin 0, mvt is 8, mvtcde is 5 and qtetotal drops to 0.
            if (fin <= 0 && Math.Abs(qtetotal) >= Math.Abs(taillecde.Qte))
            {
                mvt = qtetotal;
                mvtcde = taillecde.Qte;
                a = 0;
                qtetotal = 0;
                return;
            }

            // Not the last line and fully covered: only the ordered quantity is taken and the rest
            // stays for later sizes. For example, with an ordered quantity of 5, qtetotal 8 and
            // fin 1, mvt and mvtcde are 5 and qtetotal is left at 3.
            if (Math.Abs(qtetotal) >= Math.Abs(taillecde.Qte))
            {
                qtetotal = qtetotal - taillecde.Qte;
                mvt = taillecde.Qte;
                mvtcde = taillecde.Qte;
                a = 0;
                return;
            }

            // This is a partial cover. Everything left is moved and the ordered quantity shrinks
            // by that amount. For example, with an ordered quantity of 5 and qtetotal 3, mvt is 3
            // and taillecde.Qte becomes 2. qtetotal is then spent, so the next lines get nothing.
            if (Math.Abs(qtetotal) > 0)
            {
                mvt = qtetotal;
                mvtcde = qtetotal;
                taillecde.Qte -= qtetotal;
                qtetotal = 0;
                if (!Reliquat)
                {
                    a = taillecde.Qte;
                }
                else
                {
                    a = 0;
                }
                return;
            }

            // Nothing is left to move. Without Reliquat the whole ordered quantity goes to a; with
            // Reliquat, a stays 0, so the order keeps its remainder open.
            if (!Reliquat)
            {
                mvt = 0;
                mvtcde = 0;
                a = taillecde.Qte;
                return;
            }

            mvt = 0;
            mvtcde = 0;
            a = 0;
        }

        /// <summary>
        /// Counts, for each size order value (Ordre), how many sizes across all lines of DicCde
        /// carry it. For example, two lines that each have sizes 1 and 2 give {1:2, 2:2}. An empty
        /// DicCde gives an empty dictionary.
        /// </summary>
        private static Dictionary<int, int> CleTaille(Dictionary<long, LigneTra> DicCde)
        {
            Dictionary<int, int> dicOrdre = new Dictionary<int, int>();
            foreach (KeyValuePair<long, LigneTra> Ligne in DicCde)
            {
                foreach (LigneTra.CTailles taille in Ligne.Value.Tailles.Values)
                {
                    if (!dicOrdre.ContainsKey(taille.Ordre))
                    {
                        dicOrdre.Add(taille.Ordre, 1);
                    }
                    else
                    {
                        dicOrdre[taille.Ordre]++;
                    }
                }
            }
            return dicOrdre;
        }

        /// <summary>
        /// Reads one row per detail line of the documents in BonCdes and fills dicCde. The outer
        /// key is "critmod-sender-receiver", the inner key is the store document number, and each
        /// size is stored under its ordre as a string. Every document is also registered under its
        /// own mvtmagasin.no_magasin in dicEnteteParMag. When DateValidite is given, it replaces
        /// the date read from each document.
        /// </summary>
        private static void LectureBonMaj(ContexteMetier ContexteMetier, Dictionary<string, Dictionary<long, LigneTra>> dicCde, Dictionary<long, HashSet<long>> dicEnteteParMag, DateTime? DateValidite, List<long> BonCdes)
        {
            StringBuilder Builder = new StringBuilder();
            // When typeent equals the hex flag in the CASE, no_magasin and no_magasinlien are
            // swapped, so that columns 2 and 3 read as No_MagasinE and No_MagasinR. Column 5 is
            // the open quantity: ordered minus the quantity already moved against the order minus
            // qt_a.
            Builder.Append("SELECT l.no_critmod, mm.no_mvtmagasin, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, ");
            Builder.Append("lt.ordre, d.qt_cde - d.qt_mvtcde - d.qt_a, d.pcf, d.paht, d.pvttc, d.manuel, d.tarification, d.no_mvtdet, mm.no_collection, mm.soustype, d.pvht, e.politiqueprixcession, e.politiqueprixboutique, a.no_libtaille, c.pm, mm.no_magasin, mm.coef_pa, mm.datevaleur ");
            Builder.Append("FROM mvtmagasin AS mm ");
            Builder.Append("LEFT JOIN mvtent AS e ON(mm.no_mvtent = e.no_mvtent) ");
            Builder.Append("LEFT JOIN mvtlig AS l ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
            Builder.Append("LEFT JOIN mvtdet AS d ON(d.no_mvtlig = l.no_mvtlig) ");
            Builder.Append("LEFT JOIN article AS a ON(d.no_article = a.no_article) ");
            Builder.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
            Builder.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
            // BonCdes is turned into an IN list by StringSQL.GenerationIN, and rows arrive in
            // l.code_ligne order.
            Builder.AppendFormat("WHERE mm.no_mvtmagasin IN({0}) ORDER BY l.code_ligne", StringSQL.GenerationIN(BonCdes));

            ContexteMetier.SQLReader(Builder.ToString(), (SqlDataResult) =>
            {
                long No_CritMod = SqlDataResult.DataReader.GetInt64(0);
                long No_MvtMagasin = SqlDataResult.DataReader.GetInt64(1);
                long No_MagasinE = SqlDataResult.DataReader.GetInt64(2);
                long No_MagasinR = SqlDataResult.DataReader.GetInt64(3);
                int ordre = SqlDataResult.DataReader.GetInt32(4);
                long No_MagasinMvt = SqlDataResult.DataReader.GetInt64(19);
                decimal Coef_Pa = SqlDataResult.DataReader.GetDecimal(20);
                // Keeps, per store of the document row, the set of document numbers read.
                // dicEnteteParMag is shared with the caller and keeps its previous contents.
                if (!dicEnteteParMag.ContainsKey(No_MagasinMvt))
                {
                    dicEnteteParMag.Add(No_MagasinMvt, new HashSet<long>());
                }
                if (!dicEnteteParMag[No_MagasinMvt].Contains(No_MvtMagasin))
                {
                    dicEnteteParMag[No_MagasinMvt].Add(No_MvtMagasin);
                }

                TypeUniversalMvt TypeUniversalMvt = (TypeUniversalMvt)SqlDataResult.DataReader.GetInt32(13);
                // Groups rows by model criterion and store pair. For example, critmod 12 from
                // store 3 to store 7 gives "12-3-7". CreateTransfert builds the same format when
                // it looks up Diclienlien.
                string clé = string.Format("{0}-{1}-{2}", No_CritMod, No_MagasinE, No_MagasinR);
                if (!dicCde.ContainsKey(clé))
                {
                    dicCde.Add(clé, new Dictionary<long, LigneTra>());
                }

                LigneTra LigneTra = null;
                // Header data (type, stores, coefficient, collection, prices policy, date) is
                // taken from the first row of each document under a key. Later rows of that
                // document only add sizes.
                if (!dicCde[clé].ContainsKey(No_MvtMagasin))
                {
                    LigneTra = new LigneTra();
                    LigneTra.No_CritMod = No_CritMod.ToString();
                    LigneTra.TypeUniversalMvt = TypeUniversalMvt;
                    LigneTra.No_MagasinE = No_MagasinE.ToString();
                    LigneTra.No_MagasinR = No_MagasinR.ToString();
                    LigneTra.Coef_Pa = Coef_Pa;
                    LigneTra.No_Collection = SqlDataResult.DataReader.GetInt64(12).ToString();
                    LigneTra.No_MvtMagasin = No_MvtMagasin;
                    LigneTra.PolitiquePrixBoutique = SqlDataResult.DataReader.GetInt32(16);
                    LigneTra.PolitiquePrixCession = SqlDataResult.DataReader.GetInt32(15);
                    LigneTra.Pm = SqlDataResult.DataReader.GetBoolean(18);
                    // datevaleur is read only when no DateValidite is passed.
                    LigneTra.DateTra = (DateValidite == null ? SqlDataResult.DataReader.GetDateTime(21) : (DateTime)DateValidite);
                    dicCde[clé].Add(No_MvtMagasin, LigneTra);
                }
                else
                {
                    LigneTra = dicCde[clé][No_MvtMagasin];
                }

                // One size per row, stored under its ordre. A second row with the same ordre for
                // the same document and key makes Dictionary.Add throw.
                LigneTra.CTailles tailleCde = new LigneTra.CTailles(ordre);
                tailleCde.Qte = SqlDataResult.DataReader.GetInt32(5);
                tailleCde.Pa_hcE = SqlDataResult.DataReader.GetDecimal(6);
                tailleCde.PaE = SqlDataResult.DataReader.GetDecimal(7);
                tailleCde.PvE = SqlDataResult.DataReader.GetDecimal(8);
                tailleCde.PvHt = SqlDataResult.DataReader.GetDecimal(14);
                tailleCde.Manuel = SqlDataResult.DataReader.GetInt32(9);
                tailleCde.Tarification = SqlDataResult.DataReader.GetInt32(10);
                tailleCde.No_LibTaille = SqlDataResult.DataReader.GetInt64(17);
                tailleCde.No_MvtDet = SqlDataResult.DataReader.GetInt64(11);
                LigneTra.Tailles.Add(ordre.ToString(), tailleCde);
            });
        }

        /// <summary>
        /// Adds qte of size ordre to an already stored transfer that it reloads from No_MvtMagasin,
        /// instead of creating a new one. Nothing happens when qte is 0. The movement itself gets
        /// quantity 1 through SetQuantite, and the real qte is applied through update instructions
        /// on mvtdet, queued per store number in dicInsParmagasin.
        /// </summary>
        private static void AjoutTailleTranfert(ContexteMetier ContexteMetier, string No_MvtMagasin, LigneTra LigneTra, Dictionary<string, MetierMvt> DicMetierMvt, int ordre, int qte, Dictionary<string, Instructions> dicInsParmagasin, bool OptionsModificationEmetteur)
        {
            if (qte == 0)
            {
                return;
            }

            string No_MagasinE = "";
            string No_MagasinR = "";
            No_MagasinE = LigneTra.No_MagasinE;
            No_MagasinR = LigneTra.No_MagasinR;
            // Lines that share sender, receiver, collection, day and tag reuse one MetierMvt, and
            // its transaction is begun only when it is first loaded.
            string clé = CalculCleUnicite(LigneTra);
            MetierMvt mvtMagasin = null;
            if (!DicMetierMvt.ContainsKey(clé))
            {
                mvtMagasin = MetierMvt.LoadFromMetierMvtMagasinSeulement(ContexteMetier, No_MvtMagasin);
                DicMetierMvt.Add(clé, mvtMagasin);
                mvtMagasin.BeginTransation(ContexteMetier, true);
            }
            else
            {
                mvtMagasin = DicMetierMvt[clé];
            }

            mvtMagasin.LoadCritMod(ContexteMetier, LigneTra.No_CritMod);
            // When no transfer exists for this store pair and criterion, nothing is changed or
            // queued.
            MetierMvt.MvtTransfert MvtTransfert = mvtMagasin.GetTransfert(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(LigneTra.No_CritMod), MetierMvt.MvtTransfert.TypeLigneAffiche.Demande);
            if (MvtTransfert != null)
            {
                MvtPrixTra PrixTra = mvtMagasin.GetPrixTra(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(LigneTra.No_CritMod));
                LigneTra.CTailles taillesTra = LigneTra.Tailles[ordre.ToString()];
                MagicNumber MvtMagasinId, MvtMagasinDependantId;
                // SetQuantite is called with 1 and true for this size. It yields the ids of the
                // movement and of its dependent movement, which the instructions below target.
                MvtTransfert.SetQuantite(ContexteMetier, ordre, 1, true, out MvtMagasinId, out MvtMagasinDependantId);
                // Only for the sale-type subtypes listed, a manual sale price (bit 2 of Manuel)
                // copies the size's PvHt into PvBoutiqueHT.
                switch (mvtMagasin.GetMvtEntSousTypeConfiguration())
                {
                    case MetierMvt.TypeUniversalMvt.CommandInterneVte:
                    case MetierMvt.TypeUniversalMvt.PrepaTraVte:
                    case MetierMvt.TypeUniversalMvt.EmissionVteTra:
                    case MetierMvt.TypeUniversalMvt.EmissionVteCdeTra:
                    case MetierMvt.TypeUniversalMvt.ReceptionAchTra:
                    case MetierMvt.TypeUniversalMvt.ReceptionAchCdeTra:
                    case MetierMvt.TypeUniversalMvt.Retrocession:
                        if ((taillesTra.Manuel & 2) == 2)
                        {
                            PrixTra.PvBoutiqueHT = taillesTra.PvHt;
                        }
                        break;
                }

                // Same order as in CreateTransfert: force the header save, run the pre-save step,
                // then block further saving.
                mvtMagasin._ForceSauveEntete = true;
                mvtMagasin.OnAvantSauvegarde(ContexteMetier);
                mvtMagasin.BlockSauvegarde();

                // The receiver's detail always gets qt_cde set to 0 and qt_mvt increased by qte.
                // For example, qte 4 adds 4 to qt_mvt.
                AddIns(dicInsParmagasin, No_MagasinR, new InsUpdateMagic("mvtdet", new Field[] { new Field("qt_cde", 0), new UField("qt_mvt", qte, "+", "") }, MvtMagasinDependantId));
                // With OptionsModificationEmetteur, the sender's detail is increased by qte as
                // well. Otherwise it is increased by 0, but its qt_cde is still set to 0.
                if (OptionsModificationEmetteur)
                {
                    AddIns(dicInsParmagasin, No_MagasinE, new InsUpdateMagic("mvtdet", new Field[] { new Field("qt_cde", 0), new UField("qt_mvt", qte, "+", "") }, MvtMagasinId));
                    return;
                }
                AddIns(dicInsParmagasin, No_MagasinE, new InsUpdateMagic("mvtdet", new Field[] { new Field("qt_cde", 0), new UField("qt_mvt", 0, "+", "") }, MvtMagasinId));
            }
        }

        /// <summary>
        /// Creates the Instructions list for a key on first use, then appends to it, so
        /// instructions keep their order of arrival per key.
        /// </summary>
        private static void AddIns(Dictionary<string, Instructions> dicInsParmagasin, string No_Magasin, Instruction Instruction)
        {
            if (!dicInsParmagasin.ContainsKey(No_Magasin))
            {
                dicInsParmagasin.Add(No_Magasin, new Instructions());
            }
            dicInsParmagasin[No_Magasin].Add(Instruction);
        }

        /// <summary>
        /// Turns each line with at least one size into quantities on a transfer movement. When its
        /// uniqueness key is first seen, a MetierMvt is created and set up: type, stores,
        /// coefficient, date, collection, label, policies, header, tags and links to the source
        /// documents. It then runs ControlMetier, is registered and gets its transaction. Every
        /// line then sets its size quantities and prices on the movement for its key. Lines without
        /// sizes are skipped.
        /// </summary>
        private static void CreateTransfert(ContexteMetier ContexteMetier, Dictionary<string, MetierMvt.LigneTra> DicLignes, LogWriter LogWriter, Dictionary<string, HashSet<long>> Diclienlien, decimal Coef_Pa, string Libelle, bool Preparation, Dictionary<string, Instructions> DicInsParmagasin, Dictionary<string, MetierMvt> DicMetierMvt)
        {
            foreach (MetierMvt.LigneTra LigneTra in DicLignes.Values)
            {
                // Lets the running process be cancelled between two lines.
                ContexteMetier.ProgressTraitment.CancelCheck();
                if (LigneTra.Tailles.Count != 0)
                {
                    string No_MagasinE = "";
                    string No_MagasinR = "";
                    No_MagasinE = LigneTra.No_MagasinE;
                    No_MagasinR = LigneTra.No_MagasinR;
                    string clé = CalculCleUnicite(LigneTra);
                    MetierMvt mvtMagasin = null;
                    if (!DicMetierMvt.ContainsKey(clé))
                    {
                        MagicNumber MvtMagasinId, MvtMagasinDependantId;
                        TypeUniversalMvt TypeMvt = LigneTra.TypeUniversalMvt;
                        // The movement type depends on the source type, Preparation and Coef_Pa.
                        // For example, CommandInterne with Coef_Pa 1 and Preparation false gives
                        // EmissionTra, while Coef_Pa 1.2 gives EmissionVteTra. In the default
                        // branch only 1 leads to EmissionTra, so -1 leads to EmissionVteTra there.
                        switch (TypeMvt)
                        {
                            case TypeUniversalMvt.CommandInterne:
                            case TypeUniversalMvt.PrepaTra:
                                if (Coef_Pa == 1M || Coef_Pa == -1M)
                                {
                                    mvtMagasin = MetierMvt.CreateMvt(ContexteMetier, Preparation ? TypeUniversalMvt.PrepaTra : TypeUniversalMvt.EmissionTra);
                                }
                                else
                                {
                                    mvtMagasin = MetierMvt.CreateMvt(ContexteMetier, Preparation ? TypeUniversalMvt.PrepaTraVte : TypeUniversalMvt.EmissionVteTra);
                                }
                                break;
                            case TypeUniversalMvt.CommandInterneVte:
                            case TypeUniversalMvt.PrepaTraVte:
                                if (Preparation)
                                {
                                    mvtMagasin = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.PrepaTraVte);
                                }
                                else
                                {
                                    mvtMagasin = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionVteTra);
                                }
                                break;
                            case TypeUniversalMvt.EmissionRet:
                            case TypeUniversalMvt.ReceptionRet:
                                mvtMagasin = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionRet);
                                break;
                            default:
                                if (Coef_Pa == 1M)
                                {
                                    mvtMagasin = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionTra);
                                }
                                else
                                {
                                    mvtMagasin = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionVteTra);
                                }
                                break;
                        }

                        // Clears every store selection before keeping just the sender and the
                        // receiver.
                        mvtMagasin.SetAllMagasins(false);
                        mvtMagasin.SetMagasins(Convert.ToInt64(No_MagasinE), true);
                        mvtMagasin.SetMagasins(Convert.ToInt64(No_MagasinR), true);
                        // A positive Coef_Pa passed in overrides the line's own coefficient. 0 or
                        // a negative value, -1 included, keeps the coefficient read from the
                        // document.
                        if (Coef_Pa > 0M)
                        {
                            mvtMagasin.SetMvtEntCoefPa(Coef_Pa);
                        }
                        else
                        {
                            mvtMagasin.SetMvtEntCoefPa(LigneTra.Coef_Pa);
                        }
                        mvtMagasin.SetMvtEntDateValeur(LigneTra.DateTra);
                        mvtMagasin.SetMvtEntNoCollection(Convert.ToInt64(LigneTra.No_Collection));
                        mvtMagasin.SetMvtEntLibelle(Libelle);

                        // -1 in either policy leaves the movement's own policy unchanged.
                        if (LigneTra.PolitiquePrixCession != -1)
                        {
                            mvtMagasin.SetMvtEntPolitiquePrixCession((PolitiquePrixCession)LigneTra.PolitiquePrixCession, ContexteMetier);
                        }
                        if (LigneTra.PolitiquePrixBoutique != -1)
                        {
                            mvtMagasin.SetMvtEntPolitiquePrixBoutique((PolitiquePrixBoutique)LigneTra.PolitiquePrixBoutique);
                        }

                        // AddEnteteTransfert returns the sender-side id and a dependent id. The
                        // dependent id can be null, so it is tagged only when present.
                        mvtMagasin.AddEnteteTransfert(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), out MvtMagasinId, out MvtMagasinDependantId);
                        mvtMagasin.SetMvtMagasinsTag(MvtMagasinId, LigneTra.TagTra);
                        if (MvtMagasinDependantId != null)
                        {
                            mvtMagasin.SetMvtMagasinsTag(MvtMagasinDependantId, LigneTra.TagTra);
                        }

                        // Uses the same key format as LectureBonMaj, so links to source documents
                        // are found per criterion and store pair. Link instructions are queued
                        // under "sender-receiver", not under a single store.
                        string cléCde = string.Format("{0}-{1}-{2}", LigneTra.No_CritMod, No_MagasinE, No_MagasinR);
                        if (Diclienlien.ContainsKey(cléCde))
                        {
                            string cléMagasin = string.Format("{0}-{1}", No_MagasinE, No_MagasinR);
                            if (!DicInsParmagasin.ContainsKey(cléMagasin))
                            {
                                DicInsParmagasin.Add(cléMagasin, new Instructions());
                            }
                            foreach (long No_MvtMagasinRef in Diclienlien[cléCde])
                            {
                                // Each source document gets a link row to the new movement, and
                                // another to its dependent movement when there is one.
                                DicInsParmagasin[cléMagasin].Add(new InstInsertLienMagic("mvtmagasinlien", new Field[] { new MagicField("no_mvtmagasinvers", "", MvtMagasinId), new Field("no_mvtmagasinref", No_MvtMagasinRef) }));
                                if (MvtMagasinDependantId != null)
                                {
                                    DicInsParmagasin[cléMagasin].Add(new InstInsertLienMagic("mvtmagasinlien", new Field[] { new MagicField("no_mvtmagasinvers", "", MvtMagasinDependantId), new Field("no_mvtmagasinref", No_MvtMagasinRef) }));
                                }
                            }
                        }
                        // On a control error, every movement gathered so far is rolled back and
                        // the dictionary cleared. The method then returns, skipping all remaining
                        // lines, and this movement is never registered.
                        if (ControlMetier(mvtMagasin, LogWriter, DicMetierMvt, ContexteMetier.UserParam))
                        {
                            return;
                        }
                        DicMetierMvt.Add(clé, mvtMagasin);
                        mvtMagasin._ForceSauveEntete = true;
                        // When the transaction closes, the movement is marked not valid through
                        // SetValideMvt(false).
                        mvtMagasin.BeginTransation(ContexteMetier, true).InterContexteTransaction.EvCloture += (sender, e) =>
                        {
                            mvtMagasin.SetValideMvt(ContexteMetier, false);
                        };

                    }
                    else
                    {
                        mvtMagasin = DicMetierMvt[clé];
                    }


                    mvtMagasin.LoadCritMod(ContexteMetier, LigneTra.No_CritMod);
                    MetierMvt.MvtTransfert MvtTransfert = mvtMagasin.GetTransfert(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(LigneTra.No_CritMod), MetierMvt.MvtTransfert.TypeLigneAffiche.Demande);
                    if (MvtTransfert != null)
                    {
                        MvtPrixTra PrixTra = mvtMagasin.GetPrixTra(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(LigneTra.No_CritMod));

                        // Only the first size is looked at, since every branch breaks. If its
                        // Manuel has bit 2, the price is marked manual: the sale price (PcManuel)
                        // when not in preparation, the shop price (PvManuel) in preparation.
                        foreach (LigneTra.CTailles taillesTra in LigneTra.Tailles.Values)
                        {
                            if ((taillesTra.Manuel & 2) != 2)
                            {
                                break;
                            }
                            if (!Preparation)
                            {
                                mvtMagasin.SetPcManuel(true);
                                break;
                            }

                            mvtMagasin.SetPvManuel(true);
                            break;
                        }

                        // Sizes with quantity 0 are skipped. Each non-zero size overwrites the
                        // same price field, so PVMagE or PvBoutiqueHT ends with the PvHt of the
                        // last non-zero size.
                        LigneTra.Tailles.Values.ToList().ForEach(taillesTra =>
                        {
                            if (taillesTra.Qte != 0)
                            {
                                MvtTransfert.SetQuantite(ContexteMetier, taillesTra.Ordre, taillesTra.Qte);
                                if (!Preparation)
                                {
                                    PrixTra.PVMagE = taillesTra.PvHt;
                                }
                                else
                                {
                                    PrixTra.PvBoutiqueHT = taillesTra.PvHt;
                                }
                            }
                        });
                        mvtMagasin._ForceSauveEntete = true;
                        mvtMagasin.OnAvantSauvegarde(ContexteMetier);
                        mvtMagasin.BlockSauvegarde();

                    }
                }

            }

        }
       

        /// <summary>
        /// Checks one movement only when a LogWriter is given; with no LogWriter it always returns
        /// false. On the first error from ListCheckData, its description is logged as an anomaly,
        /// every movement in DicMetierMvt is rolled back, the dictionary is emptied, and true is
        /// returned. Later errors are not logged.
        /// </summary>
        private static bool ControlMetier(MetierMvt MetierMvt, LogWriter LogWriter, Dictionary<string, MetierMvt> DicMetierMvt, TemplateObjet.ParamsControl.IParamsValues IParamsValues)
        {
            if (LogWriter != null)
            {
                foreach (int idErrors in MetierMvt.ListCheckData(IParamsValues))
                {
                    LogWriter.Add(MetierMvt.DescriptionError(idErrors), Typeligne.Anomalie);
                    foreach (MetierMvt metierMvtMagasin in DicMetierMvt.Values)
                    {
                        metierMvtMagasin.RollBack();
                    }
                    DicMetierMvt.Clear();
                    return true;
                }
            }

            return false;

        }


        /// <summary>
        /// Key that decides which lines share one movement. The date uses the short date pattern of
        /// the current culture, so two lines on the same day but at different times get the same
        /// key. For example: "3-7-15-&lt;short date&gt;-TAG".
        /// </summary>
        private static string CalculCleUnicite(MetierMvt.LigneTra ligneTra)
        {
            return string.Format("{0}-{1}-{2}-{3:d}-{4}", ligneTra.No_MagasinE, ligneTra.No_MagasinR, ligneTra.No_Collection, ligneTra.DateTra, ligneTra.TagTra);
        }

        /// <summary>
        /// Same key as CalculCleUnicite with the model criterion appended, so each criterion is
        /// kept apart.
        /// </summary>
        private static string CalculCleUniciteCritere(MetierMvt.LigneTra ligneTra)
        {
            return string.Format("{0}-{1}-{2}-{3:d}-{4}-{5}", ligneTra.No_MagasinE, ligneTra.No_MagasinR, ligneTra.No_Collection, ligneTra.DateTra, ligneTra.TagTra, ligneTra.No_CritMod);
        }

        /// <summary>
        /// Builds a price key from the first size only, because the loop always breaks after one
        /// pass. Manuel picks the pattern, and the combined FixePc plus FixePv or FixePvDepot
        /// values are matched as sums. Any other Manuel value, or a line without sizes, gives "".
        /// </summary>
        private static string CalculClePrix(MetierMvt.LigneTra LigneTra)
        {
            string results = "";
            foreach (MetierMvt.LigneTra.CTailles tailleCde in LigneTra.Tailles.Values)
            {
                switch (tailleCde.Manuel)
                {
                    case (int)MetierMvt.SaisiePrix.Auto:
                        results = string.Format("Auto{0}-{1}-{2}", LigneTra.PolitiquePrixBoutique, LigneTra.PolitiquePrixCession, tailleCde.Tarification);
                        break;
                    case (int)MetierMvt.SaisiePrix.FixePc:
                        results = string.Format("FixePc{0}-{1}", LigneTra.PolitiquePrixBoutique, tailleCde.PaR);
                        break;
                    case (int)MetierMvt.SaisiePrix.FixePv:
                        results = string.Format("FixePv{0}-{1}", LigneTra.PolitiquePrixCession, tailleCde.PvR);
                        break;
                    case (int)MetierMvt.SaisiePrix.FixePvDepot:
                        results = string.Format("FixePvDepot{0}-{1}", LigneTra.PolitiquePrixCession, tailleCde.PvR);
                        break;
                    case (int)MetierMvt.SaisiePrix.FixePc + (int)MetierMvt.SaisiePrix.FixePv:
                        results = string.Format("FixePcFixePv{0}-{1}", tailleCde.PaR, tailleCde.PvR);
                        break;
                    case (int)MetierMvt.SaisiePrix.FixePc + (int)MetierMvt.SaisiePrix.FixePvDepot:
                        results = string.Format("FixePcFixePvDepot{0}-{1}", tailleCde.PaR, tailleCde.PvR);
                        break;
                }
                break;
            }

            return results;
        }

        /// <summary>
        /// Only a string that parses as an integer in the invariant culture reaches the SQL text.
        /// For example, "42" gives "42", while "4a", "" or null give NULL.
        /// </summary>
        private static string NumeroSql(string Valeur)
        {
            long Numero;
            return long.TryParse(Valeur, NumberStyles.Integer, CultureInfo.InvariantCulture, out Numero) ? Numero.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal. For example,
        /// "l'été" becomes "l''été", and null becomes "".
        /// </summary>
        private static string TexteSql(string Valeur)
        {
            return (Valeur ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Each loader calls LoadMagasins with true before Load and with false after it, around a
        /// filter on mvtent. Here the header is chosen directly by its number.
        /// </summary>
        public static MetierMvt LoadFromMetierMvtEnt(ContexteMetier Contexte, string No_MvtEnt)
        {
            MetierMvt MetierMvtMag = new MetierMvt(Contexte.UserParam, TypeRealMvt.Aucune);
            MetierMvtMag.LoadMagasins(Contexte, false, true);
            MetierMvtMag.Load(Contexte, new RepMetier.ChampWhere[] { new RepMetier.ChampWhere("mvtent", string.Format("mvtent.no_mvtent = {0}", NumeroSql(No_MvtEnt)), "", "") });
            MetierMvtMag.LoadMagasins(Contexte, false, false);
            return MetierMvtMag;
        }
        /// <summary>
        /// Loads the whole header that owns the given store document, through a subquery on
        /// mvtmagasin.
        /// </summary>
        public static MetierMvt LoadFromMetierMvtMagasin(ContexteMetier Contexte, string No_MvtMagasin)
        {
            MetierMvt MetierMvtMag = new MetierMvt(Contexte.UserParam, TypeRealMvt.Aucune);
            MetierMvtMag.LoadMagasins(Contexte, false, true);
            MetierMvtMag.Load(Contexte, new RepMetier.ChampWhere[] { new RepMetier.ChampWhere("mvtent", string.Format("mvtent.no_mvtent = (SELECT no_mvtent FROM mvtmagasin WHERE no_mvtmagasin = {0})", NumeroSql(No_MvtMagasin)), "", "") });
            MetierMvtMag.LoadMagasins(Contexte, false, false);
            return MetierMvtMag;
        }

        /// <summary>
        /// Same header, but only the given store document and its mirror are loaded. The mirror is
        /// the row of the same header with store and linked store swapped and the opposite sens.
        /// </summary>
        public static MetierMvt LoadFromMetierMvtMagasinSeulement(ContexteMetier Contexte, string No_MvtMagasin)
        {
            MetierMvt MetierMvtMag = new MetierMvt(Contexte.UserParam, TypeRealMvt.Aucune);
            MetierMvtMag.LoadMagasins(Contexte, false, true);
            MetierMvtMag.Load(Contexte, new RepMetier.ChampWhere[] { new RepMetier.ChampWhere("mvtent", string.Format("mvtent.no_mvtent = (SELECT no_mvtent FROM mvtmagasin WHERE no_mvtmagasin = {0})", NumeroSql(No_MvtMagasin)), "", ""),
                                                                     new RepMetier.ChampWhere("mvtmagasin", string.Format("mvtmagasin.no_mvtmagasin = {0} OR mvtmagasin.no_mvtmagasin IN(" +
                                                                                                                          "SELECT m2.no_mvtmagasin" +
                                                                                                                          " FROM mvtmagasin AS m " +
                                                                                                                          " LEFT JOIN mvtmagasin As m2 ON(m2.no_mvtent = m.no_mvtent AND m.no_magasin = m2.no_magasinlien AND m.no_magasinlien = m2.no_magasin AND m2.sens = -m.sens)" +
                                                                                                                          " WHERE m.no_mvtmagasin = {0})", NumeroSql(No_MvtMagasin)), "","")
                                  });
            MetierMvtMag.LoadMagasins(Contexte, false, false);
            return MetierMvtMag;
        }

        /// <summary>
        /// Returns null unless exactly one store document carries the tag. This avoids loading from
        /// an ambiguous or missing tag, since the subquery below must return a single header.
        /// Otherwise it loads the same pair of documents as LoadFromMetierMvtMagasinSeulement.
        /// </summary>
        public static MetierMvt LoadFromMetierMvtTag(ContexteMetier Contexte, string Tag)
        {
            MetierMvt MetierMvtMag = new MetierMvt(Contexte.UserParam, TypeRealMvt.Aucune);
            MetierMvtMag.LoadMagasins(Contexte, false, true);
            long nbMvtMag = 0;
            Contexte.SQLReader(string.Format("SELECT count(*) FROM mvtmagasin WHERE tag = '{0}'", TexteSql(Tag)), (RepGestionSQL.SQLReaderResult data) =>
            {
                nbMvtMag = data.DataReader.GetInt64(0);
            });

            if (nbMvtMag != 1L)
            {
                return null;
            }

            MetierMvtMag.Load(Contexte, new RepMetier.ChampWhere[] { new RepMetier.ChampWhere("mvtent", string.Format("mvtent.no_mvtent = (SELECT no_mvtent FROM mvtmagasin WHERE tag = '{0}')", TexteSql(Tag)), "", ""),
                                                                     new RepMetier.ChampWhere("mvtmagasin", string.Format("mvtmagasin.tag = '{0}' OR mvtmagasin.no_mvtmagasin IN(" +
                                                                                                                          "SELECT m2.no_mvtmagasin" +
                                                                                                                          " FROM mvtmagasin AS m " +
                                                                                                                          " LEFT JOIN mvtmagasin As m2 ON(m2.no_mvtent = m.no_mvtent AND m.no_magasin = m2.no_magasinlien AND m.no_magasinlien = m2.no_magasin AND m2.sens = -m.sens)" +
                                                                                                                          " WHERE m.tag = '{0}')", TexteSql(Tag)), "","")
                                  });
            MetierMvtMag.LoadMagasins(Contexte, false, false);
            return MetierMvtMag;
        }

        /// <summary>
        /// New movements start with TypeRealMvt.Aucune, get their type set, and then load stores
        /// with both flags true. This overload sets the type through the configuration call.
        /// </summary>
        public static MetierMvt CreateMvt(ContexteMetier Contexte, TypeRealMvt TypeRealMvt)
        {
            MetierMvt MetierMvtMag = new MetierMvt(Contexte.UserParam, TypeRealMvt.Aucune);

            MetierMvtMag.SetMvtEntTypeEntConfiguration(TypeRealMvt);
            MetierMvtMag.LoadMagasins(Contexte, true, true);
            return MetierMvtMag;
        }
        /// <summary>
        /// Sets the subtype through SetMvtEntSousType, which also receives the context.
        /// </summary>
        public static MetierMvt CreateMvt(ContexteMetier Contexte, TypeUniversalMvt TypeUniversalMvt)
        {
            MetierMvt MetierMvtMag = new MetierMvt(Contexte.UserParam, TypeRealMvt.Aucune);

            MetierMvtMag.SetMvtEntSousType(TypeUniversalMvt, Contexte);
            MetierMvtMag.LoadMagasins(Contexte, true, true);
            return MetierMvtMag;
        }
        /// <summary>
        /// Like the previous overload, then attaches the given order document numbers through
        /// SetBonCde.
        /// </summary>
        public static MetierMvt CreateMvt(ContexteMetier Contexte, TypeUniversalMvt TypeUniversalMvt, string[] NoBonsCde)
        {
            MetierMvt MetierMvtMag = new MetierMvt(Contexte.UserParam, TypeRealMvt.Aucune);

            MetierMvtMag.SetMvtEntSousType(TypeUniversalMvt, Contexte);
            MetierMvtMag.LoadMagasins(Contexte, true, true);
            MetierMvtMag.SetBonCde(Contexte, NoBonsCde);
            return MetierMvtMag;
        }

        /// <summary>
        /// Builds a movement with no user parameters and no store loading.
        /// </summary>
        public static MetierMvt CreateMvt()
        {
            return new MetierMvt(null, TypeRealMvt.Aucune);
        }
    }
}
