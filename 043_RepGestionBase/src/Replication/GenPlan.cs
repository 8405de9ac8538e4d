using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Génère le plan d'achat d'une ligne : une ligne planachat par taille (InstPlantAchat), avec les champs
    /// donnés (magasin, modèle, collection, date) et la clé de la ligne liée (no_ligmvt, no_ligcde) reçue.
    /// </summary>
    public class GenPlan : Instruction
    {
        public readonly List<InstPlantAchat.NiveauTaille> Niveaux;
        public readonly InstPlantAchat.TypeMouvement Type;

        public GenPlan(IEnumerable<Field> Champs, List<InstPlantAchat.NiveauTaille> Niveaux, InstPlantAchat.TypeMouvement Type)
            : base("planachat", Champs)
        {
            this.Niveaux = Niveaux;
            this.Type = Type;
        }

        public GenPlan(Field Magasin, Field Critmod, Field Collection, Field Date, List<InstPlantAchat.NiveauTaille> Niveaux, InstPlantAchat.TypeMouvement Type)
            : this(new[] { Magasin, Critmod, Collection, Date }, Niveaux, Type)
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            foreach (InstPlantAchat.NiveauTaille Niveau in Niveaux)
                new InstPlantAchat(Fields, Niveau, Type).Appliquer(Contexte, null);
            return Niveaux.Count;
        }
    }
}
