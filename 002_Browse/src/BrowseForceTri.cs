namespace Browse
{
    public class BrowseForceTri : Browse //permet de forcer le tri
    {
        /// <summary>
        /// Always true, so this variant sorts regardless of the base class's decision.
        /// </summary>
        public override bool DoitOnTrier()
        {
            return true;
        }
    }
}
