using System.Collections;

namespace TemplateObjet
{
    /// <summary>Table de hachage dont la copie (Clone) est encore une HashTableClone.</summary>
    public class HashTableClone : Hashtable
    {
        public HashTableClone() { }

        public HashTableClone(IDictionary Source) : base(Source) { }

        public override object Clone()
        {
            return new HashTableClone(this);
        }
    }
}
