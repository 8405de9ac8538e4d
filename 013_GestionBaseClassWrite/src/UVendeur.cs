/*
 * Reads a seller row by number into VVendeur, checks a typed password against its stored MD5 hash,
 * and builds the TVendeur kept for the cashier. CreateOnNo_Vendeur fills Code_Vendeur, Quarantaine
 * and Mdp; VerifVendeurMdp reads them to return a CSTStatutAutenCaissier.
 */
using System;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
    /// <summary>Caissier authentifié à l'écran de vente.</summary>
    public class TVendeur
    {
        public string No_Vendeur = "";
        public int Code_Vendeur;
    }

    /// <summary>
    /// Vendeur tel que la saisie du caissier le contrôle : actif ou non (quarantaine) et mot de passe
    /// (vendeur.mdp, MD5 hexadécimal ; vide : pas de mot de passe).
    /// </summary>
    public class VVendeur
    {
        public string No_Vendeur = "";
        public int Code_Vendeur;
        public int Quarantaine;
        public string Mdp = "";

        /// <summary>Vendeur de numéro No_Vendeur (inconnu : désactivé).</summary>
        public static VVendeur CreateOnNo_Vendeur(string No_Vendeur)
        {
            // Quarantaine starts at -1, so a number with no row stays non-zero and VerifVendeurMdp
            // returns utcDesactive. A null number becomes "".
            VVendeur Vendeur = new VVendeur { No_Vendeur = No_Vendeur ?? "", Quarantaine = -1 };
            // Quotes are doubled inside the literal. COALESCE turns a null quarantaine into 0
            // (active) and a null mdp into "" (no password).
            SQLDirectReader Reader = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions,
                "SELECT code_vendeur, COALESCE(quarantaine, 0), COALESCE(mdp, '') FROM vendeur WHERE no_vendeur = '" + Vendeur.No_Vendeur.Replace("'", "''") + "'");
            Reader.DatasTraitment += (SQLDirectReader Sender, SQLReaderResult Result) =>
            {
                // Only the first row is read; with no row the defaults stay.
                if (!Result.DataReader.Read()) return;
                Vendeur.Code_Vendeur = Result.DataReader.IsDBNull(0) ? 0 : Convert.ToInt32(Result.DataReader.GetValue(0));
                Vendeur.Quarantaine = Convert.ToInt32(Result.DataReader.GetValue(1));
                Vendeur.Mdp = Convert.ToString(Result.DataReader.GetValue(2));
            };
            Reader.Execute();
            return Vendeur;
        }

        public UVendeur.CSTStatutAutenCaissier VerifVendeurMdp(string Mdp)
        {
            if (Quarantaine != 0)
                return UVendeur.CSTStatutAutenCaissier.utcDesactive;
            // With no stored password, any entry, even null, is accepted. A null entry against a
            // stored password is refused.
            if (Mdp == null || this.Mdp.Trim() == "")
                return this.Mdp.Trim() == "" ? UVendeur.CSTStatutAutenCaissier.utcOk : UVendeur.CSTStatutAutenCaissier.utcCodeFaux;
            // BitConverter gives dashed hex such as "0A-1B", read here as "0A1B". It is compared,
            // ignoring case, with the trimmed stored value.
            string Hash = BitConverter.ToString(TemplateObjet.Md5Hash.Hash(System.Text.Encoding.UTF8.GetBytes(Mdp))).Replace("-", "");
            return string.Equals(Hash, this.Mdp.Trim(), StringComparison.OrdinalIgnoreCase)
                ? UVendeur.CSTStatutAutenCaissier.utcOk : UVendeur.CSTStatutAutenCaissier.utcCodeFaux;
        }
    }

    public static class UVendeur
    {
        public enum CSTStatutAutenCaissier
        {
            utcOk,
            utcCodeFaux,
            utcDesactive,
        }

        /// <summary>Caissier authentifié par son mot de passe.</summary>
        public static TVendeur CreateVendeurMdp(VVendeur Vendeur, string Mdp)
        {
            return new TVendeur { No_Vendeur = Vendeur.No_Vendeur, Code_Vendeur = Vendeur.Code_Vendeur };
        }
    }
}
