using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using NetworkLayer.Comm;
using RepGestionBase.Replication;

namespace RepDaemon
{
    /// <summary>
    /// Forme d'un travail (RepJob) sur le lien de réplication : la requête « JOB », avec pour données le nom de la
    /// transaction ("-" hors transaction), un espace, puis le travail sérialisé (binaire, base64). Toutes les
    /// valeurs sont gardées, y compris l'identifiant des instructions, que les NoReturns rendus rappellent.
    /// Les classes de la bibliothèque (le modèle RepGestionBase.Replication, les instructions des métiers) ne sont
    /// pas marquées [Serializable] : leurs champs sont pris par réflexion.
    /// </summary>
    public static class RepJobSerialiseur
    {
        public const string Commande = "JOB";

        public static VNWPacket BuildQuery(string NomTransaction, RepJob Job)
        {
            return VNWPacket.BuildQuery(Commande, (string.IsNullOrEmpty(NomTransaction) ? "-" : NomTransaction) + " " + Convert.ToBase64String(Serialise(Job)));
        }

        public static RepJob Lire(string Data, out string NomTransaction)
        {
            int Sp = (Data ?? "").IndexOf(' ');
            if (Sp <= 0) throw new FormatException("Syntaxe : JOB transaction travail");
            NomTransaction = Data.Substring(0, Sp) == "-" ? "" : Data.Substring(0, Sp);
            using (MemoryStream M = new MemoryStream(Convert.FromBase64String(Data.Substring(Sp + 1))))
                return (RepJob)Formatter().Deserialize(M);
        }

        public static byte[] Serialise(RepJob Job)
        {
            using (MemoryStream M = new MemoryStream())
            {
                Formatter().Serialize(M, Job);
                return M.ToArray();
            }
        }

        private static BinaryFormatter Formatter()
        {
            return new BinaryFormatter { SurrogateSelector = new Selecteur() };
        }

        /// <summary>
        /// Prend en charge les types de la bibliothèque qui ne sont pas sérialisables d'eux-mêmes.
        /// </summary>
        private class Selecteur : ISurrogateSelector, ISerializationSurrogate
        {
            private ISurrogateSelector _Suivant;

            public void ChainSelector(ISurrogateSelector selector) { _Suivant = selector; }
            public ISurrogateSelector GetNextSelector() { return _Suivant; }

            public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                selector = this;
                if (!type.IsSerializable && type.Assembly == typeof(RepJob).Assembly)
                    return this;
                selector = null;
                return null;
            }

            private static IEnumerable<FieldInfo> Champs(Type T)
            {
                for (; T != null && T != typeof(object); T = T.BaseType)
                    foreach (FieldInfo F in T.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!typeof(Delegate).IsAssignableFrom(F.FieldType))
                            yield return F;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                foreach (FieldInfo F in Champs(obj.GetType()))
                    info.AddValue(F.DeclaringType.Name + "." + F.Name, F.GetValue(obj), F.FieldType);
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                foreach (FieldInfo F in Champs(obj.GetType()))
                    F.SetValue(obj, info.GetValue(F.DeclaringType.Name + "." + F.Name, F.FieldType));
                return obj;
            }
        }
    }
}
