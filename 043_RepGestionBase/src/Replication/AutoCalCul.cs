using System.Collections.Generic;
using System.Threading;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Colonne calculée en base au moment de l'insertion. Liens : IdAuto des calculs d'autres insertions du lot
    /// qui reprennent la même valeur.
    /// </summary>
    public abstract class AutoCalCul
    {
        private static long _DernierId;

        public readonly long IdAuto = Interlocked.Increment(ref _DernierId);
        public readonly List<long> Liens = new List<long>();
        public string Champ;

        protected AutoCalCul(string Champ)
        {
            this.Champ = Champ;
        }

        /// <summary>
        /// Valeur pour une insertion dans Table dont les autres champs sont Champs (celle d'un calcul lié déjà fait, sinon calculée).
        /// </summary>
        public object Valeur(ContexteApplication Contexte, string Table, Fields Champs)
        {
            object Valeur;
            if (!Contexte.AutoCalculs.TryGetValue(IdAuto, out Valeur)) Valeur = Calculer(Contexte, Table, Champs);
            foreach (long Lien in Liens) Contexte.AutoCalculs[Lien] = Valeur;
            return Valeur;
        }

        protected abstract object Calculer(ContexteApplication Contexte, string Table, Fields Champs);
    }
}
