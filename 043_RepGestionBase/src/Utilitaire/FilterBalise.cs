using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Remplace les balises des messages de journal ([MAG(code)] : un magasin par son code) par le nom de
    /// l'objet, en lien vers Lien + balise quand HyperLiens est vrai (journal joint à un courrier : sans lien).
    /// </summary>
    public class FilterBalise
    {
        private readonly ContexteMetier _Contexte;
        private readonly string _Lien;
        public bool HyperLiens = true;

        public FilterBalise(ContexteMetier Contexte, string Lien)
        {
            _Contexte = Contexte;
            _Lien = Lien ?? "";
        }

        public string Changement(string Texte)
        {
            Dictionary<string, string> Magasins = null;
            return Regex.Replace(Texte ?? "", @"\[MAG\((\d+)\)\]", delegate(Match M)
            {
                if (Magasins == null)
                {
                    Magasins = new Dictionary<string, string>();
                    _Contexte.SQLReader("SELECT code_magasin, nom FROM magasin", delegate(RepGestionSQL.SQLReaderResult R)
                    {
                        if (!R.DataReader.IsDBNull(0)) Magasins[R.DataReader.GetString(0)] = R.DataReader.GetString(1);
                    });
                }
                string Code = M.Groups[1].Value.TrimStart('0');
                string Nom;
                string Texte1 = WebUtility.HtmlEncode(Magasins.TryGetValue(Code == "" ? "0" : Code, out Nom) && Nom != null ? Nom + " (" + M.Groups[1].Value + ")" : M.Groups[1].Value);
                return HyperLiens ? string.Format("<a href=\"{0}{1}\">{2}</a>", _Lien, WebUtility.UrlEncode(M.Value), Texte1) : Texte1;
            });
        }
    }
}
