/*
 * Appends one line to the application log of a given type for a day, a store and a till. The log
 * header is looked up by these four values and created when missing. Its key is then added to the
 * line's fields, and the line is inserted, with the new key passed on to linked instructions.
 */
using System;
using System.Collections.Generic;
using RepGestionBase.Utilitaire;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Ajoute une ligne (les champs donnés) au journal applicatif d'un type pour un jour, un magasin et une caisse ;
    /// l'en-tête du journal (logapplicatif) est créé à la première ligne.
    /// </summary>
    public class InstInsToLog : Instruction
    {
        public readonly DateTime Date;
        public readonly string No_Magasin;
        public readonly int Caisse;
        public readonly TypeLogApplicatif TypeLogApplicatif;

        public InstInsToLog(DateTime Date, object No_Magasin, object Caisse, TypeLogApplicatif TypeLogApplicatif, params Field[] Fields)
            : base("lignelogapplicatif", Fields)
        {
            // Only the day is kept, so every line of the same day finds the same header whatever
            // its time of day.
            this.Date = Date.Date;
            this.No_Magasin = Convert.ToString(No_Magasin);
            this.Caisse = Convert.ToInt32(Caisse);
            this.TypeLogApplicatif = TypeLogApplicatif;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            string Where = string.Format("date = {0} AND no_magasin = {1} AND caisse = {2} AND type = {3}",
                Contexte.Parametre(Date), Contexte.Parametre(No_Magasin), Contexte.Parametre(Caisse), Contexte.Parametre((int)TypeLogApplicatif));
            // When several headers match, the oldest key is taken, so lines keep going to the same
            // header.
            string Entete = Contexte.ExecuteRetour("SELECT no_logapplicatif FROM logapplicatif WHERE " + Where + " ORDER BY no_logapplicatif LIMIT 1", "no_logapplicatif");
            // The lookup gave null, so no header exists yet: it is created with level 0 and the
            // type's enum name as its label.
            if (Entete == null)
            {
                Contexte.Commande();
                Entete = Contexte.ExecuteRetour(string.Format("INSERT INTO logapplicatif (libelle, date, no_magasin, caisse, type, niveau) VALUES ({0}, {1}, {2}, {3}, {4}, 0) RETURNING no_logapplicatif",
                    Contexte.Parametre(TypeLogApplicatif.ToString()), Contexte.Parametre(Date), Contexte.Parametre(No_Magasin), Contexte.Parametre(Caisse), Contexte.Parametre((int)TypeLogApplicatif)), "no_logapplicatif");
            }
            // The header key becomes a field of the line, so it is written as an ordinary column
            // of the insert.
            Completer(new Field("no_logapplicatif", Entete));
            Contexte.Commande();
            List<string> Colonnes = new List<string>(), Valeurs = new List<string>();
            foreach (Field F in Fields)
            {
                Colonnes.Add(F.Name.Trim().ToLower());
                Valeurs.Add(F.InsertSQL(Contexte));
            }
            // RETURNING * lets the key column be read back, whatever the table's column list.
            string Cle = Contexte.ExecuteRetour(string.Format("INSERT INTO {0} ({1}) VALUES ({2}) RETURNING *", _Table, string.Join(", ", Colonnes), string.Join(", ", Valeurs)), NoInterneColonne);
            if (!string.IsNullOrEmpty(Cle)) Contexte.Cle(this, Cle);
            // Counts as one line written even when no key came back.
            return 1;
        }
    }
}
