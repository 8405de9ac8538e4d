/*
 * Keeps one background thread per site that polls the site's URL with action=pop, applies any SOAP
 * requests in the reply through a pooled SQL connection, and then acknowledges them with
 * action=confirm and the tag the reply supplied. Start and Stop share the _Ended flag and _Thread:
 * the loop checks _Ended between calls, and Stop also detaches the reused _WebClient. Failures are
 * logged and followed by a cancelable wait, 60 seconds when the error text contains " IS CLOSED "
 * and 30 seconds otherwise. A CancelException raised by the progress object ends the thread.
 */
using System;
using System.Threading;
using LoadResources;
using logger;
using sydaZo.Importation.Requests;
using RepGestionBase;
using RepGestionSQL;
using System.Data;
using System.Text;
using TemplateObjet;
using System.Net;
using System.IO;
using NetworkLayer.Utilitaires;

namespace sydaZo.IPSIO
{
    public class ipsPopFromServer
    {
        /// <summary>
        /// Set by Stop to end the polling loop; the thread clears it again on exit so a later Start
        /// begins from false.
        /// </summary>
        private bool _Ended = false;
        /// <summary>
        /// Client reused across polls; set to null after any failed request or by Stop, and rebuilt
        /// lazily in _Listen.
        /// </summary>
        private CookieAwareWebClient _WebClient;
        private ProgressTraitment _Traitment;
        private ReplicationDaemon _ParentDaemon;
        private ipsSite _Site;
        /// <summary>
        /// Incremented before each poll and sent as the rid parameter, so successive polls of one
        /// instance carry 1, 2, 3 and so on.
        /// </summary>
        private int _RequestId = 0;

        private Thread _Thread;
        private readonly ULog _Logs;

        public ipsPopFromServer(ReplicationDaemon ParentDaemon, ipsSite Site)
        {
            _ParentDaemon = ParentDaemon;
            _Logs = _ParentDaemon.Logs.CreateLogOperation(string.Format("ips s>p ({0})", Site.InternalName));
            _Site = Site;
        }

