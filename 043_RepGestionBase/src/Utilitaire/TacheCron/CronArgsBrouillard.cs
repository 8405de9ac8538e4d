using System;
using TemplateObjet;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>
    /// Réglages du brouillard de caisse (EditionsSpec.Brouillard.BrouillardCaisse) : les parties éditées.
    /// </summary>
    public class CronArgsBrouillard : SerializableXml<CronArgsBrouillard>
    {
        /// <summary>
        /// Parties du brouillard. Sans option, il donne pour chaque journée, magasin et caisse les encaissements
        /// par mode de règlement et l'état de la caisse (fond de caisse, espèces, frais de caisse).
        /// </summary>
        [Flags]
        public enum BrouillardOptions
        {
            /// <summary>Ventes : tickets, ventes, retours, soldes, promotions, remises caisse, défectueux, passages</summary>
            VENTES_EDITION = 1,
            /// <summary>Bons émis : avoirs, acomptes et arrhes</summary>
            BONS_EDITION = 2,
            /// <summary>Remise en banque : chèques, cartes et règlements différés échus</summary>
            REMISE_BANQUE_EDITION = 4,
            /// <summary>Remise d'espèces : fonds de caisse et remises par monnaie, remises aveugles</summary>
            REMISE_ESPECES_EDITION = 8,
            /// <summary>Édition non définitive (ticket X) : les journées non clôturées sont éditées, marquées comme telles</summary>
            VENT_EDT_NON_DEF_TICJ = 16,
            /// <summary>Détail des règlements, ticket par ticket</summary>
            REGLEMENTS = 32,
            /// <summary>Ventes par client (carte)</summary>
            CLIENTS = 64,
            /// <summary>Lignes de vente classées par sous-famille</summary>
            LIGNES_CLASSES = 128,
            /// <summary>Ventes par vendeur</summary>
            VENDEURS = 256,
            /// <summary>Documents comptables : factures émises sur les tickets</summary>
            DOCS_COMPTABLES = 512,
        }
    }
}
