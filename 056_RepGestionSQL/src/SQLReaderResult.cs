using System.Data;

namespace RepGestionSQL
{
    /// <summary>
    /// Résultat d'une requête d'un SQLDirectReader : la requête et son lecteur ouvert.
    /// </summary>
    public class SQLReaderResult
    {
        public readonly SQLQuery Query;
        public readonly IDataReader DataReader;

        public SQLReaderResult(SQLQuery Query, IDataReader DataReader)
        {
            this.Query = Query;
            this.DataReader = DataReader;
        }
    }
}
