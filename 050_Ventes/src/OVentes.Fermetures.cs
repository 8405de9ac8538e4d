using System;
using GestionBase.ClassWrite;
using RepGestionBase.Utilitaire.MessageLog;
using RepGestionSQL;

namespace Ventes
{
    /// <summary>
    /// Champs des classes de contexte d'OVentes.FermeturesSaisie et OVentes.FermeturesChargement que leurs méthodes lisent : le contrôleur
    /// (rf), le vendeur choisi, les paramètres de l'annulation des débits en attente et le
    /// règlement trouvé pour un type.
    /// </summary>
    public partial class OVentes
    {
        private sealed partial class bu
        {
            public OVentes rf;
            public LVendeur Vendeur;
        }

        private sealed partial class AnnulationDebits
        {
            public object[] Parametres;
            public MsgLogin msgLogin;
        }

        private sealed partial class ReglementParType
        {
            /// <summary>Retient le premier règlement du type cherché.</summary>
            private void um(SQLDirectReader Reader, SQLReaderResult Result)
            {
                if (Result.DataReader.Read())
                    no_reglement = Convert.ToString(Result.DataReader.GetValue(0));
            }
        }
    }
}
