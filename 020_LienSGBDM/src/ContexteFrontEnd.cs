/*
 * Adapts the business context to a replication service. Every constructor feeds the base
 * ContexteMetier the same session state, read from SGBDM.Replicateur and Parametre.CurrentUser,
 * and varies only the progress tracker and the SQL connection source. Work goes to the replicator
 * as instruction batches or jobs, and files are uploaded through it. A server-side transaction is
 * opened, committed or rolled back with plain query packets named TRANSACTION, COMMIT and
 * ROLLBACK. The open transaction and the send counter are shared state guarded by one mutex.
 * Transaction() must be called first so that later sends carry its name, and each Transaction()
 * call needs a matching Commit() or a single RollBack().
 */
using System;
using System.IO;
using System.Data;
using NetworkLayer.Comm;
using RepMetier;
using RepGestionBase;
using RepGestionBase.Replication;
using RepClient;
using IOLicence;
using RepCommon.Constantes;
using TemplateObjet;

namespace LienSGBDM
{
    /// <summary>
    /// Cette classe permet de transmettre au Contexte metier une série d'informations relatives à l'environnement : SGBD, transmission, etc...
    /// </summary>
    public class ContexteFrontEnd:RepGestionBase.ContexteMetier
	{

        /// <summary>
        /// Null while no server transaction is open; otherwise it holds the name the server
        /// returned and the nesting count Cpt. Every send, Commit and RollBack reads or clears it
        /// under _Mutex.
        /// </summary>
        ContexteTransaction _ContexteTransaction = null;
        /// <summary>
        /// Set to SGBDM.Replicateur in every constructor and used for uploads and notice
        /// interception, while the transaction packets go through SGBDM.Replicateur directly.
        /// </summary>
        public readonly RepStream RepStream;
        /// <summary>
        /// Serializes access to _ContexteTransaction and _Compteur, so a send cannot interleave
        /// with opening, committing or rolling back the same transaction.
        /// </summary>
        private object _Mutex = new object();

		#region Gestion des contextes : accesseurs des variables statiques de bdd.sgbd

        /// <summary>
        /// Uses the shared connection list as the pool. The administrator flag passed to the base
        /// is computed here by comparing the current user's token profile with
        /// TokenKind.Administrator.
        /// </summary>
        public ContexteFrontEnd(TemplateObjet.ProgressTraitment ProgressTraitment)
			:base(ProgressTraitment, SGBDM.ListeConnexions, Parametre.CurrentUser.Params, SGBDM.Replicateur.CurrentRights, 
                        SGBDM.Replicateur.CurrentService.TestingMode, 
                        SGBDM.Replicateur.CurrentToken.NoMagasin, 
                        SGBDM.Replicateur.CurrentToken.CodeCaisse, SGBDM.Replicateur.CurrentLicence,
                        SGBDM.Replicateur.CurrentService.NoReplicateur, 
                        SGBDM.Replicateur.CurrentService.IsMasterRep, 
                        SGBDM.Replicateur.CurrentUser.ProfilToken == TokenKind.Administrator, SGBDM.Replicateur.CurrentService.NUR, 
                        SGBDM.Replicateur.CurrentService.IsolatedMode,
                        SGBDM.Replicateur.CurrentUser.macHash)
		{
            RepStream = SGBDM.Replicateur;
		} 

