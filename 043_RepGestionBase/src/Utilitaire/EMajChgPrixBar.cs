namespace RepGestionBase.Utilitaire
{
    public class EMajChgPrixBar
    {
        /// <summary>
        /// Avancement d'un code de changement de prix (colonne maj de prixcode) : saisi (CB), déjà repris
        /// (DejaMaj), mis à jour (MajOK).
        /// </summary>
        public enum MajPrixBarCB
        {
            CB = 0,
            DejaMaj = 1,
            MajOK = 2
        }
    }
}
