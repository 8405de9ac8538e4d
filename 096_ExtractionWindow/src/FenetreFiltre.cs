/*
 * Builds a dialog that edits the request filters of a FilterComponent, one row per category that
 * CategoriesDeLaRequete returns for the last query. Each row shows the current request filter and
 * registers a closure in _Valide that writes the row back. Nothing changes until OK runs those
 * closures.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Filters;
using Filters.Extractor;
using LoadResources;

namespace ExtractionWindow
{
    /// <summary>
    /// Saisie des filtres de la demande d'un FilterComponent, une ligne par catégorie de sa
    /// requête : cochée, la catégorie ne garde que les valeurs saisies (séparées par des virgules)
    /// ou la période ; décochée, elle garde tout.
    /// </summary>
    public class FenetreFiltre : Form
    {
        private readonly FilterComponent _Filtre;
        /// <summary>
        /// There is one write-back per row, added by Ligne. Closing the dialog without OK leaves
        /// the filters as they were.
        /// </summary>
        private readonly List<Action> _Valide = new List<Action>();

        public FenetreFiltre(FilterComponent Filtre)
        {
            _Filtre = Filtre;
            Text = LoadPack.Translate("Filtres");
            StartPosition = FormStartPosition.CenterParent;
            Width = 520;
            TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoScroll = true };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            foreach (FilterCategory c in Filtre.CategoriesDeLaRequete())
                Ligne(t, c);
            Button ok = new Button { Text = LoadPack.Translate("Valider"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            // Runs every row's write-back in row order, then clears the cached condition so the
            // next SQLFilter read rebuilds it.
            ok.Click += (s, e) => { foreach (Action a in _Valide) a(); _Filtre.Invalidate(); };
            Controls.Add(t);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        private void Ligne(TableLayoutPanel t, FilterCategory c)
        {
            Filter f = _Filtre.GetRawFilter(c.Name);
            // The box starts checked only when a request filter exists for the category and
            // reports an active filter.
            CheckBox actif = new CheckBox { Text = LoadPack.Translate(c.Name), AutoSize = true, Checked = f != null && f.HaveActiveFilter() };
            t.Controls.Add(actif);
            if (c.IsDate)
            {
                DateFilter d = f as DateFilter;
                DateTimePicker deb = new DateTimePicker { Dock = DockStyle.Fill }, fin = new DateTimePicker { Dock = DockStyle.Fill };
                if (d != null && d.HaveActiveFilter())
                {
                    // A DateTimePicker rejects values outside MinDate..MaxDate, so a bound beyond
                    // that range keeps the picker's default value.
                    if (d.Date.CalculDateDebut() > deb.MinDate) deb.Value = d.Date.CalculDateDebut();
                    if (d.Date.CalculDateFin() < fin.MaxDate) fin.Value = d.Date.CalculDateFin();
                }
                t.Controls.Add(deb);
                t.Controls.Add(fin);
                _Valide.Add(() =>
                {
                    // IncludeAll first resets the category, so an unchecked row leaves it
                    // unfiltered. A checked row sets the period from both pickers with their time
                    // part dropped.
                    _Filtre.IncludeAll(c.Name);
                    if (actif.Checked) _Filtre.GetRawDateFilter(c.Name).Date.DefinirDates(deb.Value.Date, fin.Value.Date);
                });
            }
            else
            {
                TextBox valeurs = new TextBox { Dock = DockStyle.Fill };
                // The box is prefilled from Exceptions only when not everything is included,
                // joined with the comma the write-back splits on.
                if (f != null && !f.TousInclus) valeurs.Text = string.Join(",", f.Exceptions);
                t.Controls.Add(valeurs);
                t.SetColumnSpan(valeurs, 2);
                _Valide.Add(() =>
                {
                    _Filtre.IncludeAll(c.Name);
                    if (!actif.Checked) return;
                    _Filtre.ExcludeAll(c.Name);
                    // For "12, 15,,3" the split drops the empty entry and Trim gives 12, 15 and 3
                    // as included values.
                    foreach (string v in valeurs.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        _Filtre.Include(c.Name, v.Trim());
                });
            }
        }
    }
}