        /// <summary>
        /// Wraps the given connection in a SqlDirectConnection so that the context works on that
        /// one connection instead of the shared list. LockContexteMetier relies on this
        /// constructor.
        /// </summary>
        public ContexteFrontEnd(TemplateObjet.ProgressTraitment ProgressTraitment, IDbConnection SQLConnection)
			:base(ProgressTraitment, new RepGestionSQL.SqlDirectConnection(SGBDM.ListeConnexions,SQLConnection), Parametre.CurrentUser.Params,
			            SGBDM.Replicateur.CurrentRights, 
                        SGBDM.Replicateur.CurrentService.TestingMode, 
                        SGBDM.Replicateur.CurrentToken.NoMagasin, 
                        SGBDM.Replicateur.CurrentToken.CodeCaisse, SGBDM.Replicateur.CurrentLicence,
                        SGBDM.Replicateur.CurrentService.NoReplicateur, 
                        SGBDM.Replicateur.CurrentService.IsMasterRep, 
                        SGBDM.Replicateur.CurrentUser.ProfilToken == TokenKind.Administrator, SGBDM.Replicateur.CurrentService.NUR,
                        SGBDM.Replicateur.CurrentService.IsolatedMode,
                        SGBDM.Replicateur.CurrentUser.macHash)
		{
            RepStream = SGBDM.Replicateur;
        }

        /// <summary>
        /// Uses the reader itself as the progress source and binds the context to the reader's own
        /// SQL connection.
        /// </summary>
        public ContexteFrontEnd(RepGestionSQL.SQLDirectReader Source)
            : base(Source, new RepGestionSQL.SqlDirectConnection(SGBDM.ListeConnexions,Source.SQLConnection), Parametre.CurrentUser.Params,
                        SGBDM.Replicateur.CurrentRights,
                        SGBDM.Replicateur.CurrentService.TestingMode,
                        SGBDM.Replicateur.CurrentToken.NoMagasin,
                        SGBDM.Replicateur.CurrentToken.CodeCaisse, SGBDM.Replicateur.CurrentLicence,
                        SGBDM.Replicateur.CurrentService.NoReplicateur,
                        SGBDM.Replicateur.CurrentService.IsMasterRep,
                        SGBDM.Replicateur.CurrentUser.ProfilToken == TokenKind.Administrator, SGBDM.Replicateur.CurrentService.NUR,
                        SGBDM.Replicateur.CurrentService.IsolatedMode,
                        SGBDM.Replicateur.CurrentUser.macHash)
        {
            RepStream = SGBDM.Replicateur;
        }


        /// <summary>
        /// Needed because a constructor initializer cannot run statements. It builds a tracker that
        /// logs into the business object's log, with no second argument.
        /// </summary>
        private static TemplateObjet.ProgressTraitment CreateTraitment(RepMetier.CMetier cmetier)
        {
            return new TemplateObjet.ProgressTraitment(cmetier.Logs, null);
           }

        /// <summary>
        /// Same session state as the first constructor, but progress and logs go into the given
        /// business object's log through CreateTraitment.
        /// </summary>
        public ContexteFrontEnd(RepMetier.CMetier CMetier)
            : base(CreateTraitment(CMetier),SGBDM.ListeConnexions, Parametre.CurrentUser.Params,
                        SGBDM.Replicateur.CurrentRights,
                        SGBDM.Replicateur.CurrentService.TestingMode,
                        SGBDM.Replicateur.CurrentToken.NoMagasin,
                        SGBDM.Replicateur.CurrentToken.CodeCaisse, SGBDM.Replicateur.CurrentLicence,
                        SGBDM.Replicateur.CurrentService.NoReplicateur,
                        SGBDM.Replicateur.CurrentService.IsMasterRep,
                        SGBDM.Replicateur.CurrentUser.ProfilToken == TokenKind.Administrator, SGBDM.Replicateur.CurrentService.NUR,
                        SGBDM.Replicateur.CurrentService.IsolatedMode,
                        SGBDM.Replicateur.CurrentUser.macHash)
        {
            RepStream = SGBDM.Replicateur;
        }

