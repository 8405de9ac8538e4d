using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    public partial class TLigVte
    {
        /// <summary>
        /// Instructions écrites avec la vente, filles de son instruction (une insertion y reçoit no_ligvte) :
        /// le colis expédié qu'elle facture, par exemple.
        /// </summary>
        [NonWrited]
        [NonReaded]
        public Instructions InstructionsToRender = null;
    }
}
