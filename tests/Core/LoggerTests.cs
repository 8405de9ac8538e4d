/*
 * Covers ULog operations and how their entries reach the root journal, coded UEG exceptions and
 * their messages, cancellation of a ProgressTraitment, and the overall percentage that
 * ProgressStats reports.
 */
using System;
using System.IO;
using logger;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.Core
{
    public class LoggerTests
    {
        [Fact]
        public void OperationPropageeEtRelue()
        {
            // A unique name gives each run its own journal file, which is deleted at the end.
            ULog racine = new ULog("test-" + Guid.NewGuid().ToString("N"));
            ULog op = racine.CreateLogOperation("op");
            op.Propagate = true;
            ULog isolee = racine.CreateLogOperation("isolee");

            // isolee never sets Propagate, and its warning does not reach the root.
            isolee.Warning("sans propagation");
            Assert.False(racine.HasWarning);
            // Disposing the Do step clears CurrentStep; the error inside it marks op and, through
            // propagation, the root as having errors.
            using (op.Do("Etape {0}", 1))
                op.Error(new UEG_Exception(0x01000025, "table", "clé"));

            Assert.True(op.HasErrors);
            Assert.True(racine.HasErrors);
            Assert.Equal(racine.CtxLogId, op.CtxLogId);
            // The journal for op's context has two lines: the step text, then the error with its
            // hex code and its two arguments joined by a space.
            string[] lignes = ULog.ReadJournal(racine.NomFichier, op.CtxID);
            Assert.Equal(2, lignes.Length);
            Assert.Contains("Etape 1", lignes[0]);
            Assert.Contains("0x01000025", lignes[1]);
            Assert.Contains("table clé", lignes[1]);
            Assert.Equal("", op.CurrentStep);
            File.Delete(racine.NomFichier);
        }

        [Fact]
        public void ExceptionCodee()
        {
            // 16777236 is 0x01000014; the message puts the hex code before the extra text, and the
            // wrapped exception stays as InnerException.
            UEG_Exception ex = new UEG_Exception(new InvalidOperationException("interne"), 16777236, "SELECT 1");
            Assert.Equal(16777236, ex.UError.IdErr);
            Assert.Equal("Erreur n°0x01000014 : SELECT 1", ex.Message);
            Assert.IsType<InvalidOperationException>(ex.InnerException);
            Assert.Equal("Erreur n°0x01000014", new UEG_Error(16777236).ErrorDescription);
        }

        [Fact]
        public void AnnulationDuTraitement()
        {
            ProgressTraitment t = new ProgressTraitment(null, "test");
            // CancelCheck does not throw before UserCancel. Afterwards CancelableSleep throws with
            // ParUtilisateur set instead of waiting the full 10 seconds, which the 5 second bound
            // checks.
            t.CancelCheck();
            t.UserCancel();
            DateTime debut = DateTime.Now;
            CancelException c = Assert.Throws<CancelException>(() => t.CancelableSleep(10000));
            Assert.True(c.ParUtilisateur);
            Assert.True((DateTime.Now - debut).TotalSeconds < 5);
        }

        [Fact]
        public void ProgressionGenerale()
        {
            ProgressStats s = new ProgressStats();
            int dernier = -1;
            s.ChangeGeneralProgression += (st, p) => dernier = p;
            s.AddStep(new ProgressStep("a", "", true));
            s.AddStep(new ProgressStep("b", "", true));
            // Steps are counted from zero, so a is complete and b is 2 of 4 done: (1 + 0.5) / 2 =
            // 75. ChangeToStep(2, 1) then adds a third step, and (2 + 0) / 3 is cut down to 66.
            s.ChangeToStep(1, 4);
            s.CurrentNbMade += 2;
            Assert.Equal(75, dernier);
            s.ChangeToStep(2, 1);
            Assert.Equal(3, s.Count);
            Assert.Equal(66, dernier);
        }
    }
}
