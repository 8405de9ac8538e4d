using RepGestionBase;

namespace RepMetier
{
    /// <summary>
    /// Ce qui construit les tables d'un objet métier : l'objet, et le contexte (base, utilisateur) du chargement ou de
    /// la sauvegarde en cours.
    /// </summary>
    public class ContexteCMetier
    {
        public readonly CMetier Metier;
        public readonly ContexteMetier ContexteMetier;

        public ContexteCMetier(CMetier Metier, ContexteMetier ContexteMetier)
        {
            this.Metier = Metier;
            this.ContexteMetier = ContexteMetier;
        }
    }
}
