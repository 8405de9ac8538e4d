namespace RepGestionBase.Replication
{
    /// <summary>
    /// Ajout aux compteurs d'un article (qvt, qvs...) : InstMaj sur la table article.
    /// </summary>
    public class InstMajArticle : InstMaj
    {
        public InstMajArticle(object No_Article, bool MAJUpdate, params Field[] Fields)
            : base("article", No_Article, MAJUpdate, Fields)
        {
        }
    }
}
