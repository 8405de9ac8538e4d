/*
 * Loads a custom report description from inline XML, a UID, a numeric key or a user parameter,
 * then builds report data from it. Build first deep-copies the description into a working copy and
 * runs Cleanup on it. It then creates one SQL connector per group Id and gives each the group's
 * fields and sort order. Next, BuildDataGroup runs once per group and selector and fills
 * CustomReportData rows. Photo keys found in those rows go to a temporary catalog, which Dispose
 * releases. RenderInto and the BuildAndRender variants hand the built instance to a formatter or
 * PDF renderer, so Build must run before rendering.
 */
using System;
using System.Collections.Generic;
using Filters.Data;
using IOLicence;
using LoadResources;
using ManagedReports.DataConnectors;
using static ManagedReports.DataConnectors.ConnectorDesc;
using static ManagedReports.DataConnectors.SqlConnector;
using ManagedReports.Elements;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using VReport;
using VReport.Renderer;
using CustomReports.Description;
using CustomReports.Data;
using VReport.Constantes;
using System.Collections.Concurrent;
using VReport.Utilitaires;
using System.Linq;
using System.Text.RegularExpressions;

namespace CustomReports {
    /// <summary>
    /// Custom report interpreter : build user report into CustomReportFormater following the user reportdefinition
    /// </summary>
    public class CustomReport : SerializableXml<CustomReport>, IDisposable {
        /// <summary>
        /// Description as supplied or loaded; Build never edits it and always works on a fresh
        /// copy, so building the same instance twice starts from the same definition.
        /// </summary>
        private CustomReportDesc _OriginalReportDescription;
        /// <summary>
        /// Rebuilt on each Build by an XML round trip of the original, then cleaned. BuildFields
        /// rewrites field UIDs in this copy and _ResolveBalise reads its options from it.
        /// </summary>
        private CustomReportDesc _WorkReportDescription;
        /// <summary>
        /// Si défini, pendant le rendering, contiendra le catalogue de photos utilisés dans le rendu
        /// </summary>
        internal TmpPhotosFile _CatalogPhotos;
        /// <summary>
        /// Photo keys met while filling rows; created together with _CatalogPhotos when the first
        /// photo field is seen. Being a set, a photo shared by many rows is queued once.
        /// </summary>
        private HashSet<string> _SeqPhotoIdToLoad;

        /// <summary>
        /// définition d'un format d'édition personnalisé
        /// </summary>
        [System.Xml.Serialization.XmlElement("definition")]
        public CustomReportDesc ReportDescription {
            get {
                return _OriginalReportDescription;
            }
            set {
                // Replacing the description does not refresh WorkReportDescription; that only
                // happens on the next Build.
                _OriginalReportDescription = value;
            }
        }

        /// <summary>
        /// getter sur la copie de structure de données de la définition de l'édition après execution des conditions de structure
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public CustomReportDesc WorkReportDescription {
            get {
                // Stays null until Build has run at least once.
                return _WorkReportDescription;
            }
        }

        /// <summary>
        /// Retourne le nom de l'édition traduit dans la culture donnée
        /// </summary>
        public string GetReportName(System.Globalization.CultureInfo culture) {
            // Needs a description to be set; with none, this member access throws.
            return _OriginalReportDescription._Title[culture];
        }

        /// <summary>
        /// Création d'un rapport personnalisé vide
        /// </summary>
        public CustomReport() {

        }

        ~CustomReport() {
            // Lets the photo catalog be released when the caller never calls Dispose explicitly.
            Dispose();
        }

        public void Dispose() {
            // The photo catalog is the only resource held; it exists only after a build that met a
            // photo field.
            if(_CatalogPhotos != null) {
                _CatalogPhotos.Dispose();
            }
        }

        public CustomReport(CustomReportDesc description) {
            // A null description is accepted here, but Build then throws.
            _OriginalReportDescription = description;
        }

        /// <summary>
        /// Passes throwNotFoundException = true, so a missing or empty configuration raises an
        /// LException instead of giving a report with no description.
        /// </summary>
        public CustomReport(ContexteMetier ctx, string configurationName) : this(GetConfigurationFor(ctx, configurationName, true)) {
        }

