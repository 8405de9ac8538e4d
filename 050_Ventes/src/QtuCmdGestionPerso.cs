using System.Data;
using norteRo;
using RepGestionBase;
using RepGestionSQL;

namespace Ventes
{
    /// <summary>
    /// Commande de caisse saisie dans la recherche (« commande:nom », QueVeuxTu.RetourCommandeCaisse) :
    /// la commande nomme le mode de règlement (reglement.type_reg) à ajouter au débit, son montant
    /// restant modifiable.
    /// </summary>
    public static class QtuCmdGestionPerso
    {
        /// <summary>Le règlement automatique de la commande, null si aucun mode de règlement ne porte ce code.</summary>
        public static QueVeuxTu.RetourRecherche QTACtionPerso(ContexteMetier Contexte, string Commande)
        {
            QueVeuxTu.RetourRegAuto Retour = null;
            Contexte.SQLReader(delegate (SQLDirectReader Reader)
            {
                IDbCommand Command = Reader.CreateCommand("SELECT type_reg FROM reglement WHERE lower(type_reg) = @commande AND COALESCE(quarantaine, 0) = 0");
                IDbDataParameter P = Command.CreateParameter();
                P.ParameterName = "commande";
                P.Value = (Commande ?? "").Trim().ToLower();
                Command.Parameters.Add(P);
                using (IDataReader R = Command.ExecuteReader())
                    if (R.Read())
                        Retour = new QueVeuxTu.RetourRegAuto { TypeInformation = QueVeuxTu.TypeInformation.Action, CodeReglement = R.GetString(0), ModifiableSVP = true };
            });
            return Retour;
        }
    }
}
