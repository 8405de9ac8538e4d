using System.Collections.Generic;
using VReport.Utilitaires;

namespace VReport.Formaters
{
    /// <summary>
    /// Résultat d'une édition, prêt à être rendu : il se met en pages à la demande.
    /// </summary>
    public interface IPrintableFormater
    {
        XMargins Margins { get; set; }
        void SetReportOption(string Option, int Value);
        int GetReportOption(string Option);
        List<FormatedPage> GetPages();
    }
}
