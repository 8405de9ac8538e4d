using System;

namespace TemplateObjet
{
    /// <summary>
    /// Levée pour interrompre un traitement. ParUtilisateur dit si l'utilisateur l'a demandé.
    /// </summary>
    [Serializable]
    public class CancelException : Exception
    {
        public readonly bool ParUtilisateur;

        public CancelException() : this(true) { }

        public CancelException(bool ParUtilisateur)
            : base(LoadResources.LoadPack.Translate("Traitement annulé"))
        {
            this.ParUtilisateur = ParUtilisateur;
        }
    }
}