        public void Start()
        {
            // Starting while a thread exists first stops it, and Stop waits for that thread to
            // finish.
            if (_Thread != null)
            {
                Stop();
            }

            // Each start takes the daemon's general progress object; its CancelCheck and
            // CancelableSleep are where cancellation surfaces as CancelException.
            _Traitment = _ParentDaemon.GetGeneralTraitment();
            _Ended = false;
            Thread newThread = new Thread(() =>
            {
                using (_Logs.DoAndLog("Gestion du site «{0}»", _Site.SiteName))
                {
                    try
                    {
                        // One iteration is one poll plus an optional confirm; the wait when no
                        // data is pending happens inside Traitment, so the loop itself does not
                        // sleep after a success.
                        while (!_Ended)
                        {
                            _Traitment.CancelCheck();

                            try
                            {
                                _Listen(null);
                            }
                            catch (ipsPushToServer.PushException ex)
                            {
                                // Errors raised after Stop set _Ended are neither logged nor
                                // followed by a wait, so the loop exits promptly.
                                if (!_Ended)
                                {
                                    // The match is on the error text only: a KO body containing "
                                    // IS CLOSED " is treated as a temporary closure and gets the
                                    // longer 60 second wait.
                                    if (ex.ErrStr.Contains(" IS CLOSED "))
                                    {
                                        _Logs.Warning("La réplication de {0} vers Polaris est provisoirement fermée ! ({1})", _Site.SiteName, ex.ErrStr);
                                        using (_Logs.Do("Attente 60secs")) _Traitment.CancelableSleep(1000 * 60);
                                    }
                                    else
                                    {
                                        _Logs.Error(ex);
                                        using (_Logs.Do("Attente 30secs"))
                                            _Traitment.CancelableSleep(30 * 1000);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (!_Ended)
                                {
                                    _Logs.Error(ex);
                                    using (_Logs.Do("Attente 30secs"))
                                        _Traitment.CancelableSleep(30 * 1000);
                                }
                            }
                        }
                    }
                    catch (CancelException)
                    {
                        _Logs.Info("Demande de fin de l'écoute IPS par un sous-système");
                    }
                }

                // Reset on exit so a later Start sees no running thread and a cleared stop flag.
                _Ended = false;
                _Thread = null;
            });

            newThread.Name = "IPS S->P";
            this._Thread = newThread;
            newThread.Start();
        }

        public void Stop()
        {
            // Set first so the loop leaves after its current iteration, even when no thread is
            // recorded.
            _Ended = true;

            Thread oldThread = _Thread;
            if (oldThread == null)
                return;

            // Detaching the client makes the next _Listen build a new one; CancelAsync is
            // requested on the old one.
            WebClient oldWebClient = _WebClient;
            _WebClient = null;
            if (oldWebClient != null)
                oldWebClient.CancelAsync();

            // Blocks the caller until the thread has left its loop, which may include a pending
            // request or a cancelable sleep.
            oldThread.Join();
        }

        /// <summary>
        /// Two modes chosen by ConfirmTag: null or empty sends a pop request and hands the body to
        /// Traitment, while any other value sends a confirm for that tag. A pop that yields a tag
        /// calls _Listen again with it, so the recursion goes at most one level deep.
        /// </summary>
        private void _Listen(string ConfirmTag)
        {
            if (_Ended)
            {
                return;
            }
            CookieAwareWebClient theWebClient = _WebClient;
            if (theWebClient == null)
            {
                theWebClient = new CookieAwareWebClient();
                theWebClient.Encoding = System.Text.Encoding.UTF8;
                _WebClient = theWebClient;
            }

            try
            {
                if (ConfirmTag == null || ConfirmTag == "")
                {
                    using (_Logs.Do("Ecoute"))
                    {
                        // Premiere connexion
                        string Signature = _Site.ComputeSignature(_Site.SignImportKey, "pop", "");

                        // The token signs action "pop" with empty data under the current import
                        // key, which a NEW CHALLENGE reply replaces.
                        _RequestId++;
                        theWebClient.TimeOut = 30000;
                        
                        // The query carries protocol=2, pushMode=0, the product version as sdv,
                        // the signature as token and the counter as rid; the whole body is read
                        // into a string before Traitment parses it line by line.
                        using (StringReader Data = new StringReader(theWebClient.DownloadString(string.Format("{0}?action=pop&protocol=2&pushMode=0&sdv={1}&token={2}&rid={3}", _Site.URL, LoadPack.ProductVersion.ToString(), Signature, _RequestId))))
                        {
                            _Logs.DoChange("Traitement des données importées");
                            string Confirm = Traitment(Data);
                            // An empty or null tag means there is nothing to acknowledge, as after
                            // NEW CHALLENGE, CONFIRMED, a cancellation or an OK with no update.
                            if (Confirm != "" && Confirm != null)
                            {
                                _Listen(Confirm);
                            }
                        }
                    }
                }
                else
                {
                    using (_Logs.Do("Validation"))
                    {
                        // On a reçu un message confirm
                        string Signature = _Site.ComputeSignature(_Site.SignImportKey, "confirm", "");

                        // The confirm reply is downloaded and discarded; only a failure, through
                        // the catch below, has an effect.
                        theWebClient.DownloadData(new Uri(string.Format("{0}?action=confirm&sdv={1}&tag={2}&token={3}",
                                                                            _Site.URL, LoadPack.ProductVersion.ToString(), ConfirmTag, Signature)));
                    }
                }
            }
            catch
            {
                // Any failure drops the shared client so the next poll starts with a fresh one,
                // then rethrows to the loop's handlers.
                _WebClient = null;
                throw;
            }
        }

        /// <summary>
        /// Parses the pop reply. The first line, with leading dots removed, is the status, so
        /// "..OK" reads as "OK". For OK, a second line of "0" means no update; otherwise the next
        /// line is the confirm tag and the rest is an XML SOAPMsg whose requests are processed in
        /// order. Returns the tag to confirm, or null when nothing should be confirmed.
        /// </summary>
        private string Traitment(StringReader dataStream)
        {
            string Confirm;

            if (_Ended) return null;

            _Logs.DoChange("Importation données");

            string returned_parameters = dataStream.ReadLine().TrimStart('.');
            switch (returned_parameters)
            {
                case "OK":
                    if (dataStream.ReadLine() == "0")
                    {
                        // Pas de mise à jour
                        break;
                    }
                    else
                    {
                        Confirm = dataStream.ReadLine();
                        // The XML is read from the reader's current position, just after the
                        // status, count and tag lines.
                        SOAPMsg recv = SerializableXml<SOAPMsg>.LoadFromXML(dataStream);

                        if (recv == null)
                            throw new Exception(LoadPack.Translate("Le message PUSH du site n'a pas pu être décodé !"));

                        // One pooled connection serves every request of the message and is
                        // released in finally, whether processing succeeds, is cancelled or
                        // throws.
                        IDbConnection sqlConnection = _ParentDaemon.SqlPool.GetConnection(_Traitment);
                        try
                        {
                            StringBuilder Messages = new StringBuilder();
                            foreach (SOAPRequest item in recv.Requests)
                            {
                                using (_Logs.DoAndLog("Importation de {0}", item.HumanName().ToLower()))
                                {
                                    // Each request is marked as coming from a push and tied to
                                    // this site's NoSiSite before processing; Messages collects
                                    // output across all of them.
                                    item.IsFromPush = true;
                                    item.SetIdSite(_Site.NoSiSite);
                                    item.Process(new ContexteReplicateur(_Traitment, _ParentDaemon.CreateEnvironment(), sqlConnection), Messages);
                                }
                            }

                            return Confirm;
                        }
                        catch (CancelException) {
                            // Returning null skips the confirm, so the site receives no
                            // acknowledgement for this message.
                            return null; // Cancellation, on fait rien de plus
                        }
                        finally
                        {
                            _ParentDaemon.SqlPool.Delock(sqlConnection); // Cancellation, ou fin d'un process non bloquant, donc on annule et on libère le lock
                        }
                    }

                case "KO":
                    // The rest of the body becomes the error text that the loop inspects for " IS
                    // CLOSED ".
                    String ErrStr = dataStream.ReadToEnd();
                    throw new ipsPushToServer.PushException(returned_parameters, ErrStr);

                case "NEW CHALLENGE":
                    // The remaining body becomes the import key for the next pop and confirm
                    // signatures; returning null skips the wait, so the next poll follows at once.
                    _Site.ChangeImportKey(dataStream.ReadToEnd());
                    return null;

                case "CONFIRMED":
                    return null; // Message confirmé, on fait les actions réseaux de polaris avant la nouvelle écoute

                default:
                    // Any other status is handled like KO, with the remaining body as the error
                    // text.
                    String unexpectedErrCode = dataStream.ReadToEnd();
                    throw new ipsPushToServer.PushException(returned_parameters, unexpectedErrCode);
            }
            // Attente avant nouvelle écoute en l'absence de données
            _Logs.DoChange("attente données à importer");
            // Reached only for OK followed by "0": a 30 second cancelable wait before the next
            // poll.
            _Traitment.CancelableSleep(1000 * 30);

            return null;
        }
    }
}
