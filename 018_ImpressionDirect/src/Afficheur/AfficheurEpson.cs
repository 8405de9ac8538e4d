using Port;
using TemplateObjet.API;


namespace ImpressionDirect.Afficheur
{
    public class AfficheurEpson : CodePos
    {
        /// <summary>
        /// Display width in characters. Callers such as AfficheurScroll pad each line to this
        /// width.
        /// </summary>
        public static int TailleX = 20;

        #region Constructeur
        public AfficheurEpson(IPort Port)
            : base(Port)
        {
        }
        #endregion

        public void SurAfficheur()
        {
            if (ParamIDirect.OptionIDirect.AvecPRN == true)
                Command(CodePos.Afficheur);
        }
        public void RetourImprimante()
        {
            if (ParamIDirect.OptionIDirect.AvecPRN == true)
                Command(CodePos.Imprimante);
        }
        // Initialisation de l'afficheur
        public void InitAfficheur()
        {
            Command(CodePos.InitPrint);
            CursorOff();
        }

        public void Text(string Text)
        {
            Write(Text);
        }

        public bool IsOpen()
        {
            return PortImpression.IsOpen;
        }

        public void CursorOff()
        {
            Command(CodePos.CurOff);
        }

        public void TextLigne1(string Text)
        {


            // The lock stops another thread's switch, write and switch-back sequence from
            // interleaving with this one, which could leave output routed to the wrong device.
            lock (GestionAfficheur.Monitor)
            {
                SurAfficheur();
                try
                {
                    Command(CodePos.WLigne1);
                    Write(Text);
                    Write(13);
                }
                finally
                {
                    RetourImprimante();
                }
            }
        }

        public void TextLigne2(string Text)
        {

            lock (GestionAfficheur.Monitor)
            {
                SurAfficheur();
                try
                {
                    Command(CodePos.WLigne2);
                    Write(Text);
                    Write(13);
                }
                finally
                {
                    RetourImprimante();
                }
            }

        }
    }
}
