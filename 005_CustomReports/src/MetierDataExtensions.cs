using ManagedReports.DataConnectors;
using RepMetier;

namespace CustomReports
{
    /// <summary>Clé d'une ligne lue par un connecteur (ConnectorData) ; pour une autre donnée métier, son no_&lt;table&gt;.</summary>
    public static class MetierDataExtensions
    {
        public static object GetId(this MetierData Data)
        {
            ConnectorData d = Data as ConnectorData;
            if (d != null) return d.Id;
            return Data.ClassTable == null ? null : Data.ClassTable["no_" + Data.ClassTable.NomTable];
        }
    }
}
