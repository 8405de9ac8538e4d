/*
 * Declares a contract exposing a settable decimal Rg, a settable quarantine type and a read-only
 * Instruction.
 */
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet;
using RepCommon;

namespace torbeZo
{
    public interface IModReg
    {
        decimal Rg { get; set; }
        TypeQuarantaine Quarantaine { get; set; }
        Instruction Instruction { get; }
    }
}
