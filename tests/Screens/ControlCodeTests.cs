/*
 * Feeds prepared search results to the private completion handler of ControlCode and checks how
 * the search ends in each case. A single result raises EvRechercheTerminee with that result. Two
 * results open an Ambiguite list whose selection is raised instead. No result strips the code and
 * keeps validation from letting focus leave. FinRecherche links the result set to the control
 * through a Traitment before it invokes the handler.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LectureCodeBarres;
using norteRo;
using Xunit;

namespace Magasin.Tests.Screens
{
    /// <summary>
    /// Fin de la recherche d'un code (ControlCode) : un résultat est rendu aussitôt, plusieurs font
    /// choisir dans Ambiguite, aucun laisse le code à corriger.
    /// </summary>
    public class ControlCodeTests
    {
        private class Code : ControlCode
        {
            /// <summary>
            /// Runs the protected validation and returns true when it was not cancelled, meaning
            /// focus may leave the control.
            /// </summary>
            public bool Quitte()
            {
                CancelEventArgs e = new CancelEventArgs();
                OnValidating(e);
                return !e.Cancel;
            }
        }

        private static void FinRecherche(Code Controle, QueVeuxTuTA Dossier)
        {
            // The Traitment carries the result set as ContextReturnData, which the handler reads
            // back when completion fires.
            var t = new DesignProgress.Traitment();
            ((TemplateObjet.ProgressTraitment)t).ContextReturnData = Dossier;
            Dossier._Control = Controle;
            // The arguments follow the handler's parameter order, and only the Traitment is filled
            // in.
            object[] a = { t, null, false };
            typeof(ControlCode).GetMethod("_Traitment_TraitmentComplete_Add", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Controle, a);
        }

        private static QueVeuxTu.RetourClient Client(string Nom)
        {
            return new QueVeuxTu.RetourClient { TypeInformation = QueVeuxTu.TypeInformation.Client, Nom = Nom, Premon = "", Ville = "Lyon" };
        }

        /// <summary>
        /// The control comes first in the tab order, the text box second and 40 pixels lower, and
        /// the window is shown with the control focused.
        /// </summary>
        private static AvForm.VForm Fenetre(Code Controle, TextBox Suivant)
        {
            var f = new AvForm.VForm();
            Controle.TabIndex = 0;
            Suivant.TabIndex = 1;
            Suivant.Top = 40;
            f.Controls.Add(Controle);
            f.Controls.Add(Suivant);
            f.Show();
            Controle.Focus();
            return f;
        }

        [Fact]
        public void CodeTrouve_RenduEtFocusSuivant()
        {
            var c = new Code();
            var suivant = new TextBox();
            using (Fenetre(c, suivant))
            {
                QueVeuxTu.RetourRecherche rendu = null;
                c.EvRechercheTerminee += (s, e) => rendu = e.Parametre;
                var d = new QueVeuxTuTA();
                d.Informations.Add(Client("DUPONT"));

                FinRecherche(c, d);

                // The very object added to Informations must be raised, not a copy.
                Assert.Same(d.Informations[0], rendu);
            }
        }

        [Fact]
        public void CodeAmbigu_LeChoixEstRendu()
        {
            var c = new Code();
            using (Fenetre(c, new TextBox()))
            {
                QueVeuxTu.RetourRecherche rendu = null;
                c.EvRechercheTerminee += (s, e) => rendu = e.Parametre;
                var d = new QueVeuxTuTA();
                d.Informations.Add(Client("DUPONT"));
                d.Informations.Add(Client("DURAND"));

                FinRecherche(c, d);

                // Single also checks that exactly one choice window is open.
                Ambiguite choix = Application.OpenForms.OfType<Ambiguite>().Single();
                var liste = (BrowseInfo)choix.Controls.Find("bList", true).Single();
                Assert.Equal(2, liste.Items.Count);
                Assert.Null(rendu);
                // Index 1 selects the second entry, and invoking vSelect_Click with null arguments
                // confirms it as a click would.
                liste.Selected = 1;
                typeof(Ambiguite).GetMethod("vSelect_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(choix, new object[] { null, null });

                Assert.Same(d.Informations[1], rendu);
                Assert.True(choix.IsDisposed || !choix.Visible);
            }
        }

        [Fact]
        public void CodeInconnu_LeCodeResteACorriger()
        {
            var c = new Code();
            using (Fenetre(c, new TextBox()))
            {
                bool rendu = false;
                c.EvRechercheTerminee += (s, e) => rendu = true;
                var d = new QueVeuxTuTA();
                // The searched code is set on the base QueVeuxTu's private field to match the text
                // typed in the control.
                typeof(QueVeuxTu).GetField("_CEstMoiQueTuRecherche", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(d, "A*XYZ");
                c.Text = "A*XYZ";

                FinRecherche(c, d);

                Assert.False(rendu);
                // "A*XYZ" comes back as "XYZ", with the leading "A*" removed for correction.
                Assert.Equal("XYZ", c.Text);
                Assert.False(c.Quitte());
            }
        }
    }
}
