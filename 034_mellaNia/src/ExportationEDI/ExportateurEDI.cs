using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using mellaNia.EDI;
using mellaNia.TacheCron;
using RepGestionBase.Utilitaire;
using RepGestionSQL;

namespace mellaNia.ExportationEDI
{
    /// <summary>
    /// Exportateur EDIFACT (D.96A, EAN) vers le fichier NameFileComplet : un échange UNB/UNZ de l'émetteur au
    /// destinataire, un message par magasin actif et par marque active (UNH ... UNT) : BGM, date, fournisseur
    /// (NAD+SU), magasin (NAD+BY), puis une ligne LIN + QTY par code EAN. Export rend le nombre de lignes écrites.
    /// </summary>
    public abstract class ExportateurEDI
    {
        protected readonly ParamExportEdi _Param;
        protected readonly UNA _UNA = new UNA();
        private string _FinSegment;

        protected ExportateurEDI(ParamExportEdi Param)
        {
            _Param = Param;
        }

        /// <summary>Type du message (INVRPT, SLSRPT), son code de document (BGM) et son code d'association EAN.</summary>
        protected abstract string Message { get; }
        protected abstract string Document { get; }
        protected abstract string Association { get; }
        /// <summary>Qualifiant des quantités (QTY).</summary>
        protected abstract string Qualifiant { get; }

        /// <summary>
        /// Requête des lignes d'un magasin pour une marque : code EAN, quantité ; paramètres :mag, :marque, :debut, :fin.
        /// </summary>
        protected abstract string Requete { get; }

        /// <summary>
        /// Segments propres au magasin après son NAD (aucun ici).
        /// </summary>
        protected virtual IEnumerable<string> SegmentsMagasin(CronArgsExportEDI.DonneParMagasin Magasin)
        {
            return new string[0];
        }

        /// <summary>
        /// Fin de segment : le caractère de l'UNA, suivi d'un retour à la ligne si RetourAlaLigne.
        /// </summary>
        public void InitEDI(bool RetourAlaLigne)
        {
            _FinSegment = _UNA.FinSegment + (RetourAlaLigne ? "\r\n" : "");
        }

        public int Export()
        {
            CronArgsExportEDI Args = _Param.CronArgsExportEDI;
            DateTime Fin = Args.Date == "" || Args.Date.ToLower() == "<date>" ? DateTime.Today : TemplateObjet.API.FormatDate.GetDate(Args.Date);
            DateTime Debut = Fin.AddDays(-Args.XJouDebut);
            string Reference = DateTime.Now.ToString("yyMMddHHmmss");
            int NbLignes = 0, NbMessages = 0;
            StringBuilder Corps = new StringBuilder();
            foreach (CronArgsExportEDI.DonneParMagasin Magasin in Args.Magasins)
            {
                if (!Magasin.Actif) continue;
                foreach (CronArgsExportEDI.DonneParMarque Marque in Args.Marques)
                {
                    if (!Marque.Actif) continue;
                    List<string> Segments = new List<string>();
                    int Ligne = 0;
                    _Lire(Requete, Magasin.No_Magasin, Marque.No_Marque, Debut, Fin, delegate(IDataReader R)
                    {
                        Segments.Add("LIN+" + (++Ligne) + "++" + _Texte(R.GetString(0)) + ":EN");
                        Segments.Add("QTY+" + Qualifiant + ":" + R.GetInt32(1));
                    });
                    if (Ligne == 0) continue;
                    NbMessages++;
                    NbLignes += Ligne;
                    List<string> Message_ = new List<string>();
                    Message_.Add("UNH+" + NbMessages + "+" + Message + ":D:96A:UN:" + Association);
                    Message_.Add("BGM+" + Document + "+" + Reference + NbMessages + "+9");
                    Message_.Add("DTM+137:" + DateTime.Now.ToString("yyyyMMddHHmm") + ":203");
                    Message_.Add("DTM+90:" + Debut.ToString("yyyyMMdd") + ":102");
                    Message_.Add("DTM+91:" + Fin.ToString("yyyyMMdd") + ":102");
                    Message_.Add("NAD+SU+" + _Texte(Marque.IdentificationDuFournisseur) + "::9");
                    Message_.Add("NAD+BY+" + _Texte(Magasin.IdentificationDuMagasin.Trim()) + "::9");
                    Message_.AddRange(SegmentsMagasin(Magasin));
                    Message_.AddRange(Segments);
                    Message_.Add("UNT+" + (Message_.Count + 1) + "+" + NbMessages);
                    foreach (string S in Message_)
                        Corps.Append(S).Append(_FinSegment);
                }
            }
            if (NbLignes == 0) return 0;
            using (StreamWriter Flux = new StreamWriter(_Param.NameFileComplet, false, Encoding.ASCII))
            {
                Flux.Write(_UNA + (_FinSegment.Length > 1 ? "\r\n" : ""));
                Flux.Write("UNB+UNOA:3+" + _Texte(Args.IdentificationDeLEmetteur) + ":14+" + _Texte(Args.IdentificationDuDestinataire) + ":14+" + DateTime.Now.ToString("yyMMdd:HHmm") + "+" + Reference + _FinSegment);
                Flux.Write(Corps.ToString());
                Flux.Write("UNZ+" + NbMessages + "+" + Reference + _FinSegment);
            }
            _Param.IEReplicateur.LogWriter.Add(LoadResources.LoadPack.StringFormat("{0} : {1} message(s), {2} ligne(s)", Message, NbMessages, NbLignes), Typeligne.Information);
            return NbLignes;
        }

