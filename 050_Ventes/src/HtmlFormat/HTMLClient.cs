/*
 * Renders the sale's customer as a table of labelled rows: name with an anchor, identifier and
 * phones. Both public Generation overloads extract the same five fields and hand them to one
 * private builder. The builder skips the identifier and phone rows when they are empty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using GestionBase.ClassWrite;
using torbeZo;
using TemplateObjet;

namespace Ventes.HtmlFormat
{
    /// <summary>
    /// Le client de la vente : identifiant, nom et prénom, téléphones (les lignes vides sont omises).
    /// L'ancre "client" permet d'y revenir depuis les alertes.
    /// </summary>
    class HTMLClient
    {
        /// <summary>
        /// Each member is one row type. Its Description is the header text, and its name gives the
        /// ids, lowercased by the writer, such as th_client and client, the latter matching the
        /// #client rule.
        /// </summary>
        private enum eClient
        {
            [Description("Client")]
            Client,
            [Description("Identifiant")]
            Ident,
            [Description("Téléphone")]
            Tel,
        }

        public void AddCSS(List<string> CSS)
        {
            CSS.Add("#client {font-weight: bold;}");
        }

        public List<string> Generation(MetierCarteClient Carte)
        {
            // Nothing is shown when there is no card or the card has no member.
            if (Carte == null || !Carte.IsMembre()) return new List<string>();
            return Generation(Carte.GetMembreNom(), Carte.GetMembrePrenom(), Carte.GetMembreIdent(), Carte.GetMembreTel1(), Carte.GetMembreTel2());
        }

        [System.Obsolete]
        public List<string> Generation(LMembre Membre)
        {
            if (Membre == null) return new List<string>();
            return Generation(Membre.Nom, Membre.Prenom, Membre.Ident, Membre.Tel1, Membre.Tel2);
        }

        private List<string> Generation(string Nom, string Prenom, string Ident, string Tel1, string Tel2)
        {
            MiniHtmlWriter oHtml = new MiniHtmlWriter();
            oHtml.Table();
            // The anchor is written raw while the name is HTML-encoded. Null parts concatenate as
            // empty, and the trim drops the space when one part is missing, so a name "A" with no
            // first name gives "A".
            Ligne(oHtml, eClient.Client, "<a name=\"client\"></a>" + System.Net.WebUtility.HtmlEncode((Nom + " " + Prenom).Trim()));
            if (!string.IsNullOrEmpty(Ident))
                Ligne(oHtml, eClient.Ident, System.Net.WebUtility.HtmlEncode(Ident));
            // Both phones share one row, separated by a space. With only Tel2 set, the trim
            // removes the leading space. No row is written when both phones are null or blank.
            string Tel = ((Tel1 ?? "") + " " + (Tel2 ?? "")).Trim();
            if (Tel != "")
                Ligne(oHtml, eClient.Tel, System.Net.WebUtility.HtmlEncode(Tel));
            oHtml.TableFin();
            return oHtml.GenerationBody();
        }

        private static void Ligne(MiniHtmlWriter oHtml, eClient Champ, string Valeur)
        {
            oHtml.Tr();
            // For eClient.Tel the header id is th_tel and the cell id is tel.
            oHtml.Th("th_" + Champ);
            oHtml.AddBody(EnumDescription.ReturnDescription(Champ));
            oHtml.ThFin();
            oHtml.Td(Champ.ToString());
            oHtml.AddBody(Valeur);
            oHtml.TdFin();
            oHtml.TrFin();
        }
    }
}
