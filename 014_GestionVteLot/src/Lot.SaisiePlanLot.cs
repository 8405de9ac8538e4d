/*
 * Saves a lot plan and drives its entry screen, which has three entry tabs: quantity lots, model
 * lots and the promotion set. Enregistrement packs the current inputs and starts a Traitment whose
 * procedure builds instructions, sends them to the replicator and reloads the plan, and whose
 * completion handler refreshes the lists. The plan (_LotPlan), its number (_No_Interne) and the
 * movement headers (_EntMvts, _DicEnt, _Entmulti) are shared between the form and those
 * procedures. Helper handlers step through the distinct lot quantities and keep the list tabs and
 * entry tabs paired. They also read and write the user's per-grid auto options when the form's XML
 * layout is loaded and saved.
 */
using DesignProgress;
using Filters;
using Listes;
using LoadResources;
using Parametre;
using norteRo;
using RepClient;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TemplateObjet;
using TemplateRecord;

namespace GestionVte.Lot
{
    internal sealed partial class SaisiePlanLot : BrowseForm
    {
        /// <summary>
        /// Saves whatever the selected entry tab holds and returns false once a save path has run.
        /// Saving itself happens in the Traitment handlers, so this method returns before any
        /// instruction reaches the replicator. Lecture is passed along in the context array on
        /// every path.
        /// </summary>
        private bool Enregistrement(bool Lecture)
        {
            // When CheckData reports true, the method returns at once and starts no Traitment.
            if (CheckData())
            {
                return true;
            }

            // The quantity tab and the model tab share Enregistrement_TraitmentProc, so both build
            // the same ten-item context array; the procedure reads it by position, so the order of
            // items must stay in step. Index 9 tells GenerationInstruction which tab produced the
            // rows.
            if (this.vTabSaisie.SelectedTab == this.vTabLotQ)
            {
                Traitment traitment = new Traitment();
                traitment.TraitmentProc += this.Enregistrement_TraitmentProc;
                traitment.TraitmentComplete += this.Enregistrement_TraitmentComplete;
                // The grid's list and dictionary are passed as StaticClone copies, so the
                // procedure works on a snapshot rather than on the collections the grid keeps
                // editing.
                traitment.BeginExecute(this, new object[]
                {
                    this.avDateDeb.IsUsed,
                    this.avDateDeb.Date,
                    this.avDateFin.IsUsed,
                    this.avDateFin.Date,
                    this.avMultiMag1.GetListMags(),
                    this.vLibelle.Text,
                    AutoObject.StaticClone(this.vSaisieLotQuantite.Liste),
                    AutoObject.StaticClone(this.vSaisieLotQuantite.DicSaisieLot),
                    Lecture,
                    this.vTabSaisie.SelectedTab == this.vTabLotQ
                });
            }
            else if (this.vTabSaisie.SelectedTab == this.vTabModele)
            {
                // Before saving, the model card's values are stamped onto every quantity row, so
                // each row carries the same model identity.
                foreach (DonneeSaisieQte donneeSaisieQte in this.vListeQuantiteLot.Liste)
                {
                    // The code and the two labels are lowercased and trimmed before they are
                    // stored.
                    donneeSaisieQte.Code_Modele = this.champModele1.avModele.Text.ToLower().Trim();
                    donneeSaisieQte.LibelleCrit = this.champModele1.vLibelleCritere.Text.ToLower().Trim();
                    donneeSaisieQte.LibelleModele = this.champModele1.vLibelleModele.Text.ToLower().Trim();
                    // Each category, level and sub-family slot with no choice (an empty Choix) is
                    // filled with the fixed value "16384" instead of being left empty. Collection,
                    // label, size grid, tax group, brand and season are copied as they are, even
                    // when empty.
                    if (this.champModele1.avCat1.Choix != "")
                    {
                        donneeSaisieQte.No_Categorie1 = this.champModele1.avCat1.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Categorie1 = "16384";
                    }

                    if (this.champModele1.avCat2.Choix != "")
                    {
                        donneeSaisieQte.No_Categorie2 = this.champModele1.avCat2.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Categorie2 = "16384";
                    }

                    if (this.champModele1.avCat3.Choix != "")
                    {
                        donneeSaisieQte.No_Categorie3 = this.champModele1.avCat3.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Categorie3 = "16384";
                    }

                    if (this.champModele1.avCat4.Choix != "")
                    {
                        donneeSaisieQte.No_Categorie4 = this.champModele1.avCat4.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Categorie4 = "16384";
                    }

                    // The size grid comes from avGrille on the form itself, not from champModele1.
                    donneeSaisieQte.No_Collection = this.champModele1.avCollection.Choix;
                    donneeSaisieQte.No_Etiquette = this.champModele1.avEtiquette.Choix;
                    donneeSaisieQte.No_Grille_Taille = this.avGrille.Choix;
                    donneeSaisieQte.No_Groupe_Taxe = this.champModele1.avTaxes.Choix;
                    donneeSaisieQte.No_Marque = this.champModele1.avMarque.Choix;
                    if (this.champModele1.avNiveau1.Choix != "")
                    {
                        donneeSaisieQte.No_Niveau1 = this.champModele1.avNiveau1.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Niveau1 = "16384";
                    }

                    if (this.champModele1.avNiveau2.Choix != "")
                    {
                        donneeSaisieQte.No_Niveau2 = this.champModele1.avNiveau2.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Niveau2 = "16384";
                    }

                    if (this.champModele1.avNiveau3.Choix != "")
                    {
                        donneeSaisieQte.No_Niveau3 = this.champModele1.avNiveau3.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Niveau3 = "16384";
                    }

                    if (this.champModele1.avNiveau4.Choix != "")
                    {
                        donneeSaisieQte.No_Niveau4 = this.champModele1.avNiveau4.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Niveau4 = "16384";
                    }

                    donneeSaisieQte.No_Saison = this.champModele1.avSaison.Choix;
                    if (this.champModele1.avSousFamille.Choix != "")
                    {
                        donneeSaisieQte.No_Sous_famille = this.champModele1.avSousFamille.Choix;
                    }
                    else
                    {
                        donneeSaisieQte.No_Sous_famille = "16384";
                    }
                }

                // Same procedure and completion handler as the quantity tab, fed from
                // vListeQuantiteLot. Because this branch runs only when the model tab is selected,
                // the last item evaluates to false here.
                Traitment traitment2 = new Traitment();
                traitment2.TraitmentProc += this.Enregistrement_TraitmentProc;
                traitment2.TraitmentComplete += this.Enregistrement_TraitmentComplete;
                traitment2.BeginExecute(this, new object[]
                {
                    this.avDateDeb.IsUsed,
                    this.avDateDeb.Date,
                    this.avDateFin.IsUsed,
                    this.avDateFin.Date,
                    this.avMultiMag1.GetListMags(),
                    this.vLibelle.Text,
                    AutoObject.StaticClone(this.vListeQuantiteLot.Liste),
                    AutoObject.StaticClone(this.vListeQuantiteLot.DicSaisieLot),
                    Lecture,
                    this.vTabSaisie.SelectedTab == this.vTabLotQ
                });
            }
            else if (this.vTabSaisie.SelectedTab == this.vTabEnsemble)
            {
                // The promotion-set path builds its instructions here rather than in the Traitment
                // procedure, so the plan is updated before the work starts.
                bool isUsed = this.avDateDeb.IsUsed;
                DateTime date = this.avDateDeb.Date;
                bool isUsed2 = this.avDateFin.IsUsed;
                DateTime date2 = this.avDateFin.Date;
                List<string> listMags = this.avMultiMag1.GetListMags();
                string text = this.vLibelle.Text;
                // An unused date picker stores default(DateTime), so an absent bound is kept as
                // DateTime.MinValue rather than the date the picker shows.
                if (isUsed)
                {
                    this._LotPlan.DateDebut = date;
                }
                else
                {
                    this._LotPlan.DateDebut = default;
                }

                if (isUsed2)
                {
                    this._LotPlan.DateFin = date2;
                }
                else
                {
                    this._LotPlan.DateFin = default;
                }

                // The store list is rebuilt from scratch from the selected store codes, and each
                // link carries the plan's current number. For a new plan, that number is still
                // empty at this point.
                ClassWrites.TLotPlanMagasins tLotPlanMagasins = new ClassWrites.TLotPlanMagasins();
                foreach (string code_Magasin in listMags)
                {
                    tLotPlanMagasins.Add(new ClassWrites.TLotPlanMagasin(this._LotPlan.No_Interne, code_Magasin));
                }

                // Implementation receives the whole new set of store links for the plan.
                this._LotPlan.LotPlanMagasins.Implementation(tLotPlanMagasins);
                this._LotPlan.Libelle = text;
                this._LotPlan.No_Collection = this._No_Collection;
                this._LotPlan.Entmulti = this._Entmulti;
                this._LotPlan.Maj = OpMaj.All;
                // Maj is set to OpMaj.All just before InstructionWrite is called.
                Instructions instructions = this._LotPlan.InstructionWrite();
                // When the plan yields instructions, the promotion instructions go into
                // _LotPlan.Instruction.Instructions. Otherwise they are added to the local list,
                // which is then sent.
                if (instructions.Count != 0)
                {
                    this._LotPlan.Instruction.Instructions.Add(this.saisiePormo1.InstructionWrite(this._No_Interne));
                }
                else
                {
                    instructions.Add(this.saisiePormo1.InstructionWrite(this._No_Interne));
                }

                // Only the instruction list and Lecture are passed.
                // EnregistrementEnsemble_TraitmentProc reads item 0.
                Traitment traitment3 = new Traitment();
                traitment3.TraitmentProc += this.EnregistrementEnsemble_TraitmentProc;
                traitment3.TraitmentComplete += this.EnregistrementEnsemble_TraitmentComplete;
                traitment3.BeginExecute(this, new object[]
                {
                    instructions,
                    Lecture
                });
            }

            // The quantity grid's modified flag is cleared on every path that gets past CheckData,
            // whichever tab was saved.
            this.vSaisieLotQuantite.Modification = false;
            return false;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal. For
        /// example, ab'c becomes ab''c, giving the filter lo.no_lotplan = 'ab''c'.
        /// </summary>
        private static string EchappeSql(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Runs only when the save succeeded. It filters both lists on the plan number (possibly
        /// just assigned), regenerates the visible list and starts a fresh empty promotion group.
        /// It then disables the store selector.
        /// </summary>
        private void EnregistrementEnsemble_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                // Both browse lists are filtered on the same number, but through their own
                // aliases, lo and pg.
                this.bModeleLot.SqlAddWhere = string.Format("lo.no_lotplan = '{0}'", EchappeSql(this._No_Interne));
                this.bElement.SqlAddWhere = string.Format("pg.no_lotplan = '{0}'", EchappeSql(this._No_Interne));
                this.GeneListeLot();
                this.saisiePormo1.PromoGroup = new GestionPromo.ClassWrites.TPromoGroup();
                this.saisiePormo1.Focus();
                this.avMultiMag1.Enabled = false;
            }
        }

        /// <summary>
        /// Sends the prepared instructions to the replicator, then reloads the plan from the
        /// database. _EngOk is set only when there was at least one instruction to send.
        /// </summary>
        private void EnregistrementEnsemble_TraitmentProc(Traitment Source, ProgressStats Stats)
        {
            // Item 0 of the context array built in the promotion-set branch of Enregistrement.
            Instructions instructions = (Instructions)((object[])Source.ContextDatas)[0];
            // An empty instruction list sends nothing, reloads nothing and leaves _EngOk
            // unchanged.
            if (instructions.Count > 0)
            {
                // Any answer other than Ok is thrown as RepException, so nothing after this line
                // runs for a failed send.
                RepMessage repMessage = LienSGBDM.SGBDM.SendToReplicateur(Source, instructions);
                if (repMessage.AnswerCode != RepMessage.AnswerStatus.Ok)
                {
                    throw new RepException(repMessage);
                }

                // The StrErr field of the answer carries the XML list of numbers that were
                // assigned during the write.
                NoReturns noReturns = SerializableXml<NoReturns>.LoadFromXML(repMessage.StrErr);
                // An empty No_Interne marks a plan not yet stored. Its new number is read from the
                // "lotplan" entry of the returned list.
                if (this._LotPlan.No_Interne == "")
                {
                    string text = noReturns.ReturnNo_Interne("lotplan");
                    if (text.Length != 0)
                    {
                        // The new number is written under a lock on the form, because _No_Interne
                        // is shared with the handlers that run on the form side. If no number came
                        // back, neither the number nor _LotPlan is replaced.
                        lock (this)
                        {
                            this._No_Interne = text;
                        }

                        // The reader callback replaces _LotPlan with a fresh copy loaded under the
                        // new number.
                        SQLDirectReader sqlDirectReader = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                        sqlDirectReader.RawTraitement += delegate (SQLDirectReader Reader)
                        {
                            this._LotPlan = ClassWrites.TLotPlan.CreateLotPlan(text, Reader);
                        };
                        sqlDirectReader.Execute(Source, new object[0]);
                    }
                }
                else
                {
                    // An existing plan is reloaded under its own number so the form holds what was
                    // stored.
                    SQLDirectReader sqlDirectReader2 = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                    sqlDirectReader2.RawTraitement += delegate (SQLDirectReader Reader)
                    {
                        this._LotPlan = ClassWrites.TLotPlan.CreateLotPlan(this._LotPlan.No_Interne, Reader);
                    };
                    sqlDirectReader2.Execute(Source, new object[0]);
                }

                // Marks that at least one write went through.
                this._EngOk = true;
            }
        }

        /// <summary>
        /// Runs only on success. The quantity tab re-reads the model quantities for the current
        /// criterion, the lists are filtered on the plan number and regenerated, and the model tab
        /// is cleared and re-enabled for the next model.
        /// </summary>
        private void Enregistrement_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                // The tab is checked again here because the user may have switched tabs while the
                // save was running.
                if (this.vTabSaisie.SelectedTab == this.vTabLotQ)
                {
                    this._LectureModeleQte(this.avListeRecherCriteres1.Choix);
                }

                this.bModeleLot.SqlAddWhere = string.Format("lo.no_lotplan = '{0}'", EchappeSql(this._No_Interne));
                this.bElement.SqlAddWhere = string.Format("pg.no_lotplan = '{0}'", EchappeSql(this._No_Interne));
                this.GeneListeLot();
                // Clearing happens only after a successful save, so a failed save keeps the model
                // entry on screen.
                if (this.vTabSaisie.SelectedTab == this.vTabModele)
                {
                    this._ClearLot();
                    this._EnabledLot();
                    this.avCritModSelect1.Focus();
                }
            }
        }

