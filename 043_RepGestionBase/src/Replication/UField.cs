namespace RepGestionBase.Replication
{
    /// <summary>
    /// Champ modifié à partir de sa valeur en base : colonne = colonne Operateur Valeur (ex. "+"),
    /// Defaut remplaçant une colonne NULL ("" : pas de remplacement).
    /// </summary>
    public class UField : Field
    {
        public string Operateur;
        public string Defaut;

        public UField(string Name, object Value, string Operateur, string Defaut)
            : base(Name, Value)
        {
            this.Operateur = Operateur;
            this.Defaut = Defaut;
        }

        private string _Base(ContexteApplication Contexte, string Colonne)
        {
            return string.IsNullOrEmpty(Defaut) ? Colonne : "COALESCE(" + Colonne + ", " + Contexte.Parametre(Defaut) + ")";
        }

        public override string InsertSQL(ContexteApplication Contexte)
        {
            if (string.IsNullOrEmpty(Defaut)) return Contexte.Parametre(GetValue(Contexte));
            return Contexte.Parametre(Defaut) + " " + Operateur + " " + Contexte.Parametre(GetValue(Contexte));
        }

        public override string UpdateSQL(ContexteApplication Contexte)
        {
            return Name + " = " + _Base(Contexte, Name) + " " + Operateur + " " + Contexte.Parametre(GetValue(Contexte));
        }
    }
}
