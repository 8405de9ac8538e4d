using System.Collections.Generic;
using RepMetier;

namespace ManagedReports.DataConnectors
{
    /// <summary>Ligne lue par un connecteur : sa clé et la valeur de chaque champ, par UID.</summary>
    public class ConnectorData : MetierData
    {
        public readonly object Id;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public ConnectorData(object Id) : base(null)
        {
            this.Id = Id;
        }

        public object GetId()
        {
            return Id;
        }
    }
}
