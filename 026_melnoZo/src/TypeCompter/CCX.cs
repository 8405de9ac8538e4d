using System;
using System.Collections.Generic;
using System.Text;
using RepGestionBase;
using TemplateObjet;
using logger;
using RepCommon;
using RepGestionBase.Replication;
using System.Data;
using NetworkLayer.Utilitaires;
using melnoZo.GestionCompter;
using ICSharpCode.SharpZipLib.Zip;
using mellaNia.Utilitaire;
using RepGestionSQL;
using NetworkLayer.Comm;
using TemplateObjet.API;
using RepGestionBase.Utilitaire;
using LoadResources;
using Port;
using System.Threading;

namespace melnoZo.TypeCompter
{
    /// <summary>
    /// CCX counter on a serial link: ASCII telegrams ending in CR, a reply starting with 'A' (65)
    /// as the positive answer, and an 8-bit checksum sent as two hexadecimal characters.
    /// </summary>
    public class CCX : ACompterDirect
    {
        //Cache
        private RS232 _RS232;

        //Commande

        private readonly string _GetHeure = "01T";
        private readonly string _SetHeure = "01H{0:00}{1:00}{2:00}{3:00}{4:00}";
        private readonly string _TotalPassage = "01W";
        private readonly string _LigneSuivante = "01VP";
        private readonly string _FinDeLecture = "01VA";
        private readonly string _HeureEnCours = "01VQ";
        private readonly string _TouteLesHeure = "01VR";
        private readonly string _Reset = "01Y";

        public CCX(OptionCompter OptionCompter, ProgressTraitment ProgressTraitment, RepEnvironment RepEnvironment, IDbConnection SqlConnection)
            : base(OptionCompter, ProgressTraitment, RepEnvironment, SqlConnection)
        {
            // Only RS232 ports are accepted, because replies are read straight from its
            // SerialPort.
            if(!(_Port is RS232))
                throw new UEG_Exception(LogException.ERR_CCX_SERIE_OU_USB);
            _RS232 = _Port as RS232;
            _RS232.SerialPort.ReceivedBytesThreshold = 1;
            // A threshold of 1 and a 2 s timeout make a silent device raise TimeoutException,
            // which the retry loops catch.
            _RS232.SerialPort.ReadTimeout = 2000;
        }

        //*** A N G L A I S ***
        //D E S C R I P T I O N   O F   C O M M A N D   L I N E S
        //
        //TELEGRAMME STRUCTURE:

        //ENQ = Start of transmission      –  Host sends a AND A Alphanumeric comment telegram in the H H H H H H H H range
        //CR = End of telegram (carriage return)

        //ENQ 01 VQ    CR  Host requests current hour and 1200 printout of up to 46
        //    22 23 23    differential counter values beginning with the 20 minute preced-
        //    24 22 23    ing the current hour. The 20 minute interval begins after each
        //    47 10 46    CR H H H H H H H H CR current hour (base for readout recording status)
        //
        //ENQ 01 VP    CR  Host requests printout of the next 46 counter values relative to
        //    22 23 23    the original base for readout recording, and the continuation of
        //    24 22 23    the recording at 1200 for the next 20 minute interval. If the
        //    50 10 46    readout recording is terminated, all existing values are
        //        CR F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F F
        //            F F F F F F CR deleted. The recording automatically begins again after the
        //            next 20 minute interval.

        //EOT = End of readout recording request
        //
        //When the CCX receives an EOT, the counter values are deleted and the CCX no
        //longer stores current data in the differential counter recording. The CCX main-
        //tains an entire period of 23hrs and 20 minutes (1070 values). When an EOT is re-
        //ceived, an ACK character (06h) is sent to the transmitter.
        //  ACK       ACK = Acknowledgement

        //ENQ = End of telegram (carriage return)                           
        //
        //01W          = Remote interrogation of the total of all continuous counters.
        //               The count these contain is printed as follows: AAAAAA (from decimal 0 to 15)

        //ENQ 01T      CR  Remote petition of the clock in the CCX-Counter
        //    22 24    CR H H H H H H H H CR After Reception of a telegram you receive:
        //                               CR H H H H H H CR which contains the time and date

        //    Value sent (SECOND):       XX   (from decimal 0 to 60)
        //    Value sent (MINUTE):       XX   (from decimal 0 to 60)
        //    Value sent (HOUR):         XX   (from decimal 0 to 23)
        //    Value sent (DAY):          XX   (from decimal 0 to 31)
        //    Value sent (MONTH):        XX   (from decimal 0 to 12)
        //    Value sent (YEAR):         XX   (from decimal 0 to 99)

