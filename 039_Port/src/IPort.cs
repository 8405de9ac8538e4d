namespace Port
{
    /// <summary>
    /// Port ouvert vers un périphérique (imprimante, afficheur, TPE, compteur...) : les modules
    /// d'impression l'ouvrent, y écrivent leurs commandes et le referment.
    /// </summary>
    public interface IPort
    {
        void Open();
        void Close();
        bool IsOpen { get; }
        void Write(byte[] Donnees);
        /// <summary>
        /// Chaque caractère est envoyé comme un octet (caractères 0..255).
        /// </summary>
        void Write(string Donnees);
        /// <summary>
        /// Lit un octet envoyé par le périphérique ; -1 si rien n'arrive avant TimeOut (ms).
        /// </summary>
        int ReadByte(int TimeOut);
    }

    /// <summary>
    /// Ce qui reçoit le port créé par TOptionPort.CreatePort avant d'imprimer.
    /// </summary>
    public interface IPortEdition
    {
        IPort Port { get; set; }
    }
}
