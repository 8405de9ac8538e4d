using System;

namespace IMailer
{
    /// <summary>
    /// Avancement du rapatriement des pièces jointes d'un profil, renvoyé en XML par le service
    /// de réplication ("CTRLCOPY PJ STATUS")
    /// </summary>
    [Serializable]
    public class PJProgression
    {
        public PJProfil[] Progressions = new PJProfil[0];
    }

    /// <summary>
    /// Un rapatriement en cours
    /// </summary>
    [Serializable]
    public class PJProfil
    {
        public PJAvancement PieceJointe = new PJAvancement();
        public bool Pause;
    }

    /// <summary>
    /// Blocs rapatriés d'une pièce jointe
    /// </summary>
    [Serializable]
    public class PJAvancement
    {
        public string No_PieceJointe = "";
        public int NbBlockDone;
        public int NbBlockTotal;
        public string Erreur = "";
    }
}