        //H H = Checksum (i.e the numerical total of all preceding telegram characters in
        //      2 Byte hexadecimal form)

        //01Y          = Restarting of the recording period (all existing values deleted)

        //01H          = Setting of the clock
        //      A     = Hour               from ASCII 30H 30H 00:00 Hour
        //              to ASCII 32H 33H 23:00 Hour
        //      B     = Minute             from ASCII 30H 30H 00:00 Minutes
        //              to ASCII 35H 39H 00:59 Minutes
        //      D     = Day                from ASCII 30H 31H 1st day of the month
        //              to ASCII 33H 31H 31th day of the month
        //      M     = Month              from ASCII 30H 31H 1st month of the year
        //              to ASCII 31H 32H 12th month of the year
        //      Y     = Year               from ASCII 30H 30H Year 00
        //              to ASCII 39H 39H Year 99

        //Constants:
        //
 
        //STX = 2H = Function error (negative acknowledgement)
        //CR  = Dh = Carriage return (end of telegram)

        /// <summary>
        /// Décodage de la données
        /// </summary>
        /// <param name="IdCapteur">Idenfiant du capteur</param>
        /// <param name="DonneeReception">la données reçu par le compteur</param>
        /// <param name="Cpt">Compte du nombre de passage</param>
        /// <returns>la données décodé</returns>
        protected override DonneeCompter DecoderDonnee(int IdCapteur, string DonneeReception, ref int Cpt)
        {
            DonneeCompter donnee = new DonneeCompter();
            donnee.IdMachine = _OptionCompter.IdMachine;
            donnee.Mo_Magasin = _OptionCompter.No_Magasin;
            donnee.IdCapteur = IdCapteur;
            // Offsets 5, 8, 11, 14 and 17 read two-character fields separated by one character;
            // each field is parsed with ToStringHexa.
            donnee.Date = new DateTime(
                    2000 + UtilPlus.ToStringHexa(DonneeReception.Substring(5, 2)),
                    UtilPlus.ToStringHexa(DonneeReception.Substring(8, 2)),
                    UtilPlus.ToStringHexa(DonneeReception.Substring(11, 2)));
            donnee.Heure = new DateTime(
                donnee.Date.Year,
                donnee.Date.Month,
                donnee.Date.Day,
                    UtilPlus.ToStringHexa(DonneeReception.Substring(14, 2)),
                    UtilPlus.ToStringHexa(DonneeReception.Substring(17, 2)), 0);
            // Each sensor has a 4-character field after offset 20: sensor 0 uses 20 to 23 and
            // sensor 1 uses 24 to 27.
            donnee.Passage = UtilPlus.ToStringHexa(DonneeReception.Substring(20 + IdCapteur * 4, 4));
            // A zero count gives no row, so the caller skips it and CptPassage is not changed.
            if (donnee.Passage == 0) return null;
            // The raw count is added before the direction is applied, so the total can be compared
            // with the device total.
            Cpt += donnee.Passage;
            donnee.Sens = _OptionCompter.OptionsCapteurs[IdCapteur].Sens;
            if (donnee.Passage != 0)
                switch (donnee.Sens)
                {
                    case TSens.Bidirectionnel:
                        // A bidirectional sensor counts both ways, so the count is halved; for
                        // example 7 becomes 3, and 1 becomes 0 and is then raised to 1 so it is
                        // not lost.
                        donnee.Passage = Math.Abs(donnee.Passage / 2);
                        if (donnee.Passage == 0) donnee.Passage++;
                        break;
                    case TSens.Enter:
                        donnee.Passage = Math.Abs(donnee.Passage);
                        break;
                    case TSens.Sortie:
                        donnee.Passage = -Math.Abs(donnee.Passage);
                        break;
                }
            return donnee;
        }
        /// <summary>
        /// Lecture des passages sur le compteur
        /// </summary>
        protected override void Lecture()
        {
            // The reading has up to three full attempts; every counter and list is reset at the
            // start of each attempt.
            int cpt = 0;//compteur du nombre de passage
            int cpt2 = 0;//correspond aux nombres de passage dénombré sur le compteur
            bool err = true;//Si l'un des envoies n'est pas suivie d'un retour valide permet de savoir si l'on doit recommencer la requête
            bool Fin = false;//Dernière donnée sur le compteur
            int nbpassage = GetPassage();
            Message(String.Format("Nb passage {0}", nbpassage));
            List<DonneeCompter> liste = new List<DonneeCompter>();
            List<DonneeCompter> liste2 = new List<DonneeCompter>();

            if (nbpassage != 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    liste.Clear();
                    liste2.Clear();
                    cpt2 = 0;
                    Fin = false;
                    err = true;
                    cpt = 0;
                    
                    Message(String.Format("Debut {0}", i + 1));
                    _SetCommande(_TouteLesHeure);

                    while (!Fin)//Tant que c'est pas la fin lit l'heure avec les passages associés
                    {
                        Fin = false;
                        err = GetDonnee(ref Fin, cpt, liste, false, ref cpt2);
                        if (!err) break;
                        if (!Fin)
                        {
                            _SetCommande(_FinDeLecture);
                            if (cpt < 10) Message("fin");
                        }
                        cpt++;
                        liste2.AddRange(liste);
                        liste.Clear();
                    }
                    // Stops at the first attempt that ends without a read error; after three
                    // failures the current-hour read below still runs.
                    if (err) break;
                }
                // cpt is only used to limit the logging to the first ten frames.
                cpt--;
                Fin = false;
                err = GetDonnee(ref Fin, cpt, liste, true, ref cpt2);
                if (!Fin) _SetCommande(_FinDeLecture);
                liste2.AddRange(liste);
                bool RESET = true;
                if (liste.Count > 0)
                {
                    // The difference is the row time minus now, so it is negative or small for any
                    // past hour; a reset is skipped only if this comparison holds.
                    if ((liste[0].Heure - DateTime.Now).TotalMinutes <= 15) RESET = false;
                }
                liste.Clear();
                Message(String.Format("Liste {0}", liste2.Count));
                if (liste2.Count > 0)
                    Enregistre(liste2);
                liste2.Clear();
                liste.Clear();
                // The device is reset only when every counted passage was decoded, the total is
                // not zero, and RESET was not cleared above.
                if (nbpassage == cpt2 && nbpassage != 0 && RESET) _SetCommande(_Reset);
            }
        }

