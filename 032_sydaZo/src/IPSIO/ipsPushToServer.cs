/*
 * Runs, for one site, a background loop that sends the site every row changed since the revision
 * the site last acknowledged. Each round first reloads the site's revisions when
 * `_Site.ReloadRevisions` asks for it, then runs each pusher in turn. A pusher reads its
 * Modifications and Suppressions queries on a pooled connection, writes the rows as XML, encrypts
 * it with `_Site.AESProvider` and posts it. The loop sorts failures into immediate retries, a
 * temporary closure and other errors, each with its own wait. `Stop` sets `_Ended`, cancels any
 * web exchange in progress and joins the thread.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using LoadResources;
using RepGestionBase;
using TemplateObjet;

namespace sydaZo.IPSIO
{
	/// <summary>
	/// Envoi au site IPS (service vers site) : chaque pousseur lit les lignes changées depuis la révision que le site
	/// a reçue et les lui envoie (action « push », données XML chiffrées AES en base 64, signées de la clé d'export) ;
	/// le site rend ses révisions (action « revisions ») au départ et quand il demande une mise au point (RELOAD).
	/// </summary>
	public partial class ipsPushToServer
	{
		private bool _Ended = false;
		private ProgressTraitment _Traitment;
		private readonly ReplicationDaemon _ParentDaemon;
		private readonly ipsSite _Site;
		private Thread _Thread;

		public ipsPushToServer(ReplicationDaemon ParentDaemon, ipsSite Site)
		{
			_ParentDaemon = ParentDaemon;
			_Site = Site;
			_Site.P2S_Log = _ParentDaemon.Logs.CreateLogOperation(string.Format("ips p>s ({0})", Site.InternalName));
			// Clé AES des données : celle partagée avec le site (clé d'import et AuthID) ; l'IV suit la clé d'export (ChangeExportKey)
			_Site.AESProvider = Aes.Create();
			// SHA-256 always yields 32 bytes, so the AES key is 256 bits and is derived from
			// `SignImportKey` followed by `AuthID`.
			using (SHA256 Sha = SHA256.Create())
				_Site.AESProvider.Key = Sha.ComputeHash(Encoding.UTF8.GetBytes(Site.SignImportKey + Site.AuthID));
		}

		public void Start()
		{
			// Calling Start again first stops the running thread, so one instance never runs two
			// loops.
			if (_Thread != null)
			{
				Stop();
			}

			_Traitment = _ParentDaemon.GetGeneralTraitment();
			_Ended = false;
			Thread newThread = new Thread(() =>
			{
				using (_Site.P2S_Log.DoAndLog("Envoi au site «{0}»", _Site.SiteName))
				{
					try
					{
						// Counts consecutive RetryExceptions; any round that ends without throwing
						// resets it to 0.
						int Reprises = 0;
						while (!_Ended)
						{
							_Traitment.CancelCheck();

							try
							{
								// False means no pusher had rows, so the loop polls again after 30
								// s.
								if (!_Pousser())
								{
									_Site.P2S_Log.DoChange("attente données à envoyer");
									_Traitment.CancelableSleep(1000 * 30);
								}
								Reprises = 0;
							}
							catch (ipsPushToServer.RetryException ex)
							{
								// Une reprise suit tout de suite (nouveau challenge, puis révisions à recharger) ; une troisième de suite attend
								_Site.P2S_Log.Info(ex.Message);
								if (++Reprises > 2 && !_Ended)
									using (_Site.P2S_Log.Do("Attente 30secs")) _Traitment.CancelableSleep(30 * 1000);
							}
							catch (ipsPushToServer.PushException ex)
							{
								if (!_Ended)
								{
									// A site error whose text contains " IS CLOSED " counts as a
									// temporary closure and gets a warning and a 60 s wait instead
									// of an error and 30 s.
									if (ex.ErrStr.Contains(" IS CLOSED "))
									{
										_Site.P2S_Log.Warning("La réplication de Polaris vers {0} est provisoirement fermée ! ({1})", _Site.SiteName, ex.ErrStr);
										using (_Site.P2S_Log.Do("Attente 60secs")) _Traitment.CancelableSleep(1000 * 60);
									}
									else
									{
										_Site.P2S_Log.Error(ex);
										using (_Site.P2S_Log.Do("Attente 30secs")) _Traitment.CancelableSleep(30 * 1000);
									}
								}
							}
							catch (CancelException)
							{
								// Rethrown so cancellation leaves the loop through the outer
								// handler instead of being logged and retried.
								throw;
							}
							catch (Exception ex)
							{
								if (!_Ended)
								{
									_Site.P2S_Log.Error(ex);
									using (_Site.P2S_Log.Do("Attente 30secs")) _Traitment.CancelableSleep(30 * 1000);
								}
							}
						}
					}
					catch (CancelException)
					{
						_Site.P2S_Log.Info("Demande de fin de l'envoi IPS par un sous-système");
					}
				}

				// Reset when the thread exits so a later Start begins from a clean state.
				_Ended = false;
				_Thread = null;
			});

			newThread.Name = "IPS P->S";
			this._Thread = newThread;
			newThread.Start();
		}

		public void Stop()
		{
			// Set before the join so the loop and the pusher iteration exit at their next check;
			// CancelAsync keeps Join from waiting on a network exchange.
			_Ended = true;

			Thread oldThread = _Thread;
			if (oldThread == null)
				return;

			WebClient oldWebClient = _Site.WebClient;
			if (oldWebClient != null)
				oldWebClient.CancelAsync();

			oldThread.Join();
		}

		/// <summary>Un tour d'envoi : les révisions du site si besoin, puis chaque pousseur ; vrai si des lignes sont parties</summary>
		private bool _Pousser()
		{
			if (_Site.ReloadRevisions)
				_ChargerRevisions();

			bool Envoye = false;
			foreach (ipsPushers.ipsPusher Pusher in ipsPushers.Liste)
			{
				if (_Ended) break;
				// `|=` runs every pusher even after an earlier one has sent; only a stop breaks
				// the iteration.
				Envoye |= _Pousser(Pusher);
			}
			return Envoye;
		}

		/// <summary>Lit les révisions que le site a reçues, par pousseur (« id étiquette » par ligne)</summary>
		private void _ChargerRevisions()
		{
			using (_Site.P2S_Log.Do("Lecture des révisions du site"))
			{
				string ErrStr;
				string Retour = _Site.SendToSite(_Traitment, "revisions", null, out ErrStr);
				if (Retour != "OK")
					throw new ipsPushToServer.PushException(Retour, ErrStr);

				// Every known pusher is reset to an empty revision before parsing, so a pusher
				// missing from the reply starts again from the beginning.
				_Site.StatusByPusherId.Clear();
				foreach (ipsPushers.ipsPusher Pusher in ipsPushers.Liste)
					_Site.StatusByPusherId[Pusher.ID] = new ipsSiteStatus { PusherId = Pusher.ID };
				foreach (string Ligne in ErrStr.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] Champs = Ligne.Trim().Split(' ');
					// Lines without exactly two fields, or naming an unknown pusher, are ignored;
					// "articles X" sets the articles revision to `ipsRevision("X")`.
					if (Champs.Length == 2 && _Site.StatusByPusherId.ContainsKey(Champs[0]))
						_Site.StatusByPusherId[Champs[0]].Revision = new ipsRevision(Champs[1]);
				}
				// Cleared only after a successful read; an exception above leaves it set, so the
				// next round reloads.
				_Site.ReloadRevisions = false;
			}
		}

		/// <summary>Envoie au site les lignes du pousseur postérieures à sa révision ; vrai s'il y en avait</summary>
		private bool _Pousser(ipsPushers.ipsPusher Pusher)
		{
			ipsSiteStatus Status;
			// A pusher with no status yet gets one holding the empty revision.
			if (!_Site.StatusByPusherId.TryGetValue(Pusher.ID, out Status))
				_Site.StatusByPusherId[Pusher.ID] = Status = new ipsSiteStatus { PusherId = Pusher.ID };

			// Starts at the site's revision and rises to the greatest row revision read across
			// both queries; this becomes the "revision" sent.
			ipsRevision Revision = Status.Revision;
			int Lignes = 0;
			StringBuilder Xml = new StringBuilder();
			IDbConnection Connexion = _ParentDaemon.SqlPool.GetConnection(_Traitment);
			try
			{
				using (XmlWriter Writer = XmlWriter.Create(Xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
				{
					Writer.WriteStartElement("Push");
					Writer.WriteAttributeString("Pousseur", Pusher.ID);
					// Enum order puts Modifications before Suppressions, each in its own element.
					foreach (IPSIOQueryType QueryType in Enum.GetValues(typeof(IPSIOQueryType)))
					{
						Writer.WriteStartElement(QueryType.ToString());
						using (IDbCommand Command = Connexion.CreateCommand())
						{
							Command.CommandText = _Site.GetPusherQuery(Pusher, QueryType);
							_Parametre(Command, "site", Convert.ToInt64(_Site.NoSiSite));
							_Parametre(Command, "magasin", _Site.NoMagasin == "" ? (object)DBNull.Value : Convert.ToInt64(_Site.NoMagasin));
							// @date and @id are the site's current revision, so the query returns
							// only later rows.
							_Parametre(Command, "date", Status.Revision.Date);
							_Parametre(Command, "id", Status.Revision.Id);
							using (IDataReader Reader = Command.ExecuteReader())
							{
								while (Reader.Read())
								{
									_Traitment.CancelCheck();
									// Columns 0 and 1 are the row's revision; data starts at
									// column 2.
									ipsRevision Ligne = new ipsRevision(Reader.GetDateTime(0), Reader.GetString(1));
									if (Ligne.CompareTo(Revision) > 0)
										Revision = Ligne;
									Writer.WriteStartElement("Ligne");
									for (int i = 2; i < Reader.FieldCount; i++)
									{
										// Null columns are left out of the row element instead of
										// being written empty.
										if (Reader.IsDBNull(i)) continue;
										object Valeur = Reader.GetValue(i);
										// Invariant culture keeps numbers and dates independent of
										// the server's locale.
										Writer.WriteElementString(Reader.GetName(i), Valeur is IFormattable ? ((IFormattable)Valeur).ToString(null, System.Globalization.CultureInfo.InvariantCulture) : Valeur.ToString());
									}
									Writer.WriteEndElement();
									Lignes++;
								}
							}
						}
						Writer.WriteEndElement();
					}
					Writer.WriteEndElement();
				}
			}
			finally
			{
				_ParentDaemon.SqlPool.Delock(Connexion);
			}

			// No rows from either query: nothing is sent and the status is unchanged.
			if (Lignes == 0)
				return false;

			using (_Site.P2S_Log.DoAndLog("Envoi de {0} : {1} ligne(s)", Pusher.HumanName.ToLower(), Lignes))
			{
				string Data;
				using (ICryptoTransform Chiffreur = _Site.AESProvider.CreateEncryptor())
				{
					byte[] Clair = Encoding.UTF8.GetBytes(Xml.ToString());
					Data = Convert.ToBase64String(Chiffreur.TransformFinalBlock(Clair, 0, Clair.Length));
				}
				_Site.InformTA(_Traitment, Pusher, Data.Length);

				NameValueCollection Args = new NameValueCollection();
				Args.Add("pusher", Pusher.ID);
				// "from" is the revision the site already has and "revision" the highest one in
				// this batch.
				Args.Add("from", Status.Revision.Tag);
				Args.Add("revision", Revision.Tag);
				Args.Add("data", Data);
				string ErrStr;
				string Retour = _Site.SendToSite(_Traitment, "push", Args, out ErrStr);
				if (Retour != "OK")
					throw new ipsPushToServer.PushException(Retour, ErrStr);
				// Advanced only after an OK; a failed push throws first, so the same rows are read
				// and sent again next round.
				Status.Revision = Revision;
			}
			return true;
		}

		private static void _Parametre(IDbCommand Command, string Nom, object Valeur)
		{
			IDbDataParameter P = Command.CreateParameter();
			P.ParameterName = Nom;
			P.Value = Valeur;
			// A DBNull value gets an explicit Int64 type.
			if (Valeur == DBNull.Value)
				P.DbType = DbType.Int64; // magasin absent : aucune ligne
			Command.Parameters.Add(P);
		}
	}
}
