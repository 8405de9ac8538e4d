using System;
using System.Data;
using System.Windows.Forms;
using evroBex;
using LienSGBDM;
using LoadResources;
using RepGestionSQL;

namespace Ventes
{
    public partial class OVentesNF525
    {
        /// <summary>
        /// Numéro de carte lu au port pour un règlement : la carte prépayée de ce code (cp_carte.code ou son code-barres)
        /// est portée par le règlement ; un numéro inconnu est signalé et le règlement reste sans carte.
        /// </summary>
        void _EnregistrementNoSerie(string NoCarte, MetierDebit.ModReg ModReg)
        {
            if (_MetierDebit == null || string.IsNullOrEmpty(NoCarte)) return;
            long? No_CP_Carte = null;
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                c.SQLReader(delegate (SQLDirectReader Reader) {
                    IDbCommand Cmd = Reader.CreateCommand("SELECT cp.no_cp_carte FROM cp_carte AS cp LEFT JOIN code AS co ON co.no_code = cp.no_code WHERE cp.code = @p0 OR co.code = @p0 ORDER BY cp.no_cp_carte LIMIT 1");
                    try {
                        IDbDataParameter P = Cmd.CreateParameter();
                        P.ParameterName = "p0";
                        P.Value = NoCarte;
                        Cmd.Parameters.Add(P);
                        object No = Cmd.ExecuteScalar();
                        if (No != null && No != DBNull.Value) No_CP_Carte = Convert.ToInt64(No);
                    }
                    finally { Reader.CloseCommand(Cmd); }
                });
                if (No_CP_Carte != null) ModReg.MetierCPCarte = MetierCPCarte.LoadFromCPCarte(c, No_CP_Carte.Value);
            }, (t) => {
                if (No_CP_Carte == null)
                    MessageBox.Show(_FenetreVente.GetForm(), LoadPack.StringFormat("La carte [{0}] est inconnue.", NoCarte), LoadPack.Translate("Carte"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                AfficheDebit();
            });
        }
    }
}