        /// <summary>
        /// Mise à l'heure du compteur
        /// </summary>
        protected override void MiseAlHeure()
        {
            DateTime Heure = GetHeure();
            DateTime CHeure = DateTime.Now;
            // The device clock has minute precision, so seconds are dropped before comparing. A
            // failed read returns MinValue, which differs and so forces a resync.
            CHeure = new DateTime(CHeure.Year, CHeure.Month, CHeure.Day, CHeure.Hour, CHeure.Minute, 0);
            if (Heure != CHeure)
            {
                SetHeure(DateTime.Now);
            }
        }
        /// <summary>
        /// La demande de données
        /// </summary>
        /// <param name="Fin">dernière données ?</param>
        /// <param name="Cpt">compte le nombre de passage enregistré</param>
        /// <param name="List">Liste des données recueillis</param>
        /// <param name="Dernier">dernière données ?</param>
        /// <param name="CptPassage">compteur du nombre de passage</param>
        /// <returns></returns>
        private bool GetDonnee(ref bool Fin, int Cpt, List<DonneeCompter> List, bool Dernier, ref int CptPassage)
        {
            // Up to three tries. True with Fin set means an empty 'A' reply, that is, no more
            // data; false means every try failed or decoding failed.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (Dernier) _Port.Write(_FormatCommande(_HeureEnCours));
                    else _Port.Write(_FormatCommande(_LigneSuivante));
                    Thread.Sleep(100);
                    List<byte> reception = UtilPlus.ReadTo(_RS232.SerialPort, 13);
                    if (reception.Count == 0 || reception[0] != 65)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    reception.RemoveAt(0);
                    if (reception.Count == 0) 
                    {
                        Fin = true;
                        return true; 
                    }
                    Fin = false;
                    if (!UtilPlus.CheckSum8(reception) ||
                        reception.Count != (22 + _OptionCompter.NbCapteur * 4))
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    reception.RemoveAt(reception.Count - 1);
                    reception.RemoveAt(reception.Count - 1);

                    string resultReception = ConvertChaine(reception);
                    try
                    {
                        // The first four characters are an error value; a parse failure aborts the
                        // frame with false.
                        int v = UtilPlus.ToStringHexa(resultReception.Substring(0, 4));
                        if (Cpt < 10)
                            Message(String.Format("Erreur compteur {0}", v));
                    }
                    catch { return false; }
                    for (int j = 0; j < _OptionCompter.NbCapteur; j++)
                    {
                        try
                        {
                            DonneeCompter data = DecoderDonnee(j, resultReception, ref CptPassage);
                            if (data != null) List.Add(data);
                        }
                        catch { return false; }
                    }
                    return true;
                }
                catch (System.TimeoutException)
                {
                    continue;
                }
                catch (System.InvalidOperationException)
                {
                    continue;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    continue;
                }
                finally
                {
                    _ProgressTraitment.CancelCheck();
                }
            }
            return false;
        }
        /// <summary>
        /// Demande du nombre de passage sur le compteur
        /// </summary>
        private int GetPassage()
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    _Port.Write(_FormatCommande(_TotalPassage));
                    Thread.Sleep(100);
                    List<byte> reception = UtilPlus.ReadTo(_RS232.SerialPort, 13);
                    if (reception.Count == 0 || reception[0] != 65)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    reception.RemoveAt(0);
                    // A total reply is 6 characters after the 'A': 4 data characters plus the
                    // 2-character checksum.
                    if (!UtilPlus.CheckSum8(reception) || (reception.Count != 6))
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    reception.RemoveAt(reception.Count - 1);
                    reception.RemoveAt(reception.Count - 1);
                    try
                    {
                        return UtilPlus.ToStringHexa(ConvertChaine(reception));
                    }
                    catch { continue; }
                }
                catch (System.TimeoutException)
                {
                    continue;
                }
                catch (System.InvalidOperationException)
                {
                    continue;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    continue;
                }
                finally
                {
                    _ProgressTraitment.CancelCheck();
                }
            }
            // After three failures this returns 0, and Lecture then reads nothing.
            return 0;
        }
        /// <summary>
        /// Demande l'heure sur le compteur
        /// </summary>
        private DateTime GetHeure()
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    _Port.Write(_FormatCommande(_GetHeure));
                    Thread.Sleep(100);
                    List<byte> reception = UtilPlus.ReadTo(_RS232.SerialPort, 13);
                    if (reception.Count == 0 || reception[0] != 65)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    reception.RemoveAt(0);
                    // A clock reply holds 10 characters, read as hour, minute, day, month and year
                    // two by two; the two-digit year is taken as 2000 or later.
                    if (!UtilPlus.CheckSum8(reception) || (reception.Count != 12))
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    reception.RemoveAt(reception.Count - 1);
                    reception.RemoveAt(reception.Count - 1);
                    string tmp = ConvertChaine(reception);
                    try
                    {
                        return new DateTime(Convert.ToInt32(tmp.Substring(8, 2)) + 2000, Convert.ToInt32(tmp.Substring(6, 2)), Convert.ToInt32(tmp.Substring(4, 2)), Convert.ToInt32(tmp.Substring(0, 2)), Convert.ToInt32(tmp.Substring(2, 2)), 0);
                    }
                    catch
                    {
                        continue;
                    }
                }
                catch (System.TimeoutException)
                {
                    continue;
                }
                catch (System.InvalidOperationException)
                {
                    continue;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    continue;
                }
                finally
                {
                    _ProgressTraitment.CancelCheck();
                }
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Modifie l'heure du compteur
        /// </summary>
        /// <param name="Heure">l'heure à modifier dans le compteur</param>
        private void SetHeure(DateTime Heure)
        {
            // The year is written with {4:00}, so Year % 1000 only fits two digits before year
            // 2100; 2024 gives 24.
            _SetCommande(String.Format(_SetHeure, Heure.Hour, Heure.Minute, Heure.Day, Heure.Month, Heure.Year % 1000));
        }

        /// <summary>
        /// Envoi de commande au compteur
        /// </summary>
        /// <param name="Commande">la commande à envoyer</param>
        private void _SetCommande(string Commande)
        {
            // The reply is only checked for a leading 'A'; after three failed tries the method
            // returns silently without reporting it.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    _Port.Write(_FormatCommande(Commande));
                    Thread.Sleep(100);
                    List<byte> reception = UtilPlus.ReadTo(_RS232.SerialPort, 13);
                    if (reception.Count == 0 || reception[0] != 65)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    break;
                }
                catch (System.TimeoutException)
                {
                    continue;
                }
                catch (System.InvalidOperationException)
                {
                    continue;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    continue;
                }
                finally
                {
                    _ProgressTraitment.CancelCheck();
                }
            }
        }

        /// <summary>
        /// Formatage de commande
        /// </summary>
        /// <param name="Commande">la commande à formatter</param>
        /// <returns></returns>
        private string _FormatCommande(string Commande)
        {
            // Frame: '>' + command + 2-character hexadecimal checksum of the command + CR.
            return ">" + Commande + UtilPlus.ToHexa2(UtilPlus.CheckSum8(Commande)) + "\r";
        }
        /// <summary>
        /// Convertion de la liste en chaine
        /// </summary>
        /// <param name="ListeB"></param>
        /// <returns></returns>
        public static string ConvertChaine(List<byte> ListeB)
        {
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            string response = "";
            char[] letras = ascii.GetChars(ListeB.ToArray());

            foreach (char x in letras)
            {
                response += x;
            }
            return response;
        }
    }
}