        /// <summary>
        /// Texte d'un élément : les caractères de service précédés du caractère de libération.
        /// </summary>
        protected string _Texte(string Texte)
        {
            StringBuilder Sb = new StringBuilder();
            foreach (char C in Texte ?? "")
            {
                if (C == _UNA.SeparateurComposant || C == _UNA.SeparateurElement || C == _UNA.Liberation || C == _UNA.FinSegment)
                    Sb.Append(_UNA.Liberation);
                Sb.Append(C);
            }
            return Sb.ToString();
        }

        private void _Lire(string Sql, string No_Magasin, string No_Marque, DateTime Debut, DateTime Fin, Action<IDataReader> Ligne)
        {
            using (IDbCommand Cmd = _Param.SqlConnection.CreateCommand())
            {
                Cmd.CommandText = Sql;
                foreach (KeyValuePair<string, object> P in new Dictionary<string, object> { { "mag", Convert.ToInt64(No_Magasin) }, { "marque", Convert.ToInt64(No_Marque) }, { "debut", Debut }, { "fin", Fin } })
                {
                    IDbDataParameter Parametre = Cmd.CreateParameter();
                    Parametre.ParameterName = P.Key;
                    Parametre.Value = P.Value;
                    Cmd.Parameters.Add(Parametre);
                }
                using (IDataReader R = new SQLDataReader(Cmd.ExecuteReader()))
                    while (R.Read())
                    {
                        _Param.CronTraitment.CancelCheck();
                        Ligne(R);
                    }
            }
        }

        /// <summary>Code EAN d'un article (a, de modèle m) : le plus petit de ses codes articles.</summary>
        protected const string Ean = "(SELECT MIN(co.code) FROM critcode AS cc JOIN code AS co ON(co.no_code = cc.no_code) WHERE cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille AND co.type IN(1, 2))";
        protected const string Stock = "SELECT " + Ean + " AS ean, SUM(a.stock) FROM article AS a JOIN critmod AS c ON(c.no_critmod = a.no_critmod) JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE a.no_magasin = :mag AND m.no_marque = :marque AND a.quarantaine = 0 GROUP BY 1 HAVING " + Ean + " IS NOT NULL";
        protected const string Ventes = "SELECT " + Ean + " AS ean, SUM(d.qt_vte) FROM detvte AS d JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) JOIN entvte AS e ON(e.no_entvte = l.no_entvte) JOIN article AS a ON(a.no_article = d.no_article) JOIN critmod AS c ON(c.no_critmod = a.no_critmod) JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE e.no_magasin = :mag AND m.no_marque = :marque AND e.date_vte >= :debut AND e.date_vte <= :fin AND d.quarantaine = 0 GROUP BY 1 HAVING " + Ean + " IS NOT NULL AND SUM(d.qt_vte) <> 0";
    }

    /// <summary>Inventaire (INVRPT, document 35) : le stock de chaque article des marques, même nul.</summary>
    public class ExportateurInvrpt35 : ExportateurEDI
    {
        public ExportateurInvrpt35(ParamExportEdi Param) : base(Param) { }
        protected override string Message { get { return "INVRPT"; } }
        protected override string Document { get { return "35"; } }
        protected override string Association { get { return "EAN008"; } }
        protected override string Qualifiant { get { return "145"; } }
        protected override string Requete { get { return Stock + " ORDER BY 1"; } }
    }

    /// <summary>Inventaire du stock : les seuls articles en stock.</summary>
    public class ExportateurInvrpt35_stock : ExportateurInvrpt35
    {
        public ExportateurInvrpt35_stock(ParamExportEdi Param) : base(Param) { }
        protected override string Requete { get { return Stock + " AND SUM(a.stock) > 0 ORDER BY 1"; } }
    }

    /// <summary>Ventes (SLSRPT) de la période : la quantité vendue de chaque article des marques.</summary>
    public class ExporteurSlsrpt : ExportateurEDI
    {
        public ExporteurSlsrpt(ParamExportEdi Param) : base(Param) { }
        protected override string Message { get { return "SLSRPT"; } }
        protected override string Document { get { return "73E"; } }
        protected override string Association { get { return "EAN004"; } }
        protected override string Qualifiant { get { return "153"; } }
        protected override string Requete { get { return Ventes + " ORDER BY 1"; } }
    }

    /// <summary>Variante VF Europe : le magasin porte aussi ses codes chez le fournisseur (API, ZZZ, FG, X47).</summary>
    public class ExportateurInvrpt35VFEurope : ExportateurInvrpt35
    {
        public ExportateurInvrpt35VFEurope(ParamExportEdi Param) : base(Param) { }
        protected override IEnumerable<string> SegmentsMagasin(CronArgsExportEDI.DonneParMagasin Magasin)
        {
            return VFEurope.Codes(Magasin, _Texte);
        }
    }

    public class ExporteurSlsrptVFEurope : ExporteurSlsrpt
    {
        public ExporteurSlsrptVFEurope(ParamExportEdi Param) : base(Param) { }
        protected override IEnumerable<string> SegmentsMagasin(CronArgsExportEDI.DonneParMagasin Magasin)
        {
            return VFEurope.Codes(Magasin, _Texte);
        }
    }

    internal static class VFEurope
    {
        /// <summary>Une référence RFF par code renseigné du magasin.</summary>
        public static IEnumerable<string> Codes(CronArgsExportEDI.DonneParMagasin Magasin, Func<string, string> Texte)
        {
            string[,] Codes = { { "API", Magasin.CodeInterne_API }, { "ZZZ", Magasin.CodeArticle_ZZZ }, { "FG", Magasin.CodeVte_FG }, { "X47", Magasin.Code_X47 } };
            for (int i = 0; i < Codes.GetLength(0); i++)
                if (!string.IsNullOrEmpty(Codes[i, 1]))
                    yield return "RFF+" + Codes[i, 0] + ":" + Texte(Codes[i, 1]);
        }
    }
}
