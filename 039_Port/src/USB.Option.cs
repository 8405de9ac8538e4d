namespace Port
{
    public partial class USB
    {
        public USB(TOptionUSB Option)
            : this(Option.DiversUSB)
        {
        }
    }
}
