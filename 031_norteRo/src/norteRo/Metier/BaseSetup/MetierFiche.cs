using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Fiche de paramétrage lue d'une seule table (magasin, société, pays, membre, famille, adresse) :
    /// la ligne dont la clé no_[table] est donnée, en lecture seule.
    /// </summary>
    public abstract class MetierFiche : CMetier
    {
        private readonly string _Table;
        protected TClassTable _Fiche;

        protected MetierFiche(string Table)
            : base(false)
        {
            _Table = Table;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Fiche = new TClassTable(Parent, new TRefTable(_Table, TypeRW.Read), ContexteCMetier);
            return new TClassTable[] { _Fiche };
        }

        /// <summary>Charge la fiche de la table dont la colonne Champ vaut Valeur (une valeur qui n'est pas un nombre ne trouve rien).</summary>
        protected T Charge<T>(ContexteMetier Contexte, string Champ, string Valeur) where T : MetierFiche
        {
            long No;
            Load(Contexte, new ChampWhere(_Table, string.Format("{0}.{1} = {2}", _Table, Champ, long.TryParse(Valeur, out No) ? No.ToString() : "NULL")));
            return (T)this;
        }

        protected string Texte(string Colonne)
        {
            return (_Fiche[Colonne] ?? "").ToString();
        }

        protected long? Numero(string Colonne)
        {
            object v = _Fiche[Colonne];
            return v == null ? (long?)null : System.Convert.ToInt64(v);
        }
    }
}
