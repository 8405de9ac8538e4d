/*
 * Prints a cheque on the cheque station in page mode and builds the French wording of the amount
 * it prints. Print takes the OptionCheque from donnees[0] and spells out its amount in capitals.
 * It splits that text at a space so it fits two lines, then places each field at its absolute
 * position. MontantEnLettres handles euros and cents, Nombre splits a number into millions,
 * thousands and a remainder, and Centaines and Dizaines build each group below 1000.
 */
using System;
using System.Drawing;
using System.Globalization;
using Port;
using LoadResources;

namespace ImpressionDirect.Cheque
{
    /// <summary>
    /// Remplissage d'un chèque sur la station chèque (mode page) : montant en chiffres, montant en
    /// lettres sur deux lignes, ordre, lieu et date, aux positions réglées dans ParamIDirect.
    /// </summary>
    public class ChequeEpson : CodePos, IEditPort
    {
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            OptionCheque cheque = (OptionCheque)donnees[0];
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            ParamIDirect.Options o = ParamIDirect.OptionIDirect;
            string lettres = MontantEnLettres(cheque.Montant).ToUpperInvariant();
            int largeur = o.InformationEpson.LargeurFacturette.PoliceA;
            // If the text fits in one line, line two is empty. Otherwise the cut falls on the last
            // space at or before index largeur. Example with largeur 20: "DOUZE EUROS ET CINQ
            // CENTIMES" has its last space at or before index 20 at index 19, giving "DOUZE EUROS
            // ET CINQ" and "CENTIMES". With no space, LastIndexOf gives -1, which Math.Max raises
            // to 1.
            int coupe = lettres.Length <= largeur ? lettres.Length : Math.Max(1, lettres.LastIndexOf(' ', largeur));
            // Open sits outside the try because it releases the shared lock itself when it fails.
            Open();
            try
            {
                Command(CodePos.InitPrint);
                // The code page is set after InitPrint, since ESC @ resets the printer's settings.
                CommandCodePage();
                Command(CodePos.SelectFacturette);
                Command(CodePos.CommandFacturette);
                Command(CodePos.ModePage);
                Command(CodePos.FontANormal);
                // Invariant formatting gives a dot and no grouping, and the dot is then made a
                // comma. For example, 1234.5 becomes "**1234,50**".
                Write(o.ChMontant, string.Format(CultureInfo.InvariantCulture, "**{0:0.00}**", cheque.Montant).Replace('.', ','));
                Write(o.ChLettres1, lettres.Substring(0, coupe).Trim());
                Write(o.ChLettres2, lettres.Substring(coupe).Trim());
                Write(o.ChOrdre, cheque.OrdreCheque ?? "");
                Write(o.ChVille, cheque.Ville ?? "");
                Write(o.ChDate, cheque.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                // FF imprime la page et rend le chèque ; retour au mode standard.
                Command(CodePos.EjectPaper);
                // Standard mode and the ticket station are restored so that later prints go to the
                // ticket.
                Command(CodePos.ModeStandard);
                Command(CodePos.SelectTicket);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Indexed by value from 0 to 19. Dizaines also reads entries 10 to 19 for the 70s and 90s.
        /// </summary>
        static readonly string[] _Unites = { "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix",
            "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf" };
        /// <summary>
        /// Indexed by the tens digit. Entries 7 and 9 repeat 6 and 8 because 70–79 and 90–99 are
        /// built as soixante or quatre-vingt plus 10–19. Entries 0 and 1 are never read.
        /// </summary>
        static readonly string[] _Dizaines = { "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt" };

        /// <summary>
        /// Montant en toutes lettres : "cent vingt et un euros et cinq centimes".
        /// </summary>
        public static string MontantEnLettres(decimal Montant)
        {
            long euros = (long)Math.Floor(Math.Abs(Montant));
            // The sign is dropped. Cents round away from zero, so 12.345 gives 35. A value such as
            // 0.999 gives 100, which carries into the euros.
            int centimes = (int)Math.Round((Math.Abs(Montant) - euros) * 100, MidpointRounding.AwayFromZero);
            if (centimes == 100) { euros++; centimes = 0; }
            // "d'euros" follows a whole number of millions: 2000000 gives "deux millions d'euros".
            // 0 and 1 take the singular, as in "zéro euro" and "un euro".
            string texte = Nombre(euros) + (euros >= 1000000 && euros % 1000000 == 0 ? " d'euros" : euros > 1 ? " euros" : " euro");
            if (centimes > 0)
                texte += " et " + Nombre(centimes) + (centimes > 1 ? " centimes" : " centime");
            return texte;
        }

        static string Nombre(long n)
        {
            if (n < 1000)
                return Centaines((int)n, true);
            string texte = "";
            long millions = n / 1000000, milliers = n / 1000 % 1000, reste = n % 1000;
            if (millions > 0)
                texte = Nombre(millions) + (millions > 1 ? " millions" : " million");
            if (milliers > 0)
                texte += (texte != "" ? " " : "") + (milliers == 1 ? "mille" : Centaines((int)milliers, false) + " mille");
            if (reste > 0)
                texte += " " + Centaines((int)reste, true);
            return texte;
        }

        /// <summary>
        /// 0 à 999 ; Final : le nombre termine le montant (quatre-vingts, deux cents prennent un s).
        /// </summary>
        static string Centaines(int n, bool Final)
        {
            int c = n / 100, r = n % 100;
            // "cent" carries no "un". The plural s only appears when nothing follows: 200 gives
            // "deux cents", but 201 gives "deux cent un".
            string texte = c == 0 ? "" : c == 1 ? "cent" : _Unites[c] + " cent" + (r == 0 && Final ? "s" : "");
            if (r == 0)
                return texte == "" ? _Unites[0] : texte;
            return (texte == "" ? "" : texte + " ") + Dizaines(r, Final);
        }

        static string Dizaines(int n, bool Final)
        {
            if (n < 20)
                return _Unites[n];
            int d = n / 10, u = n % 10;
            // 70-79 et 90-99 : soixante-dix..., quatre-vingt-dix...
            if (d == 7 || d == 9)
                return _Dizaines[d] + (u == 1 && d == 7 ? " et " : "-") + _Unites[10 + u];
            if (u == 0)
                return _Dizaines[d] + (d == 8 && Final ? "s" : "");
            // 21 gives "vingt et un", but 81 gives "quatre-vingt-un".
            return _Dizaines[d] + (u == 1 && d != 8 ? " et " : "-") + _Unites[u];
        }
    }
}
