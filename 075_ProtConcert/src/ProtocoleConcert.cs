using System;
using System.Globalization;
using System.Text;
using Port;

namespace ProtConcert
{
    /// <summary>
    /// Protocole caisse - TPE "Concert" : messages encadrés STX ... ETX suivis du LRC (ou exclusif
    /// des octets après STX jusqu'à ETX compris), chaque sens ouvert par ENQ/ACK et fermé par EOT ;
    /// NAK demande la réémission (3 essais).
    /// Demande (34 caractères) : caisse(2) montant en centimes(8) Ind(1) Mode(1) Type(1) devise(3)
    /// privé(10) délai "A010" autorisation "B010".
    /// Réponse : caisse(2) Stat(1) montant(8) Mode(1) [Rep(55)] devise(3) privé(10).
    /// </summary>
    public class ProtocoleConcert
    {
        public const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, NAK = 0x15;
        const int Essais = 3;

        readonly IPort _Port;
        /// <summary>Attente d'un octet de contrôle (ms).</summary>
        public int DelaiControle = 2000;
        /// <summary>Attente de la réponse du TPE pendant que le client paie (ms).</summary>
        public int DelaiReponse = 120000;

        public ProtocoleConcert(IPort Port)
        {
            _Port = Port;
        }

        public static byte Lrc(byte[] Trame, int Debut, int Fin)
        {
            byte lrc = 0;
            for (int i = Debut; i <= Fin; i++)
                lrc ^= Trame[i];
            return lrc;
        }

        public static byte[] Trame(string Message)
        {
            byte[] t = new byte[Message.Length + 3];
            t[0] = STX;
            Encoding.ASCII.GetBytes(Message, 0, Message.Length, t, 1);
            t[t.Length - 2] = ETX;
            t[t.Length - 1] = Lrc(t, 1, t.Length - 2);
            return t;
        }

        /// <summary>
        /// Montant négatif : remboursement (Type '1') de sa valeur absolue ; sinon débit ('0').
        /// </summary>
        public static string Demande(int Caisse, decimal Montant, string Mode, string CodeMonnaie, string Prive = "")
        {
            long centimes = (long)Math.Round(Math.Abs(Montant) * 100, MidpointRounding.AwayFromZero);
            return string.Format(CultureInfo.InvariantCulture, "{0:00}{1:00000000}1{2}{3}{4}{5}A010B010",
                Math.Abs(Caisse) % 100, centimes, string.IsNullOrEmpty(Mode) ? "1" : Mode.Substring(0, 1),
                Montant < 0 ? "1" : "0", (CodeMonnaie ?? "978").PadLeft(3, '0'), (Prive ?? "").PadRight(10).Substring(0, 10));
        }

        /// <summary>
        /// Lit la réponse du TPE ; une réponse trop courte donne ErreurCom.
        /// </summary>
        public static EventArgsTPE LitReponse(string Reponse)
        {
            if (Reponse == null || Reponse.Length < 25)
                return new EventArgsTPE(StatTpe.ErreurCom) { Message = "Réponse du TPE illisible" };
            bool acceptee = Reponse[2] == '0';
            bool abregee = Reponse.Length < 80;
            EventArgsTPE e = new EventArgsTPE(acceptee ? (abregee ? StatTpe.DatAb : StatTpe.Exec) : StatTpe.REFUSE);
            long centimes;
            if (long.TryParse(Reponse.Substring(3, 8), NumberStyles.None, CultureInfo.InvariantCulture, out centimes))
                e.Montant = centimes / 100m;
            if (!abregee)
                e.Reponse = Reponse.Substring(12, 55).TrimEnd();
            e.Message = acceptee ? "Transaction acceptée" : "Transaction refusée";
            return e;
        }

        /// <summary>
        /// Envoie la demande puis attend la réponse du TPE.
        /// </summary>
        public EventArgsTPE Transaction(int Caisse, decimal Montant, string Mode, string CodeMonnaie, string Prive = "")
        {
            _Port.Open();
            try
            {
                if (!Envoi(Demande(Caisse, Montant, Mode, CodeMonnaie, Prive)))
                    return new EventArgsTPE(StatTpe.Abandon) { Message = "Le TPE ne répond pas" };
                return LitReponse(Reception(DelaiReponse));
            }
            finally
            {
                _Port.Close();
            }
        }

        int Attend(int Delai, params byte[] Attendus)
        {
            DateTime fin = DateTime.Now.AddMilliseconds(Delai);
            while (DateTime.Now < fin)
            {
                int b = _Port.ReadByte(Math.Max(1, (int)(fin - DateTime.Now).TotalMilliseconds));
                if (b >= 0 && Array.IndexOf(Attendus, (byte)b) >= 0)
                    return b;
            }
            return -1;
        }

        /// <summary>
        /// ENQ / ACK, trame / ACK (NAK : réémission), EOT. Faux si le TPE ne prend pas la demande.
        /// </summary>
        public bool Envoi(string Message)
        {
            bool pret = false;
            for (int i = 0; i < Essais && !pret; i++)
            {
                _Port.Write(new byte[] { ENQ });
                pret = Attend(DelaiControle, ACK) == ACK;
            }
            if (!pret)
                return false;
            byte[] trame = Trame(Message);
            for (int i = 0; i < Essais; i++)
            {
                _Port.Write(trame);
                int r = Attend(DelaiControle, ACK, NAK);
                if (r == ACK)
                {
                    _Port.Write(new byte[] { EOT });
                    return true;
                }
            }
            _Port.Write(new byte[] { EOT });
            return false;
        }

        /// <summary>
        /// Attend l'ENQ du TPE, reçoit sa trame (NAK si le LRC est faux), attend l'EOT. Null si rien
        /// de valable n'arrive.
        /// </summary>
        public string Reception(int Delai)
        {
            if (Attend(Delai, ENQ) != ENQ)
                return null;
            _Port.Write(new byte[] { ACK });
            for (int i = 0; i < Essais; i++)
            {
                if (Attend(DelaiControle, STX) != STX)
                    return null;
                StringBuilder s = new StringBuilder();
                byte lrc = 0;
                int b;
                while ((b = _Port.ReadByte(DelaiControle)) >= 0 && b != ETX)
                {
                    s.Append((char)b);
                    lrc ^= (byte)b;
                }
                if (b < 0)
                    return null;
                lrc ^= ETX;
                int recu = _Port.ReadByte(DelaiControle);
                if (recu == lrc)
                {
                    _Port.Write(new byte[] { ACK });
                    Attend(DelaiControle, EOT);
                    return s.ToString();
                }
                _Port.Write(new byte[] { NAK });
            }
            return null;
        }
    }
}
