using System;
using Port;

namespace ImpressionDirect.Tiroir
{
    /// <summary>
    /// Ouverture du tiroir-caisse branché sur l'imprimante : impulsion ESC p sur la broche 2.
    /// </summary>
    public class TiroirEpson : CodePos, IEditPort
    {
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            if (!IsPort())
                throw new logger.UEG_Exception(150994989, LoadResources.LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            Open();
            try
            {
                Command(CodePos.OuvreTiroir);
            }
            finally
            {
                Close();
            }
        }
    }
}
