using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DesignProgress;
using RepClient;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace LienSGBDM
{
    /// <summary>
    /// Le lien du programme avec sa base et son service de réplication : le lien ouvert (Replicateur), le pool des
    /// connexions à la base (ListeConnexions), l'envoi des écritures au service, et les travaux lancés depuis une
    /// fenêtre (Action).
    /// </summary>
    public static partial class SGBDM
    {
        /// <summary>Le lien ouvert avec le service de réplication</summary>
        public static RepStream Replicateur = new RepStream();

        /// <summary>Les connexions du programme à sa base</summary>
        public static SqlConnectionsPool ListeConnexions = new SqlConnectionsPool();

        private static InfosReaders.InfosMagasins _Magasins;

        /// <summary>Les magasins de la base, lus à la première demande</summary>
        public static InfosReaders.InfosMagasins Magasins
        {
            get { return _Magasins ?? (_Magasins = InfosReaders.InfosMagasin.CreateFromBase(null, ListeConnexions)); }
        }

        #region Envois au réplicateur
        /// <summary>
        /// Envoie un lot d'instructions au service, dans la transaction nommée (vide : hors transaction). Un
        /// envoi Differee suit la réplication ordinaire ; sinon il s'applique sur le service du lien. Le service
        /// répond 250 et les clés reçues (NoReturns en XML) quand le lot est appliqué.
        /// </summary>
        public static RepMessage SendToReplicateur(ProgressTraitment Traitment, string NomTransaction, Instructions Instructions, RepPriorities RepPriorities,
                                                   JobTypes JobTypes, string[] No_Magasins, bool Differee)
        {
            Operation Op = new Operation { Instructions = Instructions, No_Magasins = No_Magasins ?? new string[0], Priority = RepPriorities };
            RepJob Job = new RepJob(Op, JobTypes, Differee ? RepJob.OperationWay.Normal : RepJob.OperationWay.Local) { NomDeTransation = NomTransaction };
            return SendToReplicateur(Traitment, Job);
        }

        public static RepMessage SendToReplicateur(ProgressTraitment Traitment, RepJob Job)
        {
            return Replicateur.Send(Traitment, RepDaemon.RepJobSerialiseur.BuildQuery(Job.NomDeTransation, Job));
        }

        public static RepMessage SendToReplicateur(ProgressTraitment Traitment, RepPriorities RepPriorities, Instructions Instructions, params string[] No_Magasins)
        {
            return SendToReplicateur(Traitment, "", Instructions, RepPriorities, JobTypes.Standard, No_Magasins, false);
        }

        public static RepMessage SendToReplicateur(ProgressTraitment Traitment, Instructions Instructions, params string[] No_Magasins)
        {
            return SendToReplicateur(Traitment, RepPriorities.Normal, Instructions, No_Magasins);
        }

        public static RepMessage SendToReplicateur(ProgressTraitment Traitment, Instruction Instruction, params string[] No_Magasins)
        {
            return SendToReplicateur(Traitment, new Instructions { Instruction }, No_Magasins);
        }
        #endregion

        /// <summary>
        /// Exécute Travail hors du fil de l'interface, dans un contexte du programme, avec la fenêtre de
        /// progression de Form ; puis, sur le fil de l'interface, Fin quand il a réussi ou Erreur quand il a
        /// échoué (sans Erreur, l'échec est signalé par le traitement).
        /// </summary>
        public static void Action(Form Form, Action<ContexteFrontEnd> Travail, Action<Traitment> Fin = null, Action<Exception> Erreur = null)
        {
            Traitment T = new Traitment();
            T.TraitmentProc += delegate (Traitment Source) { Travail(new ContexteFrontEnd(Source)); };
            T.TraitmentComplete += delegate (Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                if (Error == null)
                {
                    if (Fin != null) Fin(Source);
                }
                else if (Erreur != null)
                {
                    Erreur(Error);
                    ExceptionHandled = true;
                }
            };
            T.BeginExecute(Form);
        }
    }
}
