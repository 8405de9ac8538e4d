using System.Collections.Generic;

namespace ManagedReports.QueryComputer
{
    /// <summary>Garde, sous un nom, les requêtes qu'une édition gérée a lancées.</summary>
    public class QueryPlanDebugger
    {
        public readonly string Name;
        public readonly List<string> Queries = new List<string>();

        public QueryPlanDebugger(string Name)
        {
            this.Name = Name;
        }

        public void Log(string Query)
        {
            lock (Queries) Queries.Add(Query);
        }
    }
}
