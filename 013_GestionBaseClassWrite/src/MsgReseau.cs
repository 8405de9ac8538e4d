namespace GestionBase.ClassWrite
{
    /// <summary>Réponse d'un poste distant sur ses débits en cours : Args[0], le compteur (14 bits bas) de son premier débit en cours.</summary>
    public class MsgReseau
    {
        public object[] Args = new object[0];
    }
}
