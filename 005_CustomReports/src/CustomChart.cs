/*
 * Builds chart data from a chart description and hands it to a formatter for rendering. A
 * description is read from a user parameter as XML, or supplied directly. `Build` deep-copies it,
 * turns its queries and series fields into one SQL connector request, and fetches rows. It then
 * reduces the rows into a `CustomChartDataSet` of string keys and per-series string values.
 * Date-keyed charts get bucketed averages; other charts are optionally trimmed to a row limit.
 * `RenderInto` and the `BuildAndRender` overloads then pass the chart, holding that dataset in
 * `_ChartResults`, to a formatter.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace CustomReports
{
	public class CustomChart : TemplateObjet.SerializableXml<CustomChart>, IDisposable
	{
		#region Properties

		/// <summary>
		/// Description as supplied or deserialized from the "definition" element; `Build` never
		/// mutates it, it works on a copy instead.
		/// </summary>
		CustomReports.Charts.CustomChartDesc _OriginalChartDescription;
		/// <summary>
		/// Working copy made by `CheckChart` on each `Build`; field UIDs, request ids and entity
		/// type are changed on this copy only.
		/// </summary>
		CustomReports.Charts.CustomChartDesc _WorkChartDescription;
		/// <summary>
		/// Dataset from the last `Build` that had queries and series; stays null until then.
		/// </summary>
		CustomReports.Data.CustomChartDataSet _ChartResults;

        [System.Xml.Serialization.XmlElement("definition")]
		public CustomReports.Charts.CustomChartDesc ChartDescription
		{
			get
			{
				return _OriginalChartDescription;
			}
			set
			{
				_OriginalChartDescription = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public CustomReports.Charts.CustomChartDesc WorkChartDescription
		{
			get
			{
				return _WorkChartDescription;
			}
		}


        public string GetChartName(System.Globalization.CultureInfo culture)
        {
            // Looks the title up by culture on the original description, so it reads the same
            // before and after `Build`.
            return _OriginalChartDescription._Title[culture];
        }


        #endregion

        #region Destructors

        public CustomChart()
		{
		}

        ~CustomChart()
        {
            Dispose();
        }

        public void Dispose()
        {
        }
        #endregion

        #region Constructors

        public CustomChart(CustomReports.Charts.CustomChartDesc description)
		{
			_OriginalChartDescription = description;
		}

		/// <summary>
		/// Loads the description from the user parameter named by `GetParamName`; a missing or
		/// empty parameter leaves it null and this throws.
		/// </summary>
		public CustomChart(TemplateObjet.ParamsControl.IParamsValues userParams, string chartName)
			: this(GetConfigurationFor(userParams, chartName))
		{
            if (_OriginalChartDescription == null)
            {
                throw new LoadResources.LException("Graphique {0} non trouvé", chartName);
            }
		}
        #endregion

        /// <summary>
        /// Returns null when the parameter is null or empty, otherwise the description parsed from
        /// its XML by `LoadFromXMLWithError`.
        /// </summary>
        public static CustomReports.Charts.CustomChartDesc GetConfigurationFor(TemplateObjet.ParamsControl.IParamsValues userParams, string configurationName)
        {
            CustomReports.Charts.CustomChartDesc configuration = null;
            string xmlValue = userParams.GetString(GetParamName(configurationName));
            if (xmlValue != null && xmlValue != "")
            {
                configuration = TemplateObjet.SerializableXml<CustomReports.Charts.CustomChartDesc>.LoadFromXMLWithError(xmlValue);
            }
            return configuration;
        }

        /// <summary>
        /// For example, chart name "sales" gives "CUSTOMCHART_DESCRIPTION_SALES"; a null name
        /// throws on `ToUpper`.
        /// </summary>
        public static string GetParamName(string configurationName)
        {
            return "CUSTOMCHART_DESCRIPTION_" + configurationName.ToUpper();
        }

		/// <summary>
		/// Builds a multi-line string parameter whose key matches `GetConfigurationFor`, so a value
		/// saved through it can later be loaded by chart name. A null description stores an empty
		/// string, which `GetConfigurationFor` reads back as no chart.
		/// </summary>
		public static TemplateObjet.ParamsControl.Param CreateParamsForChart(string chartName, string title = null,
                                                                              string category = null, Charts.CustomChartDesc description = null)
		{
			string xmlValue = "";
            if (description != null)
            {
                xmlValue = description.ToXml();
            }
            if (title == null || title == "")
            {
                title = string.Format("Définition du graphique '{0}'", chartName);
            }
            if (category == null || category == "")
            {
                category = "custom-charts";
            }
            TemplateObjet.ParamsControl.Param ParamBuilder = new TemplateObjet.ParamsControl.Param(category, CustomChart.GetParamName(chartName),
				title, TemplateObjet.ParamsControl.ParamType.StringML, xmlValue, TemplateObjet.ParamsControl.ParamLocation.Variable, "");

            return ParamBuilder;
		}

		private void CheckChart(ManagedReports.Elements.EMElementLibrary library)
		{
			//prepare datas
			if (_OriginalChartDescription == null)
			{
                throw new Exception(LoadResources.LoadPack.Translate("La définition du graphique personnalisé n'a pas été fournie"));
			}
			// Round-trips through XML to get a deep copy, so `Clean` and the UID edits in `Build`
			// cannot change `_OriginalChartDescription`; repeated builds each start from the same
			// definition.
			_WorkChartDescription = TemplateObjet.SerializableXml<CustomReports.Charts.CustomChartDesc>.LoadFromXML(_OriginalChartDescription.ToXml());
			_WorkChartDescription.Clean();
		}

        /// <summary>
        /// True until a `Build` has produced a dataset; a build whose description has no queries or
        /// no series leaves it unchanged.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (_ChartResults == null)
                {
                    return true;
                }
                return false;
            }
        }

        public CustomReports.Data.CustomChartDataSet ResultsSet
        {
            get
            {
                if (_ChartResults == null)
                {
                    return null;
                }
                return _ChartResults;
            }
        }

        /// <summary>
        /// Runs the description's queries through one `SqlConnector` and converts the fetched rows
        /// into `_ChartResults`. Series values come from the series fields in `_Series` order, and
        /// keys come from the key field or the row id. The `filters` argument is not read here. It
        /// returns this instance so calls can be chained.
        /// </summary>
        public CustomChart Build(RepGestionBase.ContexteMetier context,
                                 ManagedReports.Elements.EMElementLibrary library,
                                 List<ManagedReports.DataConnectors.SqlConnector.ChampsRemplacement> Remplacement,
                                 params string[] filters)
        {
            // Suffix counter that makes each field UID unique within this request.
            int UIDIncrementer = 0;
            if (library == null)
            {
                // With no library supplied, one is created from the database for this context.
                library = ManagedReports.Elements.EMElementLibrary.CreateFromBdd(context, false);
            }

            CheckChart(library);

            CustomReports.Charts.CustomChartDesc description=_WorkChartDescription;
            // With no queries or no series there is nothing to fetch, and `_ChartResults` keeps
            // its previous value.
            if(description._Queries != null && description._Queries.Length>0 && description._Series!=null && description._Series.Length>0)
            {
                var sqlquerydesc = new ManagedReports.DataConnectors.ConnectorDesc();

                var sqlqueryfrom = new List<ManagedReports.DataConnectors.ConnectorDesc.From>();
                foreach (var query in description._Queries)
                {
                    var join = query._EntityField;
                    // Each query becomes one FROM entry carrying its id, joined entity field,
                    // join, where clause and primary flag.
                    sqlqueryfrom.Add(new ManagedReports.DataConnectors.ConnectorDesc.From(query._Id, join, query._Join, query._Where, query._Primary));
                }
                sqlquerydesc.FromQueries = sqlqueryfrom.ToArray();
                sqlqueryfrom = null;
                ManagedReports.DataConnectors.ConnectorDesc.Field field;
                if(description._Field!=null)
                {
                    field = description._Field;
                    // Appends "/n" to the UID: with a key field it gets "/0" and series get "/1",
                    // "/2"…; without one, series start at "/0".
                    field.UID += "/" + UIDIncrementer++;
                    // The key field is attached with request id "*" rather than to one query.
                    description._Field.RequestId = "*";
                    sqlquerydesc.Fields.Add(description._Field);
                }
                foreach (var data in description._Series)
                {
                    field = data._Field;
                    field.UID+="/"+UIDIncrementer++;
                    sqlquerydesc.Fields.Add(data._Field);
                }
                var connector = new ManagedReports.DataConnectors.SqlConnector(library, context.Rights, Remplacement);
                connector.Init(sqlquerydesc);

                // The key field's element type decides, below, whether rows are bucketed by date.
                if (description._Field != null && description._Field.Element != null)
                {
                    description._EntityType = description._Field.Element.Type;
                }

                List<ManagedReports.DataConnectors.GenericConnector.FieldDataDefinition> fieldsDefList = new List<ManagedReports.DataConnectors.GenericConnector.FieldDataDefinition>();
                ManagedReports.DataConnectors.GenericConnector.FieldDataDefinition keyFieldDef = null;
                if(description._Field!=null)
                {
                    keyFieldDef=connector.GetFieldDataDefinitionFor(description._Field);
                }
                // `fieldsDefList[i]` corresponds to `_Series[i]` and later to `SeriesData[i]`;
                // both loops depend on this order.
                foreach (var data in description._Series)
                {
                    fieldsDefList.Add(connector.GetFieldDataDefinitionFor(data._Field));
                }


                // Sort fields are applied before the fetch so the non-date branch receives rows in
                // that order.
                if (description._SortFields != null)
                {
                    connector.Sort(library, description._SortFields);
                }

                var fetchedData = connector.FetchDatas(context);

                CustomReports.Data.CustomChartDataSet dataset=new Data.CustomChartDataSet();
                dataset.RenderCulture = context.UserParam.ProfilCulture;
                dataset.Chart = this;

                // Date branch: each series averages its values per date bucket, and the chart keys
                // are the union of buckets over all series. The row limit `_MaxData` is not
                // applied here.
                if(description._EntityType==VReport.Constantes.ElementFieldType.DateTime) //date smoothing
                {
                    HashSet<DateTime> mergedDates = new HashSet<DateTime>();
                    List<Dictionary<DateTime,decimal>> seriesResultsByDate=new List<Dictionary<DateTime, decimal>>();
                    int seriesNum = 0;
                    foreach (var data in description._Series)
                    {
                        Dictionary<DateTime, decimal> fieldDatasByDate=new Dictionary<DateTime, decimal>();
                        Dictionary<DateTime, int> fieldDatasByDateSize=new Dictionary<DateTime, int>();
                        foreach (var datadesc in fetchedData)
                        {
                            context.ProgressTraitment.CancelCheck();
                            DateTime dt;
                            // The row id is taken as the date, whether it arrives as a `DateTime`,
                            // an SQL date string or another convertible value.
                            object datavalue =  datadesc.GetId();
                            if (datavalue is DateTime)
                            {
                                dt = (DateTime)datavalue;
                            }
                            else if (datavalue is string)
                            {
                                dt = RepCommon.StringSQL.FromSQLDateTime((string)datavalue);
                            }
                            else
                            {
                                dt = Convert.ToDateTime(datavalue);
                            }
                            // Each row date is rounded to its series' bucket, so series with
                            // different smoothing yield different key sets.
                            switch (data._DateSmoothing)
                            {
                                case Charts.CCDateSmoothing.Daily:
                                    dt = new DateTime(dt.Year, dt.Month, dt.Day);
                                    break;
                                // Moves back to the Monday of the same week. The time of day is
                                // dropped, so all rows of the same week fall into one bucket.
                                case Charts.CCDateSmoothing.Weekly:
                                    dt = new DateTime(dt.Year, dt.Month, dt.Day);
                                    while (dt.DayOfWeek != DayOfWeek.Monday)
                                    {
                                        dt = dt.AddDays(-1);
                                    }
                                    break;
                                // Any day of a month becomes the 15th of that month at midnight,
                                // so one point stands for the whole month.
                                case Charts.CCDateSmoothing.Monthly:
                                    dt = new DateTime(dt.Year, dt.Month, 15);
                                    break;
                                // Every date in a year becomes June 15 of that year.
                                case Charts.CCDateSmoothing.Yearly:
                                    dt = new DateTime(dt.Year, 06, 15);
                                    break;
                            }

                            object fielddata = fieldsDefList[seriesNum].GetRawData(context, datadesc, null);
                            // Rows with a null value for this series neither add to the sum nor to
                            // the count.
                            if (fielddata != null)
                            {

                                if (!fieldDatasByDate.ContainsKey(dt))
                                {
                                    fieldDatasByDate.Add(dt, 0);
                                    fieldDatasByDateSize.Add(dt, 0);
                                }
                                fieldDatasByDateSize[dt]++;
                                fieldDatasByDate[dt] = fieldDatasByDate[dt] + Convert.ToDecimal(fielddata);
                            }
                        }
                        foreach (var key in fieldDatasByDate.Keys.ToArray())
                        {
                            // Turns the sum into a mean: three rows 10, 20, 30 in one bucket give
                            // 60 / 3 = 20, later written "20.00".
                            fieldDatasByDate[key] = fieldDatasByDate[key]/fieldDatasByDateSize[key];
                            if (!mergedDates.Contains(key))
                            {
                                mergedDates.Add(key);
                            }
                        }
                        seriesResultsByDate.Add(fieldDatasByDate);
                        seriesNum++;
                    }

                    // One key per distinct bucket across all series, each formatted as an SQL
                    // date.
                    dataset.Keys = new string[mergedDates.Count];
                    dataset.SeriesData = new string[fieldsDefList.Count][];
                    for (int i = 0; i < dataset.SeriesData.Length; i++)
                    {
                        dataset.SeriesData[i] = new string[mergedDates.Count];
                    }

                    int j = 0;
                    foreach (var dt in mergedDates)
                    {
                        dataset.Keys[j] = RepCommon.StringSQL.FormatSQLDate(dt);
                        for (seriesNum = 0; seriesNum< dataset.SeriesData.Length; seriesNum++)
                        {
                            if(seriesResultsByDate[seriesNum].ContainsKey(dt))
                            {
                                dataset.SeriesData[seriesNum][j] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", seriesResultsByDate[seriesNum][dt]);
                            }
                            else
                            {
                                // A series with no value for a bucket gets null at that position,
                                // keeping all series aligned with `Keys`.
                                dataset.SeriesData[seriesNum][j] = null;
                            }
                        }
                        j++;
                    }
                }
                else
                {
                    // Non-date branch: one key per fetched row, possibly cut down to `_MaxData`
                    // rows first.
                    int totalData = 0;
                    foreach(var data in fetchedData)
                    {
                        totalData++;
                    }
                    // Trimming only starts when the row count exceeds `_MaxData`, so the index
                    // ranges below stay inside the list.
                    if(totalData> description._MaxData)
                    {
                        List<RepMetier.MetierData> fetchedDataList = new List<RepMetier.MetierData>(fetchedData);
                        ManagedReports.DataConnectors.GenericConnector.FieldDataDefinition sortDef = fieldsDefList[0];
                        // Sorts ascending by the first series value, with null values placed
                        // before all non-null ones and equal or both-null pairs left as 0.
                        fetchedDataList.Sort((a, b) =>
                        {
                            object av = sortDef.GetRawData(context, a, null);
                            object bv = sortDef.GetRawData(context, b, null);
                            if (av != null && bv != null)
                            {
                                var adec = Convert.ToDecimal(av);
                                var bdec = Convert.ToDecimal(bv);
                                if (adec > bdec) return 1;
                                if (adec < bdec) return -1;
                            }
                            else
                            {
                                if (av==null && bv!=null)
                                {
                                    return -1;
                                }
                                if (bv == null && av != null)
                                {
                                    return 1;
                                }
                            }
                            return 0;
                        });
                        HashSet<object> keepedIdData = new HashSet<object>();
                        switch(description._MaxDataMethod)
                        {
                            case CustomReports.Charts.CCOtherDataSelections.Max: // keep highest
                                // Keeps the ids of the last `_MaxData` rows, i.e. the largest
                                // first-series values.
                                for (int j = fetchedDataList.Count - description._MaxData; j < fetchedDataList.Count; j++)
                                {
                                    keepedIdData.Add(fetchedDataList[j].GetId());
                                }
                                break;
                            case CustomReports.Charts.CCOtherDataSelections.Min: //keep lowest
                                for (int j = 0; j < description._MaxData; j++)
                                {
                                    keepedIdData.Add(fetchedDataList[j].GetId());
                                }
                                break;
                            // Splits the limit, rounding the low half down: `_MaxData` 5 keeps the
                            // 2 lowest (5 / 2) and the 3 highest (5 − 2).
                            case CustomReports.Charts.CCOtherDataSelections.HalfMinHalfMax: // keep highest and lowest
                                int thirtypercents = description._MaxData / 2;
                                for (int j = 0; j < thirtypercents; j++)
                                {
                                    keepedIdData.Add(fetchedDataList[j].GetId());
                                }
                                thirtypercents = description._MaxData - thirtypercents;
                                for (int j = fetchedDataList.Count - thirtypercents; j < fetchedDataList.Count; j++)
                                {
                                    keepedIdData.Add(fetchedDataList[j].GetId());
                                }
                                break;
                        }
                        fetchedDataList = null;
                        // Rebuilds the row list from `fetchedData` by id, so kept rows stay in
                        // fetch order rather than value order. A row that shares an id with a kept
                        // row is kept too, which is why `totalData` is recounted.
                        List<RepMetier.MetierData> _newFetchedData = new List<RepMetier.MetierData>();
                        foreach (var datadesc in fetchedData)
                        {
                            if (keepedIdData.Contains(datadesc.GetId()))
                            {
                                _newFetchedData.Add(datadesc);
                            }
                        }
                        fetchedData = _newFetchedData;
                        totalData = _newFetchedData.Count;
                    }

                    // Keys and every series array have one slot per remaining row.
                    dataset.Keys = new string[totalData];
                    dataset.SeriesData = new string[fieldsDefList.Count][];
                    for (int i = 0; i < dataset.SeriesData.Length; i++)
                    {
                        dataset.SeriesData[i] = new string[totalData];
                    }
                    int dataNum = 0;
                    foreach (var datadesc in fetchedData)
                    {
                        context.ProgressTraitment.CancelCheck();
                        string keyfieldValue = null;
                        // Without a key field, the row id is the key; for the listed date and time
                        // types a `DateTime` id is written with the "u" format ("yyyy-MM-dd
                        // HH:mm:ssZ").
                        if (keyFieldDef == null)
                        {
                            object keyvalue=datadesc.GetId();
                            keyfieldValue = Convert.ToString(keyvalue);
                            switch (description._EntityType)
                            {
                                case VReport.Constantes.ElementFieldType.DateTime:
                                case VReport.Constantes.ElementFieldType.Date:
                                case VReport.Constantes.ElementFieldType.Time:
                                case VReport.Constantes.ElementFieldType.DateQuinzaine:
                                case VReport.Constantes.ElementFieldType.TimeISO:
                                    if (keyvalue is DateTime)
                                    {
                                        DateTime defu = (DateTime)keyvalue;
                                        keyfieldValue = defu.ToString("u");
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // With a key field, the key is that field's formatted value for this
                            // row.
                            keyfieldValue = keyFieldDef.GetFormatedData(context, datadesc, null);
                        }

                       

                        dataset.Keys[dataNum] = keyfieldValue;
                        for (int i = 0; i < dataset.SeriesData.Length; i++)
                        {
                            object fielddata = fieldsDefList[i].GetRawData(context, datadesc, null);
                            if (fielddata == null)
                            {
                                dataset.SeriesData[i][dataNum] = null;
                            }
                            else
                            {
                                // Values are written with invariant culture and two decimals, so
                                // 3.14159 becomes "3.14" with a dot under any user culture.
                                dataset.SeriesData[i][dataNum] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", fielddata);
                            }
                        }
                        dataNum++;
                    }
                }
                // The dataset points back to this chart via `Chart` and carries the profile
                // culture set above.
                _ChartResults = dataset;
            }

            return this;
        }

        /// <summary>
        /// Uses the user's profile culture when none is given; the formatter reads the chart,
        /// including `ResultsSet`, in `DefineChart`.
        /// </summary>
        public void RenderInto(RepGestionBase.ContexteMetier context, ICustomChartFormater formater, System.Globalization.CultureInfo renderCulture = null)
        {
            if (renderCulture == null)
            {
                renderCulture = context.UserParam.ProfilCulture;
            }
            formater.DefineChart(this, renderCulture);

        }


        /// <summary>
        /// Builds without filters, then renders through a jqPlot formatter writing to the stream;
        /// the formatter is returned to the caller.
        /// </summary>
        public CustomChartJqPlotFormater BuildAndRender(RepGestionBase.ContexteMetier context,
                                                         ManagedReports.Elements.EMElementLibrary library,
                                                         List<ManagedReports.DataConnectors.SqlConnector.ChampsRemplacement> Remplacement,
                                                        Stream outputStream, System.Globalization.CultureInfo renderCulture = null)
        {
            Build(context, library, Remplacement);
            var formater = new CustomChartJqPlotFormater(context.UserParam, outputStream);
            RenderInto(context, formater, renderCulture);
            return formater;
        }


        /// <summary>
        /// Same sequence for a `TextWriter`; rendering always uses the profile culture here.
        /// </summary>
        public CustomChartJqPlotFormater BuildAndRender(RepGestionBase.ContexteMetier context,
                                                         ManagedReports.Elements.EMElementLibrary library,
                                                         List<ManagedReports.DataConnectors.SqlConnector.ChampsRemplacement> Remplacement,
                                                        TextWriter outputStream)
        {
            Build(context, library, Remplacement);
            var formater = new CustomChartJqPlotFormater(context.UserParam, outputStream);
            RenderInto(context, formater);
            return formater;
        }

        /// <summary>
        /// Passes a null library so `Build` loads one from the database for this context.
        /// </summary>
        public CustomChartJqPlotFormater LoadEnvBuildAndRender(RepGestionBase.ContexteMetier context, Stream outputStream, List<ManagedReports.DataConnectors.SqlConnector.ChampsRemplacement> Remplacement)
        {
            return BuildAndRender(context, null, Remplacement, outputStream);
        }

        public CustomChartJqPlotFormater LoadEnvBuildAndRender(RepGestionBase.ContexteMetier context, TextWriter outputStream, List<ManagedReports.DataConnectors.SqlConnector.ChampsRemplacement> Remplacement)
        {
            return BuildAndRender(context, null, Remplacement, outputStream);
        }
    }
}