        public ContexteFrontEnd(TemplateObjet.ProgressTraitment ProgressTraitment, RepMetier.CMetier CMetier)
            : base(ProgressTraitment, SGBDM.ListeConnexions, Parametre.CurrentUser.Params,
                        SGBDM.Replicateur.CurrentRights,
                        SGBDM.Replicateur.CurrentService.TestingMode,
                        SGBDM.Replicateur.CurrentToken.NoMagasin,
                        SGBDM.Replicateur.CurrentToken.CodeCaisse, SGBDM.Replicateur.CurrentLicence,
                        SGBDM.Replicateur.CurrentService.NoReplicateur,
                        SGBDM.Replicateur.CurrentService.IsMasterRep,
                        SGBDM.Replicateur.CurrentUser.ProfilToken == TokenKind.Administrator, SGBDM.Replicateur.CurrentService.NUR,
                        SGBDM.Replicateur.CurrentService.IsolatedMode,
                        SGBDM.Replicateur.CurrentUser.macHash)
        {
            RepStream = SGBDM.Replicateur;
        }

        #endregion

        #region Communication avec le destination -ou- l'envoi de fi chier
        /// <summary>
        /// Without a target name, the server-side name is the local file name stripped of its
        /// directory, so "C:\tmp\a.csv" is stored as "a.csv".
        /// </summary>
        public override string SendFilesToReplicateur(string filename, string filename_to = null)
        {
            if (filename_to == null)
            {
                filename_to = System.IO.Path.GetFileName(filename);
            }

            return RepStream.UploadFile(ProgressTraitment, filename, filename_to, true, 10);
        }

        /// <summary>
        /// The stream is copied from its current position into a temporary file, and that file is
        /// uploaded. The finally block deletes the temporary file even when the upload throws.
        /// </summary>
        public override string SendFilesToReplicateur(Stream data, string filename_to = null)
        {
            var tempFile = System.IO.Path.GetTempFileName();
            try
            {
                using (var stream_out = File.Create(tempFile))
                {
                    data.CopyTo(stream_out);
                }
                // The temporary file's own name is never used as the target: a missing target name
                // becomes a fresh GUID string instead.
                return SendFilesToReplicateur(tempFile, filename_to == null ? Guid.NewGuid().ToString() : filename_to);
            }
            finally
            {
                File.Delete(tempFile);
            }
        }
        #endregion

        #region Gestion du contexte destination proprement dite

