/*
 * Caches custom definitions of one category, read from the `definitions` table and grouped by
 * profile number. A subclass chooses the category and the XML parser; `CustomChartsCollection`
 * does this for chart descriptions and exposes one shared instance. `Get` loads the cache on first
 * use under a lock and returns the shared items plus those of the requested profile.
 * `LoadFromBase` builds new dictionaries before swapping them in, so a reader sees either the old
 * set or the new one. `Invalidate` drops the profile map so the next `Get` reloads.
 */
using CustomReports.Description;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CustomReports
{
    public class CustomChartsCollection : CustomCollection<CustomReports.Charts.CustomChartDesc>
    {
        /// <summary>
        /// Category value used in the SQL filter; charts are stored under 2.
        /// </summary>
        protected override int Category
        {
            get
            {
                return 2;
            }
        }

        protected override CustomReports.Charts.CustomChartDesc LoadFromXml(string xml)
        {
            return Charts.CustomChartDesc.LoadFromXML(xml);
        }


        /// <summary>
        /// Process-wide cache of chart descriptions, so every caller shares one load.
        /// </summary>
        public static readonly CustomChartsCollection ChartsCollection = new CustomChartsCollection();
    }

    public abstract class CustomCollection<CustomType> where CustomType : ICustomDescriptable
    {
        private readonly object _LoadSyncObj = new object();
        /// <summary>
        /// Items by profile number; the "" key holds items with no profile. A null value means not
        /// loaded.
        /// </summary>
        private ConcurrentDictionary<string, List<CustomType>> _CollectionByProfil;
        /// <summary>
        /// Per profile, a map from a trimmed, lower-cased filter field name to items.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, List<CustomType>>>  _CollectionByProfilAndFilterField;

        protected abstract int Category { get; }

        protected abstract CustomType LoadFromXml(string xml);

        #region Constructors
        protected CustomCollection()
        {

        }

        #endregion


        #region collection management

        public void Invalidate()
        {
            _CollectionByProfil = null;
        }

        /// <summary>
        /// Reads enabled rows outside quarantine for this `Category`, through the given connection
        /// or, failing that, the pool. It throws when neither is supplied.
        /// </summary>
        public void LoadFromBase(TemplateObjet.ProgressTraitment loadTraitment,
                                    System.Data.Common.DbConnection sqlConnection = null,
                                    RepGestionSQL.ISqlConnectionsPool sqlPool = null)
        {
            var newCollectionByProfil = new ConcurrentDictionary<string, List<CustomType>>();
            // The "" entry always exists, so shared items can be looked up even when none were
            // found.
            newCollectionByProfil.TryAdd("", new List<CustomType>());

            RepGestionSQL.SQLDirectReader List;
            var enableSql = "SELECT def, no_profil FROM definitions WHERE quarantaine = 0 AND enabled = 1 AND category = {0}";
            if (sqlConnection == null)
            {
                if (sqlPool == null)
                {
                    throw new System.Exception(LoadResources.LoadPack.Translate("Vous devez fournir une connexion ou un pool de connexion !"));
                }
                List = new RepGestionSQL.SQLDirectReader(sqlPool, string.Format(enableSql, this.Category));
            }
            else
            {
                List = new RepGestionSQL.SQLDirectReader(sqlConnection, string.Format(enableSql, this.Category));
            }

            List.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader reader, RepGestionSQL.SQLReaderResult result)
            {
                while (result.DataReader.Read())
                {
                    CustomType item = LoadFromXml(result.DataReader.GetString(0));
                    // Rows whose XML the subclass cannot turn into an item are skipped.
                    if (item == null) continue; 

                    // A NULL profile column is stored under "", the shared group.
                    var profil = result.DataReader.IsDBNull(1) ? null : result.DataReader.GetString(1);
                    if (profil == null) profil = "";
                    if (!newCollectionByProfil.ContainsKey(profil))
                    {
                        newCollectionByProfil.TryAdd(profil, new List<CustomType>());
                    }

                    newCollectionByProfil[profil].Add(item);
                }
            };
            List.Execute(loadTraitment);

            // Every profile key gets a per-filter dictionary, created empty here.
            var newCollectionByProfilAndFilterField = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<CustomType>>>();
            foreach (var profilItems in newCollectionByProfil)
            {
                if (!newCollectionByProfilAndFilterField.ContainsKey(profilItems.Key))
                {
                    newCollectionByProfilAndFilterField.TryAdd(profilItems.Key, new ConcurrentDictionary<string, List<CustomType>>());
                }
            }

            // Assigned only after the full load, so concurrent readers never see a half-filled
            // map.
            _CollectionByProfil = newCollectionByProfil;
            _CollectionByProfilAndFilterField = newCollectionByProfilAndFilterField;
        }

        public CustomType[] Get(TemplateObjet.ProgressTraitment loadTraitment,
                     System.Data.Common.DbConnection sqlConnection = null,
                     RepGestionSQL.ISqlConnectionsPool sqlPool = null,
                     string filterField = null,
                     string no_profil = null)
        {
            List<CustomType> results = new List<CustomType>();

            // Copies the fields into locals so one call keeps using one consistent snapshot even
            // if a reload swaps them.
            var CollectionByProfil = _CollectionByProfil;
            var CollectionByProfilAndFilterField = _CollectionByProfilAndFilterField;
            if (CollectionByProfil == null)
            {
                // Checks again inside the lock so that threads arriving together trigger only one
                // load.
                lock (_LoadSyncObj)
                {
                    if (this._CollectionByProfil == null)
                    {
                        LoadFromBase(loadTraitment, sqlConnection, sqlPool);
                    }
                    CollectionByProfil = _CollectionByProfil;
                    CollectionByProfilAndFilterField = _CollectionByProfilAndFilterField;
                }
            }

            // Without a filter field, the result is the shared items followed by those of
            // `no_profil`, if given and present.
            if (filterField == null || filterField == "")
            {
                if(CollectionByProfil.ContainsKey(""))
                {
                    results.AddRange(CollectionByProfil[""]);
                }

                if (no_profil != null && no_profil != "" && CollectionByProfil.ContainsKey(no_profil))
                {
                    results.AddRange(CollectionByProfil[no_profil]);
                }
            }
            else
            {
                // Normalized like the keys, so "  Amount " and "amount" select the same entry.
                filterField = filterField.Trim().ToLower();

                if (CollectionByProfilAndFilterField.ContainsKey("") && CollectionByProfilAndFilterField[""].ContainsKey(filterField))
                {
                    results.AddRange(_CollectionByProfilAndFilterField[""][filterField]);
                }

                if (no_profil != null && no_profil != "" && CollectionByProfilAndFilterField.ContainsKey(no_profil) && CollectionByProfilAndFilterField[no_profil].ContainsKey(filterField))
                {
                    results.AddRange(CollectionByProfilAndFilterField[no_profil][filterField]);
                }
            }

            return results.ToArray();
        }
		#endregion
    }
}
