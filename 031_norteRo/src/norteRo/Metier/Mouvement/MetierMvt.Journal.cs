/*
 * Turns finished stock movements into readable journal lines in a LogWriter, then sends the log to
 * the replicator. EcritureJournal reads the collection, entry code and id of each listed store
 * movement. For each one it writes a heading and three warning sections built from SQL: cancelled
 * quantities, quantities still on order, and extra received quantities. It then reports requested
 * references that no movement holds, as errors. It always calls EcritureJournalNegatif, which acts
 * only when Negatif is set. When Cde is set it also logs the created entries and adds their
 * store-movement ids to the caller's list. SauveLog sends the written lines, clears them and links
 * the returned record to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepGestionBase;
using TemplateObjet.API;
using RepMetier;
using RepGestionSQL;
using norroZo;
using TemplateObjet.ParamsControl;
using RepCommon;
using Constantes = RepCommon.Constantes;
using RepGestionBase.Replication;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Metier concernant les mouvements de stock.
    /// </summary>
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        #region Methodes

        #region Journal
        /// <summary>
        /// Crée une ligne dans le journal pour les mouvements définit en params.
        /// </summary>
        private static void EcritureJournal(ContexteMetier ContexteMetier, Dictionary<string, MetierMvt> DicMetierMvt, RepGestionBase.Utilitaire.LogWriter logwriter, List<long> No_MvtMagasins, bool Negatif, bool Cde, Dictionary<string, RefErreur> DicModeleErreur, List<long> NoMvtMagasins)
        {
            // Shared by every reader callback below. It is reset before each query, so a section
            // heading is written once and only when that query returns at least one row.
            bool test = false;
            // With no ids, all the per-movement SQL reporting is skipped. The negative-stock and
            // creation logging after this block still runs.
            if (No_MvtMagasins.Count > 0)
            {
                // The header rows are read into this list first, so the detail queries below run
                // after this reader has finished rather than inside its callback.
                List<EnteteInfo> listinfo = new List<EnteteInfo>();
                StringBuilder builder = new StringBuilder();
                // The column order (collection, entry code, store-movement id) must match the
                // order of the EnteteInfo constructor arguments read by position below. The mvtent
                // join adds no selected column.
                builder.Append("SELECT mm.no_collection, mm.code_ent, mm.no_mvtmagasin  ");
                builder.Append("FROM mvtmagasin AS mm ");
                builder.Append("LEFT JOIN mvtent AS e ON(e.no_mvtent = mm.no_mvtent) ");
                builder.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(No_MvtMagasins));

                // The callback runs once per returned row and collects that row's three values.
                ContexteMetier.SQLReader(builder.ToString(), (SqlDataResult) =>
                {
                    // The three columns are read by position as 64-bit integers.
                    listinfo.Add(new EnteteInfo(SqlDataResult.DataReader.GetInt64(0), SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetInt64(2)));
                });


                // For each store movement the code writes a heading line, then up to three
                // sections, each with its own query.
                foreach (var item in listinfo)
                {

                    // Cde only picks the wording: internal order or transfer. The entry code is
                    // formatted with PCode using the user's parameters, and the collection number
                    // follows.
                    if (Cde)
                    {
                        logwriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour de la commande interne {0} dans la collection [(COL {1})]", ProcedureFormatage.PCode(ContexteMetier.UserParam, null, item.Code_Ent), item.No_Collection));
                    }
                    else
                    {
                        logwriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour du transfert {0} dans la collection [(COL {1})]", ProcedureFormatage.PCode(ContexteMetier.UserParam, null, item.Code_Ent), item.No_Collection));
                    }

                    //Ancien bons validés sans modifier les sommes donc manquantes

                    builder = new StringBuilder();
                    // Cancelled section: detail lines of this store movement with a positive qt_a.
                    // Rows sort by model, the four level labels and then the size's display order.
                    builder.Append("SELECT m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, d.qt_a  ");
                    builder.Append("FROM mvtdet AS d ");
                    builder.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                    builder.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                    builder.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                    builder.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                    builder.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                    builder.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                    builder.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                    builder.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                    builder.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                    builder.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                    // The id is a long taken from the header query and is written straight into
                    // the SQL text.
                    builder.AppendFormat("WHERE mm.no_mvtmagasin = {0} AND d.qt_a > 0 ", item.No_MvtMagasin);
                    builder.Append("ORDER BY m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");
                    // Reset so the "cancelled" heading depends only on this query's rows.
                    test = false;

                    ContexteMetier.SQLReader(builder.ToString(), (SqlDataResult) =>
                    {
                        // The first row writes the section heading before its own line.
                        if (!test)
                        {
                            test = true;
                            logwriter.Add(LoadResources.LoadPack.Translate("Modèle(s) annulé(s) dans le bon : "));
                        }

                        // The label joins the upper-cased model code, the four level labels styled
                        // by StylePrenom and the upper-cased size. The quantity is read as a
                        // 32-bit integer and the line is logged as a warning.
                        logwriter.Add(LoadResources.LoadPack.StringFormat("{0} quantité annulée : {1}", FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6)), RepGestionBase.Utilitaire.Typeligne.Avertissement);

                    });

                    //Reliquat de commandes
                    builder = new StringBuilder();
                    // Outstanding order quantity is ordered minus moved-against-order minus
                    // cancelled. For example, 10 ordered, 6 moved and 1 cancelled gives 3. With
                    // 10, 8 and 2 it gives 0, and the line is filtered out.
                    builder.Append("SELECT m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, d.qt_cde - d.qt_mvtcde - qt_a ");
                    builder.Append("FROM mvtdet AS d ");
                    builder.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                    builder.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                    builder.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                    builder.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                    builder.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                    builder.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                    builder.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                    builder.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                    builder.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                    builder.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                    // The expression is repeated in WHERE because the selected column has no
                    // alias. Only strictly positive remainders are listed.
                    builder.AppendFormat("WHERE mm.no_mvtmagasin = {0} AND d.qt_cde - d.qt_mvtcde - qt_a > 0 ", item.No_MvtMagasin);
                    builder.Append("ORDER BY m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");
                    // Reset so the "on order" heading depends only on this query's rows.
                    test = false;

                    ContexteMetier.SQLReader(builder.ToString(), (SqlDataResult) =>
                    {
                        if (!test)
                        {
                            test = true;
                            logwriter.Add(LoadResources.LoadPack.Translate("Modèle(s) en reliquat de commande : "));
                        }

                        logwriter.Add(LoadResources.LoadPack.StringFormat("{0} quantité en commande : {1}", FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6)), RepGestionBase.Utilitaire.Typeligne.Avertissement);

                    });

                    //Surplus de réception
                    builder = new StringBuilder();
                    builder.Append("(");
                    // The first half of a UNION reports lines where the moved quantity exceeds the
                    // quantity moved against the order. For example, qt_mvt 12 and qt_mvtcde 10
                    // gives 2. The aliases and the extra lt.ordre column exist so the outer ORDER
                    // BY can name them.
                    builder.Append("SELECT m.code_modele, n1.libelle as niv1, n2.libelle as niv2, n3.libelle as niv3, n4.libelle as niv4, lt.libelle as taille, d.qt_mvt - d.qt_mvtcde, lt.ordre  ");
                    builder.Append("FROM mvtdet AS d ");
                    builder.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                    builder.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                    builder.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                    builder.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                    builder.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                    builder.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                    builder.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                    builder.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                    builder.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                    builder.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                    builder.AppendFormat("WHERE mm.no_mvtmagasin = {0} AND d.qt_mvt - d.qt_mvtcde > 0", item.No_MvtMagasin);
                    // UNION merges the two halves and collapses rows that are identical in every
                    // column, including quantity and size order.
                    builder.Append(" UNION ");
                    // The second half takes the full moved quantity from other store movements
                    // linked to this one through mvtmagasinlien, where this movement is the
                    // reference.
                    builder.Append("SELECT m.code_modele, n1.libelle as niv1, n2.libelle as niv2, n3.libelle as niv3, n4.libelle as niv4, lt.libelle as taille, d.qt_mvt, lt.ordre ");
                    builder.Append("FROM mvtdet AS d ");
                    builder.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                    builder.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                    builder.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                    builder.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                    builder.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                    builder.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                    builder.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                    builder.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                    builder.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                    builder.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                    builder.Append("LEFT JOIN mvtmagasinlien AS mml ON(mml.no_mvtmagasinvers = mm.no_mvtmagasin) ");
                    // Linked lines are kept only for sizes that appear nowhere in this movement's
                    // own details. The same id fills both {0} placeholders.
                    builder.AppendFormat("WHERE mml.no_mvtmagasinref = {0} AND d.qt_mvt > 0 AND a.no_libtaille NOT IN( SELECT distinct a1.no_libtaille FROM mvtdet AS d1 LEFT JOIN mvtlig AS l1 ON (d1.no_mvtlig = l1.no_mvtlig) LEFT JOIN mvtmagasin AS mm1 ON(l1.no_mvtmagasin = mm1.no_mvtmagasin) LEFT JOIN article AS a1 ON(a1.no_article = d1.no_article) WHERE mm1.no_mvtmagasin = {0}) ", item.No_MvtMagasin);
                    builder.Append(") ");
                    // After a UNION the sort uses the output aliases (niv1 to niv4, ordre), not
                    // the table columns.
                    builder.Append("ORDER BY code_modele, niv1, niv2, niv3, niv4, ordre");
                    // Reset so the "surplus" heading depends only on this query's rows.
                    test = false;

                    ContexteMetier.SQLReader(builder.ToString(), (SqlDataResult) =>
                    {
                        if (!test)
                        {
                            test = true;
                            logwriter.Add(LoadResources.LoadPack.Translate("Modèle(s) en surplus de réception dans le bon : "));
                        }

                        // Only columns 0 to 6 are shown. Column 7 (size order) serves only for
                        // sorting.
                        logwriter.Add(LoadResources.LoadPack.StringFormat("{0} quantité en plus : {1}", FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6)), RepGestionBase.Utilitaire.Typeligne.Avertissement);

                    });

                }


                //Les modifications qui n'ont à aucun bon

                if (DicModeleErreur.Count > 0)
                {
                    // Reset once before the loop, not per reference, so the "no movement" heading
                    // appears at most once for all references together.
                    test = false;
                    foreach (var refe in DicModeleErreur.Values)
                    {
                        // References with a zero quantity produce no query and no line.
                        if (refe.Qte != 0)
                        {

                            builder = new StringBuilder();
                            // Runs one query per reference to get its model and size labels.
                            // DISTINCT collapses repeated critcode rows for the same
                            // model-criteria and size pair.
                            builder.Append("SELECT distinct m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, me.code_magasin, mr.code_magasin, lt.ordre ");
                            builder.Append("FROM critcode AS cc ");
                            builder.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
                            builder.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                            builder.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                            builder.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                            builder.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                            builder.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                            builder.Append("LEFT JOIN libtaille AS lt ON(cc.no_libtaille = lt.no_libtaille) ");
                            // The two store joins use literal ids, so every row carries the source
                            // (E) and destination (R) store codes.
                            builder.AppendFormat("LEFT JOIN magasin AS me ON(me.no_magasin = {0}) ", refe.No_MagasinE);
                            builder.AppendFormat("LEFT JOIN magasin AS mr ON(mr.no_magasin = {0}) ", refe.No_MagasinR);
                            builder.AppendFormat("WHERE cc.no_critmod = {0} AND cc.no_libtaille = {1} ", refe.No_Critmod, refe.No_LibTaille);
                            builder.Append("ORDER BY  m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");


                            ContexteMetier.SQLReader(builder.ToString(), (SqlDataResult) =>
                            {
                                if (!test)
                                {
                                    test = true;
                                    logwriter.Add(LoadResources.LoadPack.Translate("Modèle(s) existant dans aucun bon  : "));

                                }

                                // The quantity comes from the reference itself, not from the
                                // database. These lines are logged as errors, unlike the warning
                                // sections above.
                                logwriter.Add(LoadResources.LoadPack.StringFormat("{0} quantité demandé : {1}, Mag {2} -> Mag {3}", FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), refe.Qte, SqlDataResult.DataReader.GetString(6), SqlDataResult.DataReader.GetString(7)), RepGestionBase.Utilitaire.Typeligne.Erreur);

                            });
                        }
                    }
                }

            }

            // Called even when the id list is empty. Whether anything is written depends on
            // Negatif.
            EcritureJournalNegatif(ContexteMetier, Negatif, DicMetierMvt, logwriter);

            // Creation lines and id collection happen only when Cde is set.
            foreach (var item in DicMetierMvt.Values)
            {
                if (Cde)
                {
                    // Stock emission and stock reception entries are both announced as transfers,
                    // and internal orders get their own wording. Other types log nothing here.
                    switch (item.GetMvtEntTypeEntConfiguration())
                    {
                        case TypeRealMvt.EmissionStock:
                        case TypeRealMvt.ReceptionStock:
                            foreach (var No_Ent in item.GetListCodeEnt())
                                logwriter.Add(LoadResources.LoadPack.StringFormat("Création du transfert {0} dans la collection [(COL {1})]", ProcedureFormatage.PCode(ContexteMetier.UserParam, null, No_Ent), item.GetMvtEntNoCollection()));
                            break;
                        case TypeRealMvt.CommandeInterne:
                            foreach (var No_Ent in item.GetListCodeEnt())
                            {
                                logwriter.Add(LoadResources.LoadPack.StringFormat("Création de la commande interne {0} dans la collection [(COL {1})]", ProcedureFormatage.PCode(ContexteMetier.UserParam, null, No_Ent), item.GetMvtEntNoCollection()));
                            }
                            break;
                    }

                    // Adds to the caller's NoMvtMagasins list for every movement when Cde is set,
                    // whatever its type, using the ids returned for TypeRealMvt.Aucune.
                    NoMvtMagasins.AddRange(item.GetMvtMagasinsNoMvtMagasins(TypeRealMvt.Aucune));

                }
            }
        }

        private static void EcritureJournalNegatif(ContexteMetier ContexteMetier, Boolean Negatif, Dictionary<string, MetierMvt> DicMetierMvt, RepGestionBase.Utilitaire.LogWriter logwriter)
        {
            // When Negatif is false the method writes nothing.
            if (Negatif)
            {
                foreach (var item in DicMetierMvt.Values)
                {

                    // Only these five entry types run the negative-stock query. Any other type is
                    // skipped.
                    switch (item.GetMvtEntTypeEntConfiguration())
                    {
                        case TypeRealMvt.ReceptionFournisseur:
                        case TypeRealMvt.AjustementStock:
                        case TypeRealMvt.VenteClient:
                        case TypeRealMvt.EmissionStock:
                        case TypeRealMvt.ReceptionStock:

                            // A stock-reception entry is looked up under the stock-emission type,
                            // so the typeent filter below matches emission rows.
                            TypeRealMvt typementree = item.GetMvtEntTypeEntConfiguration();

                            if (typementree == TypeRealMvt.ReceptionStock)
                            {
                                typementree = TypeRealMvt.EmissionStock;
                            }

                            StringBuilder builder = new StringBuilder();
                            // The stock shown is the article's own stock, and the store is the
                            // article's store, not the movement's.
                            builder.Append("SELECT distinct m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, a.stock, ma.code_magasin, lt.ordre ");
                            builder.Append("FROM mvtdet AS d ");
                            builder.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                            builder.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                            builder.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                            builder.Append("LEFT JOIN magasin AS ma ON(a.no_magasin = ma.no_magasin) ");
                            builder.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                            builder.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                            builder.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                            builder.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                            builder.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                            builder.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                            builder.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                            // Rows are limited to this entry's codes, the adjusted type, the
                            // entry's collection, rows validated (maj 2, or 5 for a sent movement), and articles whose
                            // stock is below zero.
                            builder.AppendFormat("WHERE mm.code_ent IN({0}) AND mm.typeent = {1} AND mm.maj IN ({2}, {4}) AND a.stock < 0 AND mm.no_collection = {3} ", StringSQL.GenerationIN(item.GetListCodeEnt()), (int)typementree, 2, item.GetMvtEntNoCollection(), (int)OpMaj.Envoyee);
                            builder.Append("ORDER BY  m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");
                            // Local to each movement, so every movement with negative stock gets
                            // its own heading naming its codes and collection.
                            bool test = false;
                            ContexteMetier.SQLReader(builder.ToString(), (SqlDataResult) =>
                            {
                                // The list of formatted entry codes is rebuilt on every row, with
                                // PCode called without user parameters and duplicates dropped.
                                // Only the first row uses it, for the heading.
                                List<string> codesent = new List<string>();
                                foreach (var item2 in item.GetListCodeEnt())
                                {
                                    string code = ProcedureFormatage.PCode(null, null, item2);

                                    if (!codesent.Contains(code))
                                    {
                                        codesent.Add(code);
                                    }
                                }
                                if (!test)
                                {
                                    test = true;
                                    // The heading lists the movement's codes, formatted by
                                    // GenerationIN, and its collection number.
                                    logwriter.Add(LoadResources.LoadPack.StringFormat("Modéles avec un stock négatif après le(s) mouvement(s) : {0} de la collection [(COL {1})]", StringSQL.GenerationIN(codesent), item.GetMvtEntNoCollection()));
                                }

                                // Placeholder {1} is the stock (column 6, 32-bit) and {2} is the
                                // store code (column 7, read as a 64-bit integer). The argument
                                // order differs from the placeholder order in the text.
                                logwriter.Add(LoadResources.LoadPack.StringFormat("{0} ,Magasin [(MAG {2})], stock : {1}", FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)), FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6), SqlDataResult.DataReader.GetInt64(7)), RepGestionBase.Utilitaire.Typeligne.Avertissement);

                            });

                            break;
                    }
                }
            }
        }

        private static void SauveLog(RepGestionBase.Utilitaire.LogWriter logwriter, ContexteMetier ContexteMetier, NoReturns NoReturns)
        {
            // Sends the written instructions to the replicator as a normal-priority log-creation
            // job and keeps the returned identifiers.
            NoReturns.Add(ContexteMetier.SendToReplicateur(logwriter.InstructionsWrite(), Constantes.RepPriorities.Normal, Constantes.JobTypes.LogCreation, new string[0], false));
            // The lines are cleared after sending, so a later call sends only lines written since
            // then.
            logwriter.LigneWriters.Clear();

            // Looks up the returned record for the "logapplicatif" table. It may be absent, which
            // the null checks below handle.
            NoReturn rajoutlog = NoReturns.ReturnNoReturn("logapplicatif");

            // The log id is taken only while it is still empty, so later saves keep the id from
            // the first save.
            if (logwriter.No_LogApplicatif == "" && rajoutlog != null)
            {
                logwriter.No_LogApplicatif = rajoutlog.No_Interne.ToString();
            }

            // The returned record is tagged with the log's error level whenever it exists.
            if (rajoutlog != null)
            {
                rajoutlog.Tag = logwriter.NiveauErreur;
            }

        }



        #endregion

        #endregion


        #region Event
        /// <summary>
        /// Evenement levé lorsque le modèle est changé.
        /// </summary>
        public event EventHandler EvChangedModele;

        /// <summary>
        /// Evenement levé lorsque la configuration du mouvement est rechargée.
        /// </summary>
        public event EventHandler EvReLoad;

        /// <summary>
        /// Evenement de changement de paramètre.
        /// </summary>
        public event EventHandler<TemplateRecord.Block.EventArgData> EvChangedParametre;
        #endregion
    }
}
