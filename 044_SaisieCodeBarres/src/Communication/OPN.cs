/*
 * Reads barcodes from a handheld scanner over serial ports and turns them into replicated
 * documents. ImportFromOPN2001 loads the scanner library by reflection and tries each COM port in
 * turn. For each port it opens the port, counts how often each code was scanned and checks the
 * device serial against the licence. It then writes a header document and its lines through the
 * replicator, and clears the device only when every reported code was read. _CheckDevice and
 * _ChangeDevice query a licence server over HTTP and map its plain-text answers to results, and
 * the finally block calls Restore after each port it tries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

using Constantes = RepCommon.Constantes;
using RepGestionBase.Replication;
using LienSGBDM;

namespace SaisieCodeBarres.Communication
{
    class OPN
    {
        #region Importation sur procédures OPN2001
        /// <summary>
        /// Importer tt les codes à partir d'une douchette OPN2001
        /// </summary>
        public static object ImportFromOPN2001(LienSGBDM.ContexteFrontEnd ctx, ListeSaisie.ListeSaisieType Type,out string SerialNumber,Tuple<string,string> MagsIfTransfert = null)
        {
            // Assigned first so that the out parameter is set on every return path, including the
            // early ones below.
            SerialNumber = "";
            try
            {
                System.Reflection.Assembly oAssembly = null;
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. The native wrapper
                // has to match the process, so each case loads a different assembly by a relative
                // file name.
                if (IntPtr.Size == 4)
                {
                    oAssembly = System.Reflection.Assembly.LoadFrom("Opticon.csp2.net.dll");	// load the dll
                }
                else
                {
                    oAssembly = System.Reflection.Assembly.LoadFrom("Opticon.csp2Ex.net.dll");	// load the dll
                }
                // The lookup ignores case and returns null instead of throwing. A missing class
                // makes the whole import return false, boxed as object.
                Type oType = oAssembly.GetType("Opticon.csp2", false, true);	            // make a reference to the initial public class in the class library
                if (oType == null)
                {
                    return false;
                }

                // Every entry point is resolved once here and later called with Invoke(null, ...),
                // since all are static.
                System.Reflection.MethodInfo oMethodInit = oType.GetMethod("Init", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // The empty Type array restricts the lookup to the parameterless overload of each
                // method.
                System.Reflection.MethodInfo oMethodRestore = oType.GetMethod("Restore", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { }, null);
                System.Reflection.MethodInfo oMethodReadData = oType.GetMethod("ReadData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { }, null);                
                
                // GetPacket fills a BarCodeDataPacket through a ref parameter, so its signature is
                // matched with MakeByRefType on the nested type.
                Type pckType = oType.GetNestedType("BarCodeDataPacket");
                System.Reflection.MethodInfo oMethodGetPacket = oType.GetMethod("GetPacket", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { pckType.MakeByRefType(), typeof(int) }, null);
                
                System.Reflection.MethodInfo oMethodClearData = oType.GetMethod("ClearData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { }, null);
                System.Reflection.MethodInfo oMethodInterrogate = oType.GetMethod("Interrogate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { }, null);
                System.Reflection.MethodInfo oMethodDataAvailable = oType.GetMethod("DataAvailable", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { }, null);
                // GetDeviceId returns the id through a ref string, matched the same way.
                System.Reflection.MethodInfo oMethodGetDeviceId = oType.GetMethod("GetDeviceId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(string).MakeByRefType() }, null);

                bool TrouveUnDevice = false;

                // This value stays in place until a device reports an id. When no device answers,
                // the caller gets "0".
                SerialNumber = "0";
                foreach (string port in SerialPort.GetPortNames())
	            {
                    // Only names containing COM are tried, and the number left after removing COM
                    // is what Init expects: COM3 gives 3.
                    if (port.IndexOf("COM") >= 0)
                    {                        
                        // One tally per port, so that scanning the same barcode three times gives
                        // a single entry with value 3, which becomes that line's quantity.
                        Dictionary<string, int> CodesCompteur = new Dictionary<string, int>();
                        int noserie_CE = int.Parse(port.Replace("COM", "").Trim());
                        try
                        {
                            int res = -1;
                            try
                            {
                                // If Init throws or returns a negative value, the port is skipped.
                                // The continue still runs the finally block, so Restore is called
                                // before the next port.
                                res = (int)oMethodInit.Invoke(null, new object[] { noserie_CE });
                            }
                            catch
                            {
                                continue;
                            }

                            if (res < 0) { continue; }
                            // This is the count the device says it holds. When it is zero the
                            // block below is skipped and the loop goes on to the next port.
                            int nbdata = (int)oMethodDataAvailable.Invoke(null, null);
                            int nbdata_lus = 0;
                            if (nbdata > 0)
                            {
                                // Interrogate must succeed before ReadData is called. A negative
                                // result skips this port.
                                res = (int)oMethodInterrogate.Invoke(null, null);
                                if (res < 0)
                                {
                                    continue;
                                }

                                // ReadData returns how many packets were transferred. Each one is
                                // fetched by index and its strBarData field is tallied.
                                int ps1 = (int)oMethodReadData.Invoke(null, null);
                                for (int jj = 0; jj < ps1; jj++)
                                {
                                    object[] methodArgs = new object[] {null, jj};
                                    oMethodGetPacket.Invoke(null, methodArgs);

                                    // methodArgs[0] starts as null and holds the filled packet
                                    // after Invoke, because the by-ref argument is written back
                                    // into the array.
                                    string Code = (string)pckType.GetField("strBarData").GetValue(methodArgs[0]);
                                    // This counts every packet, duplicates included, for the
                                    // comparison with nbdata before clearing.
                                    nbdata_lus++;

                                    if (CodesCompteur.ContainsKey(Code))
                                    {
                                        CodesCompteur[Code]++;
                                    }
                                    else
                                    {
                                        CodesCompteur.Add(Code, 1);
                                    }
                                }
                                // Set as soon as codes have been read, and later skips on this
                                // port do not reset it.
                                TrouveUnDevice = true;

                                string strSerNum = "";
                                // strSerNum only seeds the by-ref slot. The device id is read back
                                // from ps3[0] after the call.
                                object[] ps3 = new object[] {strSerNum};
                                res = (int)oMethodGetDeviceId.Invoke(null, ps3);
                                if (res < 0)
                                {
                                    continue;
                                }
                                SerialNumber = (string)ps3[0];

                                // Convert.ToDecimal throws on a non-numeric id, which the general
                                // catch below logs as a communication error for this port. A zero
                                // id skips the port.
                                if (Convert.ToDecimal(SerialNumber) == 0)
                                {
                                    continue;
                                }

                                //Vérifier que l'appareil est autorisé
                                bool LicenceOK = false;

                                // The serial is accepted locally when it appears in the current
                                // licence's list for this device type. Otherwise the licence
                                // server is asked.
                                IOLicence.IOLicenceList lstLicence = LienSGBDM.SGBDM.Replicateur.CurrentLicence.Lists.GetList("OPN-2001");
                                if (lstLicence != null) { if (lstLicence.Values.Contains(SerialNumber)) { LicenceOK = true; } }
                                
                                if (!LicenceOK)
                                {
                                    // A negative or positive int aborts with an UEG_Exception,
                                    // which is rethrown rather than logged. Zero lets the import
                                    // continue. A string array is returned as is, so the caller
                                    // can receive true, false or that array.
                                    object CheckResult = _CheckDevice(ctx.ProgressTraitment, "OPN-2001", SerialNumber);
                                    if (CheckResult is int)
                                    {
                                        int iCheckResult = (int)CheckResult;
                                        if (iCheckResult < 0)
                                        {
                                            throw new logger.UEG_Exception(150995059, LoadResources.LoadPack.Translate("Impossible d'importer des données depuis cet appareil, le serveur de licence à renvoyé une erreur !"));
                                        }
                                        else if (iCheckResult > 0)
                                        {
                                            throw new logger.UEG_Exception(150995059, LoadResources.LoadPack.Translate("Impossible d'importer des données depuis cet appareil, votre licence ne vous le permet pas ! Veuillez contacter votre revendeur."));
                                        }
                                    }
                                    else if (CheckResult is string[])
                                    {//Autre appareil

                                        return ((string[])CheckResult);
                                    }
                                }

                                string DocNo = "";
                                string StatusMsg = "";
                                int msgShwStyle = 0;

                                // These header fields are shared by every document kind. Only
                                // RetourFournisseur adds the store number.
                                RepGestionBase.Replication.Fields fEntete = new Fields();
                                fEntete.Add(new Field("date", DateTime.Now));
                                fEntete.Add(new Field("libelle", LoadResources.LoadPack.Translate("Importation saisie par codes barres")));
                                fEntete.Add(new Field("maj",-1));
                                
                                // Type picks the header table (DocNo), the line table (StatusMsg)
                                // and msgShwStyle, which is handed back to the caller.
                                // ChangementDePrix throws NotSupportedException, which the general
                                // catch logs as a warning for the port.
                                switch (Type)
                                {
                                    case ListeSaisie.ListeSaisieType.ChangementDePrix:
                                        DocNo = "entprixbar";
                                        StatusMsg = "prixcode";

                                        throw new NotSupportedException();
                                    case ListeSaisie.ListeSaisieType.Inventaire:
                                        DocNo = "entinvbar";
                                        StatusMsg = "invcode";
                                        msgShwStyle = 0;
                                        break;
                                    case ListeSaisie.ListeSaisieType.Reception:
                                        DocNo = "entrecbar";
                                        StatusMsg = "reccode";
                                        msgShwStyle = 2;
                                        break;
                                    case ListeSaisie.ListeSaisieType.RetourFournisseur:
                                        DocNo = "entmvtbar";
                                        StatusMsg = "mvtcode";
                                        fEntete.Add(new Field("no_magasin", SGBDM.Replicateur.CurrentService.NoMagasin));
                                        msgShwStyle = 3;
                                        break;
                                    case ListeSaisie.ListeSaisieType.Transfert:
                                        DocNo = "enttrabar";
                                        StatusMsg = "tracode";
                                        msgShwStyle = 1;
                                        break;
                                }

                                
                                // The header is sent on its own first, so that its internal number
                                // can be read from the returns before any line refers to it.
                                InstructionInsert iiEntete = new InstructionInsert(DocNo,fEntete);
                                Instructions ii = new Instructions();
                                ii.Add(iiEntete);

                                Constantes.JobTypes jtype = Constantes.JobTypes.ActionInventoryBarcode;
                                // An inventory uses the Start job type for its header and all its
                                // lines. Every other kind uses the plain barcode job type.
                                if (Type == ListeSaisie.ListeSaisieType.Inventaire) { jtype = Constantes.JobTypes.ActionInventoryBarcode_Start; }

                                NoReturns noreturns = ctx.SendToReplicateur(ii, Constantes.RepPriorities.High, jtype);
                                // The same Instructions object is reused as the batch for the
                                // lines.
                                ii.Clear();

                                //Récupérer le No_Interne du document synchronisé immédiatement
                                string no_interne = noreturns.ReturnNo_Interne(DocNo);

                                foreach (KeyValuePair<string, int> Key in CodesCompteur)
                                {
                                    Fields f = new Fields();
                                    // Codes are stored in lower case. Each line links to the
                                    // header through the field named no_ plus DocNo, for example
                                    // no_entinvbar for an inventory.
                                    f.Add(new Field("code", Key.Key.ToLower()));
                                    f.Add(new Field("qte_d", Key.Value));
                                    f.Add(new Field("no_" + DocNo, no_interne));
                                    // Transfers read both stores from MagsIfTransfert: Item2
                                    // becomes no_magasin and Item1 becomes no_magasinlien.
                                    if (Type == ListeSaisie.ListeSaisieType.Transfert)
                                    {
                                        f.Add(new Field("no_magasin", MagsIfTransfert.Item2));
                                        f.Add(new Field("no_magasinlien", MagsIfTransfert.Item1));
                                    }
                                    ii.Add(new InstructionInsert(StatusMsg, f));

                                    // Lines are sent in batches of 200. For example, 450 distinct
                                    // codes go out as 200 and 200 here, then 50 in the block
                                    // below.
                                    if (ii.Count >= 200)
                                    {
                                        ctx.SendToReplicateur(ii, Constantes.RepPriorities.High, jtype);
                                        ii.Clear();
                                    }
                                }

                                if (ii.Count > 0)
                                {
                                    ctx.SendToReplicateur(ii, Constantes.RepPriorities.High, jtype);
                                    ii.Clear();
                                }

                                //all right, clear les données du device
                                ctx.ProgressTraitment.ContextReturnData = new object[]{ msgShwStyle, no_interne};

                                // The device memory is cleared only when the number of packets
                                // read equals the count DataAvailable reported. Otherwise an
                                // UEG_Exception is raised and the data stays on the device.
                                if (nbdata == nbdata_lus)
                                {
                                    oMethodClearData.Invoke(null, null);
                                }
                                else
                                {
                                    throw new logger.UEG_Exception(150995059, LoadResources.LoadPack.StringFormat("Le nombre de codes barres lus n'est pas correcte {0} pour {1}",nbdata_lus,nbdata));
                                }
                                // Returns after the first port that completes an import, so later
                                // ports are not tried.
                                return true;
                            }
                        }
                        catch (logger.UEG_Exception Ue)
                        {
                            // UEG_Exception is rethrown so that licence and count errors reach the
                            // caller. Any other exception is logged with the port name and the
                            // loop moves on.
                            throw Ue;
                        }
                        catch (Exception ex)
                        {                            
                            ctx.Logs.Warning(ex, LoadResources.LoadPack.StringFormat("Erreur de communication: {0}",port),new object[0]);
                        }
                        finally
                        {
                            // Restore runs after every port attempt, whether it succeeded, was
                            // skipped or failed.
                            oMethodRestore.Invoke(null, null);
                        }
                    }
	            }

                // This is true when any port yielded codes and false when none did.
                return TrouveUnDevice;
           }
            catch (logger.UEG_Exception Ue)
            {
                // Licence and count errors also pass through this outer level unchanged.
                throw Ue;
            }
            catch (Exception ex)
            {
                // Errors outside the per-port handling, such as a failed assembly load, are
                // logged, and the method then returns false.
                ctx.Logs.Warning(ex);
            }
            return false;
        }

        /// <summary>
        /// Asks the licence server whether a device serial may be used under the current licence.
        /// OK maps to 0, NOK to 1, and ERR or any unknown reply to -1. CHECK: followed by a JSON
        /// array yields that array of strings.
        /// </summary>
        internal static object _CheckDevice(TemplateObjet.ProgressTraitment Source, string DeviceType, string DeviceSerial)
        {
            NetworkLayer.Utilitaires.HttpClient wClient = new NetworkLayer.Utilitaires.HttpClient();
            // Exceptions from DownloadString are not caught here. Inside ImportFromOPN2001 they
            // land in the per-port catch and are logged as a communication error.
            string reponse = wClient.DownloadString("https://licences.example/licence-validation/?action=device-check"
                    + "&licence_id=" + SGBDM.Replicateur.CurrentLicence.LicenceID
                    + "&passphrase=" + SGBDM.Replicateur.CurrentLicence.Passphrase
                    + "&type=" + DeviceType
                    + "&serial=" + System.Web.HttpUtility.UrlEncode(DeviceSerial));

            if (reponse == "OK")
            {
                return 0;
            }
            else if (reponse == "ERR")
            {
                return -1;
            }
            else if (reponse == "NOK")
            {
                return 1;
            }
            else if (reponse.StartsWith("CHECK:"))
            {
                //Format : CHECK:NUMERO_DU_DEVICE|DATE_SYNCHRONISATION_TRAITEMENT
                System.Web.Script.Serialization.JavaScriptSerializer parser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Substring(6) drops the CHECK: prefix, and the rest is parsed as a JSON string
                // array.
                string[] parts = parser.Deserialize<string[]>(reponse.Substring(6));

                return parts;
            }

            return -1;
        }

        /// <summary>
        /// Asks the licence server to move a device entry from OldSerial to NewSerial. OK returns
        /// true and NOK returns false, while ERR or any other reply throws a translated
        /// server-unavailable exception.
        /// </summary>
        internal static bool _ChangeDevice(TemplateObjet.ProgressTraitment Source, string DeviceType, string OldSerial, string NewSerial)
        {
            NetworkLayer.Utilitaires.HttpClient wClient = new NetworkLayer.Utilitaires.HttpClient();
            string reponse = wClient.DownloadString("https://licences.example/licence-validation/?action=device-change"
                    + "&licence_id=" + SGBDM.Replicateur.CurrentLicence.LicenceID
                    + "&passphrase=" + SGBDM.Replicateur.CurrentLicence.Passphrase
                    + "&type=" + DeviceType
                    + "&old=" + System.Web.HttpUtility.UrlEncode(OldSerial)
                    + "&new=" + System.Web.HttpUtility.UrlEncode(NewSerial));

            if (reponse == "OK")
            {
                return true;
            }
            else if (reponse == "ERR")
            {
                throw new Exception(LoadResources.LoadPack.Translate("Impossible d'utiliser cet appareil, le serveur de licences est indisponible !"));
            }
            else if (reponse == "NOK")
            {
                return false;
            }
            else
            {
                throw new Exception(LoadResources.LoadPack.Translate("Impossible d'utiliser cet appareil, le serveur de licences est indisponible !"));
            }
        }
        #endregion


    }
}
