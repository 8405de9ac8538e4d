/*
 * Builds a per-member customer balance report. The constructor fixes the period from the user's
 * date filter, ConstructReport describes one client level and four currency columns, and OnBuild
 * fills a DataSet from two SQL queries. GetSoldes sums everything before the period start into an
 * opening balance. GetDebitsAndCreditsPeriode sums the period's movements into the debit, credit
 * and net columns. Both queries share the same CASE expression over payment types, the same join
 * chain, and the same user filter with the extractions blocked by SafeFilter. Sorting,
 * highlighting and row hiding on the level all refer to the closing-balance column through its UID
 * {SOLDE_FINAL}.
 */
using System;
using System.Globalization;
using LoadResources;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Object = System.Object;
using Filters;
using VReport;
using VReport.Configuration;
using VReport.ReportDatas;
using VReport.Constantes;
using System.Drawing;
using RepCommon;
using System.Text;
using Filters.Extractor;
using VReport.Formaters;
using InfosReaders;

namespace EditionsSpec.BalanceClients
{
    public class BalanceClients : VReport.VReport
    {
        #region Membres privés

        /// <summary>
        /// Holds the sort, the option flags, the user filter XML and the client-label query;
        /// ConstructReport and both queries read it.
        /// </summary>
        private readonly BalanceClientsArgs _Args;
        /// <summary>
        /// Period bounds are fixed once in the constructor. _DateDeb separates the history that
        /// forms the opening balance from the period itself. _DateFin appears in the
        /// closing-balance title and is the cutoff for the validity test in both queries.
        /// </summary>
        private readonly DateTime _DateDeb;
        private readonly DateTime _DateFin;

        /// <summary>
        /// In the first SUM of each query, types listed in _OpComptablesRetour contribute 0. Types
        /// in _OpComptablesEmm contribute only when they pass the validity test, and every other
        /// type contributes its full amount.
        /// </summary>
        private readonly String[] _OpComptablesRetour = { "rc", "ra", "rr", "rp" };
        private readonly String[] _OpComptablesEmm = { "ec", "ea", "er", "ep" };

        #endregion

        #region Constructeurs

        public BalanceClients(IParamsValues userParams, ISqlConnectionsPool SqlPool, BalanceClientsArgs args) :
                base(userParams)
        {
            _Args = args;
            // This filter is only used to read the user's date criteria from RAWFilter; no query
            // is run with it.
            var filter = new UserFilterComponent(SqlPool, UserParams, UserParams.XmlFilter);
            SafeFilter(filter);
            filter.FilterQuery("FROM modreg LEFT JOIN ligvte USING(no_ligvte) LEFT JOIN entvte USING(no_entvte)");
            filter.XMLFilter = _Args.Filter;

            // Without a date criterion, the period runs from the hard-coded start date to the
            // current moment.
            _DateDeb = new DateTime(1990, 1, 1);
            _DateFin = DateTime.Now;

            Filter fdaterecu = null;
            // Date.Mouvement takes precedence over Date.Vte when both are present. The cast
            // assumes the entry is a DateFilter and throws InvalidCastException otherwise.
            if (filter.RAWFilter.TryGetValue("Date.Mouvement", out fdaterecu))
            {
                var date = (DateFilter)fdaterecu;
                _DateDeb = date.Date.CalculDateDebut();
                _DateFin = date.Date.CalculDateFin();
            }
            else if (filter.RAWFilter.TryGetValue("Date.Vte", out fdaterecu))
            {
                var date = (DateFilter)fdaterecu;
                _DateDeb = date.Date.CalculDateDebut();
                _DateFin = date.Date.CalculDateFin();
            }
        }

        #endregion

