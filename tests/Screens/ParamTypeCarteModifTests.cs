/*
 * Runs the card-type form's private CheckData through reflection. Each test builds a form on a
 * loyalty card with a chosen trigger and list of thresholds, runs the form's Shown handler as
 * display would, and then sets the label and the checked stores. The tests then show which
 * combinations pass: a label and distinct non-zero thresholds pass, while an empty label,
 * duplicate or zero thresholds, and an empty store list fail. With the no-sharing trigger,
 * thresholds are not checked at all.
 */
using System.Collections.Generic;
using System.Reflection;
using Clients.Carte;
using torbeZo;
using Xunit;

namespace Magasin.Tests.Screens
{
    /// <summary>
    /// Contrôles de la fiche type de carte (CheckData) sur la fiche elle-même.
    /// </summary>
    public class ParamTypeCarteModifTests
    {
        /// <summary>
        /// Reads a private instance field by name. GetField returns null for an unknown name, so a
        /// misspelt name fails here with a NullReferenceException rather than returning a default.
        /// </summary>
        private static T Champ<T>(object Fiche, string Nom)
        {
            return (T)typeof(ParamTypeCarteModif).GetField(Nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Fiche);
        }

        /// <summary>
        /// Invokes the private, parameterless CheckData and unboxes its bool result.
        /// </summary>
        private static bool Controle(ParamTypeCarteModif Fiche)
        {
            return (bool)typeof(ParamTypeCarteModif).GetMethod("CheckData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Fiche, null);
        }

        /// <summary>
        /// Writes a private instance field by name, used to inject state that the form would
        /// normally receive from its caller.
        /// </summary>
        private static void Pose(ParamTypeCarteModif Fiche, string Nom, object Valeur)
        {
            typeof(ParamTypeCarteModif).GetField(Nom, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Fiche, Valeur);
        }

        /// <summary>
        /// Fiche ouverte sur une carte de fidélité, remplie comme à l'affichage (Shown).
        /// </summary>
        private static ParamTypeCarteModif Fidelite(string Libelle, Declancheur Declancheur, params decimal[] Seuils)
        {
            ParamTypeCarteModif f = new ParamTypeCarteModif();
            // The card option and selectors are injected before the Shown handler runs, so that
            // the handler sees them. NbPalier follows the number of thresholds passed, so a call
            // with no thresholds gives 0 levels and an empty list.
            Pose(f, "_OptionCarteSelect", new TFidelite
            {
                ActionCarte = TypeCarte.Fidelite, Declancheur = Declancheur, NbPalier = Seuils.Length,
                Paliers = new List<decimal>(Seuils), Avantage = Avantage.Message, MessageTicket = "Merci"
            });
            Pose(f, "_Selecteurs", new global::GestionBase.ClassWrite.TSelecteurs());
            // The Shown handler is invoked directly, with a null sender and EventArgs.Empty,
            // because the form is never actually displayed.
            typeof(ParamTypeCarteModif).GetMethod("ParamTypeCarteModif_Shown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { null, System.EventArgs.Empty });
            // The label and the single store "1" are set after Shown, giving each test its own
            // label while every form starts with one store checked.
            Champ<LienSGBDM.UIs.SchemaTextBox>(f, "vLibelle").Text = Libelle;
            Champ<AvControl.AvMultiMag>(f, "avMultiMagasin").IncludeListMags(new List<string> { "1" });
            return f;
        }

        [Fact]
        public void CarteFideliteValide()
        {
            using (ParamTypeCarteModif f = Fidelite("Carte", Declancheur.Montant, 100m, 200m))
                Assert.True(Controle(f));
        }

        [Fact]
        public void LibelleObligatoire()
        {
            using (ParamTypeCarteModif f = Fidelite("", Declancheur.Montant, 100m))
                Assert.False(Controle(f));
        }

        [Fact]
        public void SeuilsNulsOuEnDoubleRefuses_SaufSansPartage()
        {
            // Two equal thresholds (100, 100) must be refused.
            using (ParamTypeCarteModif f = Fidelite("Carte", Declancheur.Montant, 100m, 100m))
                Assert.False(Controle(f));
            // A single threshold of 0 is refused even with a different trigger.
            using (ParamTypeCarteModif f = Fidelite("Carte", Declancheur.Passage, 0m))
                Assert.False(Controle(f));
            // Sans partage, ni paliers ni seuils ne sont contrôlés.
            using (ParamTypeCarteModif f = Fidelite("Carte", Declancheur.Pas_de_partage))
                Assert.True(Controle(f));
        }

        [Fact]
        public void AucunMagasinCocheRefuse()
        {
            using (ParamTypeCarteModif f = Fidelite("Carte", Declancheur.Montant, 100m))
            {
                // Replacing the store list with an empty one clears the store "1" that Fidelite
                // checked, leaving no store selected.
                Champ<AvControl.AvMultiMag>(f, "avMultiMagasin").IncludeListMags(new List<string>());
                Assert.False(Controle(f));
            }
        }
    }
}
