namespace upgrade_db
{
    /// <summary>Un service Windows et le compte qui le fait tourner.</summary>
    public class ServiceInfos
    {
        public readonly string ServiceName;
        public readonly string Owner;

        public ServiceInfos(string ServiceName, string Owner)
        {
            this.ServiceName = ServiceName;
            this.Owner = Owner;
        }
    }
}
