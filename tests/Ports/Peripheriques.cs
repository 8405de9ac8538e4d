using System;
using System.Threading;
using Stubs.Devices;

namespace Magasin.Tests.Ports
{
    /// <summary>
    /// Un périphérique simulé au bout d'une paire série socat, et le port du poste ouvert par le
    /// code du projet sur l'autre bout.
    /// </summary>
    sealed class Peripherique<T> : IDisposable where T : Appareil
    {
        public readonly PaireSerie Paire;
        public readonly T Appareil;

        public Peripherique(string Nom, Func<string, T> Cree)
        {
            Paire = new PaireSerie(Nom);
            try
            {
                Appareil = Cree(Paire.CoteAppareil);
                Appareil.Demarre();
            }
            catch
            {
                Paire.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Le pseudo-terminal est ouvert comme un port fichier : sous mono, SerialPort ne l'accepte
        /// pas (réglage DTR refusé).
        /// </summary>
        public global::Port.IPort PortPoste()
        {
            return new global::Port.OpenPort.xPort(Paire.CotePoste);
        }

        /// <summary>Attend que la condition soit vraie (l'appareil lit sur son propre fil).</summary>
        public static void Attend(Func<bool> Condition)
        {
            for (int i = 0; i < 300 && !Condition(); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            Appareil.Dispose();
            Paire.Dispose();
        }
    }
}
