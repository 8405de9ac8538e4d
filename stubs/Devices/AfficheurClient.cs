// Stand-in : afficheur client 2 x 20 caractères (jeu de commandes Epson : ESC @, ESC Q A / ESC Q B
// texte CR pour la ligne haute / basse, US C n pour le curseur), page de caractères PC858. Garde
// les deux lignes visibles et l'historique de ce qui a été montré.
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs.Devices
{
    public class AfficheurClient : Appareil
    {
        public readonly Ecran Affichage = new Ecran();

        public AfficheurClient(string Chemin) : base(Chemin) { }

        protected override void Traite()
        {
            for (int b = Lit(); b >= 0; b = Lit())
                Affichage.Octet(b);
        }

        /// <summary>Décodage des commandes de l'afficheur, aussi utilisé derrière l'imprimante.</summary>
        public class Ecran
        {
            const int ESC = 0x1B, US = 0x1F, CR = 0x0D;
            static readonly Encoding _PC850 = Encoding.GetEncoding(850);
            readonly object _Verrou = new object();
            readonly string[] _Lignes = { "", "" };
            readonly List<string> _Historique = new List<string>();
            readonly Queue<int> _Commande = new Queue<int>();
            StringBuilder _Texte;
            int _LigneTexte;

            public string Ligne1 { get { lock (_Verrou) return _Lignes[0]; } }
            public string Ligne2 { get { lock (_Verrou) return _Lignes[1]; } }
            /// <summary>Chaque ligne posée, "1:texte" ou "2:texte".</summary>
            public List<string> Historique { get { lock (_Verrou) return new List<string>(_Historique); } }

            public void Octet(int b)
            {
                if (_Texte != null)
                {
                    if (b == CR)
                    {
                        string t = _Texte.ToString();
                        t = t.Length > 20 ? t.Substring(0, 20) : t;
                        lock (_Verrou)
                        {
                            _Lignes[_LigneTexte] = t;
                            _Historique.Add((_LigneTexte + 1) + ":" + t);
                        }
                        _Texte = null;
                    }
                    else
                        _Texte.Append(b == 0xD5 ? '€' : _PC850.GetString(new byte[] { (byte)b })[0]);
                    return;
                }
                if (_Commande.Count == 0 && b != ESC && b != US)
                    return;
                _Commande.Enqueue(b);
                int[] c = _Commande.ToArray();
                if (c.Length < 2) return;
                if (c[0] == ESC && c[1] == '@')
                {
                    lock (_Verrou) { _Lignes[0] = ""; _Lignes[1] = ""; }
                    _Commande.Clear();
                }
                else if (c[0] == ESC && c[1] == 'Q')
                {
                    if (c.Length < 3) return;
                    _LigneTexte = c[2] == 'B' ? 1 : 0;
                    _Texte = new StringBuilder();
                    _Commande.Clear();
                }
                else if (c[0] == US && c[1] == 'C' || c[0] == ESC && c[1] == '=')
                {
                    if (c.Length < 3) return;
                    _Commande.Clear();
                }
                else
                    _Commande.Clear();
            }
        }
    }
}
