/*
 * Holds one query's text with a numeric identifier and a description; Query is virtual so that a
 * subclass can compute the text instead of storing it.
 */
namespace RepGestionSQL
{
    /// <summary>
    /// Une requête d'un SQLDirectReader : UID la désigne dans SQLReaderResult.Query.
    /// </summary>
    public class SQLQuery
    {
        public int UID;
        public string Description;
        private string _Query;

        public SQLQuery(int UID, string Query, string Description = "")
        {
            this.UID = UID;
            this._Query = Query;
            this.Description = Description;
        }

        public virtual string Query
        {
            get { return _Query; }
            set { _Query = value; }
        }

        /// <summary>
        /// For a SQLSelectQuery this gives the assembled SQL.
        /// </summary>
        public override string ToString()
        {
            return Query;
        }
    }
}
