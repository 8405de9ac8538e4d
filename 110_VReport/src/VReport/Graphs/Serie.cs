using System.Collections.Generic;
using VReport.Graphs.TypeDonnees;

namespace VReport.Graphs
{
    /// <summary>
    /// Série d'un graphique : points dans l'ordre d'ajout ; Format met en forme les valeurs
    /// affichées (ex. "#0.00").
    /// </summary>
    public class Serie : List<PointSerie>
    {
        public readonly string Libelle;
        public readonly string Format;

        public Serie(string Libelle, string Format)
        {
            this.Libelle = Libelle;
            this.Format = Format;
        }

        public void Add(string Abscisse, decimal Valeur)
        {
            Add(new PointSerie(Abscisse, Valeur));
        }
    }
}
