using System;
using System.Collections.Generic;
using RepGestionBase.Replication;

namespace GestionBase
{
    /// <summary>
    /// Fond de caisse d'une monnaie à l'ouverture d'une journée de vente (gestioncaisse).
    /// </summary>
    public class ChampsFondCaisse
    {
        public string No_Monnaies = "";
        public decimal FondCaisse;
        /// <summary>Détail du comptage (pièces et billets)</summary>
        public string DetailFC = "";
    }

    public static partial class Add
    {
        /// <summary>
        /// Entête d'une journée de vente (entvte) d'un magasin et d'une caisse, avec un fond de caisse (gestioncaisse,
        /// qui reçoit la clé de l'entête) par monnaie donnée ; le total des fonds est repris dans entvte.fondcaisse.
        /// </summary>
        public static Instruction EntVte(DateTime Date_Vte, string No_Magasin, int Caisse, string Libelle, List<ChampsFondCaisse> FondsCaisse)
        {
            decimal total = 0;
            foreach (ChampsFondCaisse f in FondsCaisse) total += f.FondCaisse;
            InstructionInsert entete = new InstructionInsert("entvte",
                new Field("no_magasin", Valeur(No_Magasin)),
                new Field("caisse", Caisse),
                new Field("date_vte", Date_Vte.Date),
                new Field("libelle", Libelle ?? ""),
                new Field("fondcaisse", total),
                new Field("quarantaine", 0));
            foreach (ChampsFondCaisse f in FondsCaisse)
                entete.Instructions.Add(new InstructionInsert("gestioncaisse",
                    new Field("no_monnaies", Valeur(f.No_Monnaies)),
                    new Field("fondcaisse", f.FondCaisse),
                    new Field("detailfc", f.DetailFC ?? "")));
            return entete;
        }
    }
}
