using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TemplateObjet;
using TemplateObjet.API;
using Filters.Data;
using System.Xml.Serialization;

namespace CustomReports {
    /// <summary>
    /// Declares the date types so they serialize as option values typed object.
    /// </summary>
    [XmlInclude(typeof(DateComplexe))]
    [XmlInclude(typeof(DateComplexePeriode))]
    public class CustomReportOptions : SerializableXml<CustomReportOptions> {
        /**
            * Un tableau nommé serait plus logique ici mais ça n'est plus supporté depuis .NET 2.0 
            */

        [XmlArray("values")]
        [XmlArrayItem("option")]
        public Item[] Values {
            // Returns a snapshot. Changing the array does not change the options; use Set instead.
            get {
                // Readonly mode as in generating config with Items collection [ this.Values.Add() generating a new object, wich will never be added here ]
                List<Item> items = new List<Item>();
                foreach(var k in _Values) {
                    items.Add(new Item(k.Key, k.Value));
                }
                return items.ToArray();
            }
            set {
                // Earlier options are dropped. With duplicate ids, the first one is kept.
                _Values.Clear();
                foreach(Item i in value) {
                    _Values.TryAdd(i.Id, i.Value);
                }
            }
        }
        public void Set(string optionName, object value) {
            // Overwrites any earlier value.
            _Values.AddOrUpdate(optionName, value, (string key, object old) => {
                return value;
            });
        }

        /// <summary>
        /// Retourne un nom ou null si l'option n'a pas été défini
        /// </summary>
        public object Get(string optionName) {
            object v = null;
            // Returns null both when the option is unset and when null was stored.
            _Values.TryGetValue(optionName, out v);
            return v;
        }

        /// <summary>
        /// Ids use the default ordinal comparer, so they are case-sensitive here.
        /// </summary>
        private ConcurrentDictionary<string, object> _Values = new ConcurrentDictionary<string, object>();

        public class Item {
            [XmlAttribute]
            public string Id;
            public object Value;
            public Item() {
            }
            public Item(string id, object value) {
                Id = id;
                Value = value;
            }
        }
    }
}
