using GestionBase.ClassWrite;

namespace ClassRemote
{
    /// <summary>
    /// Débits en cours (VTI) tenus par le poste central pour un poste distant
    /// (Parametre.CurrentDB.RemotePC) : informations de la caisse, création, reprise et purge d'un débit.
    /// </summary>
    public interface IRemotingVTI
    {
        MsgReseau GetInfoVTI(int Caisse);
        void CreateVTI(int Caisse, TLigVte LigVte);
        TLigVte RetreiveVTI(int Caisse, long N_Debit);
        void PurgeThreadVTI(long N_Debit);
    }

    /// <summary>Lien du poste vers le service des débits distants : Remoting, posé à la connexion d'un poste distant (null sinon).</summary>
    public static class AClassDBLM
    {
        public static IRemotingVTI Remoting { get; set; }
    }
}