        /// <summary>
        /// Unpacks the snapshot made by Enregistrement, updates the plan and generates its
        /// instructions from the rows, sends them, and then refreshes the plan number and movement
        /// headers from the numbers the replicator returns.
        /// </summary>
        private void Enregistrement_TraitmentProc(Traitment Source, ProgressStats Stats)
        {
            // Positions 0–7 and 9 are read here and must match the order of the array built in
            // Enregistrement.
            object[] contextDatas = (object[])Source.ContextDatas;
            bool isUsed = (bool)contextDatas[0];
            DateTime date = (DateTime)contextDatas[1];
            bool isUsed2 = (bool)contextDatas[2];
            DateTime date2 = (DateTime)contextDatas[3];
            List<string> listMags = (List<string>)contextDatas[4];
            string text = (string)contextDatas[5];
            List<DonneeSaisieQte> liste = (List<DonneeSaisieQte>)contextDatas[6];
            Dictionary<string, DonneeSaisieLot> dicSaisieLot = (Dictionary<string, DonneeSaisieLot>)contextDatas[7];
            // Item 9 is true when the rows came from the quantity tab and false when they came
            // from the model tab.
            bool flag = (bool)contextDatas[9];
            if (isUsed)
            {
                this._LotPlan.DateDebut = date;
            }
            else
            {
                this._LotPlan.DateDebut = default;
            }

            if (isUsed2)
            {
                this._LotPlan.DateFin = date2;
            }
            else
            {
                this._LotPlan.DateFin = default;
            }

            ClassWrites.TLotPlanMagasins tLotPlanMagasins = new ClassWrites.TLotPlanMagasins();
            foreach (string code_Magasin in listMags)
            {
                tLotPlanMagasins.Add(new ClassWrites.TLotPlanMagasin(this._LotPlan.No_Interne, code_Magasin));
            }

            this._LotPlan.LotPlanMagasins.Implementation(tLotPlanMagasins);
            this._LotPlan.Libelle = text;
            this._LotPlan.No_Collection = this._No_Collection;
            this._LotPlan.Entmulti = this._Entmulti;
            this._LotPlan.Maj = OpMaj.All;
            // Unlike the promotion-set path, the instructions come from the row snapshot together
            // with the current movement headers (_DicEnt, _EntMvts).
            Instructions instructions = this._LotPlan.GenerationInstruction(Source, liste, dicSaisieLot, this._DicEnt, this._EntMvts, flag);
            if (instructions.Count > 0)
            {
                RepMessage repMessage = LienSGBDM.SGBDM.SendToReplicateur(Source, instructions);
                if (repMessage.AnswerCode != RepMessage.AnswerStatus.Ok)
                {
                    throw new RepException(repMessage);
                }

                // After a successful send, the returned numbers may include one for the plan and
                // one for the movement header.
                NoReturns noReturns = SerializableXml<NoReturns>.LoadFromXML(repMessage.StrErr);
                if (this._LotPlan.No_Interne == "")
                {
                    string text2 = noReturns.ReturnNo_Interne("lotplan");
                    if (text2.Length != 0)
                    {
                        lock (this)
                        {
                            this._No_Interne = text2;
                        }

                        SQLDirectReader sqlDirectReader = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                        sqlDirectReader.RawTraitement += delegate (SQLDirectReader Reader)
                        {
                            this._LotPlan = ClassWrites.TLotPlan.CreateLotPlan(text2, Reader);
                        };
                        sqlDirectReader.Execute(Source, new object[0]);
                    }
                }

                // A returned "entmvt" number causes the movement headers to be reloaded. A null or
                // empty value leaves _EntMvts and _DicEnt as they were.
                string text3 = noReturns.ReturnNo_Interne("entmvt");
                if (text3 != null && text3 != "")
                {
                    // The reader rebuilds both views of the headers from the database under the
                    // returned number.
                    SQLDirectReader sqlDirectReader2 = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                    sqlDirectReader2.RawTraitement += delegate (SQLDirectReader Reader)
                    {
                        this._EntMvts = ClassWrites.PEntMvts.CreateOnNo_EntMvt(text3, Reader);
                        // _DicEnt is keyed by store number. Dictionary.Add throws if two loaded
                        // headers share a store.
                        this._DicEnt.Clear();
                        foreach (ClassWrites.PEntMvt pEntMvt in this._EntMvts)
                        {
                            this._DicEnt.Add(pEntMvt.No_Magasin, pEntMvt);
                            // _Entmulti is overwritten on each pass, so it ends with the value of
                            // the last header loaded.
                            this._Entmulti = pEntMvt.Entmulti;
                        }
                    };
                    sqlDirectReader2.Execute(Source, new object[0]);
                }

                // Set only when instructions were sent. An empty instruction list leaves it
                // unchanged.
                this._EngOk = true;
            }
        }

