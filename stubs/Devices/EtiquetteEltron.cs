// Stand-in : imprimante d'étiquettes Eltron (langage EPL2, une commande par ligne). "N" vide la
// mémoire d'image, "P n" imprime n fois l'étiquette composée ; chaque étiquette imprimée est
// gardée avec ses commandes (textes A..., codes-barres B...).
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs.Devices
{
    public class EtiquetteEltron : Appareil
    {
        readonly List<List<string>> _Etiquettes = new List<List<string>>();
        List<string> _Image = new List<string>();

        public EtiquetteEltron(string Chemin) : base(Chemin) { }

        public List<List<string>> Etiquettes { get { lock (_Etiquettes) return new List<List<string>>(_Etiquettes); } }

        protected override void Traite()
        {
            StringBuilder ligne = new StringBuilder();
            for (int b = Lit(); b >= 0; b = Lit())
            {
                if (b == '\r') continue;
                if (b != '\n') { ligne.Append((char)b); continue; }
                string c = ligne.ToString();
                ligne.Clear();
                if (c == "N")
                    _Image = new List<string>();
                else if (c.StartsWith("P"))
                {
                    int n;
                    if (!int.TryParse(c.Substring(1).Split(',')[0], out n)) n = 1;
                    lock (_Etiquettes)
                        for (int i = 0; i < n; i++) _Etiquettes.Add(new List<string>(_Image));
                }
                else if (c.Length > 0)
                    _Image.Add(c);
            }
        }
    }
}
