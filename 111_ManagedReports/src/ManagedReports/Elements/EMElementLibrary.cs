using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace ManagedReports.Elements
{
    /// <summary>
    /// Catalogue des éléments d'analyse, par UID (sans tenir compte de la casse). Les éléments de
    /// la base sont les définitions actives de catégorie Categorie (XML d'un EMSQLElement).
    /// </summary>
    public class EMElementLibrary
    {
        /// <summary>Catégorie des éléments d'analyse dans la table definitions.</summary>
        public const int Categorie = 3;

        private static readonly object _Lock = new object();
        private static EMElementLibrary _Partage;
        private static readonly XmlSerializer _Serializer = new XmlSerializer(typeof(EMSQLElement));
        private readonly Dictionary<string, EMElement> _Elements = new Dictionary<string, EMElement>(StringComparer.OrdinalIgnoreCase);

        /// <summary>L'élément de cet UID, null s'il n'est pas au catalogue.</summary>
        public EMElement this[string UID]
        {
            get
            {
                EMElement e;
                return UID != null && _Elements.TryGetValue(UID, out e) ? e : null;
            }
        }

        public IEnumerable<EMElement> Elements { get { return _Elements.Values; } }

        public void Add(EMElement Element)
        {
            _Elements[Element.UID] = Element;
        }

        /// <summary>
        /// Catalogue de la base. Copie à false : le catalogue partagé, lu une fois ; à true, un
        /// catalogue lu pour l'appelant seul, qu'il peut modifier.
        /// </summary>
        public static EMElementLibrary CreateFromBdd(ContexteMetier Ctx, bool Copie)
        {
            if (Copie) return Lire(Ctx);
            lock (_Lock)
                return _Partage ?? (_Partage = Lire(Ctx));
        }

        /// <summary>Oublie le catalogue partagé : le prochain CreateFromBdd le relit.</summary>
        public static void Invalidate()
        {
            lock (_Lock) _Partage = null;
        }

        private static EMElementLibrary Lire(ContexteMetier Ctx)
        {
            EMElementLibrary lib = new EMElementLibrary();
            Ctx.SQLReader("SELECT def FROM definitions WHERE quarantaine = 0 AND enabled = 1 AND category = " + Categorie, delegate(SQLReaderResult r)
            {
                using (var s = new System.IO.StringReader(r.DataReader.GetString(0)))
                    lib.Add((EMSQLElement)_Serializer.Deserialize(s));
            });
            return lib;
        }
    }
}
