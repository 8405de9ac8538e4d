using System.Windows.Forms;
using LoadResources;

namespace Listes
{
    /// <summary>
    /// Liste lue en base avec sa barre de boutons Créer, Modifier, Supprimer (en bas de la liste),
    /// reliés aux BCreer, BModifier, BSupprimer de la liste.
    /// </summary>
    public class ListeAvecBouton : global::Browse.Browse
    {
        public readonly ToolStrip Boutons = new ToolStrip { Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden };

        public ListeAvecBouton()
        {
            Controls.Add(Boutons);
            Boutons.Items.Add(LoadPack.Translate("Créer"), null, (s, e) => Creer());
            Boutons.Items.Add(LoadPack.Translate("Modifier"), null, (s, e) => Modifier());
            Boutons.Items.Add(LoadPack.Translate("Supprimer"), null, (s, e) => Supprimer());
        }
    }
}
