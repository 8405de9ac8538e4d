using System.Collections.Generic;
using RepGestionBase.Replication;

namespace RepMetier
{
    public partial class TClassTable
    {
        private readonly List<AutoCalCul> _AutoCalCuls = new List<AutoCalCul>();

        /// <summary>
        /// Colonnes calculées en base à l'insertion de la ligne (numéro, code barres...).
        /// </summary>
        public List<AutoCalCul> AutoCalCuls
        {
            get { return _AutoCalCuls; }
        }

        public void AddAutoCalcul(AutoCalCul AutoCalCul)
        {
            _AutoCalCuls.Add(AutoCalCul);
        }

        /// <summary>
        /// Remplace cette table fille par Cible (ligne d'un autre objet, gardée telle quelle) sous sa ligne mère, celle
        /// du contexte de lecture si la table n'en a pas ; la mère prend la clé de Cible.
        /// </summary>
        public void LienTClassTable(ContexteDeLecture ContexteDeLecture, TClassTable Cible)
        {
            TClassTable Mere = Parent ?? ContexteDeLecture.Ligne;
            Mere.SetTable(Ref.Table, Cible);
        }
    }

    /// <summary>
    /// Contexte de lecture d'une ligne d'un objet métier : la ligne et le contexte (objet, base) qui l'a construite.
    /// </summary>
    public class ContexteDeLecture
    {
        public readonly TClassTable Ligne;
        public readonly ContexteCMetier ContexteCMetier;

        public ContexteDeLecture(TClassTable Ligne, ContexteCMetier ContexteCMetier)
        {
            this.Ligne = Ligne;
            this.ContexteCMetier = ContexteCMetier;
        }

        public static ContexteDeLecture ReBuildContexteDeLecture(TClassTable Ligne)
        {
            return new ContexteDeLecture(Ligne, Ligne.ContexteCMetier);
        }
    }
}
