/*
 * Builds a list of mailing clients. The constructor adds five translated columns of width 90 and
 * registers a handler that fills each line from one InfoMailing record.
 */
using System.Collections.Generic;
using Listes;
using LoadResources;
using norteRo.Metier.Client;

namespace Mailing
{
    /// <summary>
    /// Liste des clients du mailing : nom, prénom, ville, téléphone, mail.
    /// </summary>
    public class BrowseStat : BrowseMem<MetierMailing.InfoMailing>
    {
        public BrowseStat()
        {
            foreach (string Titre in new string[] { "Nom", "Prénom", "Ville", "Téléphone", "Mail" })
                Columns.Add(new BColumnHeader { Text = LoadPack.Translate(Titre), Width = 90, ListView = this });
            AppelLigneParLigne += (List<MetierMailing.InfoMailing> Liste, MetierMailing.InfoMailing Info, BListViewItem Ligne) =>
            {
                Ligne.data[0].donnee = Info.Nom;
                Ligne.data[1].donnee = Info.Prenom;
                Ligne.data[2].donnee = Info.Ville;
                Ligne.data[3].donnee = Info.Telephone;
                Ligne.data[4].donnee = Info.Mail;
                // Besides the five displayed texts, the line holds the whole record in data[5].
                Ligne.data[5].donnee = Info;
            };
        }
    }
}