        private void vNumericUpDown1_DataChanged(object sender, EventArgs e)
        {
            this._ActiveQte();
        }

        /// <summary>
        /// Steps down to the next smaller lot quantity in the sorted _ListQte and shows that
        /// quantity's grid. It does nothing at the first entry.
        /// </summary>
        private void vQtePre_Click(object sender, EventArgs e)
        {
            // The decrement happens only from index 1 upward, so the index never goes below 0.
            if (this._IndexQte > 0)
            {
                this._IndexQte--;
                // Guards against an index past the end of the list in case the list shrank after
                // the index was computed.
                if (this._ListQte.Count > 0 && this._IndexQte < this._ListQte.Count)
                {
                    this.vNumericQte.ValueInt = this._ListQte[this._IndexQte];
                    this._ActiveQte();
                    this._AfficheBoutonQte();
                }
            }
        }

        /// <summary>
        /// Steps up to the next larger quantity. It does nothing at the last entry or when the list
        /// is empty (Count - 1 is then -1).
        /// </summary>
        private void vQteSui_Click(object sender, EventArgs e)
        {
            if (this._IndexQte < this._ListQte.Count - 1)
            {
                this._IndexQte++;
                if (this._ListQte.Count > 0 && this._IndexQte < this._ListQte.Count)
                {
                    this.vNumericQte.ValueInt = this._ListQte[this._IndexQte];
                    this._ActiveQte();
                    this._AfficheBoutonQte();
                }
            }
        }

