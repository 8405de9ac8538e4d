// Stand-in : imprimante de caisse ESC/POS (stations ticket, bande caisse, facturette) avec son
// tiroir-caisse et, chaîné derrière elle (ESC = 2), l'afficheur client. Décode ce qui arrive
// (lignes de texte par station, coupes, impulsions tiroir, codes-barres) et répond aux demandes
// d'état (DLE EOT n, GS r n) comme une imprimante en ligne.
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs.Devices
{
    public class ImprimanteEscPos : Appareil
    {
        const int ESC = 0x1B, GS = 0x1D, DLE = 0x10, EOT = 0x04, LF = 0x0A, FF = 0x0C, CR = 0x0D;

        readonly object _Verrou = new object();
        readonly List<string> _Lignes = new List<string>();
        readonly List<string> _CodesBarres = new List<string>();
        readonly StringBuilder _Ligne = new StringBuilder();
        int _Coupes, _Impulsions;
        string _Station = "ticket";
        bool _VersAfficheur;

        /// <summary>Afficheur chaîné derrière l'imprimante (ESC = 2 / ESC = 1).</summary>
        public readonly AfficheurClient.Ecran Afficheur = new AfficheurClient.Ecran();

        public ImprimanteEscPos(string Chemin) : base(Chemin) { }

        /// <summary>Lignes imprimées, préfixées de la station ("ticket: ...", "bande: ...").</summary>
        public List<string> Lignes { get { lock (_Verrou) return new List<string>(_Lignes); } }
        public List<string> CodesBarres { get { lock (_Verrou) return new List<string>(_CodesBarres); } }
        public int Coupes { get { lock (_Verrou) return _Coupes; } }
        public int ImpulsionsTiroir { get { lock (_Verrou) return _Impulsions; } }
        public bool TiroirOuvert;

        static readonly Encoding _PC850 = Encoding.GetEncoding(850);

        void FinLigne()
        {
            lock (_Verrou)
                _Lignes.Add(_Station + ": " + _Ligne.ToString());
            _Ligne.Clear();
        }

        void Caractere(int b)
        {
            // Each character byte is decoded with code page 850, except 0xD5, which becomes the
            // euro sign; the table a real printer switches to with ESC t n is ignored here,
            // because that argument is only skipped.
            _Ligne.Append(b == 0xD5 ? '€' : _PC850.GetString(new byte[] { (byte)b })[0]);
        }

        void Saute(int n)
        {
            for (int i = 0; i < n; i++) Lit();
        }

        protected override void Traite()
        {
            while (true)
            {
                int b = Lit();
                if (b < 0) return;
                if (_VersAfficheur && b != ESC)
                {
                    Afficheur.Octet(b);
                    continue;
                }
                switch (b)
                {
                    case LF: FinLigne(); break;
                    case CR: break;
                    case FF: if (_Ligne.Length > 0) FinLigne(); break;
                    case DLE: Dle(); break;
                    case ESC: Esc(); break;
                    case GS: Gs(); break;
                    default:
                        if (b >= 0x20) Caractere(b);
                        break;
                }
            }
        }

        void Dle()
        {
            if (Lit() != EOT) return;
            int n = Lit();
            // Etat en ligne ; bit 2 (n = 1) : broche 3 du tiroir, haute quand le tiroir est ouvert.
            Repond((byte)(n == 1 && TiroirOuvert ? 0x16 : 0x12));
        }

        void Esc()
        {
            int c = Lit();
            if (_VersAfficheur)
            {
                if (c == '=') { _VersAfficheur = Lit() == 2; return; }
                Afficheur.Octet(ESC);
                Afficheur.Octet(c);
                return;
            }
            switch (c)
            {
                case '@': _Ligne.Clear(); break;
                // A real printer applies these as print mode, alignment, spacing or paper feed,
                // and ESC J and ESC d also print the pending line; here each only loses its one
                // argument byte, so text stays buffered until LF, FF or GS V.
                case '!': case 'a': case 't': case 'T': case '3': case 'J': case 'd': case 'M': case 'E': Lit(); break;
                case '2': case 'L': case 'S': break;
                case '=': _VersAfficheur = Lit() == 2; break;
                case 'c':
                    int f = Lit(), n = Lit();
                    if (f == '0') _Station = (n & 4) != 0 ? "facturette" : (n & 2) != 0 ? "ticket" : "bande";
                    break;
                case 'p':
                    Saute(3);
                    lock (_Verrou) _Impulsions++;
                    TiroirOuvert = true;
                    break;
                case 'W': Saute(8); break;
                case '$': Saute(2); break;
                case '*':
                    Lit();
                    int nl = Lit(), nh = Lit();
                    Saute(nl + nh * 256);
                    break;
            }
        }

        void Gs()
        {
            int c = Lit();
            switch (c)
            {
                case 'V':
                    int m = Lit();
                    if (m == 65 || m == 66) Lit();
                    if (_Ligne.Length > 0) FinLigne();
                    lock (_Verrou) _Coupes++;
                    break;
                case 'k':
                    int type = Lit();
                    StringBuilder code = new StringBuilder();
                    if (type <= 6)
                        for (int x = Lit(); x > 0; x = Lit()) code.Append((char)x);
                    else
                        for (int k = Lit(); k > 0; k--) code.Append((char)Lit());
                    lock (_Verrou) _CodesBarres.Add(code.ToString());
                    break;
                case 'r':
                    int n = Lit();
                    Repond((byte)(n == 2 && TiroirOuvert ? 0x01 : 0x00));
                    break;
                case 'H': case 'h': case 'w': case 'f': case '!': Lit(); break;
                case '$': Saute(2); break;
            }
        }
    }
}
