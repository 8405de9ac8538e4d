/*
 * Builds a one-row HTML table for a debit code: a header cell whose label says whether the debit
 * is shown or pending, and a data cell holding the code formatted with the current user's
 * parameters.
 */
using System.Collections.Generic;
using RepCommon;
using TemplateObjet;
using System.ComponentModel;

namespace Ventes.HtmlFormat
{
    class HTMLCodeDebit
    {
        //........................................ ListeDescription ...........................................
		private enum eCodeDebit
        {
		    [Description("Débit actuellement affiché")]
		    CodeDebit,
		    [Description("Débit en attente")]
            EnAttente,
        }
        //........................................ Generation .................................................
        public List<string> Generation(long CodeDebit,bool EnAttente)
        {
            MiniHtmlWriter oHtml = new MiniHtmlWriter();
            oHtml.Table();
            oHtml.Tr();
            // The header argument is always "th_CodeDebit"; only the label text below depends on
            // EnAttente.
            oHtml.Th("th_" + eCodeDebit.CodeDebit);
            // Labels come from the Description attributes of eCodeDebit.
            if (EnAttente)
            {
                oHtml.AddBody(EnumDescription.ReturnDescription(eCodeDebit.EnAttente));
            }
            else 
            {
                oHtml.AddBody(EnumDescription.ReturnDescription(eCodeDebit.CodeDebit));
            }
            oHtml.ThFin();
            oHtml.Td(eCodeDebit.CodeDebit.ToString());
            oHtml.AddBody(ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, CodeDebit));
            oHtml.TdFin();
            oHtml.TrFin();
            // Each opening call is closed in reverse order: cell, row, then table.
            oHtml.TableFin();

            return oHtml.GenerationBody(); 
        }
    }
}
