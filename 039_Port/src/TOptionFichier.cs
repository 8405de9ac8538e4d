using System;
using LoadResources;

namespace Port
{
    /// <summary>
    /// Périphérique ouvert comme un fichier : "\\.\LPT1", /dev/usb/lp0, /dev/ttyS0, pseudo-terminal.
    /// </summary>
    [Serializable]
    public class TOptionFichier : TOptionPort
    {
        public string Chemin = "";

        public TOptionFichier()
        {
            TypeDePort = Port.TypeDePort.Fichier;
        }

        public override IPort CreatePort()
        {
            return new OpenPort.xPort(Chemin);
        }

        public override bool IsParametrage
        {
            get { return Chemin != ""; }
        }

        public override string ParamToString()
        {
            return LoadPack.StringFormat("Périphérique {0}", Chemin);
        }

        public override TypePortParam TypePortParam
        {
            get { return TypePortParam.Fichier; }
        }
    }
}
