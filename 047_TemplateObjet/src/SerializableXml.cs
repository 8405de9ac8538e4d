using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TemplateObjet
{
    /// <summary>
    /// Base des objets lus et écrits en XML (XmlSerializer). Les sous-classes enregistrées par
    /// AddInheritance sont connues du sérialiseur : un membre de type T peut en porter une (celles que le
    /// constructeur statique de T enregistre le sont avant toute lecture).
    /// LoadFromXML / LoadFromXmlFile rendent null sur un texte vide ou illisible (l'erreur va au
    /// journal) ; les variantes WithError lèvent l'erreur.
    /// </summary>
    [Serializable]
    public abstract class SerializableXml<T> where T : class
    {
        private static readonly List<Type> _Inheritances = new List<Type>();
        private static XmlSerializer _Serializer;

        /// <summary>Enregistre un type dérivé de T pour le sérialiseur.</summary>
        public static void AddInheritance(Type Derived)
        {
            lock (_Inheritances)
            {
                if (_Inheritances.Contains(Derived)) return;
                _Inheritances.Add(Derived);
                _Serializer = null;
            }
        }

        protected static XmlSerializer Serializer
        {
            get
            {
                // Le constructeur statique de T enregistre ses sous-classes (AddInheritance) : il passe avant le sérialiseur
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
                lock (_Inheritances)
                    return _Serializer ?? (_Serializer = new XmlSerializer(typeof(T), _Inheritances.ToArray()));
            }
        }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                Serializer.Serialize(w, this);
            return sb.ToString();
        }

        public void SaveToXmlFile(string FileName)
        {
            File.WriteAllText(FileName, ToXml(), Encoding.UTF8);
        }

        public static T LoadFromXMLWithError(string Xml)
        {
            if (string.IsNullOrEmpty(Xml)) throw new ArgumentException(LoadResources.LoadPack.StringFormat("Aucune donnée XML pour {0}", typeof(T).Name));
            using (StringReader r = new StringReader(Xml))
                return (T)Serializer.Deserialize(r);
        }

        public static T LoadFromXML(string Xml)
        {
            try
            {
                return string.IsNullOrEmpty(Xml) ? null : LoadFromXMLWithError(Xml);
            }
            catch (InvalidOperationException ex)
            {
                logger.ULog.AppLog.Warning(ex, "Lecture XML de {0}", typeof(T).Name);
                return null;
            }
        }

        public static T LoadFromXML(TextReader Reader)
        {
            return LoadFromXML(Reader.ReadToEnd());
        }

        public void SaveAsXML(TextWriter Writer)
        {
            Writer.Write(ToXml());
        }

        public static T LoadFromXML(Stream Flux)
        {
            return LoadFromXML(new StreamReader(Flux, Encoding.UTF8));
        }

        public void SaveAsXML(Stream Flux)
        {
            StreamWriter Writer = new StreamWriter(Flux, new UTF8Encoding(false));
            SaveAsXML(Writer);
            Writer.Flush();
        }

        public static T LoadFromXmlFileWithError(string FileName)
        {
            return LoadFromXMLWithError(File.ReadAllText(FileName, Encoding.UTF8));
        }

        public static T LoadFromXmlFile(string FileName)
        {
            return File.Exists(FileName) ? LoadFromXML(File.ReadAllText(FileName, Encoding.UTF8)) : null;
        }
    }
}
