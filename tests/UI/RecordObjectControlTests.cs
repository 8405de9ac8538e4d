/*
 * Saves a record form through Enregistrer. While the check fails, nothing is written. Once it
 * passes, the prepared data is written once, the record is marked validated, the reference set
 * during the write is kept and the form closes.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using DesignProgress;
using TemplateRecord;
using Xunit;

namespace Magasin.Tests.UI
{
    public class RecordObjectControlTests
    {
        /// <summary>
        /// Fiche lets the test control CheckData and records how many writes occur and what data
        /// they receive.
        /// </summary>
        private class Fiche : RecordObjectControl
        {
            public bool Valide;
            public int Ecritures;
            public object Ecrit;
            protected override bool CheckData() { return Valide; }
            protected override object PrepareSaving(ref bool Cancel) { return "donnees"; }
            protected override void WritingData(Traitment WritingTraitment, object Data)
            {
                Ecritures++;
                Ecrit = Data;
                // The reference set during the write is the one that GetActiveReference returns
                // afterwards.
                _Reference = "12";
            }
        }

        [Fact]
        public void Enregistrer_RefuseSansControleValide_EcritPuisFermeSinon()
        {
            var f = new Fiche { Valide = false };
            f.EnCreation();
            f.Show();
            f.Enregistrer();
            Assert.Equal(0, f.Ecritures);

            f.Valide = true;
            f.Enregistrer();
            var chrono = Stopwatch.StartNew();
            // The write and the close finish after Enregistrer returns, so messages are pumped
            // until the form is disposed, for at most 10 s.
            while (!f.IsDisposed && chrono.ElapsedMilliseconds < 10000)
                Application.DoEvents();

            Assert.Equal(1, f.Ecritures);
            Assert.Equal("donnees", f.Ecrit);
            Assert.True(f.GetIfRecordValidated());
            Assert.Equal("12", f.GetActiveReference());
            Assert.True(f.IsDisposed);
        }
    }
}
