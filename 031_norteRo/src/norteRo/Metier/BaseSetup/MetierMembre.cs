/*
 * Reads a single membre row, read-only, either by its key or as the head of a client family, and
 * gives back its full name and family number.
 */
using RepGestionBase;
using RepMetier;
using TemplateObjet.API;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>Fiche d'un membre (table membre).</summary>
    public class MetierMembre : MetierFiche
    {
        public MetierMembre() : base("membre") { }

        public static MetierMembre LoadFromNoMembre(ContexteMetier Contexte, string No_Membre)
        {
            return new MetierMembre().Charge<MetierMembre>(Contexte, "no_membre", No_Membre);
        }

        /// <summary>Le chef de la famille (membre.chef), à défaut le premier membre de la famille.</summary>
        public static MetierMembre LoadChefFromFamille(ContexteMetier Contexte, string No_FamilleClient)
        {
            long No;
            MetierMembre Membre = new MetierMembre();
            // Rows with chef true sort first, a null chef counting as false; ties go to the lowest
            // no_membre, so a family without a head yields its first member. A non-numeric family
            // number becomes NULL and matches nothing.
            Membre.Load(Contexte, new ChampWhere("membre", string.Format(
                "membre.no_membre = (SELECT m.no_membre FROM membre AS m WHERE m.no_familleclient = {0} ORDER BY COALESCE(m.chef, false) DESC, m.no_membre LIMIT 1)",
                long.TryParse(No_FamilleClient, out No) ? No.ToString() : "NULL")));
            return Membre;
        }

        /// <summary>Nom puis prénom, séparés d'un espace.</summary>
        public string GetMembreFullName() { return FormatString.SansChaineVide(Texte("nom"), Texte("prenom")); }
        public long? GetMembreNoFamilleClient() { return Numero("no_familleclient"); }
    }
}
