using Port;

namespace ImpressionDirect
{
    public partial class ParamIDirect
    {
        public partial class Options
        {
            // Ports du poste ; TOptionPort de base : rien n'est imprimé tant qu'un port n'est pas
            // choisi.
            public TOptionPort PortTicket = new TOptionPort();
            public TOptionPort PortBand = new TOptionPort();
            public TOptionPort PortCheque = new TOptionPort();
            public TOptionPort PortTiroir = new TOptionPort();
            public TOptionPort PortAfficheur = new TOptionPort();
        }
    }
}
