using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using TemplateObjet;

namespace mellaNia.Utilitaire
{
    /// <summary>
    /// Ce qu'un importateur demande à son environnement : ses options, un contexte métier pour lire et
    /// écrire, le schéma de la base, l'écriture par le réplicateur et le journal de l'importation.
    /// </summary>
    public interface IExtracteur
    {
        Common.OptionImp OptionImp { get; }
        ContexteMetier CreateContexteMetier();
        ContexteMetier CreateContexteMetier(ProgressTraitment Source);
        LogWriter LogWriter { get; }
        InfoTables InfoTables { get; }
        /// <summary>Importation suivie dans une fenêtre (Fin y enregistre), sinon par le service</summary>
        bool Graphique { get; }
        /// <summary>Profil au nom duquel les ventes sont écrites</summary>
        string No_Profil { get; }
        /// <summary>Numéro du réplicateur, ajouté aux bits bas des numéros de débit importés</summary>
        long ID { get; }
        /// <summary>La première colonne de la première ligne de Sql ; "" sans ligne, "%nil%" pour NULL.</summary>
        string DonneeMoiLeNoDe(ProgressTraitment Source, string Sql);
        NoReturns SendToReplicateur(ProgressTraitment Source, Instruction Instruction);
        NoReturns SendToReplicateur(ProgressTraitment Source, Instructions Instructions);
        /// <summary>Traitement nommé du réplicateur : "MAJVTE", mise à jour des ventes et du stock des journées de Param.</summary>
        NoReturns SendToReplicateur(ProgressTraitment Source, string Traitement, ParameCaisse Param);
        /// <summary>Ligne d'information au journal</summary>
        void Message(string Message);
    }
}
