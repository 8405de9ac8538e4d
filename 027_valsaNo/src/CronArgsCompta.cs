using System;
using System.Collections.Generic;
using NetworkLayer.Utilitaires;
using RepCommon;
using TemplateObjet;

namespace valsaNo
{
    /// <summary>
    /// Paramètres de la tâche d'exportation comptable.
    /// </summary>
    public class CronArgsCompta : SerializableXml<CronArgsCompta>
    {
        public VNWURL URL = new VNWURL();
        public string EmailAddress = "";
        public string EmailSubject = "";

        /// <summary>Journaux à exporter, dans l'ordre.</summary>
        public List<JournauxCompta> ListJournaux = new List<JournauxCompta>();
        public FormatCompta Format = FormatCompta.Normal;
        public bool UTF8;
        public bool Entete;
        public string Extension = "csv";
        public string FormatDate = "dd/MM/yyyy";
        public string Monnaies = "EUR";

        /// <summary>Une ligne par vente (entête) plutôt que par débit.</summary>
        public bool EntVte;
        /// <summary>Les remises passent en règlement.</summary>
        public bool RemiseReg;
        public bool IncludeFCJRegl;

        /// <summary>Réexporte la période DateDeb..DateFin même déjà comptabilisée.</summary>
        public bool ForceExport;
        public DateTime DateDeb = DateTime.Today;
        public DateTime DateFin = DateTime.Today;
        public List<long> ListeMagasin = new List<long>();
    }
}
