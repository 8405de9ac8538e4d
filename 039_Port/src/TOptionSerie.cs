using System;
using System.IO.Ports;
using LoadResources;

namespace Port
{
    /// <summary>
    /// Périphérique sur un port série (COMn) : imprimante, afficheur, TPE, compteur.
    /// </summary>
    [Serializable]
    public class TOptionSerie : TOptionPort
    {
        public string NomPort = "COM1";
        public int Vitesse = 9600;
        public Parity Parite = Parity.None;
        public int BitsDonnees = 8;
        public StopBits BitsStop = StopBits.One;
        public Handshake Controle = Handshake.None;

        public TOptionSerie()
        {
            TypeDePort = Port.TypeDePort.Serie;
        }

        public override IPort CreatePort()
        {
            return new RS232(NomPort, Vitesse, Parite, BitsDonnees, BitsStop, Controle);
        }

        public override bool IsParametrage
        {
            get { return true; }
        }

        public override string ParamToString()
        {
            return LoadPack.StringFormat("Port série {0} {1} bauds", NomPort, Vitesse);
        }

        public override TypePortParam TypePortParam
        {
            get { return TypePortParam.Serie; }
        }
    }
}
