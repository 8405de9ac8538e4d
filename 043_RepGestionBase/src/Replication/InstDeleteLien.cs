namespace RepGestionBase.Replication
{
    /// <summary>
    /// DELETE des lignes d'une table de liaison rattachées à une fiche : Champ = No_Interne.
    /// </summary>
    public class InstDeleteLien : Instruction
    {
        public Field Lien;

        public InstDeleteLien(string Table, object No_Interne, string Champ)
            : base(Table, null)
        {
            Lien = No_Interne as Field ?? new MagicField(Champ, No_Interne is MagicNumber ? "" : No_Interne, No_Interne as MagicNumber);
            Lien.Name = Champ;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            return Contexte.Execute(string.Format("DELETE FROM {0} WHERE {1} = {2}", _Table, Lien.Name, Contexte.Parametre(Lien.GetValue(Contexte))));
        }
    }
}
