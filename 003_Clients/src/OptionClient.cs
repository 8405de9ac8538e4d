/*
 * Keeps process-wide client defaults in public static fields that any code can read or overwrite
 * at run time, so no instance is needed and the empty constructor adds nothing.
 */
using System;
using RepCommon;
using RepCommon.Formats;

namespace Clients
{
    public class OptionClient
    {
        public OptionClient() { }

        public static string IdentDefaut = "";
        public static RepCommon.Sexe SexeDefaut = Sexe.fmMale;
        public static RepCommon.Formats.TypeMembre TypeMembre = TypeMembre.fmAucun;
        public static bool Mailing = true;
        public static RepCommon.TypeClient TypeClient = TypeClient.fmPhysique;
        public static RepCommon.TypeCompte TypeCompte = TypeCompte.fmCheque;
        /// <summary>
        /// Stored as text: the integer 16384 becomes the decimal string "16384".
        /// </summary>
        public static string CarteDefaut = 16384.ToString();
        public static string TypeCode = "299999";
        public static bool SaisieCodeBarre = false;
        public static bool ForceCpVille = false;
    }
}