        /// <summary>
        /// Builds the sorted list of distinct lot quantities: the value in the spin box plus each
        /// QteLot found in the grid's dictionary. Example: spin box 3 and dictionary quantities 2,
        /// 5 and 3 give [2, 3, 5] with index 1, so both arrows are enabled.
        /// </summary>
        private void _CalculListQte()
        {
            this._ListQte.Clear();
            // The current value is added first, so the IndexOf below always finds it and the index
            // is never -1 after this method.
            this._ListQte.Add(this.vNumericQte.ValueInt);
            foreach (DonneeSaisieLot donneeSaisieLot in this.vSaisieLotQuantite.DicSaisieLot.Values)
            {
                // Adds a quantity only if it is not already listed, keeping the entries distinct.
                if (this._ListQte.IndexOf(donneeSaisieLot.QteLot) < 0)
                {
                    this._ListQte.Add(donneeSaisieLot.QteLot);
                }
            }

            // Sorting puts the quantities in ascending order, which gives the arrow buttons their
            // smaller/larger meaning.
            this._ListQte.Sort();
            // After sorting, the current value's position is looked up again, because its original
            // place was index 0.
            this._IndexQte = this._ListQte.IndexOf(this.vNumericQte.ValueInt);
            this._AfficheBoutonQte();
        }

