using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TemplateObjet
{
    /// <summary>
    /// Préférences de confort d'un utilisateur (choix d'écran, cases cochées...), par section et
    /// clé, gardées dans un fichier texte (une ligne « section TAB clé TAB valeur »). GetParam rend
    /// la valeur convertie au type de la valeur par défaut.
    /// </summary>
    public class UserConfort
    {
        private readonly Dictionary<string, string> _Values = new Dictionary<string, string>();
        public readonly string FileName;

        public UserConfort(string FileName)
        {
            this.FileName = FileName;
            if (FileName != null && File.Exists(FileName))
                foreach (string[] l in File.ReadAllLines(FileName, Encoding.UTF8).Select(l => l.Split('\t')).Where(l => l.Length == 3))
                    _Values[l[0] + "\t" + l[1]] = l[2];
        }

        public object GetParam(string Section, string Key, object Default)
        {
            string v;
            lock (_Values) if (!_Values.TryGetValue(Section + "\t" + Key, out v)) return Default;
            if (Default == null) return v;
            try
            {
                Type t = Default.GetType();
                return t.IsEnum ? Enum.Parse(t, v) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return Default; }
            catch (ArgumentException) { return Default; }
        }

        public void SetParam(string Section, string Key, object Value)
        {
            lock (_Values)
            {
                _Values[Section + "\t" + Key] = Convert.ToString(Value, CultureInfo.InvariantCulture).Replace("\t", " ").Replace("\n", " ");
                if (FileName == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
                File.WriteAllLines(FileName, _Values.Select(kv => kv.Key + "\t" + kv.Value), Encoding.UTF8);
            }
        }
    }

    /// <summary>Un contrôle qui se met à jour selon les préférences de l'utilisateur.</summary>
    public interface IUpdateIU
    {
        void UpdateIU(UserConfort UserConfort);
    }

    /// <summary>Une fenêtre qui porte les préférences de son utilisateur.</summary>
    public interface IUserConfort
    {
        UserConfort UserConfort { get; }
    }
}
