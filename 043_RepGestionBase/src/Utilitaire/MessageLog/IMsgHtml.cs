using System;
using System.Collections.Generic;
using TemplateObjet.ParamsControl;

namespace RepGestionBase.Utilitaire.MessageLog
{
    /// <summary>
    /// Message de journal affichable en HTML et exportable en CSV.
    /// </summary>
    public interface IMsgHtml
    {
        string ToStringForHtml(IParamsValues UserParam);
    }
}