        /// <summary>
        /// Switches the quantity grid to the spin box's value. It does nothing when the grid
        /// already shows that quantity, so repeated change events do not regenerate it.
        /// </summary>
        private void _ActiveQte()
        {
            // After the quantity changes, the grid is rebuilt synchronously and the first cell
            // opens for editing.
            if (this.vSaisieLotQuantite.QteLot != this.vNumericQte.ValueInt)
            {
                this.vSaisieLotQuantite.QteLot = this.vNumericQte.ValueInt;
                this.vSaisieLotQuantite.ActiveFocus = true;
                this.vSaisieLotQuantite.GeneListeNonThread();
                this.vSaisieLotQuantite.EditPremiereCase();
            }
        }

        /// <summary>
        /// Enables each arrow only when there is a quantity on its side of the current index.
        /// </summary>
        private void _AfficheBoutonQte()
        {
            this.vQtePre.Enabled = this._IndexQte > 0;
            // With the list [2, 3, 5] and index 2, Next is disabled and Previous stays enabled.
            this.vQteSui.Enabled = (this._IndexQte >= 0 && this._IndexQte < this._ListQte.Count - 1);
        }

        /// <summary>
        /// Each time the quantity grid is rebuilt, the list of quantities is recomputed so the
        /// arrows reflect the grid's current lots.
        /// </summary>
        private void SaisieLotQuantite_ApresConstructionListe(object sender, EventBrowseArgs e)
        {
            this._CalculListQte();
        }

