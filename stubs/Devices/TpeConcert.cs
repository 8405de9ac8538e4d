// Stand-in : terminal de paiement parlant le protocole caisse "Concert". Prend la demande de la
// caisse (ENQ/ACK, STX message ETX LRC, ACK ou NAK, EOT), décide comme la banque (montant au plus
// Plafond : accepté, au-delà : refusé) puis rend sa réponse par le même échange, dans l'autre sens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Stubs.Devices
{
    public class TpeConcert : Appareil
    {
        const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, NAK = 0x15;

        /// <summary>Montant au-delà duquel la transaction est refusée.</summary>
        public decimal Plafond = 1000m;
        /// <summary>Nombre de NAK à opposer aux premières trames reçues (essai de réémission).</summary>
        public int NakAEnvoyer;
        readonly List<string> _Demandes = new List<string>();

        public List<string> Demandes { get { lock (_Demandes) return new List<string>(_Demandes); } }

        public TpeConcert(string Chemin) : base(Chemin) { }

        static byte Lrc(string Message)
        {
            byte l = ETX;
            foreach (char c in Message) l ^= (byte)c;
            return l;
        }

        string LitTrame()
        {
            StringBuilder s = new StringBuilder();
            for (int b = Lit(2000); b != ETX; b = Lit(2000))
            {
                if (b < 0) return null;
                s.Append((char)b);
            }
            int lrc = Lit(2000);
            string m = s.ToString();
            if (lrc != Lrc(m) || NakAEnvoyer > 0)
            {
                if (NakAEnvoyer > 0) NakAEnvoyer--;
                Repond(NAK);
                return null;
            }
            Repond(ACK);
            return m;
        }

        protected override void Traite()
        {
            while (true)
            {
                int b = Lit();
                if (b < 0) return;
                if (b != ENQ) continue;
                Repond(ACK);
                string demande = null;
                for (int essai = 0; essai < 3 && demande == null; essai++)
                {
                    int d;
                    while ((d = Lit(2000)) >= 0 && d != STX) { }
                    if (d < 0) break;
                    demande = LitTrame();
                }
                if (demande == null) continue;
                while ((b = Lit(2000)) >= 0 && b != EOT) { }
                lock (_Demandes) _Demandes.Add(demande);
                Thread.Sleep(100);
                Envoie(Reponse(demande));
            }
        }

        /// <summary>
        /// Demande : caisse(2) montant(8) Ind(1) Mode(1) Type(1) devise(3) privé(10) délais(8).
        /// </summary>
        string Reponse(string Demande)
        {
            if (Demande.Length < 26) return "00" + "7" + "00000000" + "1" + "978" + "".PadRight(10);
            long centimes = long.Parse(Demande.Substring(2, 8), CultureInfo.InvariantCulture);
            bool accepte = centimes <= (long)(Plafond * 100);
            StringBuilder r = new StringBuilder();
            r.Append(Demande.Substring(0, 2)).Append(accepte ? '0' : '7').Append(Demande.Substring(2, 8)).Append(Demande[11]);
            if (Demande[10] == '1')
                r.Append((accepte ? "497010XXXXXX0001 AUT 123456" : "497010XXXXXX0001 REFUS").PadRight(55));
            r.Append(Demande.Substring(13, 3)).Append(Demande.Substring(16, 10));
            return r.ToString();
        }

        void Envoie(string Message)
        {
            for (int essai = 0; essai < 3; essai++)
            {
                Repond(ENQ);
                if (Lit(2000) == ACK) break;
            }
            byte[] t = new byte[Message.Length + 3];
            t[0] = STX;
            Encoding.ASCII.GetBytes(Message, 0, Message.Length, t, 1);
            t[t.Length - 2] = ETX;
            t[t.Length - 1] = Lrc(Message);
            for (int essai = 0; essai < 3; essai++)
            {
                Repond(t);
                if (Lit(2000) == ACK) break;
            }
            Repond(EOT);
        }
    }
}
