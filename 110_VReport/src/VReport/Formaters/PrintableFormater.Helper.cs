namespace VReport.Formaters
{
    public abstract partial class PrintableFormater
    {
        /// <summary>Pose un élément à sa place sur la page en cours.</summary>
        protected void Poser(FormatedItem Item)
        {
            _Page.Items.Add(Item);
        }
    }
}
