using System.Collections.Generic;
using System.Text;

namespace Ventes.HtmlFormat
{
    /// <summary>
    /// Petit générateur HTML du panneau d'information de la vente : chaque appel ajoute exactement
    /// une entrée au corps (Body), ce sur quoi les générateurs comptent pour retoucher une ligne.
    /// Les identifiants sont écrits en minuscules, comme les sélecteurs des AddCSS.
    /// </summary>
    public class MiniHtmlWriter
    {
        public string Titre = "";
        public readonly List<string> CSS = new List<string>();
        public readonly List<string> Body = new List<string>();

        public void AddBody(string Texte) { Body.Add(Texte); }

        public void Table() { Body.Add("<table>"); }
        public void TableFin() { Body.Add("</table>"); }
        public void Tr() { Body.Add("<tr>"); }
        public void TrFin() { Body.Add("</tr>"); }
        public void Th() { Body.Add("<th>"); }
        public void Th(string Id) { Body.Add(Balise("th", "id", Id, 0)); }
        public void Th(string Id, int ColSpan) { Body.Add(Balise("th", "id", Id, ColSpan)); }
        public void ThClass(string Classe) { Body.Add(Balise("th", "class", Classe, 0)); }
        public void ThFin() { Body.Add("</th>"); }
        public void Td() { Body.Add("<td>"); }
        public void Td(string Id) { Body.Add(Balise("td", "id", Id, 0)); }
        public void Td(string Id, int ColSpan) { Body.Add(Balise("td", "id", Id, ColSpan)); }
        public void TdClass(string Classe) { Body.Add(Balise("td", "class", Classe, 0)); }
        public void TdFin() { Body.Add("</td>"); }

        private static string Balise(string Nom, string Attribut, string Valeur, int ColSpan)
        {
            return string.Format("<{0} {1}=\"{2}\"{3}>", Nom, Attribut, Valeur.ToLower(), ColSpan > 1 ? " colspan=\"" + ColSpan + "\"" : "");
        }

        /// <summary>
        /// Le corps seul, à ajouter au corps d'un autre générateur.
        /// </summary>
        public List<string> GenerationBody() { return new List<string>(Body); }

        /// <summary>
        /// La page complète : titre, styles de CSS puis le corps.
        /// </summary>
        public string GenerationHtml()
        {
            StringBuilder Html = new StringBuilder();
            Html.Append("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
            Html.Append("<title>").Append(System.Net.WebUtility.HtmlEncode(Titre)).Append("</title>");
            Html.Append("<style type=\"text/css\">");
            foreach (string Regle in CSS) Html.Append(Regle).Append('\n');
            Html.Append("</style></head><body>");
            foreach (string Ligne in Body) Html.Append(Ligne).Append('\n');
            Html.Append("</body></html>");
            return Html.ToString();
        }
    }
}
