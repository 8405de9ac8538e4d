using System;
using System.Data;
using System.Threading;
using Port;
using LoadResources;
using TemplateObjet.API;

namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Etiquettes sur l'imprimante Eltron (EPL2), à la mise en page des cartes (EltronCarteInterne) : deux lignes de
    /// texte et un code-barres par ligne lue, le délai des cartes entre deux étiquettes.
    /// </summary>
    public abstract class EltronEtiquettes : CodePos, IEditPort
    {
        protected EltronEtiquettes()
        {
            AttentAfficheur = false;
        }

        public abstract void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees);

        /// <summary>
        /// Imprime une étiquette par ligne de Sql (valeurs de Parametres) : Etiquette rend ses deux lignes et son code.
        /// </summary>
        protected void Imprime(RepGestionBase.ContexteMetier ContexteMetier, string Sql, Func<IDataReader, string[]> Etiquette, params object[] Parametres)
        {
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            Open();
            try
            {
                LireSQL(ContexteMetier, Sql, r =>
                {
                    ParamIDirect.Options o = ParamIDirect.OptionIDirect;
                    string[] e = Etiquette(r);
                    Write("N\nD15\n");
                    Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", o.EltronXCarte + 337, o.EltronYCarte + 155, FormatString.Max(e[0].Trim(), 20)));
                    Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", o.EltronXCli + 337, o.EltronYCli + 130, FormatString.Max(e[1].Trim(), 20)));
                    Write(string.Format("B{0},{1},2,E30,2,1,80,B,\"{2}\"\n", o.EltronXCli + 290, o.EltronYCli + 100, e[2].Trim().PadLeft(13, '0')));
                    Write("P1\n");
                    // L'imprimante a le temps de sortir l'étiquette avant la suivante.
                    ContexteMetier.ProgressTraitment.CancelCheck();
                    Thread.Sleep(o.EltronDelayCarte);
                }, Parametres);
            }
            finally
            {
                Close();
            }
        }
    }
}
