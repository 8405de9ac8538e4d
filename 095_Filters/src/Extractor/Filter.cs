/*
 * Keeps a category's selection as a default, either all values in or all out, plus exceptions that
 * flip that default. Include and Exclude only edit the exception list. GetSQL turns the selection
 * into an IN or NOT IN clause, and Write and Read save the same two parts as XML.
 */
using System.Collections.Generic;
using System.Xml;
using RepCommon;

namespace Filters.Extractor
{
    /// <summary>
    /// Filtre d'une catégorie (Magasin, Caisse, ...) : toutes les valeurs retenues sauf les
    /// exceptions (TousInclus), ou aucune sauf les exceptions.
    /// </summary>
    public class Filter
    {
        public readonly string Name;
        public bool TousInclus = true;
        public readonly List<string> Exceptions = new List<string>();

        public Filter(string Name)
        {
            this.Name = Name;
        }

        /// <summary>Vrai : le filtre écarte des valeurs.</summary>
        public virtual bool HaveActiveFilter()
        {
            return !TousInclus || Exceptions.Count > 0;
        }

        public virtual void IncludeAll()
        {
            TousInclus = true;
            Exceptions.Clear();
        }

        public virtual void ExcludeAll()
        {
            TousInclus = false;
            Exceptions.Clear();
        }

        public void Include(string Valeur)
        {
            // With TousInclus set, an included value is not an exception and is removed from the
            // list; otherwise it is added. Exclude is the mirror of this.
            Change(Valeur, !TousInclus);
        }

        public void Exclude(string Valeur)
        {
            Change(Valeur, TousInclus);
        }

        private void Change(string Valeur, bool Exception)
        {
            // Removing first keeps each value in the list at most once.
            Exceptions.Remove(Valeur);
            if (Exception) Exceptions.Add(Valeur);
        }

        /// <summary>Condition SQL sur l'expression Champ ; "" si rien n'est écarté.</summary>
        public virtual string GetSQL(string Champ)
        {
            if (!HaveActiveFilter()) return "";
            // IS NULL keeps rows that have no value, which NOT IN alone would drop.
            if (TousInclus) return string.Format("({0} IS NULL OR {0} NOT IN ({1}))", Champ, StringSQL.GenerationINCote(Exceptions));
            if (Exceptions.Count == 0) return "false";
            return string.Format("{0} IN ({1})", Champ, StringSQL.GenerationINCote(Exceptions));
        }

        internal virtual void Write(XmlElement Element)
        {
            Element.SetAttribute("Tous", TousInclus ? "true" : "false");
            foreach (string v in Exceptions)
                Element.AppendChild(Element.OwnerDocument.CreateElement("Valeur")).InnerText = v;
        }

        internal virtual void Read(XmlElement Element)
        {
            // Any value but "false", including a missing attribute, reads as all included.
            TousInclus = Element.GetAttribute("Tous") != "false";
            // Clearing first makes Read replace the list rather than merge into it.
            Exceptions.Clear();
            foreach (XmlNode n in Element.SelectNodes("Valeur"))
                Exceptions.Add(n.InnerText);
        }
    }
}
