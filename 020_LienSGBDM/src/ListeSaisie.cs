namespace LienSGBDM
{
    /// <summary>
    /// Liste des saisies par codes-barres d'un genre donné (inventaire, réception, retour
    /// fournisseur, transfert, changement de prix) ; l'entête en cours de saisie la garde pour la
    /// rafraîchir.
    /// </summary>
    public class ListeSaisie
    {
        public enum ListeSaisieType
        {
            Inventaire = 0,
            Reception = 1,
            RetourFournisseur = 2,
            Transfert = 3,
            ChangementDePrix = 4,
        }

        public readonly ListeSaisieType Type;

        public ListeSaisie(ListeSaisieType Type)
        {
            this.Type = Type;
        }
    }
}
