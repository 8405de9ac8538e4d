/*
 * Prints a defective-article slip on the ticket station. It shows a large title, the current date
 * and time, the message wrapped to the font B width, the article code in plain text and optionally
 * as a barcode, then blank lines and a cut.
 */
using System;
using Port;
using LoadResources;

namespace ImpressionDirect.Edition
{
    /// <summary>
    /// Fiche d'article défectueux sur l'imprimante ticket : le message saisi et le code de
    /// l'article, en clair et en code-barres, puis la coupe.
    /// </summary>
    public class EMessageDefectueux : CodePos, IEditPort
    {
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            string message = (string)donnees[0];
            string code = (string)donnees[1];
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            // Open takes the shared display lock, and Close in the finally block releases it
            // together with the port.
            Open();
            try
            {
                Command(CodePos.InitPrint);
                CommandCodePage();
                Command(CodePos.SelectTicket);
                Command(CodePos.Centrer);
                Command(CodePos.FontAGrasX2Y2);
                WriteLn(LoadPack.Translate("ARTICLE DEFECTUEUX"));
                Command(CodePos.FontANormal);
                Command(CodePos.SautLigne);
                // "g" means the current culture's short date plus short time.
                WriteLn(string.Format("{0:g}", DateTime.Now));
                Command(CodePos.FontBNormal);
                // WriteLn cuts every LargeurTicket.PoliceB characters, even in the middle of a
                // word.
                WriteLn(message, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB);
                Command(CodePos.SautLigne);
                // The code block is skipped when the code is empty or null. PrintCodeBarre uses
                // EAN-13 for up to 13 digits and CODE39 otherwise.
                if (!string.IsNullOrEmpty(code))
                {
                    WriteLn(code);
                    if (ParamIDirect.OptionIDirect.InformationEpson.SupportCodeBarre)
                        PrintCodeBarre(code);
                }
                // SautFin line feeds advance the paper before CutTicket.
                for (int i = 0; i < ParamIDirect.OptionIDirect.InformationEpson.SautFin; i++)
                    Command(CodePos.SautLigne);
                CutTicket();
            }
            finally
            {
                Close();
            }
        }
    }
}
