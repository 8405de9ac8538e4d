namespace RepCommon
{
    /// <summary>
    /// Un champ d'une table du schéma : nom, type SQL, taille (longueur maximale des textes, 0 sans limite), NULL permis.
    /// </summary>
    public class DescriptionChamp
    {
        public string Name;
        public string Type;
        public int Taille;
        public bool Nullable;

        public string Nom
        {
            get { return Name; }
        }

        public DescriptionChamp(string Name, string Type, int Taille = 0, bool Nullable = true)
        {
            this.Name = Name;
            this.Type = Type;
            this.Taille = Taille;
            this.Nullable = Nullable;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
