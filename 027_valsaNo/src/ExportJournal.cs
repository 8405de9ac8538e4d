using System.Collections.Generic;
using System.Data;
using System.Globalization;
using LoadResources;
using RepCommon;

namespace valsaNo
{
    /// <summary>
    /// Base des rédacteurs de journaux comptables : lit les écritures par la requête du journal
    /// et écrit, ligne à ligne, le format choisi dans le fichier de sortie.
    /// </summary>
    abstract class ExportJournal
    {
        protected Data _Data;

        /// <summary>
        /// Montants : point décimal, sans séparateur de milliers (les champs sont séparés par ; ou ,).
        /// </summary>
        protected NumberFormatInfo _Format;

        /// <summary>
        /// Type de la ligne précédente : un type plus petit ouvre une nouvelle écriture.
        /// </summary>
        protected string MaxType = "";

        protected ExportJournal(Data Data)
        {
            _Data = Data;
            _Format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            _Format.NumberGroupSeparator = "";
        }

        protected abstract JournauxCompta JournauxCompta { get; }
        protected abstract string SQLLecture();
        protected abstract List<string> SQLWriteNormal(IDataReader Reader, string Journal);
        protected abstract List<string> SQLWriteEBP(IDataReader Reader, string Journal, ref int CptLine);
        protected abstract List<string> SQLWriteQuadraCOMPTA(IDataReader Reader, string Journal, ref int CptLine);

        /// <summary>
        /// Code du journal écrit en tête de chaque ligne.
        /// </summary>
        protected virtual string Journal
        {
            get
            {
                switch (JournauxCompta)
                {
                    case JournauxCompta.ventes: return "VTE";
                    case JournauxCompta.frais: return "FRAIS";
                    case JournauxCompta.reglements: return "REG";
                    case JournauxCompta.factures_non_ventes: return "ACHAT";
                    case JournauxCompta.especes: return "ESPECES";
                    default: return "VENTES";
                }
            }
        }

        /// <summary>
        /// Exécute la requête du journal et écrit ses lignes dans le flux de sortie.
        /// </summary>
        public void Traitement()
        {
            int CptLine = 1;
            using (IDbCommand Cmd = _Data.SqlConnection.CreateCommand())
            {
                Cmd.CommandText = SQLLecture();
                using (IDataReader Reader = Cmd.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        if (_Data.CronTraitment != null)
                            _Data.CronTraitment.CancelCheck();
                        List<string> Lignes;
                        switch (_Data.CronArgsCompta.Format)
                        {
                            case FormatCompta.EBP:
                                Lignes = SQLWriteEBP(Reader, Journal, ref CptLine);
                                break;
                            case FormatCompta.QuadraCOMPTA:
                                Lignes = SQLWriteQuadraCOMPTA(Reader, Journal, ref CptLine);
                                break;
                            default:
                                Lignes = SQLWriteNormal(Reader, Journal);
                                break;
                        }
                        foreach (string Ligne in Lignes)
                        {
                            _Data.Flux.WriteLine(Data.GetTextASCII(Ligne));
                            CptLine++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Libellé d'une écriture par débit : magasin, caisse, n° de débit et règlement.
        /// </summary>
        protected string GetLibelleVteLong(int CodeMagasin, short Caisse, long NDebit, string TypeReg, string LibelleReg)
        {
            return (LoadPack.StringFormat("Vente mag. {0} caisse {1} débit {2}", CodeMagasin, Caisse, NDebit) + " " + GetLibelleReg(TypeReg, LibelleReg)).Trim();
        }

        /// <summary>
        /// Libellé d'une écriture par vente : magasin, caisse et règlement.
        /// </summary>
        protected string GetLibelleVteCourt(int CodeMagasin, short Caisse, string TypeReg, string LibelleReg)
        {
            return (LoadPack.StringFormat("Vente mag. {0} caisse {1}", CodeMagasin, Caisse) + " " + GetLibelleReg(TypeReg, LibelleReg)).Trim();
        }

        /// <summary>
        /// Libellé d'un bon de stock : magasin, collection et n° du bon.
        /// </summary>
        protected string GetLibelleBon(int CodeMagasin, string Collection, long CodeEnt)
        {
            return LoadPack.StringFormat("{0} mag. {1} bon {2}", Collection, CodeMagasin, CodeEnt).Trim();
        }

        private static string GetLibelleReg(string TypeReg, string LibelleReg)
        {
            return LibelleReg != "" ? LibelleReg : TypeReg;
        }
    }
}
