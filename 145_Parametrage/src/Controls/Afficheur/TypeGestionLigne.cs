namespace Parametrage.Controls.Afficheur
{
    /// <summary>
    /// Sens du défilement des messages de l'afficheur client : depuis la première ligne (la suivante
    /// en dessous) ou depuis la dernière en remontant.
    /// </summary>
    public enum TypeGestionLigne
    {
        NPremiereLigne,
        NDerniereLigne,
    }
}
