using System;
using RepGestionSQL;

namespace LienSGBDM
{
    public static partial class SGBDM
    {
        /// <summary>Magasin de la base : numéro, code et nom.</summary>
        public class InfoMagasin
        {
            public string No_Magasin = "";
            public int CodeMagasin;
            public string Nom = "";
        }

        /// <summary>Magasins de la base, lus à la demande (table magasin).</summary>
        public class ListeMagasins
        {
            /// <summary>Le magasin No_Magasin (inconnu : code 0, nom vide).</summary>
            public InfoMagasin GetByNo(string No_Magasin)
            {
                InfoMagasin Magasin = new InfoMagasin { No_Magasin = No_Magasin ?? "" };
                SQLDirectReader Reader = new SQLDirectReader(ListeConnexions,
                    "SELECT COALESCE(code_magasin, 0), COALESCE(nom, '') FROM magasin WHERE no_magasin = '" + Magasin.No_Magasin.Replace("'", "''") + "'");
                Reader.DatasTraitment += (SQLDirectReader r, SQLReaderResult Result) =>
                {
                    if (!Result.DataReader.Read()) return;
                    Magasin.CodeMagasin = Convert.ToInt32(Result.DataReader.GetValue(0));
                    Magasin.Nom = Convert.ToString(Result.DataReader.GetValue(1));
                };
                Reader.Execute();
                return Magasin;
            }
        }

        public static readonly ListeMagasins Magasins = new ListeMagasins();
    }
}
