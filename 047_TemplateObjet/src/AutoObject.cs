/*
 * Deep-copies an object graph by reflection. StaticClone starts Copie with an empty map of copies
 * already made, keyed by reference identity, so shared references and cycles each lead to a single
 * copy. Arrays are cloned, then their non-primitive elements are copied. Other objects are
 * memberwise-cloned, then every non-primitive field along the base-type chain is replaced by its
 * own copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TemplateObjet
{
    /// <summary>
    /// Copie profonde d'un objet : champs copiés un à un, objets et tableaux référencés copiés à
    /// leur tour (une référence partagée reste partagée dans la copie). Les textes, types simples
    /// et délégués ne sont pas copiés. Sert aussi de base aux objets de réglages.
    /// </summary>
    public class AutoObject
    {
        public static T StaticClone<T>(T Source)
        {
            return (T)Copie(Source, new Dictionary<object, object>(new ParReference()));
        }

        private class ParReference : IEqualityComparer<object>
        {
            /// <summary>
            /// Identity, not Equals, so two distinct but equal objects still get separate copies.
            /// </summary>
            bool IEqualityComparer<object>.Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        private static object Copie(object Source, Dictionary<object, object> Faits)
        {
            if (Source == null) return null;
            Type t = Source.GetType();
            if (t.IsPrimitive || t.IsEnum || Source is string || Source is decimal || Source is DateTime || Source is Delegate || Source is Type) return Source;
            object copie;
            if (Faits.TryGetValue(Source, out copie)) return copie;
            Array tab = Source as Array;
            if (tab != null)
            {
                Array c = (Array)tab.Clone();
                // Registered before the elements are walked, so an element pointing back to this
                // array gets the copy instead of recursing forever.
                Faits[Source] = c;
                if (!t.GetElementType().IsPrimitive)
                {
                    int[] idx = new int[tab.Rank];
                    for (int i = 0; i < tab.Length; i++)
                    {
                        // Turns flat index i into per-dimension indices, last dimension fastest:
                        // in a zero-based 2x3 array, i=4 gives [1,1].
                        for (int r = tab.Rank - 1, n = i; r >= 0; r--) { int len = tab.GetLength(r); idx[r] = tab.GetLowerBound(r) + n % len; n /= len; }
                        c.SetValue(Copie(tab.GetValue(idx), Faits), idx);
                    }
                }
                return c;
            }
            // MemberwiseClone already holds primitive field values, which is why the loop below
            // skips those fields.
            copie = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Source, null);
            Faits[Source] = copie;
            for (Type b = t; b != null; b = b.BaseType)
                foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive) f.SetValue(copie, Copie(f.GetValue(Source), Faits));
            return copie;
        }
    }
}
