namespace RepGestionBase.Replication
{
    /// <summary>
    /// Rattache une commande client (si_entcdecli) à la vente qui la solde (ligvtecdecli) : le lien de la commande
    /// est remplacé. Vente sans clé : celle de l'instruction mère (la vente insérée).
    /// </summary>
    public class InstMajCdeCli : InstructionInsert
    {
        public InstMajCdeCli(string No_Si_EntCdeCli, string No_LigVte)
            : base("ligvtecdecli", string.IsNullOrEmpty(No_LigVte) ? new[] { new Field("no_si_entcdecli", No_Si_EntCdeCli) }
                : new[] { new Field("no_si_entcdecli", No_Si_EntCdeCli), new Field("no_ligvte", No_LigVte) })
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            Contexte.Execute("DELETE FROM ligvtecdecli WHERE no_si_entcdecli = " + Contexte.Parametre(this["no_si_entcdecli"]));
            return base.Ecrire(Contexte);
        }
    }
}
