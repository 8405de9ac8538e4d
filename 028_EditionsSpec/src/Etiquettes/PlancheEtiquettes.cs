/*
 * Builds a sheet of printable labels from a stored label layout and a ConfigurationPlanche, and
 * returns it as a base64 PDF inside a prepared print job. LoadEtiquetteFormat reads a layout from
 * the etiquette table. PrepareSqlQuery then turns the configuration into a ManagedReport: it
 * defines synthetic elements in the shared EMCollection, rewrites element SQL for the movement
 * type in ReplaceFields, adds one column per label field, and adds sorts and grouping levels.
 * OnBuild computes that report into a PlancheEtiquettesDataSet, and FormatIntercalaire writes the
 * text of separator labels between groups. GetTravailPrepare drives the whole chain, counts what
 * will print, and renders the PDF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VReport;
using Filters;
using ManagedReports.Elements;
using norteRo.Metier.Mouvement;
using TypeRealMvt = norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt;
using ManagedReports.Params;
using VReport.Formaters;
using VReport.Etiquette;
using VReport.Configuration;
using VReport.Constantes;
using EditionsSpec.TravailPrepare;
using System.Globalization;
using LoadResources;
using ManagedReports;
using VReport.ReportDatas;
using ManagedReports.QueryComputer;
using VReport.Renderer;
using System.IO;
using IOLicence;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using RepCommon;

namespace EditionsSpec.Etiquettes
{
    /// <summary>
    /// Report whose query, sorting and separator handling all come from ConfigurationTravail, so a
    /// configuration must be supplied before any build runs.
    /// </summary>
    public class PlancheEtiquettes : VReport.VReport
    {
        /// <summary>
        /// Kind of sheet being produced. BL, Solde and Mailing each add their own columns, levels
        /// or filters in PrepareSqlQuery; Article and Client have no dedicated branch in this
        /// class.
        /// </summary>
        public enum TypePlanche : int
        {
            Article = 0,
            BL = 1,
            Solde = 2,
            Client = 3,
            Mailing = 4
        }

        /// <summary>
        /// Element library read from the database at construction. CustomElement adds synthetic
        /// elements to it, and ReplaceFields rewrites their SQL in place, so its contents depend on
        /// this instance's configuration.
        /// </summary>
        public readonly EMElementLibrary EMCollection;
        /// <summary>
        /// The default instance is replaced by the constructor argument, so after construction it
        /// holds whatever the caller passed.
        /// </summary>
        public ConfigurationPlanche ConfigurationTravail = new ConfigurationPlanche();

        /// <summary>
        /// Loads a fresh element library for this report and names the report after the
        /// configuration's text form.
        /// </summary>
        public PlancheEtiquettes(ContexteMetier ctx, ConfigurationPlanche configurationPlanche)
            : base(ctx.UserParam)
        {
            this.EMCollection = EMElementLibrary.CreateFromBdd(ctx, true);

            this.ConfigurationTravail = configurationPlanche;
            base.SetName(this.ConfigurationTravail.ToString());
        }

        /// <param name="no_etiquette">En string au cas ou le format n'ert pas renseigné explicitement</param>
        public static Etiquettes LoadEtiquetteFormat(ProgressTraitment loadTraitment, ISqlConnectionsPool sqlPool, string No_Etiquette, bool updateStats = false)
        {
            // Adds and starts a progress step only when the caller asks for it, so this load can
            // be reported as part of a larger progress display.
            if (updateStats)
            {
                loadTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Chargement du modèle d'étiquettes"), LoadPack.Translate("Le programme charge et prépare la mise en forme de votre modèle d'étiquettes..."), false));
                loadTraitment.Stats.Invalidate();
                loadTraitment.Stats.ChangeToStep(0, 3);
                loadTraitment.Stats.CurrentNbMade++;
            }
            Etiquettes etiqFormat = null;
            // No_Etiquette is trimmed and parsed as an invariant-culture integer before it goes
            // into the SQL text, so only a number reaches the query. Non-numeric text throws a
            // FormatException before any database access.
            SQLDirectReader etiqLoadingDirectReader = new SQLDirectReader(sqlPool,
                string.Format(CultureInfo.InvariantCulture, "SELECT {0} FROM etiquette AS e WHERE e.no_etiquette = {1}", Etiquettes.SqlFields("e"), long.Parse(No_Etiquette.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)));
            // The callback loops over every returned row and keeps the last one. Since
            // no_etiquette selects a single layout, normally one row comes back; with no row,
            // etqFormat stays null for the checks below.
            etiqLoadingDirectReader.DatasTraitment +=
                delegate(SQLDirectReader reader, SQLReaderResult result)
                {
                    while (result.DataReader.Read())
                    {
                        // Lets a cancellation requested through the running progress treatment
                        // stop the read between rows.
                        reader.CancelCheck();

                        etiqFormat = Etiquettes.CreateFromSQLResult(result.DataReader, true);
                    }
                };
            etiqLoadingDirectReader.Execute(loadTraitment);

            // A layout with no sale (Solde) variant gets one built from its normal variant. The
            // XML round trip produces a separate object, so later changes to Solde do not touch
            // Normal.
            if (etiqFormat.Solde == null || etiqFormat.Solde._Fields.Count == 0)
            {
                Etiquettes search = Etiquettes.LoadFromXML(etiqFormat.ToXml());
                etiqFormat.Solde = search.Normal;
            }
            // This check runs after the Solde fill above, so the serialized copy already carries
            // that Solde. A missing second sale variant is therefore derived from the first.
            if (etiqFormat.Solde2 == null || etiqFormat.Solde2._Fields.Count == 0)
            {
                // haystack holds the translated word "Solde" in lower case, and needle holds the
                // translated "Promotion" that replaces it in the copied fields.
                string haystack = LoadPack.Translate("Solde").ToLower();
                string needle = LoadPack.Translate("Promotion").ToLower();

                Etiquettes search = Etiquettes.LoadFromXML(etiqFormat.ToXml());
                etiqFormat.Solde2 = search.Solde;
                foreach (EtiquetteField ef in etiqFormat.Solde2._Fields)
                {
                    // Only plain-text fields are reworded; UIDs starting with "{" are element
                    // references and are left alone. A matching UID is lowercased as a whole, so
                    // "Prix Solde" becomes "prix promotion" in a French culture.
                    if (!ef.FieldUID.StartsWith("{") && ef.FieldUID.ToLower().Contains(haystack))
                    {
                        ef.FieldUID = ef.FieldUID.ToLower().Replace(haystack, needle);
                    }
                }
            }

            return etiqFormat;
        }

        /// <summary>
        /// Falls back to a translated generic title when no configuration is set.
        /// </summary>
        public override string ToString()
        {
            if (ConfigurationTravail == null)
                return LoadPack.Translate("Planche d'étiquettes");
            else
                return ConfigurationTravail.ToString();
        }

        public override VReportFormater CreateDefaultFormater()
        {
            // Carries the column and line offsets from the configuration into the formatter.
            // Pagination is on when the Pagination bit is set in CalculOptions.
            return new PlancheEtiquettesFormater()
            {
                DecalageColumn = this.ConfigurationTravail.DecalageColumn,
                DecalageLine = this.ConfigurationTravail.DecalageLine,
                Pagination = (this.ConfigurationTravail.CalculOptions & ECalcul.Pagination) > 0
            };
        }

        #region INTERNALS
        /// <summary>
        /// Get-or-create by UID in EMCollection. The same synthetic element is reused whenever an
        /// id repeats, so any setting done by one caller is seen by the next.
        /// </summary>
        private EMSQLElement CustomElement(string id)
        {
            EMSQLElement t = null;
            // The cast requires an existing entry with this id to be an EMSQLElement; a missing
            // one comes back as null and triggers creation below.
            t = (EMSQLElement)this.EMCollection[id];
            if (t == null)
            {
                t = new EMSQLElement();
                t.UID = id;
                this.EMCollection.Add(t);
            }
            return t;
        }

        /// <summary>
        /// Builds a text sort element from a raw SQL expression and registers it. tableJoin, when
        /// given, forces the table the expression is read from.
        /// </summary>
        private void AddSort(ManagedReport report, ElementFieldType typeElt, string sqlField, string tableJoin = null)
        {
            // The UID suffix is the number of sorts already present, so the first call gets
            // {ETIQ_SORT_0}, the next {ETIQ_SORT_1}, and sort elements never overwrite each other.
            int c = 0;
            if (report.Parametres.SortUID != null)
                c = report.Parametres.SortUID.Length;
            EMSQLElement sortElement = CustomElement("{ETIQ_SORT_" + c + "}");
            sortElement.Type = typeElt;
            sortElement.SQLField = new EMSQLField();
            sortElement.SQLField.SQLField = sqlField;
            if (tableJoin != null)
                sortElement.SQLField.SQLForceTable = tableJoin;
            AddSort(report, sortElement);
        }

        /// <summary>
        /// Adds the element as a relevant column and appends an ascending sort on it after any
        /// existing sorts, so the order of calls sets sort priority.
        /// </summary>
        private void AddSort(ManagedReport report, EMElement element, VReportAgregatMode VReportAgregatMode = VReportAgregatMode.Agregate)
        {
            // Fits the element's SQL to the current movement type before it becomes a column.
            ReplaceFields(element);

            EMEditionColumn sortEltColumn = new EMEditionColumn(element.UID);
            sortEltColumn.Relevance = DataRelevance.Relevant;
            sortEltColumn.Agregate = VReportAgregatMode;
            report.Parametres.Columns.Add(sortEltColumn);

            // SortUID is an array, so it is rebuilt with the new descriptor last rather than
            // changed in place.
            List<VReport.Configuration.DataSetSorter.Descriptor> sorters = new List<VReport.Configuration.DataSetSorter.Descriptor>();
            if (report.Parametres.SortUID != null)
                sorters.AddRange(report.Parametres.SortUID);
            sorters.Add(new VReport.Configuration.DataSetSorter.Descriptor(sortEltColumn.UID_Element, ReportSortOrder.Ascending));
            report.Parametres.SortUID = sorters.ToArray();
        }

        /// <summary>
        /// Rewrites an element's SQL in place so that article-based expressions read the matching
        /// detail tables of the configured movement type. The choice is made from the element's UID
        /// and ConfigurationTravail.TypeMvt.
        /// </summary>
        private void ReplaceFields(EMElement element)
        {
            // The UID is upper-cased before comparison, so the GUID cases below match whatever
            // casing the element uses.
            switch (element.UID.ToUpper())
            {
                // For these three fixed UIDs, a shop-window (Vitrine) configuration replaces every
                // SQL field with the literal '-'.
                case ("{DCECAB28-3815-4FA6-A0A7-80F4707CDF34}"):
                case ("{BF3F6E05-8E02-4246-BEE7-3E7713B55E17}"):
                case ("{E6ABA08D-AB2E-4949-9627-BD06008BD7B5}"):
                    if (this.ConfigurationTravail.Vitrine)
                    {
                        foreach (EMSQLField sqlElement in element.SqlFields)
                            sqlElement.SQLField = @"'-'";
                    }
                    break;
                // This element's first SQL field takes the header code of the table matching the
                // movement type: entmvt for entry movements, entcde for orders, mvtmagasin
                // otherwise.
                case ("{9140EF08-24AF-4C77-85BC-67735CEE24D8}"):
                    switch (this.ConfigurationTravail.TypeMvt)
                    {
                        case (TypeRealMvt.VpeEntree):
                        case (TypeRealMvt.ReEntree):
                        case (TypeRealMvt.InvEntree):
                        case (TypeRealMvt.PmDeclencher):
                            element.SqlFields[0].SQLField = "entmvt.code_ent";
                            break;
                        case (TypeRealMvt.Commande):
                            element.SqlFields[0].SQLField = "entcde.code_ent";
                            break;
                        default:
                            element.SqlFields[0].SQLField = "mvtmagasin.code_ent";
                            break;
                    }
                    break;

                default:
                    foreach (EMSQLField sqlElement in element.SqlFields)
                    {
                        // Each SQL field of any other element goes through one replacement chain
                        // chosen by the movement type.
                        switch (this.ConfigurationTravail.TypeMvt)
                        {
                            case (TypeRealMvt.VpeEntree):
                            case (TypeRealMvt.ReEntree):
                            case (TypeRealMvt.PmDeclencher):
                            case (TypeRealMvt.InvEntree):
                                // The chain maps article prices, taxes and collection to the
                                // detmvt or entmvt columns. mvtmagasin columns are first renamed
                                // to dot-less tokens because "magasin.no_magasin" is a substring
                                // of "mvtmagasin.no_magasin". Without that step the magasin
                                // replacement would corrupt them, and the last two replacements
                                // restore the tokens afterwards.
                                sqlElement.SQLField = sqlElement.SQLField
                                    .Replace("article.pva", "detmvt.pv")
                                    .Replace("article.pa", "detmvt.pa")
                                    .Replace("article.pa_hc", "detmvt.pa_hc")
                                    .Replace("_view_article_monnaie2.", "_view_detmvt_monnaie2.")
                                    .Replace("_view_u_art_taxes.taxe1", "detmvt.taxe1")
                                    .Replace("_view_u_art_taxes.taxe2", "detmvt.taxe2")
                                    .Replace("_view_u_art_taxes.no_article", "detmvt.no_article")
                                    .Replace("critmod.no_collection", @"CASE WHEN entmvt.flag_type > 127 THEN critmod.no_collection ELSE entmvt.no_collection END")
                                    .Replace("collection.no_collection", @"CASE WHEN entmvt.flag_type > 127 THEN critmod.no_collection ELSE entmvt.no_collection END")
                                    .Replace("mvtmagasin.no_magasinlien", "mvtmagasinno_magasinlien")
                                    .Replace("mvtmagasin.no_magasin", "mvtmagasinno_magasin")
                                    .Replace("magasin.no_magasin", "entmvt.no_magasin")
                                    .Replace("mvtmagasinno_magasinlien", "mvtmagasin.no_magasinlien")
                                    .Replace("mvtmagasinno_magasin", "mvtmagasin.no_magasin");
                                break;
                            // Same chain for orders, reading from detcde and entcde. The same
                            // token detour protects the mvtmagasin columns.
                            case (TypeRealMvt.Commande):
                                sqlElement.SQLField = sqlElement.SQLField
                                    .Replace("article.pva", "detcde.pv")
                                    .Replace("article.pa", "detcde.pa")
                                    .Replace("article.pa_hc", "detcde.pa_hc")
                                    .Replace("_view_article_monnaie2.", "_view_detcde_monnaie2.")
                                    .Replace("_view_u_art_taxes.taxe1", "detcde.taxe1")
                                    .Replace("_view_u_art_taxes.taxe2", "detcde.taxe2")
                                    .Replace("_view_u_art_taxes.no_article", "detcde.no_article")
                                    .Replace("critmod.no_collection", "entcde.no_collection")
                                    .Replace("collection.no_collection", "entcde.no_collection")
                                    .Replace("mvtmagasin.no_magasinlien", "mvtmagasinno_magasinlien")
                                    .Replace("mvtmagasin.no_magasin", "mvtmagasinno_magasin")
                                    .Replace("magasin.no_magasin", "entcde.no_magasin")
                                    .Replace("mvtmagasinno_magasinlien", "mvtmagasin.no_magasinlien")
                                    .Replace("mvtmagasinno_magasin", "mvtmagasin.no_magasin");
                                break;
                            default:
                                // Vitrine and Vendu share the shop-window handling in this branch:
                                // the price stays on article.pva, and store references use
                                // no_magasinlien.
                                bool isVitrine = this.ConfigurationTravail.TypeMvt == TypeRealMvt.Vitrine || this.ConfigurationTravail.TypeMvt == TypeRealMvt.Vendu;
                                // Only a field that is exactly magasin.no_magasin gets a
                                // sub-select. It finds the linked store through mvtmagasin, mvtlig
                                // and mvtdet and correlates on the current mvtdet.no_mvtdet row.
                                if (isVitrine && sqlElement.SQLField == @"magasin.no_magasin")
                                {
                                    sqlElement.SQLSubSelect =
                                        "SELECT ___m.no_magasin FROM mvtmagasin AS ___mm " +
                                        "LEFT JOIN magasin As ___m ON(___m.no_magasin = ___mm.no_magasinlien) " +
                                        "LEFT JOIN mvtlig as ___ml USING(no_mvtmagasin) " +
                                        "LEFT JOIN mvtdet AS ___md USING(no_mvtlig) " +
                                        "WHERE ___md.no_mvtdet = mvtdet.no_mvtdet";
                                    sqlElement.SQLForceTable = "mvtdet";
                                }

                                // In the shop-window case, magasin.no_magasin itself becomes
                                // mvtdet.no_mvtdet, the key the sub-select above correlates on.
                                // Both tokens map to no_magasinlien. Otherwise the price reads
                                // mvtdet.pvttc and stores read mvtmagasin.no_magasin.
                                sqlElement.SQLField = sqlElement.SQLField
                                .Replace("article.pva", isVitrine ? "article.pva" : "mvtdet.pvttc")
                                .Replace("article.pa", "mvtdet.paht")
                                .Replace("_view_article_monnaie2.", "_view_dettra_monnaie2.")
                                .Replace("_view_u_art_taxes.taxe1", "mvtdet.t_taxe1")
                                .Replace("_view_u_art_taxes.taxe2", "mvtdet.t_taxe2")
                                .Replace("_view_u_art_taxes.no_article", "mvtdet.no_article")
                                .Replace("collection.no_collection", "mvtmagasin.no_collection")
                                .Replace("mvtmagasin.no_magasinlien", "mvtmagasinno_magasinlien")
                                .Replace("mvtmagasin.no_magasin", "mvtmagasinno_magasin")
                                .Replace("magasin.no_magasin", isVitrine ? "mvtdet.no_mvtdet" : "mvtmagasin.no_magasin")
                                .Replace("mvtmagasinno_magasinlien", isVitrine ? "mvtmagasin.no_magasinlien" : "mvtmagasin.no_magasin")
                                .Replace("mvtmagasinno_magasin", isVitrine ? "mvtmagasin.no_magasinlien" : "mvtmagasin.no_magasin");
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the ManagedReport for one sheet and returns it through report. It also edits
        /// filters for sale dates unless the sheet is a Solde sheet, so the caller must apply
        /// filters to the report afterwards.
        /// </summary>
        private void PrepareSqlQuery(ProgressTraitment WorkingTraitment, ISqlConnectionsPool Lieur, FilterComponent filters, out ManagedReport report)
        {
            // {ETIQ_NO_OBJECT} identifies the object each label is for. Its SQL comes from the
            // label type's attribute and is later used as the innermost grouping level.
            EtiquetteTypeAttribute att = EtiquetteTypeAttribute.ReturnAttribute(this.ConfigurationTravail.TypeEtiquette);
            EMSQLElement requetePost = CustomElement("{ETIQ_NO_OBJECT}");
            requetePost.SQLField = new EMSQLField();
            requetePost.SQLField.SQLField = att.SQLField;
            // Product labels are identified per detail line of the movement table instead.
            // Movement types not listed keep the attribute's field.
            if (ConfigurationTravail.TypeEtiquette == TypeEtiquette.Produit)
            {
                switch (ConfigurationTravail.TypeMvt)
                {
                    case TypeRealMvt.VpeEntree:
                    case TypeRealMvt.ReEntree:
                    case TypeRealMvt.InvEntree:
                    case TypeRealMvt.PmDeclencher:
                        requetePost.SQLField.SQLField = "detmvt.no_detmvt"; break;
                    case TypeRealMvt.Commande:
                        requetePost.SQLField.SQLField = "detcde.no_detcde"; break;
                    case TypeRealMvt.Vitrine:
                    case TypeRealMvt.Vendu:
                    case TypeRealMvt.InvSortie:
                    case TypeRealMvt.Recalcul:
                        requetePost.SQLField.SQLField = "mvtdet.no_mvtdet"; break;
                }
            }

            requetePost.Type = ElementFieldType.System;

            // {ETIQ_QTE_ETIQUETTE} gives how many copies of each label to print, taken as SQL text
            // from QtyString.
            requetePost = CustomElement("{ETIQ_QTE_ETIQUETTE}");
            requetePost.Title[LoadPack.CurrentCulture] = LoadPack.Translate("Quantité étiquette à sortir");
            requetePost.SQLField = new EMSQLField();
            int parsedQty = 0;
            requetePost.SQLField.SQLField = this.ConfigurationTravail.QtyString;

            // On a BL sheet with a numeric QtyString, orders and miscellaneous movements use a
            // test on the line quantity. Lines with nothing left to ship then yield 0 labels
            // instead of the fixed count.
            if (this.ConfigurationTravail.TypeGeneration == TypePlanche.BL && int.TryParse(this.ConfigurationTravail.QtyString, out parsedQty))//Prend en compte les qtés déjà expédiées.
            {
                string testEchecRequete = "";
                switch (this.ConfigurationTravail.TypeMvt)
                {
                    case TypeRealMvt.Commande:
                        testEchecRequete = "(detcde.qt_cde - detcde.qt_ann) > 0";
                        break;

                    case TypeRealMvt.DiversEntree:
                    case TypeRealMvt.DiversSortie:
                        testEchecRequete = "(mvtdet.qt_mvt) > 0";
                        break;
                }
                if (testEchecRequete != "")
                {
                    string calculqteetiq = this.ConfigurationTravail.QtyString;
                    // The fixed count is used only when the test holds; otherwise the column
                    // evaluates to 0.
                    requetePost.SQLField.SQLField = "CASE WHEN " + testEchecRequete + " THEN " + calculqteetiq + "ELSE 0 END";
                }
            }

            // The quantity element is typed as Money.
            requetePost.Type = ElementFieldType.Money;

            // The report reads from the element library that now contains the synthetic elements
            // defined above.
            report = new ManagedReport(WorkingTraitment, Lieur, this.UserParams, new Rights(true), this.EMCollection);
            report.UseSolidView = false; //Jamais en vue solide pour TTOUTES les étiquettes.
            report.MoneyChecksByPass = true;
            // The quantity column is added first, ahead of every label field column.
            report.Parametres.Columns.Add(new EMEditionColumn("{ETIQ_QTE_ETIQUETTE}"));

            // Solde and Mailing sheets group by the sale-per-store or mailing number. That makes
            // it the first level, ahead of the separator and object levels added later.
            switch (this.ConfigurationTravail.TypeGeneration)
            {
                case TypePlanche.Solde:
                    requetePost = CustomElement("SOLDE_ADDON");
                    requetePost.SQLField = new EMSQLField("soldeprix.no_soldemagasin");
                    requetePost.Type = ElementFieldType.System;
                    report.Parametres.Levels.Add(new EMEditionLevel(requetePost.UID));
                    break;

                case TypePlanche.Mailing:
                    requetePost = CustomElement("MAILING_ADDON");
                    requetePost.SQLField = new EMSQLField("mailingmembre.no_mailing");
                    requetePost.Type = ElementFieldType.System;
                    report.Parametres.Levels.Add(new EMEditionLevel(requetePost.UID));
                    break;
            }

            // Holds the separator text for BL sheets: header code, line code and collection label
            // joined with '*'. FormatIntercalaire later splits this on '*' into exactly those
            // three parts.
            string omcLibIGetter = "";
            if (this.ConfigurationTravail.TypeGeneration == TypePlanche.BL)
            {
                // For BL sheets, header number, line number and their codes are exposed as
                // elements, pointing at the entry, order or generic movement tables depending on
                // TypeMvt.
                requetePost = CustomElement("{ETIQ_NO_ENTETE}");
                requetePost.Title[LoadPack.CurrentCulture] = LoadPack.Translate("No de l'entête à sortir");
                requetePost.Type = ElementFieldType.System;
                requetePost.SQLField = new EMSQLField();

                EMSQLElement ligneReqIndexElt = CustomElement("{ETIQ_NO_LIGNE}");
                ligneReqIndexElt.Type = ElementFieldType.System;
                ligneReqIndexElt.QuaRequest = "(none)";
                ligneReqIndexElt.Title[LoadPack.CurrentCulture] = LoadPack.Translate("Infos sur la ligne à sortir");
                ligneReqIndexElt.SQLField = new EMSQLField();

                // One lookup query under UID {BASE} returns, per line number, the header code,
                // line code, collection number and label joined with '|'.
                ligneReqIndexElt.SQLGetRowLibs = new EMSQLQuery[1];
                ligneReqIndexElt.SQLGetRowLibs[0] = new EMSQLQuery();
                ligneReqIndexElt.SQLGetRowLibs[0].UID = "{BASE}";

                EMSQLElement codeEtqFilter = CustomElement("{ETIQ_CODE_ENTETE}");
                codeEtqFilter.Title[LoadPack.CurrentCulture] = LoadPack.Translate("Code de l'entête à sortir");
                codeEtqFilter.SQLField = new EMSQLField();
                codeEtqFilter.Type = ElementFieldType.Code;

                EMSQLElement codeLigFilter = CustomElement("{ETIQ_CODE_LIGNE}");
                codeLigFilter.Title[LoadPack.CurrentCulture] = LoadPack.Translate("Code de la ligne à sortir");
                codeLigFilter.SQLField = new EMSQLField();
                codeLigFilter.Type = ElementFieldType.Code;

                // Each branch fills all four SQL fields, the lookup query and omcLibIGetter
                // consistently for one family of tables.
                switch (this.ConfigurationTravail.TypeMvt)
                {
                    case TypeRealMvt.VpeEntree:
                    case TypeRealMvt.ReEntree:
                    case TypeRealMvt.InvEntree:
                    case TypeRealMvt.PmDeclencher:
                        codeEtqFilter.SQLField.SQLField = "entmvt.code_ent";
                        codeLigFilter.SQLField.SQLField = "ligmvt.code_ligne";
                        requetePost.SQLField.SQLField = "entmvt.no_entmvt";
                        ligneReqIndexElt.SQLField.SQLField = "ligmvt.no_ligmvt";

                        // Entry movements read from ligmvt and entmvt.
                        ligneReqIndexElt.SQLGetRowLibs[0].SQLQuery =
                        @"SELECT l.no_ligmvt, '', ADDSTR(e.code_ent, '|', ADDSTR(l.code_ligne, '|', ADDSTR(c.no_collection, '|', c.libelle))) " +
                          "FROM ligmvt AS l " +
                          "LEFT JOIN entmvt AS e ON (e.no_entmvt = l.no_entmvt) " +
                          "LEFT JOIN collection AS c ON (c.no_collection = e.no_collection)";
                        omcLibIGetter = @"ADDSTR(TO_CHAR(entmvt.code_ent, '99999999999'), '*', ADDSTR(TO_CHAR(ligmvt.code_ligne, '99999999999'), '*', (SELECT libelle FROM collection WHERE no_collection = entmvt.no_collection)))";
                        break;

                    case TypeRealMvt.Commande:
                        codeEtqFilter.SQLField.SQLField = "entcde.code_ent";
                        codeLigFilter.SQLField.SQLField = "ligcde.code_ligne";
                        requetePost.SQLField.SQLField = "entcde.no_entcde";
                        ligneReqIndexElt.SQLField.SQLField = "ligcde.no_ligcde";

                        ligneReqIndexElt.SQLGetRowLibs[0].SQLQuery =
                        @"SELECT l.no_ligcde, '', ADDSTR(e.code_ent, '|', ADDSTR(l.code_ligne, '|', ADDSTR(c.no_collection, '|', c.libelle))) " +
                          "FROM ligcde AS l " +
                          "LEFT JOIN entcde AS e ON (e.no_entcde = l.no_entcde) " +
                          "LEFT JOIN collection AS c ON (c.no_collection = e.no_collection)";
                        omcLibIGetter = @"ADDSTR(TO_CHAR(entcde.code_ent, '99999999999'), '*', ADDSTR(TO_CHAR(ligcde.code_ligne, '99999999999'), '*', (SELECT libelle FROM collection WHERE no_collection = entcde.no_collection)))";
                        break;

                    default: // cas de la vitrine et les articles "génériques"
                        codeEtqFilter.SQLField.SQLField = "mvtmagasin.code_ent";
                        codeLigFilter.SQLField.SQLField = "mvtlig.code_ligne";
                        requetePost.SQLField.SQLField = "mvtmagasin.no_mvtmagasin";
                        ligneReqIndexElt.SQLField.SQLField = "mvtlig.no_mvtlig";
                        ligneReqIndexElt.SQLGetRowLibs[0].SQLQuery =
                        @"SELECT l.no_mvtlig, '', ADDSTR(e.code_ent, '|', ADDSTR(l.code_ligne, '|', ADDSTR(c.no_collection, '|', c.libelle))) " +
                          "FROM mvtlig AS l " +
                          "LEFT JOIN mvtmagasin AS e ON (e.no_mvtmagasin = l.no_mvtmagasin) " +
                          "LEFT JOIN collection AS c ON (c.no_collection = e.no_collection)";
                        omcLibIGetter = @"ADDSTR(TO_CHAR(mvtmagasin.code_ent, '99999999999'), '*', ADDSTR(TO_CHAR(mvtlig.code_ligne, '99999999999'), '*', (SELECT libelle FROM collection WHERE no_collection = mvtmagasin.no_collection)))";
                        break;
                }
                // This column refers to the "{ETIQ_NO_ENTETE}" element created above.
                report.Parametres.Columns.Add(new EMEditionColumn("{ETIQ_NO_ENTETE}"));
                // The header column gets no aggregation, so each header number stays on its own
                // row.
                report.Parametres.Columns[report.Parametres.Columns.Count - 1].Agregate = VReportAgregatMode.None;
            }
            // Reindexes the layout's fields before they are walked and turned into columns.
            this.ConfigurationTravail.Etiquette.ReIndex();
            foreach (EtiquetteField etqField in this.ConfigurationTravail.Etiquette.Fields)
            {
                // Only fields whose UID starts with "{" refer to elements and become query
                // columns; other fields are not queried.
                if (etqField.FieldUID.StartsWith("{"))
                {
                    // KeepArticleRef leaves the element's SQL untouched, so the field keeps
                    // reading the article tables.
                    if (!etqField.KeepArticleRef)
                    {
                        // Errors while adapting a field's element are ignored, so the field is
                        // still added as a column with its current SQL.
                        try
                        {
                            EMElement elt = this.EMCollection[etqField.FieldUID];
                            if (elt != null)
                            {
                                if (this.ConfigurationTravail.TypeGeneration == TypePlanche.Solde)
                                {
                                    foreach (EMSQLField sqlFld in elt.SqlFields)
                                    {
                                        // On Solde sheets, any price read from soldeprix.pvs or
                                        // through returnsolde( is redirected to the column of the
                                        // chosen markdown. For example, NoDemarque 2 gives
                                        // soldeprix.pvs2.
                                        if (sqlFld.SQLField.ToLower().StartsWith("soldeprix.pvs") || sqlFld.SQLField.ToLower().StartsWith("returnsolde("))
                                        {
                                            sqlFld.SQLField = "soldeprix.pvs" + this.ConfigurationTravail.NoDemarque;
                                        }
                                    }
                                }
                                // BL sheets rewrite the element for the movement tables, as
                                // AddSort does for sort elements.
                                if (this.ConfigurationTravail.TypeGeneration == TypePlanche.BL)
                                {
                                    ReplaceFields(elt);
                                }
                            }
                        }
                        catch { }
                    }

                    // Set when a field must stay on the layout but get no query column.
                    bool mustNotAddToQuery = false;
                    // Cas des majos qui ne veulent pas le nom de l article, mais juste la partie prix en clair
                    #region PRIX
                    switch (etqField.FieldUID)
                    {
                        // These lowercase literals are compared as written, unlike in
                        // ReplaceFields, so only lowercase field UIDs match here. In Vitrine mode
                        // these fields get no column.
                        case "{dcecab28-3815-4fa6-a0a7-80f4707cdf34}":
                        case "{bf3f6e05-8e02-4246-bee7-3e7713b55e17}":
                        case "{e6aba08d-ab2e-4949-9627-bd06008bd7b5}":
                            if (this.ConfigurationTravail.Vitrine)
                            {
                                mustNotAddToQuery = true;
                            }
                            break;
                    }

                    // With TTC calculation or Vitrine mode, these three fields are not queried.
                    if (((this.ConfigurationTravail.CalculOptions & ECalcul.TTC) == ECalcul.TTC) || this.ConfigurationTravail.Vitrine)
                    {
                        switch (etqField.FieldUID)
                        {
                            case ("{b58fc05d-5cce-4f40-9fa2-76524aaec39c}"):
                            case ("{c691cae2-561a-4c08-b681-7ef0df2f9bdd}"):
                            case ("{e129dac8-ae42-4aa5-a5b4-873268216fc4}"):
                                mustNotAddToQuery = true;
                                break;
                        }
                    }

                    // OmcHispanique excludes two fields. InverserPrix, checked only when
                    // OmcHispanique is off, swaps two pairs of UIDs so each field reads its
                    // partner.
                    if ((this.ConfigurationTravail.CalculOptions & ECalcul.OmcHispanique) == ECalcul.OmcHispanique)
                    {
                        switch (etqField.FieldUID)
                        {
                            case ("{a0abfd9f-52f4-4e7d-a1d8-daecc747ab43}"):
                            case ("{cefa60be-0f31-467d-9827-9b912ba47bed}"):
                                mustNotAddToQuery = true;
                                break;
                        }
                    }
                    else if ((this.ConfigurationTravail.CalculOptions & ECalcul.InverserPrix) == ECalcul.InverserPrix)
                    {
                        // Tracks whether the UID was swapped, so the currency mode is swapped only
                        // for fields in one of the two pairs.
                        bool toChange = false;
                        switch (etqField.FieldUID)
                        {
                            case ("{210071ad-74a9-4fc8-b63b-e0e7db0f2f6c}"):
                                etqField.FieldUID = "{a0abfd9f-52f4-4e7d-a1d8-daecc747ab43}";
                                toChange = true;
                                break;
                            case ("{a0abfd9f-52f4-4e7d-a1d8-daecc747ab43}"):
                                etqField.FieldUID = "{210071ad-74a9-4fc8-b63b-e0e7db0f2f6c}";
                                toChange = true;
                                break;
                            case ("{9b4351b5-cd33-4393-8609-673e84c6427e}"):
                                etqField.FieldUID = "{cefa60be-0f31-467d-9827-9b912ba47bed}";
                                toChange = true;
                                break;
                            case ("{cefa60be-0f31-467d-9827-9b912ba47bed}"):
                                etqField.FieldUID = "{9b4351b5-cd33-4393-8609-673e84c6427e}";
                                toChange = true;
                                break;
                        }

                        // After a swap, the HT/TTC marker is swapped as well, so it matches the
                        // price now being read.
                        if (toChange)
                        {
                            switch (etqField.Symbole)
                            {
                                case (EtiquetteMoneyMode.TTC):
                                    etqField.Symbole = EtiquetteMoneyMode.HT; break;
                                case (EtiquetteMoneyMode.HT):
                                    etqField.Symbole = EtiquetteMoneyMode.TTC; break;
                            }
                        }
                    }
                    #endregion


                    // Each kept field becomes a relevant, non-aggregated column that carries its
                    // lib retriever, format, text transform and zero blanking.
                    if (!mustNotAddToQuery)
                    {
                        EMEditionColumn sortEltColumn = new EMEditionColumn(etqField.FieldUID);
                        sortEltColumn.Relevance = DataRelevance.Relevant;
                        sortEltColumn.Agregate = VReportAgregatMode.None;
                        sortEltColumn.UID_LibRetriever = etqField.FieldUIDLibs;
                        sortEltColumn.LibFormat = etqField.LibFormat;
                        sortEltColumn.TTransform = etqField.TextTransformation;
                        sortEltColumn.ClearZeros = etqField.EmptyIfZero;
                        // The label field is stored as the column tag, which lets the dataset link
                        // each column back to its layout field.
                        sortEltColumn.Tag = etqField;
                        report.Parametres.Columns.Add(sortEltColumn);
                    }
                }
            }

            // Stays null for label types other than Produit and Client, and for Client too; then
            // no separator level is added.
            EMSQLElement sortElement = null;
            if (this.ConfigurationTravail.TypeEtiquette == TypeEtiquette.Produit)
            {
                // {ETIQ_INTERCALAIRE} groups product labels and gives separator labels their text.
                // {ETIQ_ordre} sorts sizes through libtaille.ordre.
                sortElement = CustomElement("{ETIQ_INTERCALAIRE}");
                sortElement.Type = ElementFieldType.Text;
                sortElement.SQLField = new EMSQLField();

                EMSQLElement orderSort = CustomElement("{ETIQ_ordre}");
                orderSort.Type = ElementFieldType.Text;
                orderSort.SQLField = new EMSQLField();
                orderSort.SQLField.SQLField = "TO_CHAR(libtaille.ordre, '999')";

                // A BL sheet with one bon per order sorts and groups by the header/line/collection
                // key. The SQL is set after AddSort because the column keeps only the element's
                // UID and reads the shared element.
                if (this.ConfigurationTravail.TypeGeneration == TypePlanche.BL && (this.ConfigurationTravail.CalculOptions & ECalcul.BonParCommande) == ECalcul.BonParCommande)
                {
                    AddSort(report, sortElement);
                    sortElement.SQLField.SQLField = omcLibIGetter;
                    AddSort(report, orderSort, VReportAgregatMode.None);
                }
                else if (this.ConfigurationTravail.TypeGeneration == TypePlanche.Solde)
                {
                    // Solde sheets sort by the chosen stock attributes read from soldeprix and use
                    // a constant "0" separator key, so all labels fall into one group.
                    AddSort(report, ElementFieldType.Text, FormatSortAttributes(this.ConfigurationTravail.SortingStock), "soldeprix");

                    sortElement.SQLField.SQLField = "0";
                    sortElement.SQLField.SQLForceTable = "";
                    AddSort(report, orderSort, VReportAgregatMode.None);
                }
                else
                {
                    AddSort(report, ElementFieldType.Text, FormatSortAttributes(this.ConfigurationTravail.SortingStock), null);
                    // Default product sheets sort by the stock attributes and group separators by
                    // the separator attributes read from the article table.
                    sortElement.SQLField.SQLField = FormatSortAttributes(this.ConfigurationTravail.EtiquettesIntercalairesStock);
                    sortElement.SQLField.SQLForceTable = "article";
                    AddSort(report, orderSort, VReportAgregatMode.None);
                }

                // Two fixed columns with their own lib retrievers are always added for product
                // labels.
                EMEditionColumn taillesCountFilter = new EMEditionColumn("{5f546330-d907-4227-9ba5-1980110f9a88}");
                taillesCountFilter.UID_LibRetriever = "{22126d71-45fd-4a7b-a175-e45c15d9afc4}";
                taillesCountFilter.Relevance = DataRelevance.Relevant;
                taillesCountFilter.Agregate = VReportAgregatMode.None;
                report.Parametres.Columns.Add(taillesCountFilter);

                taillesCountFilter = new EMEditionColumn("{15e2e0de-7562-40b4-a1c2-85ad5ead2109}");
                taillesCountFilter.Relevance = DataRelevance.Relevant;
                taillesCountFilter.UID_LibRetriever = "{97a8d72b-979b-4cc0-9110-2aa6dafe3b2c}";
                taillesCountFilter.Agregate = VReportAgregatMode.None;
                report.Parametres.Columns.Add(taillesCountFilter);
            }
            else if (this.ConfigurationTravail.TypeEtiquette == TypeEtiquette.Client)
            {
                // Client labels sort on the configured field. The billing-address view is switched
                // to the delivery-address view once any queried field needs the delivery view.
                string finalSortField = SortEtiquettesSimpleAttribute.ReturnAttribute(this.ConfigurationTravail.SortingClient).SQLFieldToSort;
                bool isUsingDeliveryAdress = false;
                // Both loops stop at the first field whose element needs the delivery view,
                // because one hit is enough to change the sort.
                foreach (EtiquetteField etqField in this.ConfigurationTravail.Etiquette.Fields)
                {
                    if (etqField.FieldUID.StartsWith("{"))
                    {
                        foreach (EMSQLField sqlElement in this.EMCollection[etqField.FieldUID].SqlFields)
                        {
                            foreach (string table in sqlElement.NeededTables)
                            {
                                if (table.ToLower() == "_view_u_adresses_livraison")
                                {
                                    finalSortField = finalSortField.Replace("_view_u_adresses_facturation", "_view_u_adresses_livraison");
                                    isUsingDeliveryAdress = true;
                                }
                            }
                            if (isUsingDeliveryAdress)
                                break;
                        }
                    }
                    if (isUsingDeliveryAdress)
                        break;
                }

                // Adds the client sort, then the fixed client columns.
                AddSort(report, ElementFieldType.Text, finalSortField);
                EMEditionColumn taillesCountFilter = new EMEditionColumn("{ddf7a3a6-8d68-47f6-99c0-41ffdb47ef61}");
                taillesCountFilter.Relevance = DataRelevance.Relevant;
                taillesCountFilter.Agregate = VReportAgregatMode.None;

                report.Parametres.Columns.Add(taillesCountFilter);
                taillesCountFilter = new EMEditionColumn("{ddf7a3a6-8d68-47f6-99c0-41ffdb47ef61}");
                taillesCountFilter.Relevance = DataRelevance.Relevant;
                taillesCountFilter.Agregate = VReportAgregatMode.None;
                report.Parametres.Columns.Add(taillesCountFilter);
            }

            // The separator element becomes a minimally aggregated column and a grouping level. It
            // is added before {ETIQ_NO_OBJECT}, so objects are grouped within each separator
            // value.
            if (sortElement != null)
            {
                ReplaceFields(sortElement);
                EMEditionColumn sortEltColumn = new EMEditionColumn(sortElement.UID);
                sortEltColumn.Agregate = VReportAgregatMode.MinimalAggregate;
                sortEltColumn.Relevance = DataRelevance.Relevant;
                report.Parametres.Columns.Add(sortEltColumn);
                report.Parametres.Levels.Add(new EMEditionLevel(sortElement.UID));
            }

            // The object level comes last, so each label object is the finest grouping.
            report.Parametres.Levels.Add(new EMEditionLevel("{ETIQ_NO_OBJECT}"));

            // Sheets other than Solde include every SoldesValidesMag value but exclude "false",
            // and set date filters on sale start and end.
            if (this.ConfigurationTravail.TypeGeneration != TypePlanche.Solde)
            {
                filters.IncludeAll("SoldesValidesMag");
                filters.Exclude("SoldesValidesMag", "false");
                filters.ExcludeAll("Date.SoldeDeb");
                filters.ExcludeAll("Date.SoldeFin");
                // Sale start ranges from the earliest date to now, and sale end from now to 1
                // January of DateTime.MaxValue's year.
                filters.GetRawDateFilter("Date.SoldeDeb").Date.DefinirDates(DateTime.MinValue, DateTime.Now);
                filters.GetRawDateFilter("Date.SoldeFin").Date.DefinirDates(DateTime.Now, new DateTime(DateTime.MaxValue.Year, 1, 1));
            }
        }

        /// <summary>
        /// Builds one SQL text key from several stock attributes by nesting ADDSTR calls with '*'
        /// between upper-cased fields. A null or empty array falls back to the size order
        /// expression.
        /// </summary>
        public static string FormatSortAttributes(SortEtiquettesStock[] Attrs)
        {
            if (Attrs == null || Attrs.Length == 0)
            {
                return "TO_CHAR(libtaille.ordre, '999')";
            }
            StringBuilder sb = new StringBuilder();
            int j = 0;
            // Each attribute can add several fields. j counts them all, and at least one field in
            // total is needed for the trimming below.
            foreach (SortEtiquettesStock stockAttr in Attrs)
            {
                SortEtiquettesAttribute saa = SortEtiquettesAttribute.ReturnAttribute(stockAttr);
                foreach (string s in saa.SQLFieldToSort)
                {
                    sb.AppendFormat("ADDSTR(UPPER({0}), '*', ", s);
                    j++;
                }
            }
            // Example with fields a and b: the loop gives "ADDSTR(UPPER(a), '*', ADDSTR(UPPER(b),
            // '*', ". Dropping the trailing 7 characters leaves "ADDSTR(UPPER(a), '*',
            // ADDSTR(UPPER(b)", and one ')' is then appended.
            sb.Remove(sb.Length - 7, 7);
            sb.Append(')', j - 1);

            string ret = sb.ToString();
            // The innermost "ADDSTR(" has no second operand, so it is removed. The example becomes
            // "ADDSTR(UPPER(a), '*', UPPER(b))", and a single field gives just "UPPER(a)".
            return ret.Remove(ret.LastIndexOf("ADDSTR("), "ADDSTR(".Length);
        }
        #endregion

        #region Production de l'étiquette
        /// <summary>
        /// Builds filters, prepares the report, computes it into a PlancheEtiquettesDataSet and
        /// applies display options from CalculOptions.
        /// </summary>
        protected override VReport.ReportDatas.DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
        {
            ManagedReport report = null;

            // Starts from the user's saved XML filter plus the built-in categories; the
            // configuration then adds its own restrictions.
            FilterComponent filters = new UserFilterComponent(SQLLink, this.UserParams, this.UserParams.XmlFilter);
            filters.AddBuiltinCategories();

            this.ConfigurationTravail.AlterFilter(filters);

            // comme on ignore le Read des sorties, on force la lecture de la quarantaine
            filters.IncludeQuarantineDatas = Filters.Extractor.Filters.QuarantineState.Include;
            filters.Invalidate();

            // Runs after the filter setup because PrepareSqlQuery edits the same filters for sale
            // dates.
            PrepareSqlQuery(BuildTraitment, SQLLink, filters, out report);
            // The configuration's XML filter is assigned after the query is prepared and before
            // the filters are attached to the report.
            filters.XMLFilter = this.ConfigurationTravail.XMLFilter;


            if (report == null)
                return null;

            report.PublishFilters = false;
            report.SetFilters(filters);

            // Computation gets its own five empty progress steps, separate from BuildTraitment's
            // steps.
            ProgressStats stats = new ProgressStats();
            for (int i = 0; i < 5; i++)
            {
                stats.AddStep(new ProgressStep("", "", false));
            }
            ManagedReport.MngReportArgs mngArgs = new ManagedReport.MngReportArgs(null);
            mngArgs.Debugger = new QueryPlanDebugger("floux");

            // This handler makes Compute create a PlancheEtiquettesDataSet, which the cast on the
            // next line relies on.
            report.CreateDataSet += report_CreateDataSet;
            PlancheEtiquettesDataSet dsFormattee = (PlancheEtiquettesDataSet)report.Compute(BuildTraitment, mngArgs, stats);
            if (dsFormattee == null) return null;
            if ((this.ConfigurationTravail.CalculOptions & ECalcul.Marquee) == ECalcul.Marquee)
            {
                dsFormattee.ShowMarquee = true;
            }
            else
            {
                dsFormattee.ShowMarquee = false;
            }

            // The mapping is built before separators are activated and duplicates are removed, so
            // both operate on mapped rows.
            dsFormattee.ConstructMappage();
            // Separator labels are enabled only with the Intercalaire option, with
            // FormatIntercalaire supplying their text.
            if ((this.ConfigurationTravail.CalculOptions & ECalcul.Intercalaire) == ECalcul.Intercalaire)
            {
                dsFormattee.FormatEtiqIntercalaire += this.FormatIntercalaire;
                dsFormattee.ActiveEtiquetteIntercalaire();
            }
            // Vitrine sheets drop duplicate labels.
            if (this.ConfigurationTravail.Vitrine)
            {
                dsFormattee.DeleteDuplicate();
            }
            return dsFormattee;
        }

        /// <summary>
        /// Creates the dataset that binds the label layout to the computed rows and names the
        /// report for the rendering culture.
        /// </summary>
        private VReport.ReportDatas.DataSet report_CreateDataSet(ProgressTraitment Traitment, ISqlConnectionsPool DbLinker, VReport.VReport ParentReport, CultureInfo RenderCulture)
        {
            ParentReport.SetName(RenderCulture, GetName(RenderCulture));
            PlancheEtiquettesDataSet candidate = new PlancheEtiquettesDataSet(Traitment, DbLinker, ParentReport, this.ConfigurationTravail.Etiquette, RenderCulture);
            // With PageBreak, a new page starts whenever the separator value changes.
            if ((this.ConfigurationTravail.CalculOptions & ECalcul.PageBreak) == ECalcul.PageBreak)
            {
                candidate.PageBreakOn = "{ETIQ_INTERCALAIRE}";
            }
            else
            {
                candidate.PageBreakOn = "";
            }
            return candidate;
        }

        /// <summary>
        /// Builds the sheet, counts the labels and separators that will print, and renders them to
        /// a PDF. Returns null when no label has a positive quantity; the counts are still set in
        /// that case.
        /// </summary>
        public TravailImpressionPreparee GetTravailPrepare(ProgressTraitment PrepareTraitment, ISqlConnectionsPool SQLLink, out int NbEtq, out int NbIntercal)
        {
            // The preferred paper size is resolved before building and decides the PDF page size
            // below.
            System.Drawing.Printing.PaperSize sz = this.ConfigurationTravail.Etiquette.ResolvePreferredPaperSize(null);
            OnCreateTraitment(PrepareTraitment);

            PlancheEtiquettesFormater formater = (PlancheEtiquettesFormater)this.Build(SQLLink, PrepareTraitment, LoadPack.CurrentCulture);
            PlancheEtiquettesDataSet ds = formater.ResultDataSet;

            int nbEtqSorties = 0, nbIntercalairesSorties = 0;
            ds.Rewind();
            PlancheEtiquettesDataSet.CoupleEtiquetteData cum;
            PlancheEtiquettesDataSet.CoupleEtiquetteData currentIntercal = null;

            // Rows whose layout differs from the dataset's main layout are separators. A separator
            // is counted only when a label with a positive quantity follows it.
            while ((cum = ds.Read()) != null)
            {
                // Example: separator, label qty 0, label qty 2, separator, separator, label qty 1
                // gives 2 labels and 2 separators. Separators with nothing printable after them
                // are not counted.
                if (cum.Etiquette != ds.Etiquette)
                {
                    currentIntercal = cum;
                }
                else if (cum.Data.Qty > 0)
                {
                    if (currentIntercal != null)
                    {
                        currentIntercal = null;
                        nbIntercalairesSorties++;
                    }
                    nbEtqSorties++;
                }
                // Next(false) returning false ends the walk, even if Read could return more.
                if (!ds.Next(false)) break;
            }
            NbEtq = nbEtqSorties;
            NbIntercal = nbIntercalairesSorties;
            if (nbEtqSorties == 0)
            {
                return null;
            }

            // The PDF renders from the formatter returned by Build.
            PDF rend = new PDF(formater);
            if (sz == null)
            {
                rend.PageType = PdfSharp.PageSize.A4;
            }
            else
            {
                // Uses the PdfSharp page size whose enum name matches the paper name, ignoring
                // case. With no paper size at all, A4 is used.
                bool hasFound = false;
                foreach (PdfSharp.PageSize eValue in Enum.GetValues(typeof(PdfSharp.PageSize)))
                {
                    if (eValue.ToString().ToLower() == sz.PaperName.ToLower())
                    {
                        hasFound = true;
                        rend.PageType = eValue;
                        break;
                    }
                }
                if (!hasFound)
                {
                    rend.PageType = PdfSharp.PageSize.Undefined;
                    // PaperSize dimensions are in hundredths of an inch, so the millimetre value
                    // is divided by 100. For example, a height of 1169 gives 1169 × 25.4 / 100 ≈
                    // 296.9 mm.
                    rend.PageHeight.Millimeter = PdfSharp.Drawing.XUnit.FromInch(sz.Height).Millimeter / 100d;
                    rend.PageWidth.Millimeter = PdfSharp.Drawing.XUnit.FromInch(sz.Width).Millimeter / 100d;
                }
            }
            // The print job takes its settings from the configuration; only the PDF bytes are
            // added here.
            TravailImpressionPreparee etiquettes = TravailImpressionPreparee.CreateFromConfigurationPlanche(this.ConfigurationTravail);

            // The stream is closed in finally, so it is released even if rendering fails.
            MemoryStream memStr = new MemoryStream();
            try
            {
                rend.Render(this.UserParams, memStr);
                byte[] bs = memStr.ToArray();
                etiquettes.b64PDF = System.Convert.ToBase64String(bs);
            }
            finally
            {
                memStr.Close();
            }
            return etiquettes;
        }
        #endregion Production de l'étiquette

        /// <summary>
        /// Supplies the text of a separator label from the first level's formatted key, split on
        /// '*'.
        /// </summary>
        void FormatIntercalaire(PlancheEtiquettesDataSet DataSet, DataSetLine ResultLine, ref string Formatage)
        {
            StringBuilder sb = new StringBuilder();
            if ((this.ConfigurationTravail.TypeGeneration == TypePlanche.BL) && ((this.ConfigurationTravail.CalculOptions & ECalcul.BonParCommande) == ECalcul.BonParCommande))
            {
                // For BL sheets with one bon per order, the key holds the header code, line code
                // and collection label built by omcLibIGetter. The first two parts must parse as
                // integers.
                string[] splittage0 = DataSet.Report.LevelsDesc[0].Format(ResultLine.Key).Text.Split(new char[] { '*' });

                sb.AppendLine(LoadPack.StringLangFormat(DataSet.RenderCulture, "Bon n°{0}", ProcedureFormatage.PCode(DataSet.Report.UserParams, null, Convert.ToInt64(splittage0[0].Trim()))));
                sb.AppendLine(LoadPack.StringLangFormat(DataSet.RenderCulture, "Ligne n°{0}", ProcedureFormatage.PCode(DataSet.Report.UserParams, null, Convert.ToInt64(splittage0[1].Trim()))));

                sb.Append(LoadPack.StringLangFormat(DataSet.RenderCulture, "Collection «{0}»", splittage0[2].Trim().ToUpper()));
            }
            else
            {
                // Otherwise each '*' part goes on its own line. A part whose position in
                // EtiquettesIntercalairesStock is Magasin gets a "Mag." prefix, so with [Magasin,
                // X] and "12*ROBE" the lines read "Mag. 12" and "ROBE".
                int i = 0;
                foreach (string spl in DataSet.Report.LevelsDesc[0].Format(ResultLine.Key).Text.Split(new char[] { '*' }))
                {
                    // Parts beyond the configured attributes are written unchanged.
                    if (this.ConfigurationTravail.EtiquettesIntercalairesStock.Length > i)
                    {
                        SortEtiquettesStock ses = this.ConfigurationTravail.EtiquettesIntercalairesStock[i];
                        if (ses == SortEtiquettesStock.Magasin)
                        {
                            sb.AppendLine(LoadPack.StringFormat("Mag. {0}", spl));
                        }
                        else
                        {
                            sb.AppendLine(spl);
                        }
                    }
                    else
                    {
                        sb.AppendLine(spl);
                    }
                    i++;
                }
            }
            Formatage = sb.ToString();
        }
    }

}