        /// <summary>
        /// Decides how to read configurationName by its shape, in this order: "{" prefix means a
        /// UID, "&lt;?xml " prefix means inline XML, an integer means a table key, and anything
        /// else names a user parameter. UID and key forms are read with one SQL query on
        /// definitions that skips quarantined rows.
        /// </summary>
        public static CustomReportDesc GetConfigurationFor(ContexteMetier ctx, string configurationName, bool throwNotFoundException = false) {
            CustomReportDesc configuration = null;
            // A null or empty name does no lookup at all; the result is null, or an exception when
            // the caller asked for one.
            if(configurationName != null && configurationName != "") {
                bool isUID = false;
                long isID = 0;
                if(configurationName.StartsWith("{")) {
                    // Only marks the UID path here; the query is built further down because a user
                    // parameter can also lead to it.
                    isUID = true;
                }
                // 2016-02-03 - la requête peut exprimée directement comme une série de champs nommés dans des balises XML
                else if(configurationName.StartsWith("<?xml ")) {
                    // Inline XML is parsed straight away and no database query is made.
                    configuration = SerializableXml<CustomReportDesc>.LoadFromXMLWithError(configurationName);
                }
                // 2016-02-03 - sinon si la valeur est un en fait entier ou UID c'est une clé de table
                else if(long.TryParse(configurationName, out isID)) {
                    // pas besoin de "detaguer" ici même en cas de clé unique hexa de 16 caractères, on est forcément pas (ou alors par chance) dans une valeur d'event par exemple
                    isUID = true;
                }
                // 2016-02-03 - Sinon c'est un paramétrage, la valeur contiendra le contenu
                else {
                    // Example: configurationName "invoice" reads parameter
                    // "CUSTOMREPORT_DESCRIPTION_INVOICE".
                    string configurationParamater = ctx.UserParam.GetString(GetParamName(configurationName));
                    // An empty or "/" parameter value counts as "not configured", so configuration
                    // stays null.
                    if(configurationParamater != null && configurationParamater != "" && configurationParamater != "/") {
                        if(configurationParamater.StartsWith("{")) {
                            // The parameter value replaces configurationName, so the UID query and
                            // any not-found message use that value.
                            configurationName = configurationParamater;
                            isUID = true;
                        } else {
                            // Any other non-empty parameter value is taken as the XML description
                            // itself.
                            configuration = SerializableXml<CustomReportDesc>.LoadFromXMLWithError(configurationParamater);
                        }
                    }
                }

                if(isUID) {
                    string sqlSearchConfig;
                    // 2016-02-03 - on exclu les brouillons volontairement car ça pose souci dès lors qu'on appel l'enregistrement d'une édition personnalisée à partir de l'éditeur de rapport;
                    // comme on le fait régulière 2 fois en ouvrant la fenêtre d'édition personnalisée.
                    if(isID == 0) {
                        // Single quotes are doubled so the UID can sit inside the SQL string
                        // literal.
                        sqlSearchConfig = string.Format("SELECT def FROM definitions WHERE quarantaine = 0 AND uid = '{0}'", FormatString.SimpleUID(configurationName).Replace("'", "''"));
                    } else {
                        sqlSearchConfig = string.Format("SELECT def FROM definitions WHERE quarantaine = 0 AND no_definitions = {0}", isID);
                    }
                    new SQLDirectReader(ctx.Pool, sqlSearchConfig
                    ).OnData((reader, result) => {
                        // Every returned row is parsed in turn, so when several rows match, the
                        // last one read wins.
                        while(result.DataReader.Read()) {
                            configuration = SerializableXml<CustomReportDesc>.LoadFromXMLWithError(result.DataReader.GetString(0));
                        }
                    })
                    .Execute(ctx.ProgressTraitment);
                }
            } else {
                if(throwNotFoundException) {
                    // Only reached when the name is null or empty and the caller asked for an
                    // exception.
                    throw new LException("Le format d'édition n'a pas été spécifié");
                }
            }
            // Also covers a lookup that found no row, a parameter that was blank or "/", and any
            // path where parsing left configuration null.
            if(throwNotFoundException && (configuration == null)) {
                throw new LException("Le format d'édition pour {0} n'a pas été trouvé", configurationName);
            }
            return configuration;
        }

        /// <summary>
        /// Retourne le nom du paramètre utilisateur ou poste contient le template modèle 
        /// effectif utilisé pour une l'édition donnée
        /// </summary>
        public static string GetParamName(string configurationName) {
            // Upper-casing makes the parameter name independent of how the report name is cased by
            // callers.
            return "CUSTOMREPORT_DESCRIPTION_" + configurationName.ToUpper();
        }

        /// <summary>
        /// Création d'un Param pour bood le module params et listerles définitions custom disponible, ainsi que leurs utilisation
        /// </summary>
        public static Param CreateParamsForReport(string reportName, string title = null, string category = null, string defaultUID = "", ParamLocation location = ParamLocation.User) {
            // on force la forme du paramètre pour que le browser la reconnaisse
            string defaultValue = "";
            // The value is built before title gets its default. With defaultUID "{A}" and title
            // null it becomes "{A}/", because concatenating null adds nothing.
            if(defaultUID != "" && defaultUID != null) {
                defaultValue = defaultUID + "/" + title;
            } 
            // Default title and category only feed the Param itself, not defaultValue.
            if(title == null || title == "") {
                title = string.Format("Définition de l'édition '{0}'", reportName);
            }
            if(category == null || category == "") {
                category = "custom-reports";
            }
            return new Param(category, GetParamName(reportName), title, ParamType.Custom, defaultValue, location);
        }
        #region Rendering datas

