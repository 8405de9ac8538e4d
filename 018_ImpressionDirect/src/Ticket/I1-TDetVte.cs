/*
 * Sort orders for sale detail lines on printed tickets: two comparers for TDetVte and two for
 * MetierDebit.DetVte. Each first separates lines by GroupeEdit and orders only within a group. The
 * Edit comparers order by line number with a fallback key. The Comparer classes order by the
 * TypeRegroupementTicket given at construction: brand, sub-family label, or no order at all.
 */
using ImpressionDirect;
using System;
using System.Collections.Generic;
using GestionBase.ClassWrite;
using RepCommon;
using GestionBase.ClassWrite.StuctureTable;
using TemplateObjet.API;
using Parametre;

using logger;

namespace ImpressionDirect.Ticket
{
    [Obsolete]
    public class TDetVteEdit : IComparer<TDetVte>
    {
        public int Compare(TDetVte x, TDetVte y)
        {
            if (x.GroupeEdit == y.GroupeEdit)
            {
                // Lines that pass ReadOk come before those that do not. Two such lines compare by
                // No_Interne as Int64, and two lines that fail ReadOk compare by ID.
                if (x.ReadOk() && !y.ReadOk())
                    return -1;
                if (!x.ReadOk() && y.ReadOk())
                    return 1;
                if (x.ReadOk() && y.ReadOk())
                    return Convert.ToInt64(x.No_Interne).CompareTo(Convert.ToInt64(y.No_Interne));
                return x.ID.CompareTo(y.ID);
            }
            return x.GroupeEdit.CompareTo(y.GroupeEdit);
        }
    }

    /// <summary>
    /// Comparer pour trier les détails de ticket de caisse
    /// </summary>
    [Obsolete]
    public class TDetVteComparer : IComparer<TDetVte>
    {

        // Table temporaire de conversion marque <=> No_Marque
        private Dictionary<string, string> _marques;

        /// <summary>
        /// Type de tri
        /// </summary>
        public TypeRegroupementTicket Sort { get; set; }

     

        /// <summary>
        /// The marques map gives the brand text used for sorting for each No_Marque. It must hold
        /// every No_Marque met, or the lookup throws KeyNotFoundException.
        /// </summary>
        public TDetVteComparer(TypeRegroupementTicket sort, Dictionary<string, string> marques)
        {
            Sort = sort;
            _marques = marques;
        }

        public int Compare(TDetVte det1, TDetVte det2)
        {
            if (det1.GroupeEdit == det2.GroupeEdit)
                switch (Sort)
                {
                    // Lines with a readable model sort after those without one, and two model
                    // lines order by their mapped brand text.
                    case TypeRegroupementTicket.Marque:
                        // On commence par les modeles
                        if (det1.Critmod.ReadOk() && det1.Critmod.Modele.ReadOk() && det2.Critmod.ReadOk() && det2.Critmod.Modele.ReadOk())
                            return _marques[((AModele)det1.Critmod.Modele).No_Marque].CompareTo(_marques[((AModele)det2.Critmod.Modele).No_Marque]);
                        else if (det1.Critmod.ReadOk() && det1.Critmod.Modele.ReadOk())
                            return 1;
                        else if (det2.Critmod.ReadOk() && det2.Critmod.Modele.ReadOk())
                            return -1;
                        else
                            return 0;
                    case TypeRegroupementTicket.RFS:
                        // Same rule for sub-families: readable ones go after unreadable ones, and
                        // two readable ones order by Libelle.
                        if (((ASous_Familles)det1.Sous_Famille).ReadOk() && ((ASous_Familles)det2.Sous_Famille).ReadOk())
                            return ((ASous_Familles)det1.Sous_Famille).Libelle.CompareTo(((ASous_Familles)det2.Sous_Famille).Libelle);
                        else if (((ASous_Familles)det1.Sous_Famille).ReadOk())
                            return 1;
                        else if (((ASous_Familles)det2.Sous_Famille).ReadOk())
                            return -1;
                        else
                            return 0;
                    // Returning zero within a group leaves the order to the sort, and an unstable
                    // sort such as List.Sort may reorder those lines.
                    case TypeRegroupementTicket.Aucun:
                        return 0;
                    // Any other Sort value throws, but only when two lines of the same group are
                    // compared.
                    default:
                        throw new NotImplementedException("Type de tri inconnu");
                }
            return det1.GroupeEdit.CompareTo(det2.GroupeEdit);
        }
    }


    public class TDetVteEditNF525 : IComparer<evroBex.MetierDebit.DetVte>
    {
        public int Compare(evroBex.MetierDebit.DetVte x, evroBex.MetierDebit.DetVte y)
        {
            if (x.GroupeEdit == y.GroupeEdit)
            {
                // Line numbers are compared only when both lines have one. If either lacks one,
                // both compare by MagicDetVte.Magic, so 3 against 5 gives -1, while 3 against none
                // compares the Magic values.
                if (x.GetNoDetVte().HasValue)
                {
                    if (y.GetNoDetVte().HasValue)
                    {
                        return x.GetNoDetVte().Value.CompareTo(y.GetNoDetVte().Value);
                    }
                    else
                    {
                        return x.MagicDetVte.Magic.CompareTo(y.MagicDetVte.Magic);
                    }
                }
                return x.MagicDetVte.Magic.CompareTo(y.MagicDetVte.Magic);
            }
            return x.GroupeEdit.CompareTo(y.GroupeEdit);
        }

    }
    /// <summary>
    /// Comparer pour trier les détails de ticket de caisse
    /// </summary>
    public class TDetVteComparerNF525 : IComparer<evroBex.MetierDebit.DetVte>
    {
        #region propriété
        /// <summary>
        /// Type de tri
        /// </summary>
        public TypeRegroupementTicket Sort { get; set; }
        #endregion

        public TDetVteComparerNF525(TypeRegroupementTicket sort)
        {
            Sort = sort;

        }
        #region Méthodes
        public int Compare(evroBex.MetierDebit.DetVte det1, evroBex.MetierDebit.DetVte det2)
        {
            // Lines from different groups always order by GroupeEdit, whatever Sort is.
            if (det1.GroupeEdit == det2.GroupeEdit)
                switch (Sort)
                {
                    // The brand sort puts lines without IsCritMod first and orders two IsCritMod
                    // lines by LibMarque.
                    case TypeRegroupementTicket.Marque:
                        // On commence par les modeles
                        if (det1.IsCritMod && det2.IsCritMod)
                            return det1.LibMarque.CompareTo(det2.LibMarque);

                        else if (det1.IsCritMod)
                            return 1;
                        else if (det2.IsCritMod)
                            return -1;
                        else
                            return 0;
                    case TypeRegroupementTicket.RFS:
                        // The RFS sort compares LibelleRFS directly, with no check that the line
                        // has a sub-family.
                        return det1.LibelleRFS.CompareTo(det2.LibelleRFS);
                    case TypeRegroupementTicket.Aucun:
                        return 0;
                    default:
                        throw new NotImplementedException("Type de tri inconnu");
                }
            return det1.GroupeEdit.CompareTo(det2.GroupeEdit);
        }
        #endregion
    }
}
