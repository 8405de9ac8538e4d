using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Port.OpenPort
{
    /// <summary>
    /// Port ouvert comme un fichier de périphérique : "\\.\USB#VID..." sous Windows (CreateFile),
    /// "/dev/usb/lp0" ou tout chemin de périphérique ailleurs.
    /// </summary>
    public class xPort : IPort
    {
        public enum PortStatus
        {
            available,
            busy,
            absent,
        }

        readonly string _Chemin;
        // Hors Windows, un flux pour écrire et un pour lire : un même FileStream de mono relirait
        // ce qu'il vient d'écrire dans son tampon.
        FileStream _Flux, _FluxLecture;
        IAsyncResult _LectureEnCours;
        readonly byte[] _Octet = new byte[1];

        public xPort(string Chemin)
        {
            _Chemin = Chemin;
        }

        static bool IsWindows
        {
            get { return Path.DirectorySeparatorChar == '\\'; }
        }

        /// <summary>
        /// Hors Windows, le préfixe "\\.\" posé par l'écran de paramétrage devant un chemin absolu
        /// est retiré.
        /// </summary>
        static string CheminReel(string Chemin)
        {
            if (!IsWindows && Chemin.StartsWith(@"\\.\") && Chemin.Substring(4).StartsWith("/"))
                return Chemin.Substring(4);
            return Chemin;
        }

        const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, OPEN_EXISTING = 3;
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        static FileStream Ouvre(string Chemin, FileAccess Acces = FileAccess.ReadWrite)
        {
            string chemin = CheminReel(Chemin);
            if (IsWindows)
            {
                SafeFileHandle h = CreateFile(chemin, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (h.IsInvalid)
                    throw new IOException("Impossible d'ouvrir le port " + Chemin, Marshal.GetHRForLastWin32Error());
                return new FileStream(h, FileAccess.ReadWrite, 1, true);
            }
            return new FileStream(chemin, FileMode.Open, Acces, FileShare.ReadWrite, 1);
        }

        /// <summary>
        /// available : le port s'ouvre ; busy : il existe mais un autre le tient ; absent sinon.
        /// </summary>
        public static PortStatus IsPortAvailable(string Chemin)
        {
            try
            {
                using (Ouvre(Chemin)) { }
                return PortStatus.available;
            }
            catch (UnauthorizedAccessException)
            {
                return PortStatus.busy;
            }
            catch (IOException)
            {
                return File.Exists(CheminReel(Chemin)) ? PortStatus.busy : PortStatus.absent;
            }
        }

        public void Open()
        {
            if (_Flux == null)
            {
                _Flux = Ouvre(_Chemin, IsWindows ? FileAccess.ReadWrite : FileAccess.Write);
                _FluxLecture = IsWindows ? _Flux : Ouvre(_Chemin, FileAccess.Read);
            }
        }

        public void Close()
        {
            if (_Flux != null)
            {
                _Flux.Flush();
                _Flux.Dispose();
                _FluxLecture.Dispose();
                _Flux = null;
                _FluxLecture = null;
                _LectureEnCours = null;
            }
        }

        public bool IsOpen
        {
            get { return _Flux != null; }
        }

        public void Write(byte[] Donnees)
        {
            _Flux.Write(Donnees, 0, Donnees.Length);
            _Flux.Flush();
        }

        public void Write(string Donnees)
        {
            Write(PortOctets.ToBytes(Donnees));
        }

        /// <summary>
        /// Une lecture restée en attente après un délai dépassé est reprise à l'appel suivant.
        /// </summary>
        public int ReadByte(int TimeOut)
        {
            if (_LectureEnCours == null)
                _LectureEnCours = _FluxLecture.BeginRead(_Octet, 0, 1, null, null);
            if (!_LectureEnCours.AsyncWaitHandle.WaitOne(TimeOut))
                return -1;
            int n = _FluxLecture.EndRead(_LectureEnCours);
            _LectureEnCours = null;
            return n == 1 ? _Octet[0] : -1;
        }
    }
}
