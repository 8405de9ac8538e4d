/*
 * Tests MelnoBex controls as the screens use them: context menu items read back, input colors
 * after the current user's settings are applied, the USB settings form's button captions, and a
 * tooltip's popup size. Champ reads private fields by reflection, so these tests depend on field
 * names such as vOk and vAnnule.
 */
using System.Drawing;
using System.Reflection;
using MelnoBex;
using MelnoBex.Templates;
using Xunit;

namespace Magasin.Tests.UI
{
    /// <summary>Contrôles de MelnoBex tels que les écrans les emploient, sous mono.</summary>
    public class ControlesTests
    {
        /// <summary>
        /// GetField searches only the runtime type's own private fields; a renamed field or one
        /// declared in a base class returns null, and GetValue then throws instead of failing the
        /// assertion.
        /// </summary>
        private static T Champ<T>(object Objet, string Nom)
        {
            return (T)Objet.GetType().GetField(Nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Objet);
        }

        [Fact]
        public void MenuContextuel_SesElementsSeRelisent()
        {
            using (var menu = new VContextMenu())
            {
                menu.MenuItems.Add("Ouvrir");
                menu.MenuItems.Add("Fermer");
                Assert.Equal(2, menu.MenuItems.Count);
                Assert.Equal("Fermer", menu.MenuItems[1].Text);
                // Items are added as plain text, so the assertion expects the menu itself to mark
                // them owner-drawn.
                Assert.True(menu.MenuItems[0].OwnerDraw);
            }
        }

        [Fact]
        public void Saisie_TexteALaCouleurDuTexte()
        {
            using (var texte = new VTextBox())
            using (var nombre = new VNumericUpDown())
            {
                // Colors are checked only after UpdateIU has applied the current user's comfort
                // settings to both controls.
                texte.UpdateIU(Parametre.CurrentUser.ConfortParams);
                nombre.UpdateIU(Parametre.CurrentUser.ConfortParams);
                // Le thème par défaut : texte de saisie sombre sur fond de fenêtre.
                Assert.Equal(SystemColors.WindowText, texte.ForeColor);
                Assert.NotEqual(texte.BackColor, texte.ForeColor);
                Assert.Equal(SystemColors.WindowText, nombre.ForeColor);
            }
        }

        [Fact]
        public void ReglageUSB_BoutonsValiderEtAnnuler()
        {
            using (var f = new Port.SaisieParamUSB())
            {
                Assert.Equal("&Valider", Champ<VButtonTemplate>(f, "vOk").Text);
                Assert.Equal("&Annuler", Champ<VButtonTemplate>(f, "vAnnule").Text);
            }
        }

        [Fact]
        public void BulleMontreeAvecSonTexte_TailleDeCeTexte()
        {
            using (var f = new System.Windows.Forms.Form())
            using (var bulle = new VTooltip())
            {
                var bouton = new System.Windows.Forms.Button();
                f.Controls.Add(bouton);
                f.Show();
                bulle.SetToolTip(bouton, "a");
                System.Windows.Forms.PopupEventArgs Montree = null;
                // The handler is attached before Show so the popup's arguments are captured; if no
                // popup fires, Montree stays null and the width check throws.
                bulle.EvPopup += (o, e) => Montree = e;
                bulle.Show("Un message bien plus long que la bulle du bouton", bouton, 1000);
                // La bulle prend la largeur du texte montré, pas celle du texte du bouton.
                Assert.True(Montree.ToolTipSize.Width > 100, Montree.ToolTipSize.ToString());
                bulle.Hide(bouton);
            }
        }
    }
}
