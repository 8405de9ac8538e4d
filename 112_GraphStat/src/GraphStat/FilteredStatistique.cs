using System;
using System.Drawing;
using System.Windows.Forms;
using ExtractionWindow;
using LoadResources;
using MelnoBex;
using VReport.Graphs;

namespace GraphStat
{
    /// <summary>
    /// Base des graphiques d'analyse filtrés : le filtre du poste (frontEndFilterComponent1) donne la
    /// condition des requêtes, Compute relance le calcul (bouton « Calculer »), et la statistique
    /// (Stat) est dessinée en barres. Les mises à jour de Stat se font entre BeginGraph et EndGraph.
    /// </summary>
    public class FilteredStatistique : VUserControl
    {
        protected FrontEndFilterComponent frontEndFilterComponent1;
        public readonly Statistique Stat = new Statistique();
        private readonly Panel _Graph = new DoubleBufferedPanel();
        private int _Mises;

        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel() { DoubleBuffered = true; }
        }

        public FilteredStatistique()
        {
            frontEndFilterComponent1 = new FrontEndFilterComponent();
            Button calculer = new Button { Text = LoadPack.Translate("Calculer"), Dock = DockStyle.Top };
            calculer.Click += delegate { Compute(); };
            _Graph.Dock = DockStyle.Fill;
            _Graph.BackColor = Color.White;
            _Graph.Paint += delegate(object s, PaintEventArgs e)
            {
                if (_Mises == 0) Stat.Draw(e.Graphics, new Rectangle(10, 10, _Graph.Width - 20, _Graph.Height - 20), Font);
            };
            _Graph.Resize += delegate { _Graph.Invalidate(); };
            Controls.Add(_Graph);
            Controls.Add(calculer);
        }

        /// <summary>Lance le calcul : le graphique précédent est effacé en attendant le nouveau.</summary>
        public virtual void Compute()
        {
            BeginGraph();
            try { Stat.Clear(); }
            finally { EndGraph(); }
        }

        /// <summary>Suspend le dessin pendant la mise à jour de Stat.</summary>
        public void BeginGraph()
        {
            _Mises++;
        }

        /// <summary>Fin de mise à jour : le graphique est redessiné.</summary>
        public void EndGraph()
        {
            if (_Mises > 0) _Mises--;
            if (_Mises == 0) _Graph.Invalidate();
        }
    }
}
