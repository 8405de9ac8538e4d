using System;

namespace ProtConcert
{
    /// <summary>
    /// Issue d'un échange avec le TPE. Exec et ACCEPTE : la réponse porte Stat '0' ; REFUSE :
    /// Stat '7' (opération non aboutie) ; DatAb : Stat '0' avec une réponse abrégée, sans le champ
    /// Rep ; Abandon : le TPE n'a pas pris la demande ; ErreurCom : échange rompu après la prise de
    /// la demande (réponse absente ou illisible).
    /// </summary>
    public enum StatTpe
    {
        Exec = 0,
        ACCEPTE = 0,
        DatAb = 1,
        REFUSE = 7,
        Abandon = 20,
        ErreurCom = 21,
    }
}
