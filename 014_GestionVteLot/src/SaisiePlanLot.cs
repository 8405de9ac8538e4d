/*
 * Saves the header of a lot plan edited in this form. The click handler validates the input,
 * copies the dates, label, selected stores and collection into _LotPlan, and builds its write
 * instructions. It then runs them on a background Traitment. The processing callback sends the
 * instructions to the replicator and, for a new plan, reloads the plan under the internal number
 * the replicator assigned. The completion callback filters both browse lists by that number. The
 * store selector handler keeps the saved plan's stores in the selection.
 */
using System;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using TemplateObjet;
using RepClient;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateRecord;
using AvControl;
using GestionBase;
using GestionVte.Lot.ClassWrites;
using RepCommon;
using System.Linq;

namespace GestionVte.Lot
{
    /// <summary>
    /// Formulaire de paramétrage d'un lot
    /// </summary>
    sealed partial class SaisiePlanLot : BrowseForm
    {
        #region Méthodes privées de l'objet

        #region Méthodes liées aux événements de base du formulaire
        private void vSauveEntete_Click(object sender, EventArgs e)
        {
            // A true result stops the save before _LotPlan is touched.
            if (CheckDataEntete())
                return;

            bool bIsDateDebIsUsed = avDateDeb.IsUsed;
            bool bIsDateFinIsUsed = avDateFin.IsUsed;
            DateTime d = avDateDeb.Date;
            DateTime f = avDateFin.Date;
            var magasins = avMultiMag1.GetListMags();
            string sLibelle = vLibelle.Text;

            // An unused date is stored as DateTime.MinValue instead of keeping the previous value.
            if (bIsDateDebIsUsed)
                _LotPlan.DateDebut = d;
            else
                _LotPlan.DateDebut = DateTime.MinValue;
            if (bIsDateFinIsUsed)
                _LotPlan.DateFin = f;
            else
                _LotPlan.DateFin = DateTime.MinValue;

            // The store list is rebuilt from the current selection on each save. Each entry takes
            // the plan's current No_Interne, which is an empty string until the replicator assigns
            // one.
            var atmp = new TLotPlanMagasins();
            foreach (var mag in magasins)
            {
                atmp.Add(new TLotPlanMagasin(_LotPlan.No_Interne, mag));
            }

            _LotPlan.LotPlanMagasins.Implementation(atmp);
            _LotPlan.Libelle = sLibelle;
            _LotPlan.No_Collection = _No_Collection;
            _LotPlan.Entmulti = _Entmulti;
            _LotPlan.Maj = OpMaj.Tous;

            Instructions lIns = _LotPlan.InstructionWrite();

            Traitment t = new Traitment();
            t.TraitmentProc += new DesignProgress.Traitment.TraitmentEventHandler(EnregistrementEntete_TraitmentProc);
            t.TraitmentComplete += new DesignProgress.Traitment.TraitmentCompleteEventHandler(EnregistrementEntete_TraitmentComplete);
            // The instructions travel as the first element of the context array, which the
            // processing handler casts back.
            t.BeginExecute(this, new object[] { lIns });
        }

        void EnregistrementEntete_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            // After a failed save the list filters stay as they were.
            if (Error != null)
                return;

            // Quotes are doubled so the number can sit inside a SQL string literal. For example,
            // A'1 becomes A''1, and a null number becomes an empty string.
            string sNoInterneSql = (_No_Interne ?? "").Replace("'", "''");
            bModeleLot.SqlAddWhere = String.Format("lo.no_lotplan = '{0}'", sNoInterneSql);
            bElement.SqlAddWhere = String.Format("pg.no_lotplan = '{0}'", sNoInterneSql);
        }

        void EnregistrementEntete_TraitmentProc(Traitment Source, ProgressStats Stats)
        {
            Instructions lIns = (Instructions)((object[])(Source.ContextDatas))[0];
            // With no instructions nothing is sent and _EngOk is not set.
            if (lIns.Count <= 0)
                return;

            RepMessage lReturn = SGBDM.SendToReplicateur(Source, lIns);
            // Any answer code other than 250 is thrown as a RepException.
            if ((int)lReturn.AnswerCode != 250)
                throw new RepException(lReturn);

            // The replicator's StrErr field carries the numbers it assigned, as XML.
            NoReturns lNoReturns = SerializableXml<NoReturns>.LoadFromXML(lReturn.StrErr);

            if (_LotPlan.No_Interne == "")
            {
                string sNo_Interne = lNoReturns.ReturnNo_Interne("lotplan");
                if (sNo_Interne.Length > 0)
                {
                    lock (this)
                    {
                        _No_Interne = sNo_Interne;
                    }

                    SQLDirectReader sqlReader = new SQLDirectReader(SGBDM.ListeConnexions);
                    // The reader callback replaces _LotPlan with the stored record, so later saves
                    // carry its new number.
                    sqlReader.RawTraitement += delegate(SQLDirectReader Reader)
                    {
                        _LotPlan = TLotPlan.CreateLotPlan(sNo_Interne, Reader);
                    };
                    sqlReader.Execute(Source);
                }
            }
            // Reached only after a successful send, or when a new plan gets no number back.
            _EngOk = true;
        }

        #endregion

        #endregion

        private void avMultiMag1_EvChangeSelection(object sender, EventArgs e)
        {
            // The merge applies only to a plan that already has an internal number.
            if (_No_Interne != "" && _LotPlan != null)
            {
                var mgs = _LotPlan.LotPlanMagasins.GetListMagasin();
                foreach(var m in avMultiMag1.GetListMags())
                {
                    if(!mgs.Contains(m))
                        mgs.Add(m);
                }
                // Stores of the saved plan are added back even if the user deselected them.
                avMultiMag1.IncludeListMags(mgs);
            }
        }

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The designer's components container is released only on an explicit dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