        public bool IsEmpty {
            get {
                // True before Build and after a build that produced no data, for example an empty
                // forId list when not aggregating.
                if(_ReportResults == null || _ReportResults.Length == 0) {
                    return true;
                }
                return false;
            }
        }

        private CustomReportData[] _ReportResults;
        public CustomReportData[] ResultsSet {
            get {
                // Callers get an empty array instead of null before Build.
                if(_ReportResults == null) {
                    return new CustomReportData[0];
                }
                return _ReportResults;
            }
        }
        #endregion
        private WindowField CreateWindowField(string UIDOrSQL) {
            // A "{" prefix is taken as an element UID reference; any other text is wrapped as a
            // raw SQL element.
            if(UIDOrSQL.StartsWith("{")) {
                return new WindowField(UIDOrSQL, null);
            } else {
                EMSQLElement elem = new EMSQLElement();
                elem.SQLField = new EMSQLField(UIDOrSQL);
                return new WindowField(null, elem);
            }
        }

        /// <summary>
        /// Patches fields definitions uid to forbid any key collision
        /// </summary>
        /// <param name="group">Master group when level is interpreted</param>
        /// <param name="level">Index à partir duquel on et dans des niveaux</param>
        private void BuildFields(ConnectorsForGroup connDescGroup, IEnumerable<Field> fields, ref int fieldUniqueId, CustomReportLevelableGroupDesc group, int level) {
            // Appends each field to the group's connector description after giving it a unique UID
            // and its window chain. The chain is the report entity, then the group levels 0 to
            // level, so level -1 gives just the report entity and level 2 gives the entity plus
            // levels 0, 1 and 2. The shared counter is passed by ref from Build across all groups.
            var connDesc = connDescGroup.ConnectorDesc;
            foreach(var f in fields) {
                // Example: two fields both with UID "{X}", numbered in turn, become "{X}/0" and
                // "{X}/1". The counter is never reset within one Build, so UIDs stay distinct
                // across groups as well.
                f.UID = f.UID + '/' + (fieldUniqueId++);
                

                var windows = new List<WindowField>();
                windows.Add(CreateWindowField(_WorkReportDescription._Entity));
                if(group != null) {
                    for(int i = 0; i <= level; i++) {
                        windows.Add(CreateWindowField(group._Levels[i]._Entity));
                    }
                }
                if(windows.Count > 0) {
                    f.WindowedBy = windows.ToArray();
                }
                // This mutates Field objects owned by the working description, which is why Build
                // always works on a copy.
                connDesc.Fields.Add(f);
            }
        }

        /// <summary>
        /// One output column: its data definition plus the sub key that picks a detail value; both
        /// are needed to read a cell from a row.
        /// </summary>
        private class _BuildingField {
            public GenericConnector.FieldDataDefinition Definition;
            public object SubDataKey;
        }

