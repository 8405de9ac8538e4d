/*
 * Exports each configured store's recent sales to a CSV file and sends all the files together. Run
 * loops over ListeMagasin and executes the three-part query from _Requete, using parameters added
 * by _Parametre. It writes the first fifteen columns of each row as quoted CSV into a temporary
 * file, then names that file from the store code and today's date. Once every store is written, a
 * single SendFiles call delivers the files, and the outer finally deletes the temporary files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using NetworkLayer.Utilitaires;
using norroZo.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace evleNex
{
    /// <summary>
    /// Paramètres de l'exportation des ventes
    /// </summary>
    public class CronArgsRalvemexVente : SerializableXml<CronArgsRalvemexVente>
    {
        /// <summary>
        /// Destination handed to SendFiles together with EmailAddress and EmailSubject.
        /// </summary>
        public VNWURL URL = new VNWURL();

        /// <summary>
        /// Magasins exportés (no_magasin)
        /// </summary>
        public List<string> ListeMagasin = new List<string>();

        /// <summary>
        /// Nombre de jours de ventes exportés, jusqu'à aujourd'hui
        /// </summary>
        public int NJour = 5;

        /// <summary>
        /// Passed to SendFiles as its compression flag.
        /// </summary>
        public bool Compression;

        public string EmailAddress = "";

        public string EmailSubject = "";
    }

    /// <summary>
    /// Exportation des ventes : un fichier ventes&lt;code magasin sur 4&gt;_&lt;date&gt;.csv par magasin, au format que lit
    /// TacheRalvemexImportVente (virgules ; 1 débit : caisse, date, n° de débit, client et codes de ses cartes,
    /// validité ; 2 détail : famille RFS, code, quantité, PVT, PV, PAMP, statut, défectueux ; 3 règlement : date
    /// différée, type, code du bon, montant, valeur en devise).
    /// </summary>
    public class TacheRalvemexVente : CronTacheWithArgs<CronArgsRalvemexVente>
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            List<string> listFileTemp = new List<string>();
            List<string> listFileName = new List<string>();
            try
            {
                // Each entry must parse as a long when the mag parameter is built, or
                // Convert.ToInt64 throws and the whole run stops before anything is sent.
                foreach (string No_Magasin in _Configuration.ListeMagasin)
                {
                    string fileTemp = ctx.Daemon.GetNewTmpFilename();
                    // Stays 0 when the query returns no row, so an empty store still gets an empty
                    // file, named ventes0000_ plus the date.
                    int Code_Magasin = 0;
                    StreamWriter flux = new StreamWriter(fileTemp, false, Encoding.UTF8);
                    try
                    {
                        using (IDbCommand Cmd = ctx.SqlConnection.CreateCommand())
                        {
                            Cmd.CommandText = _Requete();
                            _Parametre(Cmd, "mag", Convert.ToInt64(No_Magasin));
                            // Sales dated on or after midnight NJour days ago, with no upper
                            // bound: with NJour = 5 the export covers the five previous days plus
                            // today.
                            _Parametre(Cmd, "debut", DateTime.Today.AddDays(-_Configuration.NJour));
                            using (IDataReader Lecteur = new SQLDataReader(Cmd.ExecuteReader()))
                            {
                                while (Lecteur.Read())
                                {
                                    ctx.ProgressTraitment.CancelCheck();
                                    // Column 1 is m.code_magasin; every row belongs to the same
                                    // store, so the last value read names the file.
                                    Code_Magasin = Lecteur.GetInt32(1);
                                    string[] Champs = new string[15];
                                    // Only columns 0 to 14 are written; columns 15 and 16
                                    // (no_ligvte and the detail or payment key) exist only for
                                    // sorting.
                                    for (int i = 0; i < 15; i++)
                                        Champs[i] = Lecteur.IsDBNull(i) ? "" : Lecteur.GetString(i);
                                    // Each field is quoted and its inner quotes doubled, so the
                                    // commas inside the aggregated card codes stay in one field:
                                    // Dupont "Jr" becomes "Dupont ""Jr""".
                                    flux.WriteLine(string.Join(",", Array.ConvertAll(Champs, c => "\"" + c.Replace("\"", "\"\"") + "\"")));
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Closing here flushes the file before it is sent and releases it so the
                        // outer finally can delete it.
                        flux.Close();
                    }
                    listFileTemp.Add(fileTemp);
                    // Store code 12 gives ventes0012_ followed by today's date as yyyyMMdd and
                    // .csv.
                    listFileName.Add(string.Format("ventes{0:0000}_{1:yyyyMMdd}.csv", Code_Magasin, DateTime.Today));
                }

                // Sent once, after all stores are written, so an exception on any store means
                // nothing is sent.
                SendFiles(ctx, _Configuration.URL, _Configuration.EmailAddress, CronTacheBase.NoProfil, "", TacheRalvemex.Sujet(_Configuration.EmailSubject), TacheRalvemex.CorpsMessage(), listFileTemp.ToArray(), listFileName.ToArray(), _Configuration.Compression, false);
            }
            finally
            {
                // Runs whether sending succeeded or failed.
                foreach (string file in listFileTemp)
                    File.Delete(file);
            }
        }

        /// <summary>
        /// The name has no prefix; it matches the :mag and :debut placeholders of _Requete.
        /// </summary>
        private static void _Parametre(IDbCommand Cmd, string Nom, object Valeur)
        {
            IDbDataParameter P = Cmd.CreateParameter();
            P.ParameterName = Nom;
            P.Value = Valeur;
            Cmd.Parameters.Add(P);
        }

        /// <summary>
        /// Les lignes des débits du magasin depuis la date de début : débit (1), détails (2), règlements (3).
        /// </summary>
        private static string _Requete()
        {
            // The four key columns shared by the three branches, so all rows of one debit line
            // sort together.
            const string Cle = "m.code_magasin, e.caisse, to_char(e.date_vte, 'YYYY-MM-DD'), l.n_debit";
            const string From = "FROM ligvte AS l JOIN entvte AS e ON(e.no_entvte = l.no_entvte) JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ";
            // Repeated in each branch, which reuses the same two named parameters.
            const string Where = "WHERE e.no_magasin = :mag AND e.date_vte >= :debut ";
            StringBuilder Sql = new StringBuilder();
            Sql.Append("SELECT * FROM (");
            // Type 1, one row per sale line: member name, and the codes of the line's card joined
            // with commas into one field; the LEFT JOINs keep lines without card or member, whose
            // null fields are written as empty strings.
            Sql.Append("SELECT '1' AS t, " + Cle + ", mb.nom, mb.prenom, (SELECT string_agg(co.code, ',') FROM codecarte AS cc JOIN code AS co ON(co.no_code = cc.no_code) WHERE cc.no_carte = l.no_carte), ");
            Sql.Append("'', '', '', '', '', '', to_char(COALESCE(ca.date_validite, '1800-01-01'), 'YYYY-MM-DD'), l.no_ligvte, 0 AS o ");
            Sql.Append(From + "LEFT JOIN carte AS ca ON(ca.no_carte = l.no_carte) LEFT JOIN membre AS mb ON(mb.no_membre = ca.no_membre) " + Where);
            // Type 2, one row per non-quarantined detail; a null pamp or status becomes 0, and the
            // defect flag is written as True or False.
            Sql.Append("UNION ALL SELECT '2', " + Cle + ", '', sf.code_rfs, d.code, d.qt_vte::text, d.pvt::text, d.pv::text, COALESCE(d.pamp, 0)::text, COALESCE(d.statutvte, 0)::text, CASE WHEN d.defectueux THEN 'True' ELSE 'False' END, '', l.no_ligvte, d.no_detvte ");
            Sql.Append(From + "JOIN detvte AS d ON(d.no_ligvte = l.no_ligvte) LEFT JOIN sous_famille AS sf ON(sf.no_sous_famille = d.no_sous_famille) " + Where + "AND d.quarantaine = 0 ");
            // Type 3, one row per non-quarantined payment; a null currency value becomes 0.
            Sql.Append("UNION ALL SELECT '3', " + Cle + ", to_char(r.date_dif, 'YYYY-MM-DD HH24:MI:SS'), rg.type_reg, bc.code, '', r.rg::text, COALESCE(r.valeurdevise, 0)::text, '', '', '', '', l.no_ligvte, r.no_modreg ");
            Sql.Append(From + "JOIN modreg AS r ON(r.no_ligvte = l.no_ligvte) LEFT JOIN reglement AS rg ON(rg.no_reglement = r.no_reglement) LEFT JOIN bon AS b ON(b.no_bon = r.no_bon) LEFT JOIN code AS bc ON(bc.no_code = b.no_code) " + Where + "AND r.quarantaine = 0 ");
            // Positions are 1-based: date, register, sale line, then row type 1, 2, 3, then the
            // detail or payment key, so each debit line is followed by its details and then its
            // payments.
            Sql.Append(") AS v ORDER BY 4, 3, 16, 1, 17");
            return Sql.ToString();
        }
    }
}