        /// <summary>
        /// Sends under the mutex with the current transaction name, or an empty name outside a
        /// transaction. A non-Ok answer becomes a RepException. The answer's StrErr text is parsed
        /// as the XML result.
        /// </summary>
        public override NoReturns SendToReplicateur(Instructions Instructions,RepPriorities RepPriorities = RepPriorities.Normal, JobTypes JobTypes = JobTypes.Standard, string[] No_Magasins = null, bool Differee = false)
		{
			lock(_Mutex)
			{
                try
                {
					RepMessage Answer = SGBDM.SendToReplicateur(ProgressTraitment, ReturnNameFile(), Instructions, RepPriorities, JobTypes, No_Magasins, Differee);
					if (Answer.AnswerCode != RepMessage.AnswerStatus.Ok)
					{
						throw new RepGestionBase.RepException(Answer);
					}
					// Counts successful sends; Transaction() resets this counter to 0 when it
					// opens a new transaction.
					_Compteur ++;
                    return SerializableXml<NoReturns>.LoadFromXML(Answer.StrErr);
                }
                catch
                {
					// Any failure discards the local transaction without sending ROLLBACK, so
					// IsTransaction turns false and a later Commit throws.
					_ContexteTransaction = null;
					throw;
                }
            }
        }
        /// <summary>
        /// Returns "" both when no transaction is open and when the open one has not received its
        /// name yet.
        /// </summary>
        private string ReturnNameFile()
        {
            if (_ContexteTransaction == null || _ContexteTransaction.TransactionName == null)
            {
                return "";
            }
            else
            {
                return _ContexteTransaction.TransactionName;
            }
        }
        /// <summary>
        /// Same rules as the batch overload, except that the transaction name is written into the
        /// job itself before it is sent.
        /// </summary>
        public override NoReturns SendToReplicateur(RepJob Job)
        {
            lock (_Mutex)
            {
                try
                {
                    Job.NomDeTransation=ReturnNameFile();
                    RepMessage Answer = SGBDM.SendToReplicateur(ProgressTraitment, Job);
                    if (Answer.AnswerCode != RepMessage.AnswerStatus.Ok)
                    {
                        throw new RepGestionBase.RepException(Answer);
                    }
                    _Compteur++;

                    return SerializableXml<NoReturns>.LoadFromXML(Answer.StrErr);

                }
                catch
                {
                    _ContexteTransaction = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Bypasses the mutex and the transaction entirely. A default executionDate
        /// (DateTime.MinValue) is forwarded unchanged.
        /// </summary>
        public override void EnqueueWork(RepCommon.RepQueuedWork Work, DateTime executionDate = default)
        {
            SGBDM.Replicateur.EnqueueWork(ProgressTraitment, Work, executionDate);
        }

        public override bool IsTransaction
        {
            get
            {
                lock (_Mutex)
                {
                    return (_ContexteTransaction != null);
                }
            }
        }

        /// <summary>
        /// Decrements the nesting count, and only the call that brings it to zero sends COMMIT. For
        /// example, two Transaction() calls give Cpt 2: the first Commit leaves 1 and returns an
        /// empty NoReturns, and the second sends COMMIT.
        /// </summary>
        public override NoReturns Commit()
        {
            ContexteTransaction ctx = null;
            ContextEventCommitArgs evt = null;

            try
            {
                lock (_Mutex)
                {
                    // Commit without an open transaction raises this logger exception.
                    if (_ContexteTransaction == null) throw new logger.UEG_Exception(16777375);
                    _ContexteTransaction.Cpt--;
                    if (_ContexteTransaction.Cpt == 0)
                    {
                        NoReturns Returns;

                        try
                        {
                            RepMessage Answer = null;

                            // While COMMIT runs, the server's notices tagged with the transaction
                            // name are routed to _NetworkNoticeHandler to update progress. The
                            // finally block unregisters the handler even if Send throws.
                            RepStream.InterceptNotice(_ContexteTransaction.TransactionName, _NetworkNoticeHandler);
                            try
                            {
                                VNWPacket Contenu = VNWPacket.BuildQuery("COMMIT", _ContexteTransaction.TransactionName);
                                Contenu.SetEncryption(VNWCrypting.None);
                                Answer = SGBDM.Replicateur.Send(ProgressTraitment, Contenu);
                            }
                            finally
                            {
                                RepStream.StopInterceptNotice(_ContexteTransaction.TransactionName, _NetworkNoticeHandler);
                            }
                            if (Answer != null && Answer.AnswerCode != RepMessage.AnswerStatus.Ok)
                            {
                                // A failure whose text contains the server's cancellation message
                                // is turned into CancelException, so callers can tell a user abort
                                // apart from an error.
                                if (Answer.StrErr.IndexOf("Annulation demandée par l'utilisateur")<0) throw new RepGestionBase.RepException(Answer);
                                else throw new TemplateObjet.CancelException();
                            }
                            Returns = SerializableXml<NoReturns>.LoadFromXML(Answer.StrErr);

                            // ctx is assigned only after the result is parsed. A failed COMMIT
                            // therefore skips OnEvCloture, while a throwing OnEvReload still
                            // reaches it.
                            evt = new ContextEventCommitArgs(Returns);
                            ctx = _ContexteTransaction;
                            _ContexteTransaction.OnEvReload(evt);
                            return Returns;
                        }
                        finally
                        {
                            // The transaction is forgotten whether COMMIT succeeded or not.
                            _ContexteTransaction = null;
                        }
                    }
                    return new NoReturns();
                }
            }
            finally
            {
                // OnEvCloture runs in the outer finally, after the lock is released, so its
                // handlers can open a new transaction without contending for the mutex.
                if (ctx != null)
                {
                    ctx.OnEvCloture(evt);
                }
            }
        }

        /// <summary>
        /// The net effect of the arithmetic is to assign the notice value: with CurrentNbMade at 40
        /// and a notice of "55", it becomes 40 + (55 − 40) = 55. A notice that does not parse as a
        /// number resets it to 0.
        /// </summary>
        private bool _NetworkNoticeHandler(VNWClient Source, string Notice, string NoticeMsg)
        {
            int intVal = 0;
            
            try
            {
                intVal = Convert.ToInt32(NoticeMsg);
            }
            catch { }
            this.ProgressTraitment.Stats.CurrentNbMade += intVal-this.ProgressTraitment.Stats.CurrentNbMade;
            return false;
        }

        /// <summary>
        /// Ignores the nesting count, so one call aborts every nested level. Without an open
        /// transaction it sends nothing.
        /// </summary>
        public override void RollBack()
        {
            lock (_Mutex)
            {
                try
                {
					if (_ContexteTransaction != null)
					{
						VNWPacket Contenu = VNWPacket.BuildQuery("ROLLBACK",ReturnNameFile() );
						Contenu.SetEncryption(VNWCrypting.None);

						RepMessage Answer = SGBDM.Replicateur.Send(ProgressTraitment, Contenu);
						if (Answer.AnswerCode != RepMessage.AnswerStatus.Ok)
						{
							throw new RepGestionBase.RepException(Answer);
						}
					}

                }
                finally
                {
                    // Cleared even when ROLLBACK fails, so the context never stays attached to a
                    // transaction the server may still consider open.
                    _ContexteTransaction = null;
                }
            }
        }

        /// <summary>
        /// Only the outermost call sends TRANSACTION. The server's StrErr text becomes the
        /// transaction name that later sends carry.
        /// </summary>
        public override ContexteTransaction Transaction()
        {
            lock (_Mutex)
            {
                if (_ContexteTransaction == null)
                {
                    try
                    {
                        _ContexteTransaction = new ContexteTransaction();

                        VNWPacket Contenu = VNWPacket.BuildQuery("TRANSACTION","");
                        Contenu.SetEncryption(VNWCrypting.None);

                        RepMessage Answer = SGBDM.Replicateur.Send(ProgressTraitment, Contenu);
                        if (Answer.AnswerCode != RepMessage.AnswerStatus.Ok)
                        {
                            throw new RepGestionBase.RepException(Answer);
                        }
                        _Compteur = 0;
                        _ContexteTransaction.TransactionName = Answer.StrErr;
                    }
					catch
					{
						// Dropping the half-built object keeps IsTransaction false when the server
						// refuses to open a transaction.
						_ContexteTransaction = null;
                        throw;
					}
				}

				// Every call, including the first, adds a nesting level that needs its own Commit.
				_ContexteTransaction.Cpt++;

				return _ContexteTransaction;
			}
		}

        /// <summary>
        /// Takes one connection out of the pool and returns a new context bound to it. That new
        /// context records the connection and the pool, so UnLock must be called on the returned
        /// context to give the connection back. The cast throws if the pool is not an
        /// ISqlConnectionsPoolPrimaire.
        /// </summary>
        public override RepGestionBase.ContexteMetier LockContexteMetier()
        {
            IDbConnection SQLConn = ((TemplateObjet.ISqlConnectionsPoolPrimaire)Pool).GetConnection(this.ProgressTraitment);

            return new ContexteFrontEnd(this.ProgressTraitment, SQLConn) { _LockSqlConnection = SQLConn, _LockPool = Pool };
        }
        RepGestionSQL.ISqlConnectionsPool _LockPool;
        /// <summary>
        /// Does nothing on a context that was not created by LockContexteMetier, because
        /// _LockSqlConnection is then null.
        /// </summary>
        public override void UnLock()
        {
            if (_LockSqlConnection != null) ((TemplateObjet.ISqlConnectionsPoolPrimaire)_LockPool).Delock(_LockSqlConnection);
        }
        IDbConnection _LockSqlConnection = null;

        #endregion
    }
}
