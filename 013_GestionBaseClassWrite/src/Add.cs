using System;
using RepGestionBase.Replication;

namespace GestionBase
{
    /// <summary>
    /// Instructions de création envoyées au réplicateur. "%nil%" tient lieu de valeur absente.
    /// </summary>
    public static partial class Add
    {
        internal static object Valeur(string Donnee)
        {
            return Donnee == "%nil%" ? null : Donnee;
        }

        /// <summary>
        /// Entête de saisie d'inventaire par codes-barres (entinvbar) et, si un code est donné, sa
        /// première ligne (invcode, qui reçoit la clé de l'entête).
        /// </summary>
        public static Instruction EntInvBar(string Libelle, string No_Invent, string No_Magasin, DateTime Date, string Code, int Qte)
        {
            InstructionInsert entete = new InstructionInsert("entinvbar",
                new Field("libelle", Libelle),
                new Field("no_invent", Valeur(No_Invent)),
                new Field("no_magasin", Valeur(No_Magasin)),
                new Field("date", Date));
            if (!string.IsNullOrEmpty(Code))
                entete.Instructions.Add(new InstructionInsert("invcode",
                    new Field("code", Code),
                    new Field("qte_d", Qte)));
            return entete;
        }
    }

    /// <summary>
    /// Instructions de modification envoyées au réplicateur.
    /// </summary>
    public static partial class Update
    {
        /// <summary>
        /// Entête de saisie d'inventaire par codes-barres, repérée par sa clé no_entinvbar.
        /// </summary>
        public static Instruction EntInvBar(string Libelle, string No_Invent, string No_Magasin, DateTime Date, string No_EntInvBar)
        {
            return new InstructionUpdate("entinvbar", new Field[] {
                new Field("libelle", Libelle),
                new Field("no_invent", Add.Valeur(No_Invent)),
                new Field("no_magasin", Add.Valeur(No_Magasin)),
                new Field("date", Date) }, No_EntInvBar);
        }
    }
}
