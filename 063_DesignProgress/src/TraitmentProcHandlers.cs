/*
 * Keeps a Traitment's worker procedures in order of addition. Each + or - returns a new instance
 * built from a copy of the list, so TraitmentProc += replaces the property value, and a list
 * already being invoked is left unchanged. De treats a null left operand as an empty set. Invoke
 * runs every procedure on the worker thread and calls each one according to its delegate type.
 */
using System;
using System.Collections.Generic;
using TemplateObjet;

namespace DesignProgress
{
    /// <summary>
    /// Procédures d'un traitement ; on y ajoute (+=) des gestionnaires à trois formes,
    /// (Traitment, ProgressStats), (Traitment) ou (Traitment, Exception, ref bool) : cette dernière,
    /// celle d'une fin de traitement, est appelée sans erreur.
    /// </summary>
    public sealed class TraitmentProcHandlers
    {
        private readonly List<Delegate> _Handlers = new List<Delegate>();

        private TraitmentProcHandlers Avec(Delegate d, bool Ajout)
        {
            TraitmentProcHandlers r = new TraitmentProcHandlers();
            // The copy leaves the receiving instance untouched, so every operator result is a
            // separate list.
            r._Handlers.AddRange(_Handlers);
            if (d != null)
            {
                // Remove drops only the first equal delegate, and does nothing if that delegate
                // was never added.
                if (Ajout)
                    r._Handlers.Add(d);
                else
                    r._Handlers.Remove(d);
            }
            return r;
        }

        private static TraitmentProcHandlers De(TraitmentProcHandlers h)
        {
            return h ?? new TraitmentProcHandlers();
        }

        public static TraitmentProcHandlers operator +(TraitmentProcHandlers h, Traitment.TraitmentEventHandler d)
        {
            return De(h).Avec(d, true);
        }

        public static TraitmentProcHandlers operator +(TraitmentProcHandlers h, Traitment.TraitmentSimpleEventHandler d)
        {
            return De(h).Avec(d, true);
        }

        public static TraitmentProcHandlers operator +(TraitmentProcHandlers h, Traitment.TraitmentCompleteEventHandler d)
        {
            return De(h).Avec(d, true);
        }

        public static TraitmentProcHandlers operator -(TraitmentProcHandlers h, Traitment.TraitmentEventHandler d)
        {
            return De(h).Avec(d, false);
        }

        public static TraitmentProcHandlers operator -(TraitmentProcHandlers h, Traitment.TraitmentSimpleEventHandler d)
        {
            return De(h).Avec(d, false);
        }

        public int Count
        {
            get { return _Handlers.Count; }
        }

        /// <summary>
        /// Appelle chaque procédure, dans l'ordre d'ajout.
        /// </summary>
        internal void Invoke(Traitment Source, ProgressStats Stats)
        {
            // An exception in one procedure skips the ones after it; Traitment.Travail catches it
            // and hands it to TraitmentComplete.
            foreach (Delegate d in _Handlers)
            {
                Traitment.TraitmentEventHandler complet = d as Traitment.TraitmentEventHandler;
                Traitment.TraitmentCompleteEventHandler fin = d as Traitment.TraitmentCompleteEventHandler;
                // Traitee is reset for each completion-form procedure, and its value is not read
                // afterwards.
                bool Traitee = false;
                if (complet != null)
                    complet(Source, Stats);
                else if (fin != null)
                    fin(Source, null, ref Traitee);
                else
                    ((Traitment.TraitmentSimpleEventHandler)d)(Source);
            }
        }
    }
}