        /// <summary>
        /// Restores the user's saved options after the form layout is read. The quantity grid uses
        /// the section "Lot, Promos", the model grid uses "Lot, Promos lot", and each auto option
        /// defaults to false.
        /// </summary>
        private void SaisiePlanLot_ApresLectureXml(object sender, EventArgs e)
        {
            this.vSaisieLotQuantite._AutoMag = (bool)Parametre.CurrentUser.ConfortParams.GetParam("Lot, Promos", "AutoMag", false);
            this.vSaisieLotQuantite._AutoTaille = (bool)Parametre.CurrentUser.ConfortParams.GetParam("Lot, Promos", "AutoTaille", false);
            this.vSaisieLotQuantite._AutoQteMax = (bool)Parametre.CurrentUser.ConfortParams.GetParam("Lot, Promos", "AutoQteMax", false);
            this.vListeQuantiteLot._AutoMag = (bool)Parametre.CurrentUser.ConfortParams.GetParam("Lot, Promos lot", "AutoMag", false);
            this.vListeQuantiteLot._AutoTaille = (bool)Parametre.CurrentUser.ConfortParams.GetParam("Lot, Promos lot", "AutoTaille", false);
            this.vListeQuantiteLot._AutoQteMax = (bool)Parametre.CurrentUser.ConfortParams.GetParam("Lot, Promos lot", "AutoQteMax", false);
            // The saved entry tab is restored only when a plan is present and read successfully.
            if (this._LotPlan != null && this._LotPlan.ReadOk())
            {
                this.vTabSaisie.SelectedIndex = (int)Parametre.CurrentUser.ConfortParams.GetParam("Lot, Promos", "Saisie", 0);
            }

            // Called last so the list tab is paired with whatever entry tab was restored.
            this._ContoleTab();
        }

        /// <summary>
        /// Mirrors SaisiePlanLot_ApresLectureXml: it writes the same sections and keys, so the two
        /// methods must be changed together.
        /// </summary>
        private void SaisiePlanLot_AvantSauvegardXml(object sender, EventArgs e)
        {
            Parametre.CurrentUser.ConfortParams.SetParam("Lot, Promos", "AutoMag", this.vSaisieLotQuantite._AutoMag);
            Parametre.CurrentUser.ConfortParams.SetParam("Lot, Promos", "AutoTaille", this.vSaisieLotQuantite._AutoTaille);
            Parametre.CurrentUser.ConfortParams.SetParam("Lot, Promos", "AutoQteMax", this.vSaisieLotQuantite._AutoQteMax);
            Parametre.CurrentUser.ConfortParams.SetParam("Lot, Promos lot", "AutoMag", this.vListeQuantiteLot._AutoMag);
            Parametre.CurrentUser.ConfortParams.SetParam("Lot, Promos lot", "AutoTaille", this.vListeQuantiteLot._AutoTaille);
            Parametre.CurrentUser.ConfortParams.SetParam("Lot, Promos lot", "AutoQteMax", this.vListeQuantiteLot._AutoQteMax);
            Parametre.CurrentUser.ConfortParams.SetParam("Lot, Promos", "Saisie", this.vTabSaisie.SelectedIndex);
        }

        /// <summary>
        /// Regenerates only the list on the visible list tab: the model list on vTabMPlan,
        /// otherwise the element list.
        /// </summary>
        private void GeneListeLot()
        {
            if (this.vTabListe.SelectedTab == this.vTabMPlan)
            {
                this.bModeleLot.GeneListe();
                return;
            }

            this.bElement.GeneListe();
        }

        /// <summary>
        /// The Add key (the keypad plus) adds the model currently chosen in the selector, the same
        /// as the add button.
        /// </summary>
        private void SaisiePlanLot_KeyUp(object sender, KeyEventArgs e)
        {
            Keys keyCode = e.KeyCode;
            if (keyCode == Keys.Add)
            {
                this._AddModeleLot(this.avCritModSelect1.Choix);
            }
        }

