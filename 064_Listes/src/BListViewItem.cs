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

        /// <summary>
        /// Recopie les cellules affichées (les NbColonnes premières) dans les textes de la ligne,
        /// et la coche de la première dans Checked.
        /// </summary>
        public void MiseAJour(int NbColonnes)
        {
            int n = System.Math.Min(NbColonnes, data.Length);
            for (int i = 0; i < n; i++)
            {
                string t = data[i].ToString();
                if (i == 0)
                    Text = t;
                else if (i < SubItems.Count)
                    SubItems[i].Text = t;
                else
                    SubItems.Add(t);
            }
            if (data.Length > 0 && data[0].Check != CheckState.Indeterminate)
                Checked = data[0].Check == CheckState.Checked;
        }
    }
}
