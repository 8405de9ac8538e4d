// Stand-in : base commune des périphériques simulés. Ouvre le bout "appareil" d'un port série
// (pseudo-terminal créé par socat, ou fichier de périphérique /dev/ttyS...), garde tout ce qui
// arrive et laisse chaque appareil lire les octets à son rythme et répondre comme le ferait le vrai
// matériel. Le port est ouvert comme un fichier : sous mono, SerialPort refuse un pseudo-terminal.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Stubs.Devices
{
    public abstract class Appareil : IDisposable
    {
        readonly string _Chemin;
        FileStream _Ecriture, _Lecture;
        readonly BlockingCollection<byte> _Entree = new BlockingCollection<byte>();
        readonly List<byte> _Recu = new List<byte>();
        readonly CancellationTokenSource _Fin = new CancellationTokenSource();
        Thread _Lecteur, _Traitement;

        protected Appareil(string Chemin)
        {
            _Chemin = Chemin;
        }

        /// <summary>Tous les octets reçus, dans l'ordre.</summary>
        public byte[] Recu
        {
            get { lock (_Recu) return _Recu.ToArray(); }
        }

        public void Demarre()
        {
            _Ecriture = new FileStream(_Chemin, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            _Lecture = new FileStream(_Chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _Lecteur = new Thread(Lecture) { IsBackground = true };
            _Traitement = new Thread(delegate () { try { Traite(); } catch (OperationCanceledException) { } }) { IsBackground = true };
            _Lecteur.Start();
            _Traitement.Start();
        }

        void Lecture()
        {
            byte[] tampon = new byte[256];
            while (!_Fin.IsCancellationRequested)
            {
                int n;
                try
                {
                    n = _Lecture.Read(tampon, 0, tampon.Length);
                }
                catch (Exception)
                {
                    return;
                }
                if (n <= 0) return;
                lock (_Recu)
                    for (int i = 0; i < n; i++)
                        _Recu.Add(tampon[i]);
                for (int i = 0; i < n; i++)
                    _Entree.Add(tampon[i]);
            }
        }

        /// <summary>
        /// Octet suivant reçu ; -1 si rien n'arrive avant Delai (ms, -1 : sans limite).
        /// </summary>
        protected int Lit(int Delai = Timeout.Infinite)
        {
            byte b;
            if (_Entree.TryTake(out b, Delai, _Fin.Token))
                return b;
            return -1;
        }

        protected void Repond(params byte[] Octets)
        {
            _Ecriture.Write(Octets, 0, Octets.Length);
            _Ecriture.Flush();
        }

        /// <summary>Boucle propre à l'appareil : lit par Lit, répond par Repond.</summary>
        protected abstract void Traite();

        public void Dispose()
        {
            _Fin.Cancel();
            _Traitement?.Join(1000);
            _Ecriture?.Dispose();
            _Lecture?.Dispose();
        }
    }
}
