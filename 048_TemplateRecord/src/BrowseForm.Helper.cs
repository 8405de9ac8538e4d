namespace TemplateRecord
{
    public partial class BrowseForm
    {
        /// <summary>Vrai : l'écran contient une saisie qui n'est pas enregistrée.</summary>
        public virtual bool ContainHasBeenModified()
        {
            return false;
        }
    }
}
