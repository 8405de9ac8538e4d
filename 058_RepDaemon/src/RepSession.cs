using System;
using System.Collections.Generic;
using System.Data;
using IOLicence;
using RepClient;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace RepDaemon
{
    /// <summary>
    /// L'état d'une connexion au service : l'utilisateur identifié (ou en cours d'identification), son jeton et
    /// ses transactions ouvertes, chacune sur sa connexion à la base.
    /// </summary>
    public class RepSession
    {
        public class TransactionOuverte
        {
            public IDbConnection Connexion;
            public IDbTransaction Transaction;
            public readonly NoReturns Retours = new NoReturns();
        }

        public string Login = "";
        public string Poste = "";
        /// <summary>Défi du mot de passe en attente de réponse</summary>
        public string Defi;
        public short Caisse;
        /// <summary>L'utilisateur identifié, null tant que le mot de passe n'est pas passé</summary>
        public RepConfig.Utilisateur Utilisateur;
        public Rights Rights = new Rights(false);
        public Token Token;
        /// <summary>La session web ouverte pour l'utilisateur identifié</summary>
        public EmbeddedHttpServer.Core.VirtualSession SessionWeb;
        public readonly Dictionary<string, TransactionOuverte> Transactions = new Dictionary<string, TransactionOuverte>();

        /// <summary>
        /// Ouvre une transaction sur une connexion prise au pool ; rend son nom.
        /// </summary>
        public string OuvrirTransaction(ISqlConnectionsPool Pool)
        {
            TransactionOuverte T = new TransactionOuverte();
            T.Connexion = Pool.GetConnection(null);
            try
            {
                T.Transaction = T.Connexion.BeginTransaction();
            }
            catch
            {
                Pool.Delock(T.Connexion);
                throw;
            }
            string Nom = Guid.NewGuid().ToString("N");
            lock (Transactions) Transactions[Nom] = T;
            return Nom;
        }

        /// <summary>
        /// Valide ou annule la transaction nommée et rend sa connexion ; faux si elle n'existe pas.
        /// </summary>
        public bool Fermer(string Nom, bool Valider, ISqlConnectionsPool Pool)
        {
            TransactionOuverte T;
            lock (Transactions)
            {
                if (!Transactions.TryGetValue(Nom, out T)) return false;
                Transactions.Remove(Nom);
            }
            try
            {
                if (Valider) T.Transaction.Commit();
                else T.Transaction.Rollback();
            }
            finally
            {
                Pool.Delock(T.Connexion);
            }
            return true;
        }

        /// <summary>
        /// Annule les transactions laissées ouvertes (fin de connexion)
        /// </summary>
        public void AnnulerTransactions(ISqlConnectionsPool Pool)
        {
            string[] Noms;
            lock (Transactions) Noms = new List<string>(Transactions.Keys).ToArray();
            foreach (string Nom in Noms)
            {
                try { Fermer(Nom, false, Pool); } catch { }
            }
        }
    }
}
