/*
 * Pages through an array of text lines on the two-line display, one line per step. Init stores the
 * lines, the hold time and the paging mode, then resets the counters. Run is then called
 * repeatedly with the same AfficheurEpson. It redraws only when the hold counter is back at zero
 * and advances a line once enough Delay steps have passed.
 */
using TemplateObjet.API;


namespace ImpressionDirect.Afficheur
{
    public class AfficheurScroll
    {
        #region Variables
        private int _CptScroll;
        private string[] _Lignes;
        private Parametrage.Controls.Afficheur.TypeGestionLigne _TypeGestionLigne;
        private int _Defilement;
        private int _CptDefilement;
        #endregion

        #region Méthodes

        public void ReInit()
        {
            _CptScroll = 0;
            _CptDefilement = 0;
        }


        public void Run(AfficheurEpson AfficheurEpson)
        {
            if (_CptDefilement == 0)
            {
                if (_TypeGestionLigne == Parametrage.Controls.Afficheur.TypeGestionLigne.NPremiereLigne)
                {
                    AfficheurEpson.TextLigne1(FormatString.PadRight(AfficheurUneLigne.Balise(_Lignes[_CptScroll]), AfficheurEpson.TailleX));
                    if ((_CptScroll + 1) < _Lignes.Length)
                        AfficheurEpson.TextLigne2(FormatString.PadRight(AfficheurUneLigne.Balise(_Lignes[_CptScroll + 1]), AfficheurEpson.TailleX));
                    else
                        AfficheurEpson.TextLigne2(" ".PadRight(AfficheurEpson.TailleX));

                }
                else if (_TypeGestionLigne == Parametrage.Controls.Afficheur.TypeGestionLigne.NDerniereLigne)
                {
                    AfficheurEpson.TextLigne1(FormatString.PadRight(AfficheurUneLigne.Balise(_Lignes[_Lignes.Length - _CptScroll - 1]), AfficheurEpson.TailleX));
                    if ((_Lignes.Length - _CptScroll) < _Lignes.Length)
                        AfficheurEpson.TextLigne2(FormatString.PadRight(AfficheurUneLigne.Balise(_Lignes[_Lignes.Length - _CptScroll]), AfficheurEpson.TailleX));
                    else
                        AfficheurEpson.TextLigne2(" ".PadRight(AfficheurEpson.TailleX));
                }
            }

            _CptDefilement -= AfficheurUneLigne.Delay;
            // Example with Delay 100 and _Defilement 300: the first call draws, then the counter
            // goes to -100, -200 and -300. At -300 the test -400 < -300 holds, so each page stays
            // for three calls.
            if ((_CptDefilement - AfficheurUneLigne.Delay) < -_Defilement)
            {
                _CptDefilement = 0;
                _CptScroll++;

                if (_CptScroll >= _Lignes.Length)
                    _CptScroll = 0;
            }
        }

        /// <summary>
        /// Lines must hold at least one entry, because Run indexes it directly.
        /// </summary>
        public void Init(string[] Lignes, int Defilement, Parametrage.Controls.Afficheur.TypeGestionLigne TypeGestionLigne)
        {
            _Lignes = Lignes;
            _TypeGestionLigne = TypeGestionLigne;
            _Defilement = Defilement;
            ReInit();
        }
        #endregion
    }
}
