/*
 * Lets the user pick one model criterion, whose key is kept in _Choix. The text box drives two
 * separate paths. Each change rebuilds the list's WHERE clause from the text and the optional
 * FilterComponent, then reloads the list. Enter runs a code search through QueVeuxTu instead. A
 * valid row selection and SetForceSelection both pass through Selectionne, which is the only place
 * a new key is stored. ResetObject is the only other writer, and it raises no event. The button
 * and the Choix property simply report the stored key.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Filters;
using Listes;
using LoadResources;
using norteRo;
using RepGestionBase;

namespace GestionVte.Lot
{
    /// <summary>
    /// Recherche d'un critère de modèle : le texte saisi filtre la liste des critères (code ou libellé du modèle,
    /// libellé du critère, dans le filtre de l'utilisateur) ; choisir une ligne en fait le Choix
    /// (EvAvantSelectModele peut l'annuler, puis EvNewSelectModele). Entrée dans le texte le cherche comme un
    /// code lu (QueVeuxTu : EvRechercheTerminee avec l'article trouvé) ; Entrée dans la liste passe au contrôle
    /// suivant (EvSelectAutreControl) ; le bouton lève ApresSelectionParBouton.
    /// </summary>
    public class SelecteurCritMod : UserControl
    {
        private readonly TextBox vTexte = new TextBox { Dock = DockStyle.Top };
        private readonly Button vChoisir = new Button { Dock = DockStyle.Bottom };
        private readonly global::Browse.Browse vListe = new global::Browse.Browse { Dock = DockStyle.Fill };
        private FilterComponent _Filtre;
        /// <summary>
        /// This is the chosen no_critmod, and "" means nothing is chosen.
        /// </summary>
        private string _Choix = "";

        public event CancelEventHandler EvAvantSelectModele;
        public event EventHandler EvNewSelectModele, EvSelectAutreControl;
        public event EventHandler<BrowseEventDataArgs> ApresSelectionParBouton;
        public event EventHandler<EventArgsSelect> EvRechercheTerminee;

        public SelecteurCritMod()
        {
            vChoisir.Text = LoadPack.Translate("Choisir");
            foreach (string t in new[] { "Code modèle", "Modèle", "Critère" })
                vListe.Columns.Add(new global::Browse.BrowseColumnHeader { Text = LoadPack.Translate(t), Width = 110 });
            // The ChampSQL names use the aliases m and c declared in SqlAddTable. The reference
            // column gives each row its criterion key as text, and that key becomes _Choix.
            vListe.Columns[0].ChampSQL = "m.code_modele";
            vListe.Columns[1].ChampSQL = "m.libelle";
            vListe.Columns[2].ChampSQL = "c.libelle";
            vListe.SqlAddTable = "critmod AS c JOIN modele AS m ON m.no_modele = c.no_modele";
            vListe.SqlChampDeReference = "c.no_critmod::text";
            vListe.MonoLecture = true;
            // Index changes that fail SelectValide are ignored, so only a usable row reaches
            // Selectionne.
            vListe.SelectedIndexChanged += (s, e) => { if (vListe.SelectValide()) Selectionne((string)vListe.ChampDeReference); };
            vListe.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && EvSelectAutreControl != null) EvSelectAutreControl(this, EventArgs.Empty); };
            vTexte.TextChanged += (s, e) => Liste();
            // Setting Handled stops the text box from processing the Enter key any further once
            // the code search starts.
            vTexte.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; RechercheCode(); } };
            vChoisir.Click += (s, e) => { if (ApresSelectionParBouton != null) ApresSelectionParBouton(this, new BrowseEventDataArgs(_Choix)); };
            Controls.Add(vListe);
            Controls.Add(vTexte);
            Controls.Add(vChoisir);
        }

        /// <summary>Le critère choisi (no_critmod, "" sans choix).</summary>
        public string Choix { get { return _Choix; } }

        public void SetFilterComponent(FilterComponent Filtre)
        {
            _Filtre = Filtre;
        }

        /// <summary>Choisit le critère sans passer par la liste.</summary>
        public void SetForceSelection(string No_CritMod)
        {
            Selectionne(No_CritMod);
        }

        public void ResetObject()
        {
            vTexte.Text = "";
            // Clearing the text reloads the list through TextChanged when the text was not already
            // empty. The choice is dropped without raising EvAvantSelectModele or
            // EvNewSelectModele.
            _Choix = "";
        }

        private void Selectionne(string No_CritMod)
        {
            // Reselecting the current key does nothing, so the events do not fire again for the
            // same row.
            if (No_CritMod == _Choix) return;
            CancelEventArgs a = new CancelEventArgs();
            if (EvAvantSelectModele != null) EvAvantSelectModele(this, a);
            if (a.Cancel) return;
            _Choix = No_CritMod ?? "";
            if (EvNewSelectModele != null) EvNewSelectModele(this, EventArgs.Empty);
        }

        private void Liste()
        {
            // Quotes and backslashes are doubled because the text goes straight into SQL literals.
            // For example, typing " L'été " gives l''été, which is then matched as a code prefix
            // and inside both labels.
            string t = vTexte.Text.Trim().ToLower().Replace("'", "''").Replace("\\", "\\\\");
            string filtre = "";
            if (_Filtre != null)
            {
                // FilterQuery is given the table expression so that SQLFilter is built against it.
                // An empty filter adds no condition.
                _Filtre.FilterQuery(vListe.SqlAddTable);
                filtre = _Filtre.SQLFilter;
            }
            // Criteria whose quarantaine is anything other than 0 or NULL are left out.
            vListe.SqlAddWhere = string.Format("COALESCE(c.quarantaine, 0) = 0 AND (LOWER(m.code_modele) LIKE '{0}%' OR LOWER(m.libelle) LIKE '%{0}%' OR LOWER(c.libelle) LIKE '%{0}%')", t)
                + (string.IsNullOrEmpty(filtre) ? "" : " AND " + filtre);
            vListe.GeneListe();
        }

        private void RechercheCode()
        {
            QueVeuxTu q = new QueVeuxTu();
            string code = vTexte.Text.Trim();
            LienSGBDM.SGBDM.Action(FindForm(), ctx => q.Rechercher(ctx, code), t =>
            {
                // Only the first article result is passed on. Nothing is raised when no article is
                // found or no handler is attached.
                foreach (QueVeuxTu.RetourRecherche r in q.Informations)
                    if (r is QueVeuxTu.RetourArticle && EvRechercheTerminee != null)
                    {
                        EvRechercheTerminee(this, new EventArgsSelect(r));
                        return;
                    }
            });
        }
    }
}
