namespace VReport.Graphs.TypeDonnees
{
    /// <summary>Un point d'une série : son libellé (abscisse) et sa valeur.</summary>
    public class PointSerie
    {
        public readonly string Libelle;
        public readonly decimal Valeur;

        public PointSerie(string Libelle, decimal Valeur)
        {
            this.Libelle = Libelle;
            this.Valeur = Valeur;
        }
    }
}
