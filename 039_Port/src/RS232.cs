using System;
using System.IO.Ports;

namespace Port
{
    /// <summary>
    /// Port série (COMn, /dev/ttySn, pseudo-terminal...) ouvert par System.IO.Ports.
    /// </summary>
    public class RS232 : IPort
    {
        public SerialPort SerialPort;

        public RS232(string NomPort, int Vitesse, Parity Parite, int BitsDonnees, StopBits BitsStop, Handshake Controle)
        {
            SerialPort = new SerialPort(NomPort, Vitesse, Parite, BitsDonnees, BitsStop);
            SerialPort.Handshake = Controle;
            // Les imprimantes et afficheurs attendent des octets bruts : pas de transcodage.
            SerialPort.Encoding = System.Text.Encoding.GetEncoding(28591);
            SerialPort.WriteTimeout = 5000;
        }

        public void Open()
        {
            if (!SerialPort.IsOpen)
                SerialPort.Open();
        }

        public void Close()
        {
            if (SerialPort.IsOpen)
            {
                // Les octets écrits partent avant la fermeture (au plus le délai d'écriture).
                DateTime fin = DateTime.Now.AddMilliseconds(SerialPort.WriteTimeout);
                while (SerialPort.BytesToWrite > 0 && DateTime.Now < fin)
                    System.Threading.Thread.Sleep(5);
                SerialPort.Close();
            }
        }

        public bool IsOpen
        {
            get { return SerialPort.IsOpen; }
        }

        public void Write(byte[] Donnees)
        {
            SerialPort.Write(Donnees, 0, Donnees.Length);
        }

        public void Write(string Donnees)
        {
            Write(PortOctets.ToBytes(Donnees));
        }

        public int ReadByte(int TimeOut)
        {
            SerialPort.ReadTimeout = TimeOut;
            try
            {
                return SerialPort.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }
    }

    internal static class PortOctets
    {
        /// <summary>
        /// Un caractère donne un octet : les chaînes déjà converties dans la page de code de
        /// l'appareil passent telles quelles.
        /// </summary>
        internal static byte[] ToBytes(string Donnees)
        {
            byte[] b = new byte[Donnees.Length];
            for (int i = 0; i < Donnees.Length; i++)
                b[i] = checked((byte)Donnees[i]);
            return b;
        }
    }
}
