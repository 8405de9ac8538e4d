using System;
using System.Linq;

namespace logger
{
    /// <summary>
    /// Erreur codée : un numéro de message et ses arguments. Le texte n'est pas tiré d'une table :
    /// il est bâti du numéro et des arguments (déjà traduits par l'appelant).
    /// </summary>
    [Serializable]
    public class UEG_Error
    {
        public int IdErr;
        public object[] Args;

        public UEG_Error(int IdErr, params object[] Args)
        {
            this.IdErr = IdErr;
            this.Args = Args ?? new object[0];
        }

        /// <summary>
        /// Texte de l'erreur : « Erreur n°0x........ » suivi des arguments non vides.
        /// </summary>
        public string ErrorDescription
        {
            get
            {
                string args = string.Join(" ", Args.Where(a => a != null && a.ToString().Length > 0).Select(a => a.ToString()));
                string num = LoadResources.LoadPack.StringFormat("Erreur n°0x{0:X8}", IdErr);
                return args.Length == 0 ? num : num + " : " + args;
            }
        }

        public override string ToString()
        {
            return ErrorDescription;
        }
    }
}
