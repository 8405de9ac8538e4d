using System;
using System.Collections.Generic;

namespace TemplateObjet
{
    /// <summary>
    /// Etapes d'un traitement et avancement. L'avancement général (en %) compte les étapes
    /// finies, plus la part faite de l'étape en cours ; il est signalé par ChangeGeneralProgression
    /// quand il change (ou à chaque Invalidate).
    /// </summary>
    public class ProgressStats
    {
        public delegate void ChangeGeneralProgressionEventHandler(ProgressStats Stats, int Percent);
        public event ChangeGeneralProgressionEventHandler ChangeGeneralProgression;
        /// <summary>Signalé à chaque changement (étape, compteurs).</summary>
        public event EventHandler Changed;

        private readonly List<ProgressStep> _Steps = new List<ProgressStep>();
        private int _CurrentStep;
        private int _LastPercent = -1;

        public ProgressStep this[int Index] { get { return _Steps[Index]; } }
        public int Count { get { return _Steps.Count; } }
        public int CurrentStep { get { return _CurrentStep; } }

        public void AddStep(ProgressStep Step)
        {
            lock (_Steps) _Steps.Add(Step);
            Invalidate();
        }

        public void ClearSteps()
        {
            lock (_Steps) { _Steps.Clear(); _CurrentStep = 0; }
            Invalidate();
        }

        /// <summary>Passe à l'étape Index (les précédentes sont finies) avec NbToDo éléments à faire ; les étapes
        /// qui n'ont pas été ajoutées jusqu'à Index le sont, sans titre.</summary>
        public void ChangeToStep(int Index, long NbToDo)
        {
            lock (_Steps)
            {
                if (Index < 0) throw new ArgumentOutOfRangeException("Index");
                while (_Steps.Count <= Index) _Steps.Add(new ProgressStep());
                for (int i = 0; i < Index; i++) _Steps[i].NbMade = _Steps[i].NbToDo;
                _CurrentStep = Index;
                _Steps[Index].NbToDo = NbToDo;
                _Steps[Index].NbMade = 0;
            }
            Invalidate();
        }

        private ProgressStep Current { get { return _CurrentStep < _Steps.Count ? _Steps[_CurrentStep] : null; } }

        public long CurrentNbToDo
        {
            get { ProgressStep s = Current; return s == null ? 0 : s.NbToDo; }
            set { ProgressStep s = Current; if (s != null) { s.NbToDo = value; Invalidate(); } }
        }

        public long CurrentNbMade
        {
            get { ProgressStep s = Current; return s == null ? 0 : s.NbMade; }
            set
            {
                ProgressStep s = Current;
                if (s == null) return;
                s.NbMade = value;
                int p = GeneralProgression;
                if (p != _LastPercent) Invalidate();
            }
        }

        /// <summary>Avancement général en pourcentage (0 à 100).</summary>
        public int GeneralProgression
        {
            get
            {
                lock (_Steps)
                {
                    if (_Steps.Count == 0) return 0;
                    ProgressStep s = Current;
                    double part = s == null || s.NbToDo <= 0 ? 0 : Math.Min(1.0, (double)s.NbMade / s.NbToDo);
                    return (int)((_CurrentStep + part) * 100 / _Steps.Count);
                }
            }
        }

        public void Invalidate()
        {
            _LastPercent = GeneralProgression;
            ChangeGeneralProgressionEventHandler h = ChangeGeneralProgression;
            if (h != null) h(this, _LastPercent);
            EventHandler c = Changed;
            if (c != null) c(this, EventArgs.Empty);
        }
    }
}