        /// <summary>
        /// Fetches the rows of one group filtered by selector and turns them into object[] rows.
        /// Each column is a field, or one field/sub-key pair for detailed fields. Photo cells are
        /// turned into string keys that are queued for catalog loading.
        /// </summary>
        private CustomReportDataGroup BuildDataGroup(ContexteMetier context, ConnectorsForGroups reportConnectors, CustomReportGroupDesc groupDesc, string selector) {
            CustomReportDataGroup data = new CustomReportDataGroup();
            List<ChampsRemplacement> viewsReplacements = new List<ChampsRemplacement>();
            // Maps view names to the same "_solid_view_" temporary table names that Build created,
            // so library wrappers read the materialised tables.
            if(groupDesc._ViewPreparations != null) {
                foreach(var vp in groupDesc._ViewPreparations) {
                    // dans VReport on utilise viewName_view_, pour les custom reports on utilise viewName_solid_view_ pour les table créées dynamique car sinon les query résultats peuvent retourné des résultats non définis
                    var solidView = vp._ViewName.Replace("_view_", "_solid_view_");
                    viewsReplacements.Add(new ChampsRemplacement(vp._ViewName, solidView));
                }
            }
            ConnectorsForGroup mainConn = reportConnectors[groupDesc];
            if(mainConn == null) {
                // A group without queries gets no connector in Build, so it yields an empty data
                // group.
                return new CustomReportDataGroup();
            }
            ManagedReports.DataConnectors.GenericConnector connector = mainConn.Connector;
            // Feeds the {{selector}} placeholder that ConnectorsForGroup put in place of
            // ##FILTRE0## in each query condition.
            connector.SetAutoFilterData("selector", selector);
            var dbData = connector.FetchDatas(context);

            // Output row builder
            object[] subDataKey = new object[1];
            // The index in this list equals the column index in every row array and the index
            // given to AddData.
            var realFields = new List<_BuildingField>();

            foreach(var f in groupDesc.CollectFields(true)) {
                // Fields with no Element are skipped entirely and produce no column.
                if(f.Element != null) {
                    var def = connector.GetFieldDataDefinitionFor(f);
                    if(def.LibWrapper != null) {
                        def.LibWrapper.Remplaces = viewsReplacements;
                    }
                    List<object> detailedKeys = null;
                    IEnumerable<object> fieldSubDataKeys = null;
                    // A detailed field expands into several columns. Example: DetailedData [a, b]
                    // gives keys null, a, b, so three columns, and DataSubKeysList[uid] receives a
                    // and b.
                    if(def.DetailedData != null) {
                        // add a dummy null key for when no values are present
                        fieldSubDataKeys = new List<object>() { null }.Concat(def.DetailedData);
                        if(data.DataSubKeysList == null) {
                            data.DataSubKeysList = new Dictionary<string, List<object>>();
                        }
                        if(!data.DataSubKeysList.ContainsKey(def.OriginalDefinition.UID)) {
                            data.DataSubKeysList.Add(def.OriginalDefinition.UID, new List<object>());
                        }
                        detailedKeys = data.DataSubKeysList[def.OriginalDefinition.UID];
                    } else {
                        // A non-detailed field uses the single null key, so it gives exactly one
                        // column.
                        fieldSubDataKeys = subDataKey;
                    }
                    foreach(var subKey in fieldSubDataKeys) {
                        data.AddData(context, f, subKey, realFields.Count, def.LibWrapper);
                        if(subKey != null) {
                            detailedKeys.Add(subKey);
                        }
                        realFields.Add(new _BuildingField() { Definition = connector.GetFieldDataDefinitionFor(f), SubDataKey = subKey });
                        if(f.Element.Type == ElementFieldType.Photo && _CatalogPhotos == null) {
                            // Created lazily and kept on the instance, so every group and selector
                            // of a build, and later builds, share the same catalog and queue.
                            _CatalogPhotos = new TmpPhotosFile();
                            _SeqPhotoIdToLoad = new HashSet<string>();
                        }
                    }
                }
            }

            int realFieldsLength = realFields.Count;
            // Each fetched row becomes one object[] of realFieldsLength cells, in column order.
            foreach(MetierData metierData in dbData) {
                object[] rawData = new object[realFieldsLength];
                for(int i = 0; i < realFieldsLength; i++) {
                    var field = realFields[i];
                    if(field.Definition.Element.Type != VReport.Constantes.ElementFieldType.Photo) {
                        rawData[i] = field.Definition.GetRawData(context, metierData, field.SubDataKey);
                    } else {
                        // Photo cells store the id as a string key and queue it for loading; a
                        // null id becomes "", so the cell is never null.
                        var photoId = field.Definition.GetRawData(context, metierData, field.SubDataKey);
                        if(photoId != null) {
                            string photoKey = photoId.ToString();
                            rawData[i] = photoKey;
                            if(!_SeqPhotoIdToLoad.Contains(photoKey)) {
                                _SeqPhotoIdToLoad.Add(photoKey);
                            }
                        } else {
                            rawData[i] = "";
                        }
                    }
                }
                data.Data.Add(rawData);
            }
            return data;
        }

