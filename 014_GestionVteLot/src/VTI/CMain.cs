using System;
using System.Collections.Generic;
using GestionBase.ClassWrite;

namespace GestionVte
{
    /// <summary>Contexte de vente du poste : PCVente, les débits en cours (VTI) de ses écrans de vente.</summary>
    public static class CMain
    {
        public static readonly PCVente PCVente = new PCVente();
    }

    /// <summary>Vente au poste : LigVtes, les débits en cours de saisie.</summary>
    public class PCVente
    {
        public readonly LigVtesVTI LigVtes = new LigVtesVTI();
    }

    /// <summary>
    /// Débits en cours de saisie (état VTI) sur ce poste, retrouvés par leur numéro de débit
    /// (TLigVte.N_Debit) ; un débit validé, annulé ou mis en attente en sort.
    /// </summary>
    public class LigVtesVTI
    {
        private readonly List<TLigVte> _LigVtes = new List<TLigVte>();

        public void Ajouter(TLigVte LigVte)
        {
            lock (_LigVtes)
                if (!_LigVtes.Contains(LigVte)) _LigVtes.Add(LigVte);
        }

        public void Retirer(TLigVte LigVte)
        {
            lock (_LigVtes) _LigVtes.Remove(LigVte);
        }

        /// <summary>Débit en cours de numéro N_Debit, ou null.</summary>
        public TLigVte RechercherVTI(long N_Debit)
        {
            lock (_LigVtes)
                return _LigVtes.Find(l => { long n; return long.TryParse(l.N_Debit, out n) && n == N_Debit; });
        }
    }
}
