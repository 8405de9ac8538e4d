using System;
using System.Collections.Generic;
using RepGestionBase.Replication;

namespace RepMetier
{
    public partial class TClassTable
    {
        private Dictionary<string, object> _Lues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Valeur de la colonne telle que lue en base (null pour une ligne créée ou une colonne non lue).
        /// </summary>
        public object GetOldValue(string Colonne)
        {
            object V;
            return _Lues.TryGetValue(Colonne, out V) ? V : null;
        }

        /// <summary>
        /// Colonnes calculées en base à l'insertion de la ligne (AddAutoCalcul les ajoute).
        /// </summary>
        public List<AutoCalCul> AutoCalCuls
        {
            get { return _AutoCalculs; }
        }

        /// <summary>
        /// Remplace cette table fille par Cible (ligne d'un autre objet, gardée telle quelle) sous sa ligne mère, celle
        /// du contexte de lecture si la table n'en a pas ; la mère prend la clé de Cible dès qu'elle en a une.
        /// </summary>
        public void LienTClassTable(ContexteDeLecture ContexteDeLecture, TClassTable Cible)
        {
            TClassTable Mere = Parent ?? ContexteDeLecture.Ligne;
            string Cle = Cible.Comportement.NomNo_Interne;
            Mere.SetTable(Ref.Table, Cible);
            if (Cible[Cle] != null) Mere[Cle] = Cible[Cle];
        }

        /// <summary>
        /// Lie la table à la première table racine de l'objet Metier ; helasverifierpk : l'objet doit être déjà écrit.
        /// </summary>
        public void LienTClassTable(ContexteDeLecture ContexteDeLecture, CMetier Metier, bool helasverifierpk = false)
        {
            TClassTable Cible = Metier.ClassTables[0];
            if (helasverifierpk && !Cible.IsPrimaryKey)
                throw new InvalidOperationException(string.Format("La ligne de {0} à lier n'est pas enregistrée", Cible.Ref.Table));
            LienTClassTable(ContexteDeLecture, Cible);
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