        /// <summary>
        /// Rebuilds the entry list only when the model list reports a modification.
        /// </summary>
        private void vListModeleLot_ValideChampSaisie(object sender, EventArgsEdit e)
        {
            if (this.vListModeleLot.Modif)
            {
                this.CreateListeSaisie();
            }
        }

        private void vAddModele_Click(object sender, EventArgs e)
        {
            this._AddModeleLot(this.avCritModSelect1.Choix);
        }

        private void avCritModSelect1_ApresSelectionParBouton(object source, BrowseEventDataArgs e)
        {
            this._AddModeleLot(this.avCritModSelect1.Choix);
        }

        /// <summary>
        /// Removes the selected model from the lot after confirmation, and then regenerates the
        /// size grid assignment, the models and the entry list from what remains.
        /// </summary>
        private void vSupModele_Click(object sender, EventArgs e)
        {
            // The confirmation defaults to No (Button2), so pressing Enter keeps the model.
            if (this.vListModeleLot.SelectValide() && MessageBox.Show(this, LoadPack.Translate("Voulez-vous réellement supprimer ce modèle du lot?"), LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                ModeleAddLot item = (ModeleAddLot)this.vListModeleLot.ChampDeReference;
                this.vListModeleLot.Liste.Remove(item);
                this.vListModeleLot.Items.RemoveAt(this.vListModeleLot.Selected);
                // Keeps the selection in range after removal. Removing the last row of a three-row
                // list selects row 1, and emptying the list sets the selection to -1.
                if (this.vListModeleLot.Selected >= this.vListModeleLot.Items.Count)
                {
                    this.vListModeleLot.Selected = this.vListModeleLot.Items.Count - 1;
                }

                this.vListModeleLot.Invalidate();
                this.avCritModSelect1.Focus();
                // These three calls run in this order after the lists have been updated, so they
                // work from the remaining models.
                this.AutoAffectationGT(true);
                this.GenerationModele();
                this.CreateListeSaisie();
                this.avCritModSelect1.ResetObject();
            }
        }

        /// <summary>
        /// Adds the model found by the search. It casts the parameter to QueVeuxTu.RetourArticle,
        /// so any other parameter type throws.
        /// </summary>
        private void avCritModSelect1_EvRechercheTerminee(object sender, EventArgsSelect e)
        {
            this._AddModeleLot(((QueVeuxTu.RetourArticle)e.Parametre).No_CritMod.ToString());
        }

        /// <summary>
        /// When _Modif is set, validating a size grid starts nothing. Otherwise the chosen grid is
        /// handed to a Traitment.
        /// </summary>
        private void avRechGrille_DataValidated(object sender, EventArgs e)
        {
            if (this._Modif)
            {
                return;
            }

            Traitment traitment = new Traitment();
            traitment.TraitmentProc += this.traiGt_TraitmentProc;
            traitment.TraitmentComplete += this.traiGt_TraitmentComplete;
            traitment.BeginExecute(this, new object[]
            {
                this.avGrille.Choix
            });
        }

        /// <summary>
        /// Opens a row of the plan's model list for editing in the tab that matches the row. Custom
        /// data 0 holds the lot quantity; a value of 1 means a model lot.
        /// </summary>
        private void bModeleLot_EventModification(object sender, BrowseEventDataArgs e)
        {
            if (this.bModeleLot.SelectValide())
            {
                // Example: a row with quantity 3 switches to the quantity tab, sets the spin box
                // to 3 and forces the criterion from custom data 1. A row with quantity 1 loads
                // the model lot on the model tab instead.
                int num = (int)this.bModeleLot.GetCustomData(0);
                if (num != 1)
                {
                    this.vTabSaisie.SelectedTab = this.vTabLotQ;
                    this.vNumericQte.Value = num;
                    this.avListeRecherCriteres1.SetForceSelection(Convert.ToString(this.bModeleLot.GetCustomData(1)));
                }
                else
                {
                    this.vTabSaisie.SelectedTab = this.vTabModele;
                    this._ClearLot();
                    this._LectureModeleLot((string)this.bModeleLot.ChampDeReference);
                }
            }

            // The browse event is cancelled on every path, including when no valid row is
            // selected.
            e.Cancel = true;
        }

        /// <summary>
        /// Reports unsaved work for the selected tab: the quantity grid's flag, any model in the
        /// model list, or any promotion instruction. Every other tab reports false.
        /// </summary>
        public override bool ContainHasBeenModified()
        {
            if (this.vTabSaisie.SelectedTab == this.vTabLotQ)
            {
                return this.vSaisieLotQuantite.Modification;
            }

            if (this.vTabSaisie.SelectedTab == this.vTabModele)
            {
                return this.vListModeleLot.Liste.Count != 0;
            }

            // For the promotion tab, the promotion instructions are generated only to count them.
            return this.vTabSaisie.SelectedTab == this.vTabEnsemble && this.saisiePormo1.InstructionWrite(this._No_Interne).Count != 0;
        }

        private void avListeRecherCriteres1_EvNewSelectModele(object sender, EventArgs e)
        {
            this._LectureModeleQte(this.avListeRecherCriteres1.Choix);
        }

        /// <summary>
        /// Asks before another criterion replaces unsaved quantities. Answering No cancels the
        /// change of selection.
        /// </summary>
        private void avListeRecherCriteres1_EvAvantSelectModele(object sender, CancelEventArgs e)
        {
            // The question is phrased as "discard changes?", so the default Yes lets the change go
            // ahead.
            if (this.vSaisieLotQuantite.Modification && MessageBox.Show(this, LoadPack.Translate("La dernière saisie n'est pas enregistrée. Voulez-vous annuler les modifications?"), LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
            {
                e.Cancel = true;
            }
        }

        private void avListeRecherCriteres1_EvSelectAutreControl(object sender, EventArgs e)
        {
            this.vNumericQte.SelectAll();
            this.vNumericQte.Focus();
        }

        /// <summary>
        /// Data is expected to be an object array. When its first item is a FilterComponent, that
        /// filter is applied to both the criterion search and the model selector; a null Data
        /// changes nothing.
        /// </summary>
        public override void SetBrowseContext(object Data)
        {
            if (Data != null)
            {
                // A non-null Data that is not an object array makes this cast throw.
                object[] array = (object[])Data;
                if (array[0] != null && array[0] is FilterComponent)
                {
                    this.avListeRecherCriteres1.SetFilterComponent((FilterComponent)array[0]);
                    this.avCritModSelect1.SetFilterComponent((FilterComponent)array[0]);
                }
            }
        }

        /// <summary>
        /// Regenerates the newly shown list, then re-pairs the entry tab with it.
        /// </summary>
        private void vTabListe_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.GeneListeLot();
            this._ContoleTab();
        }

        /// <summary>
        /// Keeps the list tabs and entry tabs paired: the promotion list goes with the
        /// promotion-set entry tab, and every other list goes with a non-promotion entry tab.
        /// </summary>
        private void _ContoleTab()
        {
            // Showing the promotion list forces the promotion-set entry tab.
            if (this.vTabListe.SelectedTab == this.vTabPromo)
            {
                if (this.vTabSaisie.SelectedTab != this.vTabEnsemble)
                {
                    this.vTabSaisie.SelectedTab = this.vTabEnsemble;
                    return;
                }
            }
            else if (this.vTabSaisie.SelectedTab == this.vTabEnsemble)
            {
                // Leaving the promotion list while on the promotion-set tab falls back to the
                // quantity tab.
                this.vTabSaisie.SelectedTab = this.vTabLotQ;
            }
        }

        /// <summary>
        /// The reverse pairing of _ContoleTab: the promotion-set tab shows the promotion list and
        /// every other tab shows the model-plan list. Setting SelectedTab raises that tab control's
        /// SelectedIndexChanged, so vTabListe_SelectedIndexChanged also runs.
        /// </summary>
        private void vTabSaisie_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.vTabSaisie.SelectedTab == this.vTabEnsemble)
            {
                if (this.vTabListe.SelectedTab != this.vTabPromo)
                {
                    this.vTabListe.SelectedTab = this.vTabPromo;
                }
            }
            else if (this.vTabListe.SelectedTab != this.vTabMPlan)
            {
                this.vTabListe.SelectedTab = this.vTabMPlan;
            }

            // Leaving the promotion-set tab cancels the promotion being edited.
            if (this.vTabSaisie.SelectedTab != this.vTabEnsemble)
            {
                this.saisiePormo1.Annulation();
            }

            // Any tab other than the model tab cancels the model card and raises the size grid's
            // DataChanged again.
            if (this.vTabSaisie.SelectedTab != this.vTabModele)
            {
                this.champModele1.Annulation();
                this.avGrille.OnDataChanged();
            }
        }

        /// <summary>
        /// Loads the selected promotion group into the promotion editor. The browse event is
        /// cancelled whether or not a valid row was selected.
        /// </summary>
        private void bElement_EventModification(object sender, BrowseEventDataArgs e)
        {
            if (this.bElement.SelectValide())
            {
                this.saisiePormo1.LoadPromoGroup(Convert.ToString(this.bElement.ChampDeReference));
            }

            e.Cancel = true;
        }
    }
}
