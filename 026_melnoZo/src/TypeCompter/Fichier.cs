/*
 * Reads a counter file line by line from _File and turns each readable line into a DonneeCompter.
 * Each record takes its machine and store from _OptionCompter and its direction from the matching
 * sensor setting. Once the file ends, the whole batch goes to Enregistre in one call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using melnoZo.GestionCompter;
using RepGestionBase;
using TemplateObjet;

namespace melnoZo.TypeCompter
{
    /// <summary>
    /// Compteur par fichiers : chaque ligne « jj/mm/aaaa;hh:mm;capteur;passages » donne les passages d'un capteur
    /// sur la période qui commence à cette heure ; le sens vient du réglage du capteur. Une ligne illisible est
    /// notée au journal et passée.
    /// </summary>
    public class Fichier : ACompterFichier
    {
        public Fichier(OptionCompter OptionCompter, ProgressTraitment ProgressTraitment, RepEnvironment RepEnvironment, IDbConnection SqlConnection)
            : base(OptionCompter, ProgressTraitment, RepEnvironment, SqlConnection)
        {
        }

        protected override void Lecture()
        {
            List<DonneeCompter> Liste = new List<DonneeCompter>();
            string Ligne;
            int NoLigne = 0;
            while ((Ligne = _File.ReadLine()) != null)
            {
                // The count goes up before the blank-line test, so the numbers in messages match
                // the file's real lines.
                NoLigne++;
                if (Ligne.Trim() == "")
                    continue;
                string[] Champs = Ligne.Split(';');
                DateTime Heure;
                int Capteur, Passage;
                // Fields after the fourth are ignored, and the day and time are joined with a
                // space and must match dd/MM/yyyy HH:mm exactly.
                if (Champs.Length < 4
                    || !DateTime.TryParseExact(Champs[0].Trim() + " " + Champs[1].Trim(), "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out Heure)
                    || !int.TryParse(Champs[2].Trim(), out Capteur) || !int.TryParse(Champs[3].Trim(), out Passage))
                {
                    Message(string.Format("{0} ligne {1} illisible : {2}", System.IO.Path.GetFileName(_FileName), NoLigne, Ligne));
                    continue;
                }
                // A sensor with no setting counts as an entry; if several settings share the id,
                // the last one wins.
                TSens Sens = TSens.Enter;
                foreach (OptionCompter.OptionCapteur c in _OptionCompter.OptionsCapteurs)
                    if (c.IdCapteur == Capteur)
                        Sens = c.Sens;
                // An exit stores -|n|, an entry |n|, and a two-way sensor |n|/2 with a minimum of
                // 1 (7 gives 3, 0 gives 1).
                Liste.Add(new DonneeCompter
                {
                    IdMachine = _OptionCompter.IdMachine, IdCapteur = Capteur, Mo_Magasin = _OptionCompter.No_Magasin, Date = Heure.Date, Heure = Heure, Sens = Sens,
                    Passage = Sens == TSens.Sortie ? -Math.Abs(Passage) : Sens == TSens.Bidirectionnel ? Math.Max(1, Math.Abs(Passage) / 2) : Math.Abs(Passage)
                });
            }
            // The batch may be empty here, for example when every line was blank or unreadable.
            Enregistre(Liste);
        }
    }
}
