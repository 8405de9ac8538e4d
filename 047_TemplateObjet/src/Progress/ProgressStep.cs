namespace TemplateObjet
{
    /// <summary>
    /// Une étape d'un traitement. Quantifiable : l'étape a un nombre d'éléments à faire, sa
    /// progression se compte ; sinon elle n'a qu'un début et une fin.
    /// </summary>
    public class ProgressStep
    {
        public string Title;
        public string Description;
        public bool Quantifiable;
        public long NbToDo;
        public long NbMade;

        public ProgressStep() : this("", "", false) { }

        public ProgressStep(string Title, string Description) : this(Title, Description, false) { }

        public ProgressStep(string Title, string Description, bool Quantifiable)
        {
            this.Title = Title;
            this.Description = Description;
            this.Quantifiable = Quantifiable;
        }
    }
}