        /// <summary>
        /// Résout une balise ; retourne null si la balise n'est pas connue
        /// </summary>
        private string _ResolveBalise(CustomBuildArgs args, string balise, bool isHuman) {
            // Lower-casing makes token names case-insensitive; it also lower-cases parameter
            // names, option ids and "on" targets taken from the token.
            balise = balise.ToLower();
            bool found = true;
            string value = null;
            switch(balise) {
                case "build_polaris_version":
                    value = LoadPack.ProductVersion.ToString();
                    break;
                case "licence_id":
                    value = args.Context.UserParam.Licence.LicenceID;
                    break;
                case "draft":
                    // Drafting is rendered as "1" or "0".
                    value = args.Context.UserParam.Drafting ? "1" : "0";
                    break;
                case "user":
                    value = FormatString.UcWords(args.Context.UserParam.Username);
                    break;
                case "user_id":
                    value = args.Context.UserParam.No_Profil;
                    break;
                case "no_magasin":
                    value = args.Context.UserParam.No_Magasin;
                    break;
                default:
                    if(balise.StartsWith("param:")) {
                        // "param:" is six characters, so "param:foo" reads parameter "foo". A
                        // missing value gives "", and a bool gives "1" or "0" through
                        // Convert.ToInt32.
                        object paramValue = args.Context.UserParam.GetValue(balise.Substring(6));
                        if(paramValue == null) {
                            value = "";
                        } else if(paramValue is bool) {
                            value = Convert.ToInt32(paramValue).ToString();
                        } else {
                            value = paramValue.ToString();
                        }
                    } else if(balise.StartsWith("titre:")) {
                        balise = balise.Substring(6);
                        // With no options described, found stays true and value null, so "titre:x"
                        // resolves to "". With options but no matching id, it resolves to null and
                        // is left untouched.
                        if(_WorkReportDescription._OptionsDescription != null) {
                            found = false;
                            foreach(var option in _WorkReportDescription._OptionsDescription) {
                                if(option._OptionId.Equals(balise, StringComparison.InvariantCultureIgnoreCase)) {
                                    found = true;
                                    value = option._Title.Translate(args.Context.UserParam.ProfilCulture);
                                    break;
                                }
                            }
                        }
                    } else if(_WorkReportDescription._OptionsDescription != null) {
                        // forme "option on champ"
                        string target = null;
                        string optionId = balise;
                        string separator = " on ";
                        // Example: "date on t.day" gives optionId "date" and target "t.day". The
                        // index must be above 0, so a token starting with " on " is taken whole as
                        // an option id.
                        int separatorIndex = balise.IndexOf(separator);
                        if(separatorIndex > 0) {
                            target = balise.Substring(separatorIndex + separator.Length).Trim();
                            optionId = balise.Substring(0, separatorIndex).Trim();
                        }
                        found = false;
                        foreach(var option in _WorkReportDescription._OptionsDescription) {
                            if(option._OptionId.Equals(optionId, StringComparison.InvariantCultureIgnoreCase)) {
                                found = true;
                                object optionValue = null;
                                // Without build options, or without a value for this option, null
                                // is passed on to GetHumanValue or GetSQLValue.
                                if(args.BuildOptions != null) {
                                    optionValue = args.BuildOptions.Get(option._OptionId);
                                }
                                if(isHuman) {
                                    // isHuman picks the display text; otherwise the option renders
                                    // a SQL fragment for the target.
                                    value = option.GetHumanValue(args.Context, optionValue);
                                } else {
                                    value = option.GetSQLValue(args.Context, target, optionValue);
                                }
                                break;
                            }
                        }
                    } else {
                        // Unknown token and no options: null tells the caller to leave the token
                        // as written.
                        found = false;
                    }
                    break;
            }
            if(found) {
                // A known token with no value becomes "", so it is erased rather than left in the
                // text.
                if(value == null) {
                    return "";
                }
                return value;
            }
            return null;
        }

