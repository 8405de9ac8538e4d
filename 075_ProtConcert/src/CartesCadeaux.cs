using System;
using System.IO;
using Port;

namespace ProtConcertTPE
{
    /// <summary>
    /// Lecteur de cartes cadeaux à puce branché sur la ligne du TPE : la caisse demande la carte
    /// présente par le message "8000" (échange Concert : ENQ/ACK, STX ... ETX LRC, EOT), le lecteur
    /// répond "8000" suivi du numéro de la carte.
    /// </summary>
    public class CartesCadeaux
    {
        const string Format8000 = "8000";
        TextWriter _Traces = TextWriter.Null;
        /// <summary>Attente de la carte (ms).</summary>
        public int Delai = 30000;

        public void SetTraces(TextWriter Traces)
        {
            _Traces = Traces ?? TextWriter.Null;
        }

        /// <summary>
        /// Numéro de la carte lue ; null si le lecteur ne répond pas ou répond autre chose. Un port
        /// série est ouvert à Vitesse.
        /// </summary>
        public string NoCarteFormat8000(TOptionPort TpePort, int Vitesse)
        {
            TOptionSerie serie = TpePort as TOptionSerie;
            IPort port = serie != null
                ? new RS232(serie.NomPort, Vitesse, serie.Parite, serie.BitsDonnees, serie.BitsStop, serie.Controle)
                : TpePort.CreatePort();
            ProtConcert.ProtocoleConcert protocole = new ProtConcert.ProtocoleConcert(port);
            port.Open();
            try
            {
                _Traces.WriteLine("> " + Format8000);
                if (!protocole.Envoi(Format8000))
                {
                    _Traces.WriteLine("lecteur absent");
                    return null;
                }
                string reponse = protocole.Reception(Delai);
                _Traces.WriteLine("< " + (reponse ?? "(rien)"));
                if (reponse == null || !reponse.StartsWith(Format8000))
                    return null;
                return reponse.Substring(Format8000.Length);
            }
            finally
            {
                port.Close();
            }
        }
    }
}
