using System.Collections.Generic;
using System.Text;
using mellaNia.Common;

namespace mellaNia.EDI
{
    /// <summary>
    /// Lecture des fichiers à champs séparés.
    /// </summary>
    public static class LecteurFile
    {
        /// <summary>
        /// Coupe une ligne au séparateur donné. Un champ entre guillemets garde ses séparateurs, et "" y vaut
        /// un guillemet ; sans séparateur (Aucun), la ligne est un seul champ.
        /// </summary>
        public static List<string> AvSplit(string Ligne, TSeparateur Separateur)
        {
            char Sep = Caractere(Separateur);
            List<string> Champs = new List<string>();
            StringBuilder Champ = new StringBuilder();
            bool Guillemets = false;
            for (int i = 0; i < Ligne.Length; i++)
            {
                char c = Ligne[i];
                if (c == '"' && Guillemets && i + 1 < Ligne.Length && Ligne[i + 1] == '"')
                {
                    Champ.Append('"');
                    i++;
                }
                else if (c == '"')
                    Guillemets = !Guillemets;
                else if (c == Sep && !Guillemets && Separateur != TSeparateur.Aucun)
                {
                    Champs.Add(Champ.ToString());
                    Champ.Length = 0;
                }
                else
                    Champ.Append(c);
            }
            Champs.Add(Champ.ToString());
            return Champs;
        }

        private static char Caractere(TSeparateur Separateur)
        {
            switch (Separateur)
            {
                case TSeparateur.Virgule: return ',';
                case TSeparateur.PointVirgule: return ';';
                case TSeparateur.Tabulation: return '\t';
                case TSeparateur.Espace: return ' ';
                case TSeparateur.Tube: return '|';
                default: return '\0';
            }
        }
    }
}