        /// <summary>
        /// Remplace les balises {{...}} connues ; la forme [{{balise}}texte] n'insère le texte que si la balise a une valeur
        /// </summary>
        public string ResolveStaticSuperVars(CustomBuildArgs args, string value, bool isHuman) {
            // Runs two passes: bracketed conditional tokens first, then plain tokens. Unknown
            // tokens, which resolve to null, are left as written in both passes.
            if(value == null) {
                return null;
            }
            if(value.Contains("{{")) {
                string balisePattern = "\\{\\{(?<balise>[^\\}]+)\\}\\}";
                // Example: "[{{param:x}} (x)]" becomes "" when x is unset and " (x)" otherwise.
                // Only an empty value removes the text; "0" from draft still inserts it. This pass
                // always resolves with isHuman false.
                Regex conditionalRegex = new Regex("\\[" + balisePattern + "(?<c>[^\\]]*)\\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                foreach(Match match in conditionalRegex.Matches(value)) {
                    string resolved = _ResolveBalise(args, match.Groups["balise"].Value, false);
                    if(resolved != null) {
                        if(resolved == "") {
                            value = value.Replace(match.Value, "");
                        } else {
                            value = value.Replace(match.Value, match.Groups["c"].Value);
                        }
                    }
                }
                // Replace swaps every copy of a matched token at once, so a token repeated in the
                // text is resolved on its first match and the later matches change nothing.
                Regex baliseRegex = new Regex("\\{\\{(?<balise>[^\\}]+)\\}\\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                foreach(Match match in baliseRegex.Matches(value)) {
                    string resolved = _ResolveBalise(args, match.Groups["balise"].Value, isHuman);
                    if(resolved != null) {
                        value = value.Replace(match.Value, resolved);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// One connector per group. The constructor builds the From list from the group's queries.
        /// Build then adds fields and sort order to ConnectorDesc, and BuildConnector must come
        /// last because Init receives the finished description.
        /// </summary>
        private class ConnectorsForGroup {
            public ConnectorDesc ConnectorDesc;
            public GenericConnector Connector;
            public ConnectorsForGroup(CustomReportGroupDesc groupDesc) {
                // les fields sont à construire, par contre les from sont prêt
                var froms = new List<From>();
                foreach(var q in groupDesc._Queries) {
                    // on rempalce dans les conditions avant creation du From sans quoi le "[" sera mal interprété
                    string queryWhere = "";
                    if(q._Where != null && q._Where != "") {
                        // An empty or null condition stays "".
                        queryWhere = q._Where.Replace("##FILTRE0##", "{{selector}}");
                    }

                    From from = new From(q._Id, q._EntityField, q._Join, queryWhere);
                    // Copies the query's primary flag onto the From before it joins the list.
                    from.Primary = q._Primary;
                    froms.Add(from);
                }
                ConnectorDesc = new ConnectorDesc(froms.ToArray(), null, null);
            }

            public void BuildConnector(ContexteMetier ctx, EMElementLibrary library, List<ChampsRemplacement> Remplacement, Rights specialRights = null) {
                // specialRights, when given, replaces the context rights for this connector.
                Connector = new SqlConnector(library, specialRights != null ? specialRights : ctx.Rights, Remplacement);
                Connector.Init(ConnectorDesc);
            }
        }

        /// <summary>
        /// Keyed by group Id, so groups sharing an Id share one connector and its fields.
        /// </summary>
        private class ConnectorsForGroups {
            private Dictionary<string, ConnectorsForGroup> _Connectors = new Dictionary<string, ConnectorsForGroup>();

            // on indexe les connecotrs par groupDesc.id pour les lier à des datagroup

            public ConnectorsForGroup this[CustomReportGroupDesc groupDesc] {
                get {
                    // Returns null for an unknown Id; BuildDataGroup answers that with an empty
                    // group.
                    string Id = groupDesc.Id;
                    if(!_Connectors.ContainsKey(Id)) {
                        return null;
                    }
                    return _Connectors[Id];
                }
            }

            public ConnectorsForGroup AddGroupIfNotExist(CustomReportGroupDesc groupDesc) {
                string Id = groupDesc.Id;
                // Returning the existing entry lets later fields add to the same connector
                // description instead of replacing it.
                if(_Connectors.ContainsKey(Id)) {
                    return _Connectors[Id];
                }
                var conn = new ConnectorsForGroup(groupDesc);
                _Connectors.Add(Id, conn);
                return conn;
            }

            public void BuildConnectors(ContexteMetier ctx, EMElementLibrary library, List<ChampsRemplacement> Remplacement, Rights specialRights = null) {
                // Every connector gets the same replacement list, collected from all groups' view
                // preparations.
                foreach(var conn in _Connectors.Values) {
                    conn.BuildConnector(ctx, library, Remplacement, specialRights);
                }
            }
        }

        public CustomReport Build(ContexteMetier context, EMElementLibrary library = null, CustomReportOptions withOptions = null, params string[] forId) {
            // The locked context is used throughout and released in the finally block, even when
            // building throws.
            ContexteMetier ctx = context.LockContexteMetier();
            try {
                if(_OriginalReportDescription == null) {
                    throw new Exception(LoadPack.Translate("La définition du rapport personnalisé n'a pas été fournie"));
                }

                if(library == null) {
                    // When no library is given, one is loaded from the database on each Build.
                    library = EMElementLibrary.CreateFromBdd(ctx, false);
                }
                // The XML round trip makes a deep copy. It is assigned before Cleanup because
                // Cleanup gets this instance, and token resolution reads options from
                // _WorkReportDescription.
                _WorkReportDescription = SerializableXml<CustomReportDesc>.LoadFromXML(_OriginalReportDescription.ToXml());
                _WorkReportDescription.Cleanup(new CustomBuildArgs(ctx, this, withOptions));
                // on prépare les connecteurs
                ConnectorsForGroups report_connectors = new ConnectorsForGroups();

                int fieldUniqueId = 0;
                CustomReportDesc reportDesc = _WorkReportDescription;

                List<CustomReportGroupDesc> groups = new List<CustomReportGroupDesc>();
                // Without an entity field no group is prepared and no connector is made;
                // BuildDataGroup then returns empty groups for every selector.
                if(reportDesc.EntityField != null) {
                    groups.Add(reportDesc._GeneralHeaders);
                    groups.AddRange(reportDesc._Groups);
                }

                var viewsReplacements = new List<ChampsRemplacement>();
                foreach(var groupDesc in groups) {

                    // A group without queries gets no connector.
                    if(groupDesc._Queries != null && groupDesc._Queries.Length > 0) {
                        if(groupDesc._ViewPreparations != null) {
                            foreach(var vp in groupDesc._ViewPreparations) {
                                var solidView = vp._ViewName.Replace("_view_", "_solid_view_");
                                // Example: view "stock_view_1" is materialised as temporary table
                                // "stock_solid_view_1". It is dropped first so a repeated build
                                // recreates it.
                                ctx.SQLReader(string.Format("DROP TABLE IF EXISTS {0}", solidView));
                                ctx.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE {0} AS {1}", solidView, vp._ViewQuery));
                                viewsReplacements.Add(new ChampsRemplacement(vp._ViewName, solidView));
                            }
                        }

                        var mainConn = report_connectors.AddGroupIfNotExist(groupDesc);
                        var levelableGroupDesc = groupDesc as CustomReportLevelableGroupDesc;
                        
                        // on rajoute aux fields à requêter dans le datagroup le champs de clé de l'entité
                        mainConn.ConnectorDesc.Fields.Add(reportDesc.EntityField);

                        // Level -1 means the group's own fields are windowed only by the report
                        // entity.
                        BuildFields(mainConn, groupDesc.CollectFields(false), ref fieldUniqueId, levelableGroupDesc, -1);
                        if(levelableGroupDesc != null) {
                            // sortields du datagroup [construit de niveaux en niveau]
                            var sortBy = new List<SortingField>();

                            // Counts levels from 0, the same numbering that condition _Level1 and
                            // _Level2 use.
                            int levelReferenceIndex = 0;
                            foreach(var lvl in levelableGroupDesc._Levels) {
                                var levelFields = new List<Field>();
                                lvl.CollectFields(levelFields);
                                // on rajoute les champs destinés à l'analyse conditionnelle, qui pourraient toujours avoir été exclues de l'affichage
                                if(levelableGroupDesc._Conditions != null) {
                                    foreach(var cond in levelableGroupDesc._Conditions) {
                                        // Condition fields are queried even when they are not
                                        // displayed, so the conditions have values to compare.
                                        if(cond._Field1 != null && cond._Level1 == levelReferenceIndex) {
                                            levelFields.Add(cond._Field1);
                                        }
                                        if(cond._Field2 != null && cond._Level2 == levelReferenceIndex) {
                                            levelFields.Add(cond._Field2);
                                        }
                                    }
                                }
                                BuildFields(mainConn, levelFields, ref fieldUniqueId, levelableGroupDesc, levelReferenceIndex);
                                // build sort info and add it to the list
                                if(lvl._SortFields != null) {
                                    // Sort order is built level by level: the level's own sort
                                    // fields come first, then its entity element.
                                    foreach(var sortField in lvl._SortFields) {
                                        sortBy.Add(sortField);
                                    }
                                }
                                EMSQLElement eLvl = lvl.EntityField.CustomElement;
                                if(eLvl != null) {
                                    sortBy.Add(new SortingField(eLvl, true));
                                }
                                levelReferenceIndex++;
                            }
                            // Replaces any earlier sort order on this connector description.
                            mainConn.ConnectorDesc.SortBy = sortBy.ToArray();
                        }
                    }
                }

                // require right to aggregate data informations
                report_connectors.BuildConnectors(ctx, library, viewsReplacements, _WorkReportDescription._UseElementRights ? ctx.Rights : new Rights(true));
                // Set up once per build, before any data group is filled.
                _WorkReportDescription._ColorsModule.InitRendering(ctx.UserParam);

                var data = new List<CustomReportData>();
                // Aggregating mode makes one CustomReportData for all ids together; otherwise each
                // id gets its own CustomReportData with headers and groups.
                if(WorkReportDescription._AggregatingSelector) {
                    string selector;
                    // A single id that, once trimmed, starts with "SELECT" or "(SELECT" in any
                    // case is passed on verbatim as a subquery selector.
                    if(forId != null && forId.Length == 1 && 
                        (forId[0].Trim().StartsWith("SELECT", StringComparison.InvariantCultureIgnoreCase) || forId[0].Trim().StartsWith("(SELECT", StringComparison.InvariantCultureIgnoreCase))
                        ) {
                        selector = forId[0];
                    } else {
                        // Any other ids, including several subqueries, are turned into a quoted IN
                        // list.
                        selector = StringSQL.GenerationINCote(forId);
                    }
                    var contextual = new CustomReportData();

                    contextual.Headers = this.BuildDataGroup(ctx, report_connectors, reportDesc._GeneralHeaders, selector);
                    foreach(var grp in reportDesc._Groups) {
                        contextual.Groups.Add(this.BuildDataGroup(ctx, report_connectors, grp, selector));
                    }

                    data.Add(contextual);
                } else { 
                    // With an empty forId, no data is added and IsEmpty is true after the build.
                    foreach(var dataId in forId) {
                        var contextual = new CustomReportData();
                        contextual.Headers = this.BuildDataGroup(ctx, report_connectors, reportDesc._GeneralHeaders, dataId);
                        foreach(var grp in reportDesc._Groups) {
                            contextual.Groups.Add(this.BuildDataGroup(ctx, report_connectors, grp, dataId));
                        }
                        data.Add(contextual);
                    }
                }

                // Only keys not already in the catalog are queried, so a catalog kept from an
                // earlier build is not reloaded.
                if(_SeqPhotoIdToLoad != null && _SeqPhotoIdToLoad.Count > 0 && _CatalogPhotos != null) {
                    List<string> seqsNotPresent = new List<string>();
                    foreach(var seqId in _SeqPhotoIdToLoad) {
                        if(!_CatalogPhotos.Exists(seqId)) {
                            seqsNotPresent.Add(seqId);
                        }
                    }
                    if(seqsNotPresent.Count > 0) { 
                        // DISTINCT ON together with ORDER BY index ASC keeps only the lowest-index
                        // photo of each sequence. Rows whose photo data is null are skipped, so
                        // those keys stay absent from the catalog.
                        var reader =
                            new SQLDirectReader(ctx.Pool,
                                "SELECT DISTINCT ON (lsp.no_sequencephoto) lsp.no_sequencephoto, ph.data " +
                                "FROM listesequencephoto AS lsp LEFT JOIN photo AS ph ON (ph.no_photo = lsp.no_photo) " +
                                "WHERE lsp.no_sequencephoto IN " + StringSQL.GenerationIN(seqsNotPresent, false, true) + " " +
                                "ORDER BY lsp.no_sequencephoto, lsp.index ASC"
                            ).OnData((SQLDirectReader sender, SQLReaderResult result) => {
                                while(result.DataReader.Read()) {
                                    if(!result.DataReader.IsDBNull(1)) {
                                        _CatalogPhotos.StoreBased64Photo(Convert.ToString(result.DataReader.GetValue(0)), result.DataReader.GetString(1));
                                    }
                                }
                            });
                        reader.Execute(ctx.ProgressTraitment);
                    }
                }

                // Results are only published once every group and selector has been filled.
                _ReportResults = data.ToArray();

                return this;
            } finally {
                // Unlocks the context taken at the top of Build, whether the build succeeded or
                // threw.
                ctx.UnLock();
            }
        }

        public void RenderInto(ContexteMetier context, CustomReportFormater formater, System.Globalization.CultureInfo renderCulture = null) {
            if(renderCulture == null) {
                // Without an explicit culture, rendering uses the user profile culture.
                renderCulture = context.UserParam.ProfilCulture;
            }
            // The formatter renders from this instance, so Build must already have filled the
            // results.
            formater.AddCustomRender(this, renderCulture);
        }

        /// <summary>
        /// Build then render into a formater configured for this description object (common config for reports: paper format, orientation etc...)
        /// </summary>
        public CustomReportFormater BuildAndRender(ContexteMetier context, EMElementLibrary library = null, CustomReportOptions withOptions = null, System.Globalization.CultureInfo renderCulture = null, params string[] forId) {
            
            // Fills the results that RenderInto then passes to the new formatter.
            Build(context, library, withOptions, forId);
            CustomReportFormater formater = new CustomReportFormater();

            RenderInto(context, formater, renderCulture);
            return formater;
        }

        public string BuildAndRenderToPDF(ContexteMetier context, EMElementLibrary library = null, CustomReportOptions withOptions = null, params string[] forId) {
            var formater = this.BuildAndRender(context, library, withOptions, null, forId);
            // GetTempFileName creates an empty file, which the PDF renderer then writes to. The
            // caller owns the returned path and must remove it.
            string tmpFile = System.IO.Path.GetTempFileName();

            (new PDF(formater)).Render(context.ProgressTraitment, context.UserParam, tmpFile);
            return tmpFile;
        }

        /// <summary>
        /// Charge le format d'édition désigné par modele, le construit pour les identifiants donnés
        /// et le rend dans un fichier PDF temporaire dont le chemin est retourné
        /// </summary>
        public static string BuildAndRenderToPDF(ContexteMetier context, string modele, CustomReportOptions withOptions = null, params string[] forId) {
            // Fails with an LException when modele is empty or resolves to no description.
            var def = new CustomReport(context, modele);
            return def.BuildAndRenderToPDF(context, (EMElementLibrary)null, withOptions, forId);
        }

        /// <summary>
        /// Execution directe basée sur le chargement d'un envirionnement complet pour builder une édition personnalisé depuis descriptif semi-complet
        /// </summary>
        public CustomReportFormater LoadEnvBuildAndRender(ContexteMetier context, CustomReportOptions withOptions = null, params string[] forId) {
            // Passing no library makes Build load one from the database.
            return BuildAndRender(context, null, withOptions, null, forId);
        }
    }
}
