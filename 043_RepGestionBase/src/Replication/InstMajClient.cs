using RepCommon;
using RepGestionBase.Utilitaire;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Report d'une vente (ligvte) sur le compte de son client (la famille du membre de la carte) : les règlements
    /// en avoir, crédit, acompte et arrhes s'ajoutent aux totaux de la famille ; la vente
    /// est alors marquée reportée (maj = 2) et n'est plus reprise. Vente sans clé : celle de l'instruction mère.
    /// LogWriter : journal où noter la famille mise à jour.
    /// </summary>
    public class InstMajClient : InstructionUpdate
    {
        private const int EtatLigneMisAJour = 2;
        public LogWriter LogWriter;

        public InstMajClient(object No_LigVte)
            : base("ligvte", new Field[0], No_LigVte)
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            object Cle = No_Interne.GetValue(Contexte);
            if ((Cle == null || (Cle as string) == "") && _Mere != null) Cle = _Mere.CleLigne(Contexte);
            string Totaux = "";
            foreach (object[] T in new object[][] { new object[] { "t_totalavoir", ComportementReglement.AvoirAAvoir }, new object[] { "t_totalcredit", ComportementReglement.EncaissementCredit },
                new object[] { "t_totalacompte", ComportementReglement.ACOMPTECLIENT }, new object[] { "t_totalarrhes", ComportementReglement.Arrhes } })
                Totaux += string.Format("{0} = COALESCE(fc.{0}, 0) + (SELECT COALESCE(SUM(md.rg), 0) FROM modreg AS md JOIN reglement AS r USING(no_reglement) " +
                    "WHERE md.no_ligvte = l.no_ligvte AND COALESCE(md.quarantaine, 0) = 0 AND (r.flag & {1}) = {2}), ", T[0], (int)ComportementReglement.MasqueType, (int)(ComportementReglement)T[1]);
            Contexte.Commande();
            string Ligne = Contexte.Parametre(Cle);
            string Famille = Contexte.ExecuteRetour(string.Format("UPDATE familleclient AS fc SET {0}t_lastmaj = now() FROM ligvte AS l JOIN carte AS c ON(c.no_carte = l.no_carte) " +
                "JOIN membre AS m ON(m.no_membre = c.no_membre) WHERE l.no_ligvte = {1} AND COALESCE(l.maj, 0) <> {2} AND fc.no_familleclient = m.no_familleclient RETURNING fc.no_familleclient",
                Totaux, Ligne, EtatLigneMisAJour), "no_familleclient");
            if (!string.IsNullOrEmpty(Famille) && LogWriter != null)
                LogWriter.Add(LoadResources.LoadPack.StringFormat("Compte client mis à jour (famille {0}, vente {1})", Famille, Cle), Typeligne.Log);
            Contexte.Commande();
            return Contexte.Execute(string.Format("UPDATE ligvte SET maj = {1} WHERE no_ligvte = {0}", Contexte.Parametre(Cle), EtatLigneMisAJour));
        }
    }
}