        private void ConstructReport(ProgressTraitment LoadTraitment, CultureInfo Culture)
        {
            // id numbers the levels and colid numbers the columns. Columns 0..3 line up with slots
            // 1..4 of every row passed to AddData, where slot 0 is the member number.
            int id = 0, colid = 0;

            // Clearing first lets the report be rebuilt without accumulating duplicate
            // descriptors.
            ColumnsDesc.Clear();
            LevelsDesc.Clear();
            DetailsDesc.Clear();

            SetName(Culture, ToString(Culture));
            this.Description[Culture] = ToString(Culture);
            this.RefTitle[Culture] = LoadPack.Translate(Culture, "Client");

            //Niveau client
            LevelParameter levelNom = new LevelParameter();
            levelNom.Order = id++;
            levelNom.Type = ElementFieldType.ftDef;
            levelNom.Title[Culture] = LoadPack.Translate(Culture, "Client");
            levelNom.Name[Culture] = LoadPack.Translate(Culture, "Client");
            // Supplies the label for each member number; the default returns no_membre, an empty
            // string and the upper-cased name joined to the first name.
            levelNom.LibRequest = _Args.ClientsLib;
            levelNom.ProvideTotal = true;
            levelNom.Visible = true;
            // The crimson colour only takes effect when StyleCondition is activated below, which
            // happens only with AvecCouleur.
            levelNom.StyleOnCondition.TextColor = Color.Crimson;

            // Both balance sorts install a sorter and then jump to ParNom, which holds the shared
            // setup. ParNom on its own adds no sorter. Any value outside the three known sorts
            // throws NotSupportedException.
            switch (_Args.Sort)
            {
                case BalanceClientsSorts.ParSoldeCrediteur:
                    // Sorts by closing balance first, then by a descriptor with an empty key, both
                    // ascending.
                    levelNom.SortDescription = new DataSetSorter(
                        new[]
                        {
                            new DataSetSorter.Descriptor("{SOLDE_FINAL}", ReportSortOrder.soAscent),
                            new DataSetSorter.Descriptor("", ReportSortOrder.soAscent)
                        }
                    );
                    goto case BalanceClientsSorts.ParNom;
                case BalanceClientsSorts.ParSoldeDebiteur:
                    levelNom.SortDescription = new DataSetSorter(
                        new[]
                        {
                            new DataSetSorter.Descriptor("{SOLDE_FINAL}", ReportSortOrder.soDescent),
                            new DataSetSorter.Descriptor("", ReportSortOrder.soAscent)
                        }
                    );
                    goto case BalanceClientsSorts.ParNom;
                case BalanceClientsSorts.ParNom:
                    // With AvecCouleur, members whose SOLDE_FINAL is above 0 (a credit balance,
                    // per the legend) are styled in crimson.
                    if ((_Args.Options & BalanceClientsOptions.AvecCouleur) != 0)
                    {
                        levelNom.StyleCondition.IsActive = true;
                        levelNom.StyleCondition.Operand1 = "{SOLDE_FINAL}";
                        levelNom.StyleCondition.Operand2 = "0";
                        levelNom.StyleCondition.Operator = ConditionOperator.coG;
                    }
                    // The show condition compares SOLDE_FINAL with 0. Both exclusion flags give >,
                    // ExclureSoldeCrediteur alone gives >=, and ExclureSoldeNul alone gives !=.
                    // Example: Options = 3 takes the first branch and gives > 0; Options = 2 gives
                    // >= 0; Options = 8 leaves the condition inactive.
                    if ((_Args.Options & (BalanceClientsOptions.ExclureSoldeNul | BalanceClientsOptions.ExclureSoldeCrediteur)) != 0)
                    {
                        levelNom.ShowCondition.IsActive = true;
                        levelNom.ShowCondition.Operand1 = "{SOLDE_FINAL}";
                        levelNom.ShowCondition.Operand2 = "0";
                        if ((_Args.Options & (BalanceClientsOptions.ExclureSoldeNul | BalanceClientsOptions.ExclureSoldeCrediteur)) == (BalanceClientsOptions.ExclureSoldeNul | BalanceClientsOptions.ExclureSoldeCrediteur))
                        {
                            levelNom.ShowCondition.Operator = ConditionOperator.coG;
                        }
                        else if ((_Args.Options & BalanceClientsOptions.ExclureSoldeCrediteur) == BalanceClientsOptions.ExclureSoldeCrediteur)
                        {
                            levelNom.ShowCondition.Operator = ConditionOperator.coGE;
                        }
                        else if ((_Args.Options & BalanceClientsOptions.ExclureSoldeNul) == BalanceClientsOptions.ExclureSoldeNul)
                        {
                            levelNom.ShowCondition.Operator = ConditionOperator.coNE;
                        }
                    }
                    LevelsDesc.Add(levelNom);

                    //Colonnes
                    ColumnParameter colSoldeInit = new ColumnParameter();
                    // All four columns are built the same way; only the two balance columns set
                    // DataAreDiff and ClearZeros, and only they carry the sign legend.
                    colSoldeInit.CreateNoFormulaColumns();
                    colSoldeInit.Order = colid++;
                    colSoldeInit.Type = ElementFieldType.ftCurrency;
                    // The title shows the period start in the culture's short date pattern ("d").
                    colSoldeInit.Title[Culture] = LoadPack.StringLangFormat(Culture, "Solde au {0}", _DateDeb.ToString("d", Culture));
                    colSoldeInit.Name[Culture] = LoadPack.StringLangFormat(Culture, "Solde au {0}", _DateDeb.ToString("d", Culture));
                    colSoldeInit.Legend[Culture] = LoadPack.Translate(Culture, "un montant positif indique un solde créditeur, i.e., vous devez de l'argent au client.");
                    colSoldeInit.Visible = true;
                    // Zeros are blanked unless SoldeAvecZero (value 4) is set in the options.
                    colSoldeInit.ClearZeros = (_Args.Options & BalanceClientsOptions.SoldeAvecZero) == 0;
                    colSoldeInit.DataAreDiff = true;
                    ColumnsDesc.Add(colSoldeInit);

                    ColumnParameter colDebits = new ColumnParameter();
                    colDebits.CreateNoFormulaColumns();
                    colDebits.Order = colid++;
                    colDebits.Type = ElementFieldType.ftCurrency;
                    colDebits.Title[Culture] = LoadPack.Translate(Culture, "Débits");
                    colDebits.Name[Culture] = LoadPack.Translate(Culture, "Débits");
                    colDebits.Visible = true;
                    ColumnsDesc.Add(colDebits);
                    ColumnParameter colCredits = new ColumnParameter();
                    colCredits.CreateNoFormulaColumns();
                    colCredits.Order = colid++;
                    colCredits.Type = ElementFieldType.ftCurrency;
                    colCredits.Title[Culture] = LoadPack.Translate(Culture, "Crédits");
                    colCredits.Name[Culture] = LoadPack.Translate(Culture, "Crédits");
                    colCredits.Visible = true;
                    ColumnsDesc.Add(colCredits);

                    ColumnParameter colSolde = new ColumnParameter();
                    colSolde.CreateNoFormulaColumns();
                    // This UID is the key used by the sorters, by StyleCondition and by
                    // ShowCondition above.
                    colSolde.UID = "{SOLDE_FINAL}";
                    colSolde.Order = colid++;
                    colSolde.Type = ElementFieldType.ftCurrency;
                    colSolde.Title[Culture] = LoadPack.StringLangFormat(Culture, "Solde au {0}", _DateFin.ToString("d", Culture));
                    colSolde.Name[Culture] = LoadPack.StringLangFormat(Culture, "Solde au {0}", _DateFin.ToString("d", Culture));
                    colSolde.Legend[Culture] = LoadPack.Translate(Culture, "un montant positif indique un solde créditeur, i.e., vous devez de l'argent au client.");
                    colSolde.Visible = true;
                    colSolde.ClearZeros = (_Args.Options & BalanceClientsOptions.SoldeAvecZero) == 0;
                    colSolde.DataAreDiff = true;
                    ColumnsDesc.Add(colSolde);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Adds one row per member for the period: the second SUM (all payments) goes into the
        /// Débits column, the first into the Crédits column, and first minus second into the
        /// closing balance, so a positive balance is a credit balance.
        /// </summary>
        private void GetDebitsAndCreditsPeriode(ProgressTraitment LoadTraitment, ISqlConnectionsPool SqlPool, DataSet dataSet)
        {
            StringBuilder querySB = new StringBuilder();
            querySB.Append("SELECT ca.no_membre, SUM(");
            // For _OpComptablesEmm types, c.rg counts only when two things hold. First, the linked
            // bon's date_validite (or, when it has none, the sale date plus 5 years) is before
            // _DateFin, or the bon is quarantined. Second, its n_retour is present and equal to 0.
            querySB.AppendFormat("CASE WHEN r.type_reg IN ({0}) THEN 0 ELSE (", StringSQL.GenerationINCote(_OpComptablesRetour));
            querySB.AppendFormat("CASE WHEN r.type_reg IN ({0}) THEN (", StringSQL.GenerationINCote(_OpComptablesEmm));
            querySB.AppendFormat("CASE WHEN (COALESCE(b.date_validite, e.date_vte + interval '5 year' ) < '{0}' or  COALESCE(b.quarantaine, 0) = 1) and (COALESCE(b.n_retour, 0) = 0 and b.n_retour is not null) THEN c.rg ELSE 0 END) ", StringSQL.FormatSQLDate(_DateFin));
            querySB.Append("ELSE c.rg END) ");
            querySB.Append("END) ");
            // The query text sets no date bound, so the period comes only from the user's date
            // filter appended below. Quarantined modreg rows and rows without a member are
            // excluded.
            querySB.Append(", SUM(c.rg) FROM modreg AS c LEFT JOIN reglement as r USING(no_reglement) LEFT JOIN ligvte AS l USING(no_ligvte) LEFT JOIN entvte as e USING(no_entvte) LEFT JOIN carte AS ca USING(no_carte) LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) FULL JOIN bon as b USING(no_modreg) WHERE (c.quarantaine = 0) and ca.no_membre is not null");
            // Type 'rb' and any reglement whose flag has bit 4096 set are excluded; GetSoldes
            // applies the same condition.
            querySB.AppendFormat(" AND (r.type_reg <> 'rb' AND (r.flag & {0}) = 0)", 4096);

            // FilterQuery receives the query text before XMLFilter is set, the same order as in
            // the constructor and in GetSoldes; SQLFilter is then read to append the user's
            // conditions.
            var filter = new UserFilterComponent(SqlPool, UserParams, UserParams.XmlFilter);
            SafeFilter(filter);
            filter.FilterQuery(querySB.ToString());
            filter.XMLFilter = _Args.Filter;
            filter.IncludeQuarantineDatas = Filters.Extractor.Filters.QuarantineState.Include;

            // An empty SQLFilter means the user set no condition, so nothing is appended.
            if (filter.SQLFilter != "")
            {
                querySB.Append(" AND ");
                querySB.Append(filter.SQLFilter);
            }
            querySB.Append(" GROUP BY ca.no_membre");
            var mag = InfosMagasin.CreateFromBase(LoadTraitment, SqlPool);
            var monnaies = mag.GetSelectedMonnaies(filter);

            // The currency comes from the stores the filter selects. More than one currency aborts
            // the build with ArgumentException, and none leaves the label empty.
            if (monnaies.Length > 1)
            {
                throw new ArgumentException(LoadPack.Translate("La balance ne peut pas être demandée pour des magasins aux monnaies différentes !"));
            }
            if (monnaies.Length != 0)
            {
                dataSet.SetLibelleMonnaie(monnaies[0].Nom);
            }
            else
            {
                dataSet.SetLibelleMonnaie("");
            }
            var query = new SQLDirectReader(SqlPool, querySB.ToString());
            query.ContextData = dataSet;

            query.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                        {
                                            while (SqlDataResult.DataReader.Read())
                                            {
                                                Object id = SqlDataResult.DataReader.GetValue(0);
                                                // The local names are the reverse of the columns:
                                                // the first SUM goes to Crédits and SUM(c.rg) to
                                                // Débits. Example: 100 of another type plus 30 of a
                                                // still-valid _OpComptablesEmm type gives 100 and
                                                // 130, hence Débits 130, Crédits 100 and net -30.
                                                decimal debit = SqlDataResult.DataReader.GetDecimal(1);
                                                decimal credit = SqlDataResult.DataReader.GetDecimal(2);
                                                // The opening-balance slot stays null here;
                                                // GetSoldes adds a separate row for the same member
                                                // that fills it.
                                                dataSet.AddData(new object[] { id, null, credit, debit, debit - credit });
                                            }
                                        };
            query.Execute(LoadTraitment);
        }

        /// <summary>
        /// Computes each member's opening balance from movements on sales dated before _DateDeb. It
        /// uses the same first-SUM rules as GetDebitsAndCreditsPeriode, minus SUM(c.rg), in a
        /// single column.
        /// </summary>
        private void GetSoldes(ProgressTraitment LoadTraitment, ISqlConnectionsPool SqlPool, DataSet dataSet)
        {
            StringBuilder querySB = new StringBuilder();
            querySB.Append("SELECT ca.no_membre, SUM(");
            querySB.AppendFormat("CASE WHEN r.type_reg IN ({0}) THEN 0 ELSE (", StringSQL.GenerationINCote(_OpComptablesRetour));
            querySB.AppendFormat("CASE WHEN r.type_reg IN ({0}) THEN (", StringSQL.GenerationINCote(_OpComptablesEmm));
            querySB.AppendFormat("CASE WHEN (COALESCE(b.date_validite, e.date_vte + interval '5 year' ) < '{0}' or  COALESCE(b.quarantaine, 0) = 1) and (COALESCE(b.n_retour, 0) = 0 and b.n_retour is not null) THEN c.rg ELSE 0 END) ", StringSQL.FormatSQLDate(_DateFin));
            querySB.Append("ELSE c.rg END) ");
            querySB.Append("END) ");
            // Unlike the period query, this join chain also includes membre.
            querySB.Append("- SUM(c.rg) FROM modreg AS c LEFT JOIN reglement as r USING(no_reglement) LEFT JOIN ligvte AS l USING(no_ligvte) LEFT JOIN entvte as e USING(no_entvte) LEFT JOIN carte AS ca USING(no_carte) LEFT JOIN membre as me USING(no_membre) LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) FULL JOIN bon as b USING(no_modreg)  WHERE (c.quarantaine = 0)");
            // Only sales dated strictly before _DateDeb count, whatever period the user chose.
            querySB.AppendFormat(" AND (e.date_vte < '{0}')", StringSQL.FormatSQLDate(_DateDeb));
            querySB.Append(" AND ca.no_membre is not null");
            querySB.AppendFormat(" AND (r.type_reg <> 'rb' AND (r.flag & {0}) = 0)", 4096);
            var filter = new UserFilterComponent(SqlPool, UserParams, UserParams.XmlFilter);
            SafeFilter(filter);
            // Date.Mouvement and Date.Vte are blocked so the user's period does not restrict the
            // history that makes up the opening balance.
            filter.AddImpossibleExtraction(new[] { "Date.Mouvement", "Date.Vte" });
            filter.FilterQuery(querySB.ToString());
            filter.XMLFilter = _Args.Filter;
            filter.IncludeQuarantineDatas = Filters.Extractor.Filters.QuarantineState.Include;

            if (filter.SQLFilter != "")
            {
                querySB.Append(" AND ");
                querySB.Append(filter.SQLFilter);
            }
            querySB.Append(" GROUP BY ca.no_membre");
            var query = new SQLDirectReader(SqlPool, querySB.ToString());
            query.ContextData = dataSet;

            query.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                        {
                                            while (SqlDataResult.DataReader.Read())
                                            {
                                                Object id = SqlDataResult.DataReader.GetValue(0);
                                                decimal solde = SqlDataResult.DataReader.GetDecimal(1);
                                                // The opening balance fills both the opening column
                                                // and the closing-balance slot; Débits and Crédits
                                                // stay null, and the period query puts its net in
                                                // that same closing slot.
                                                dataSet.AddData(new object[] { id, solde, null, null, solde });
                                            }
                                        };
            query.Execute(LoadTraitment);
        }

        /// <summary>
        /// Declares the two progress steps that OnBuild later selects with ChangeToStep(0, ...) and
        /// ChangeToStep(1, ...); the title is the localized period label.
        /// </summary>
        public override void OnCreateTraitment(ProgressTraitment TraitmentToUpdate)
        {
            TraitmentToUpdate.Title = ToString();

            TraitmentToUpdate.Stats.AddStep(new ProgressStep(LoadPack.Translate("Chargement des données"),
                                                             LoadPack.Translate("Téléchargement des informations et construction de la balance..."),
                                                             false));
            TraitmentToUpdate.Stats.AddStep(new ProgressStep(LoadPack.Translate("Mise en forme des données"),
                                                             LoadPack.Translate("Les données collectées sont triées et mises en forme pour vous être présentées"),
                                                             false));
        }

        protected override DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
        {
            BuildTraitment.Stats.ChangeToStep(0, 3);

            // These options are set on every build, so they replace whatever values the report
            // carried before.
            this.Options &= ~ReportOptions.groupPage;
            this.Options |= ReportOptions.NoWatermarkIfEmptyReport;
            this.Options &= ~ReportOptions.SubGroupLevels;
            this.Options |= ReportOptions.CanFilterRetours;
            this.Options &= ~ReportOptions.NoChecksumIfEmptyReport;
            this.Options |= ReportOptions.OtherUserFilters;
            this.Options &= ~ReportOptions.NoHtmlPageIfEmptyReport;

            BuildTraitment.Stats.CurrentNbMade++;

            // ConstructReport fills the level and column descriptors before the DataSet is created
            // with this report, and both queries then add rows shaped to those four columns.
            ConstructReport(BuildTraitment, RenderCulture);
            DataSet dataSet = new DataSet(BuildTraitment, SQLLink, this, RenderCulture);

            BuildTraitment.Stats.CurrentNbMade++;
            // GetSoldes runs first, so a mixed-currency ArgumentException from
            // GetDebitsAndCreditsPeriode comes after the opening rows have already been added.
            GetSoldes(BuildTraitment, SQLLink, dataSet);
            GetDebitsAndCreditsPeriode(BuildTraitment, SQLLink, dataSet);
            BuildTraitment.Stats.ChangeToStep(1, 2);
            BuildTraitment.Stats.CurrentNbMade++;
            return dataSet;
        }

        public override VReportFormater CreateDefaultFormater()
        {
            return base.CreateDefaultFormater();
        }

        public override String ToString()
        {
            return ToString(LoadPack.CurrentCulture);
        }

        public String ToString(CultureInfo culture)
        {
            // This label is used as the report name, as its description and as the progress title;
            // both dates use the short date pattern of the given culture.
            return LoadPack.StringLangFormat(culture, "Balance clients du {0} au {1}", _DateDeb.ToString("d", culture), _DateFin.ToString("d", culture));
        }

        /// <summary>
        /// Enleve les filtres dangeureux (Caisse, Reglements), au cas où
        /// </summary>
        public static void SafeFilter(FilterComponent filter)
        {
            // Date.ModDif is also blocked. It is called on every UserFilterComponent built in this
            // class before FilterQuery.
            filter.AddImpossibleExtraction(new[] { "Caisse", "Reglements", "Date.ModDif" });
        }
    }
}
