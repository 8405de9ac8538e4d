using System.Collections.Generic;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;

namespace norteRo.Metier
{
    /// <summary>
    /// Fusion de deux membres en double : tout ce qui est rattaché au doublon (cartes, bons, cartes prépayées,
    /// comptes, factures, mouvements, clés externes) passe au membre gardé, puis le doublon est mis en quarantaine
    /// et retiré de la recherche et des paires déclarées « pas en double ». Rien n'est fait si le membre gardé
    /// n'existe pas ou est en quarantaine.
    /// </summary>
    public class FusionClient3
    {
        /// <summary>Tables dont la colonne no_membre passe du doublon au membre gardé.</summary>
        private static readonly string[] TablesRattachees = { "carte", "bon", "cp_carte", "cpt_compte", "facture", "mvtent", "cachemembre" };

        private const string SiGarde = " AND EXISTS(SELECT 1 FROM membre AS mg WHERE mg.no_membre = {1} AND mg.quarantaine = 0)";

        /// <summary>
        /// Instructions qui fondent le membre No_MembreDoublon dans No_Membre (à envoyer au réplicateur).
        /// </summary>
        public Instructions FusionUnClient(ContexteMetier Contexte, long No_Membre, long No_MembreDoublon)
        {
            Instructions Retour = new Instructions();
            if (No_Membre == No_MembreDoublon)
                return Retour;
            Contexte.Logs.Info(LoadPack.StringFormat("Fusion du membre {0} dans le membre {1}", No_MembreDoublon, No_Membre));
            foreach (string Table in TablesRattachees)
                Retour.Add(new InstructionUpdateWithCondition(Table, new[] { new Field("no_membre", No_Membre) }, "no_membre = {0}" + SiGarde,
                    new Field("no_membre", No_MembreDoublon), new Field("no_membre", No_Membre)) { Erreur = false });
            Retour.Add(new InstructionDeleteWithCondition("re_client", "no_membre = {0}" + SiGarde, new Field("no_membre", No_MembreDoublon), new Field("no_membre", No_Membre)) { Erreur = false });
            Retour.Add(new InstructionDeleteWithCondition("membrenotdouble", "(no_membre = {0} OR no_membredouble = {0})" + SiGarde, new Field("no_membre", No_MembreDoublon), new Field("no_membre", No_Membre)) { Erreur = false });
            Retour.Add(new InstructionUpdateWithCondition("membre", new[] { new Field("quarantaine", (int)TypeQuarantaine.Supprime) }, "no_membre = {0}" + SiGarde,
                new Field("no_membre", No_MembreDoublon), new Field("no_membre", No_Membre)) { Erreur = false });
            return Retour;
        }
    }
}
