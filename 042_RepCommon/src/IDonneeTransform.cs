namespace RepCommon
{
    /// <summary>
    /// Contexte passé aux fonctions de formatage des listes (ProcedureFormatage.PTransform) :
    /// ContextAffichage porte les réglages d'affichage propres à la colonne (par exemple l'ordre
    /// des libellés d'un modèle, en int[]).
    /// </summary>
    public interface IDonneeTransform
    {
        object ContextAffichage { get; }
    }
}
