using System.Drawing;
using System.Windows.Forms;

namespace Listes
{
    /// <summary>
    /// Ligne de liste dont les cellules (data) portent les données ; la case après la dernière
    /// colonne visible porte l'objet de référence de la ligne.
    /// </summary>
    public class BListViewItem : ListViewItem
    {
        public BDonnee[] data;

        public BListViewItem() : this(0)
        {
        }

        /// <summary>
        /// Ligne de NbCases cellules vides.
        /// </summary>
        public BListViewItem(int NbCases)
        {
            data = new BDonnee[NbCases];
            for (int i = 0; i < NbCases; i++)
                data[i] = new BDonnee();
            UseItemStyleForSubItems = false;
        }

        /// <summary>
        /// Ligne dont chaque cellule reçoit une valeur, affichée telle quelle.
        /// </summary>
        public BListViewItem(object[] Valeurs) : this(Valeurs.Length)
        {
            for (int i = 0; i < Valeurs.Length; i++)
                data[i].donnee = Valeurs[i];
            MiseAJour(Valeurs.Length);
        }

        private void Texte(int Colonne, string t)
        {
            if (Colonne == 0)
                Text = t;
            else
            {
                while (SubItems.Count <= Colonne)
                    SubItems.Add("");
                SubItems[Colonne].Text = t;
            }
        }

        /// <summary>
        /// Recopie les NbColonnes premières cellules dans les textes de la ligne, et la coche de
        /// la première dans Checked.
        /// </summary>
        public void MiseAJour(int NbColonnes)
        {
            int n = System.Math.Min(NbColonnes, data.Length);
            for (int i = 0; i < n; i++)
                Texte(i, data[i].ToString());
            if (data.Length > 0 && data[0].Check != CheckState.Indeterminate)
                Checked = data[0].Check == CheckState.Checked;
        }

        /// <summary>
        /// Affiche chaque colonne de la liste : la cellule de son PosIndex, avec l'écriture de la
        /// colonne puis le style (StyleCase) de la cellule.
        /// </summary>
        public void MiseAJour(BListView Liste)
        {
            MiseAJour(0);
            for (int c = 0; c < Liste.Columns.Count; c++)
            {
                BColumnHeader col = Liste.Columns[c] as BColumnHeader;
                int p = col != null ? col.PosIndex : c;
                BDonnee d = p < data.Length ? data[p] : null;
                Texte(c, d == null ? "" : col != null ? col.Formate(d.donnee) : d.ToString());
                ListViewSubItem si = SubItems[c];
                si.Font = col != null && col.ColFont != null ? col.ColFont : Liste.Font;
                si.ForeColor = col != null && !col.ColForeColor.IsEmpty ? col.ColForeColor : Liste.ForeColor;
                si.BackColor = Liste.BackColor;
                BStyle s = d != null && d.Apparence >= 0 && d.Apparence < Liste.StyleCase.Count ? Liste.StyleCase[d.Apparence] : null;
                if (s != null && c == 0 && s.ImageIndex >= 0)
                    ImageIndex = s.ImageIndex;
                if (s != null)
                {
                    if (!s.BackColor.IsEmpty)
                        si.BackColor = s.BackColor;
                    if (!s.EcritureStyleDefaut)
                    {
                        if (!s.ForeColor.IsEmpty)
                            si.ForeColor = s.ForeColor;
                        if (!s.FixFont && s.Font != null)
                            si.Font = s.Font;
                    }
                }
            }
        }
    }
}
