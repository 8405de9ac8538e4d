/*
 * Writes a stock-movement header together with its lines, turning each line into pending
 * instructions for average cost, price, forced cost and purchase plans. InstructionWrite starts
 * from the base header instructions. For each line it either emits one set of instructions per
 * detail, when the line's variant has Pm, or sums the details into one set per line. The movement
 * type in Flag_Type, read through three predicates, decides which kinds are produced. Most
 * instructions go into the line's own instruction. Some are also linked to the variant's insert
 * instruction, and plans fall back to the header list when the line has no instruction.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    public class TEntMvt : AEntMvt
    {
        /// <summary>
        /// Line collection kept out of reading; it is filled and walked separately from the header
        /// row.
        /// </summary>
        [NonReaded] internal TLigMvts _LigMvts = new TLigMvts();
        /// <summary>
        /// Only has an effect when the movement is a non-sale exit; see _IsForcePamp.
        /// </summary>
        private bool _ForcePA;

        public bool ForcePA
        {
            get { return _ForcePA; }
            set { _ForcePA = value; }
        }

        public TEntMvt()
        {
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote, and turns null into '';
        /// for example O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string Quote(string Value)
        {
            return "'" + (Value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Binds the header to the given reader and reads it with a SQL condition on
        /// entmvt.no_magasin.
        /// </summary>
        public static TEntMvt CreateEntMvt(string No_Magasin, RepGestionSQL.SQLDirectReader Source)
        {
            var M = new TEntMvt {Traitment = Source};
            M.Read("entmvt.no_magasin = " + Quote(No_Magasin));
            return M;
        }

        /// <summary>
        /// Sets the internal key directly, without touching _Modifier.
        /// </summary>
        public void SetNoInterne(string no_interne)
        {
            _I_No_EntMvt = no_interne;
        }

        /// <summary>
        /// The instruction variables are declared outside the line loop and reset for each line,
        /// so a line only links its own ones to its variant.
        /// </summary>
        public override Instructions InstructionWrite()
        {
            AutoClean();
            InstMajPAMP InstPamp = null;
            InstMajPAMP_M InstPamp_M = null;
            InstMajPrix InstPrix = null;
            InstMajPrix_M InstPrix_M = null;
            // List holds the header's own instructions; per-line instructions go into each line's
            // Instruction.Instructions, and only plan instructions fall back to List.
            var List = base.InstructionWrite();
            foreach (var LigMvts_loopVariable in LigMvts)
            {
                var LigMvt = LigMvts_loopVariable;
                InstPamp = null;
                InstPamp_M = null;
                InstPrix = null;
                InstPrix_M = null;
                // A variant with Pm gets instructions per detail (size); otherwise the details are
                // added up and the line gets one set of instructions.
                if (LigMvt._CritMod.Pm)
                {
                    // For each detail that has an article number, the article's pva is updated
                    // directly to the detail's PV.
                    if (_IsModifcationPrix())
                    {
                        foreach (var DetMvt in LigMvt.DetMvts)
                        {
                            if (DetMvt.No_Article != "")
                            {
                                InstructionUpdate IU;
                                IU = new InstructionUpdate("article",
                                    new[] {new Field("pva", DetMvt.PV)}, DetMvt.No_Article);
                                IU.Erreur = false;
                                LigMvt.Instruction.Instructions.Add(IU);
                            }
                        }
                    }
                    // Forced cost and the normal cost update exclude each other: forced cost
                    // writes the article's pamp as PA and the currency row's pamp as Pa_HC, both
                    // by internal number.
                    if (_IsForcePamp())
                    {
                        foreach (var DetMvts_loopVariable in LigMvt.DetMvts)
                        {
                            var DetMvt = DetMvts_loopVariable;
                            if (DetMvt.No_Article != "")
                            {
                                var IU = new InstUpdateNoInterne("article",
                                    new[] {new Field("pamp", DetMvt.PA)}, DetMvt.No_Article);
                                LigMvt.Instruction.Instructions.Add(IU);

                                if (DetMvt.PaMonnaies != null && DetMvt.PaMonnaies.No_Interne != "")
                                {
                                    var IU2 = new InstUpdateNoInterne("pamonnaies",
                                        new[] {new Field("pamp", DetMvt.PaMonnaies.Pa_HC)}, DetMvt.PaMonnaies.No_Interne);
                                    LigMvt.Instruction.Instructions.Add(IU2);
                                }
                            }
                        }
                    }
                    else if (_IsModifcationPamp())
                    {
                        foreach (var DetMvt in LigMvt.DetMvts)
                        {
                            // First backs out the previous quantity at its previous cost, then
                            // adds the delivered quantity at the current cost. Example: QteModif 3
                            // at PaModif 10, then Qt_Liv 5 at PA 12 gives InstMajPAMP(…, 10, -3)
                            // followed by InstMajPAMP(…, 12, 5).
                            if (DetMvt.QteModif != 0 && LigMvt.No_Critmod != "")
                            {
                                LigMvt.Instruction.Instructions.Add(new InstMajPAMP(LigMvt.No_Critmod,
                                    No_Magasin, DetMvt.No_LibTaille, DetMvt.PaModif, -DetMvt.QteModif));
                                if (DetMvt.PaMonnaies != null && DetMvt.PaMonnaies.No_Interne != "")
                                {
                                    InstPamp_M = new InstMajPAMP_M(LigMvt.No_Critmod, No_Magasin,
                                        DetMvt.PaMonnaies.No_Monnaies, DetMvt.No_LibTaille, DetMvt.PaMonnaies.PaModif,
                                        -DetMvt.QteModif);
                                    LigMvt.Instruction.Instructions.Add(InstPamp_M);
                                }
                            }
                            // The cost update needs a variant number; without one only the direct
                            // updates above are produced for that detail.
                            if (LigMvt.No_Critmod != "")
                            {
                                InstPamp = new InstMajPAMP(LigMvt.No_Critmod, No_Magasin, DetMvt.No_LibTaille, DetMvt.PA,
                                    DetMvt.Qt_Liv);
                                LigMvt.Instruction.Instructions.Add(InstPamp);
                                if (DetMvt.PaMonnaies != null && DetMvt.PaMonnaies.No_Interne != "")
                                {
                                    // The currency update gets the delivered quantity, as the main
                                    // cost update above does.
                                    InstPamp_M = new InstMajPAMP_M(LigMvt.No_Critmod, No_Magasin,
                                        DetMvt.PaMonnaies.No_Monnaies, DetMvt.No_LibTaille, DetMvt.PaMonnaies.Pa_HC,
                                        DetMvt.Qt_Liv);
                                    LigMvt.Instruction.Instructions.Add(InstPamp_M);
                                }
                            }
                            // Si l'instruction de la ligne de mvt existe on ajoute les insttructions des majpamp
                            if (LigMvt._CritMod.Instruction != null
                                && LigMvt._CritMod.Instruction is InstructionInsert)
                            {
                                // The link is added inside the detail loop, so each detail's cost
                                // instructions are tied to the variant insert.
                                if (InstPamp != null)
                                    LigMvt._CritMod.Instruction.Liens.Add(InstPamp.IdInsttruction);
                                if (InstPamp_M != null)
                                    LigMvt._CritMod.Instruction.Liens.Add(InstPamp_M.IdInsttruction);
                            }
                        }
                    }
                }
                else
                {
                    // For summed lines, PA, PV, PA_HC and BuffPAModif keep the last detail's
                    // values while Qt_Liv and QteModif are totals. Example: details 2 at PA 10 and
                    // 3 at PA 11 give Qt_Liv 5 and PA 11.
                    decimal PA = 0;
                    decimal BuffPAModif = 0;

                    decimal PA_HC = 0;
                    decimal PV = 0;

                    int QteModif = 0;
                    int Qt_Liv = 0;
                    TPaMonnaies MonnaiesModif = null;
                    foreach (var DetMvt in LigMvt.DetMvts)
                    {
                        PA = DetMvt.PA;
                        PV = DetMvt.PV;
                        PA_HC = DetMvt.PA_HC;

                        Qt_Liv += DetMvt.Qt_Liv;
                        QteModif += DetMvt.QteModif;
                        BuffPAModif = DetMvt.PaModif;

                        // Even on summed lines, forced article cost updates stay per detail, since
                        // each detail names its own article.
                        if (_IsForcePamp())
                        {
                            if (DetMvt.No_Article != "")
                            {
                                var IU = new InstUpdateNoInterne("article",
                                    new[] {new Field("pamp", DetMvt.PA)}, DetMvt.No_Article);
                                LigMvt.Instruction.Instructions.Add(IU);

                                if (DetMvt.PaMonnaies != null && DetMvt.PaMonnaies.No_Interne != "")
                                {
                                    var IU2 = new InstUpdateNoInterne("pamonnaies",
                                        new[] {new Field("pamp", DetMvt.PaMonnaies.Pa_HC)}, DetMvt.PaMonnaies.No_Interne);
                                    LigMvt.Instruction.Instructions.Add(IU2);
                                }
                            }
                        }

                        // MonnaiesModif ends up as the last detail that has a currency row; summed
                        // currency instructions use only that row.
                        if (DetMvt.PaMonnaies != null && DetMvt.PaMonnaies.No_Interne != "")
                        {
                            MonnaiesModif = DetMvt.PaMonnaies;
                        }
                    }

                    // When cost is forced, the article updates above replace the cost
                    // recalculation.
                    if (!_IsForcePamp())
                    {
                        if (LigMvt.Instruction != null)
                        {
                            // The backed-out main cost and its currency version both use the
                            // negated quantity.
                            if (QteModif != 0 && _IsModifcationPamp())
                            {
                                // Si on est sur une entré de stock la somme des qte diminue
                                if (LigMvt.No_Critmod != "")
                                {
                                    // This overload has no size argument, so the back-out applies
                                    // to the whole variant instead of to one size.
                                    LigMvt.Instruction.Instructions.Add(new InstMajPAMP(LigMvt.No_Critmod,
                                        No_Magasin, BuffPAModif, -QteModif));
                                    if (MonnaiesModif != null)
                                    {
                                        LigMvt.Instruction.Instructions.Add(new InstMajPAMP_M(LigMvt.No_Critmod,
                                            No_Magasin, MonnaiesModif.No_Monnaies, MonnaiesModif.PaModif, -QteModif));
                                    }
                                }
                            }
                            if (_IsModifcationPamp())
                            {
                                if (LigMvt.No_Critmod != "")
                                {
                                    // Adds the summed delivered quantity at the last detail's PA.
                                    InstPamp = new InstMajPAMP(LigMvt.No_Critmod, No_Magasin, PA, Qt_Liv);
                                    LigMvt.Instruction.Instructions.Add(InstPamp);
                                    if (MonnaiesModif != null)
                                    {
                                        InstPamp_M = new InstMajPAMP_M(LigMvt.No_Critmod, No_Magasin,
                                            MonnaiesModif.No_Monnaies, MonnaiesModif.Pa_HC, Qt_Liv);
                                        LigMvt.Instruction.Instructions.Add(InstPamp_M);
                                    }
                                }
                            }
                        }
                    }
                    // The price update is built from the last detail's PA_HC, PA and PV with
                    // weighted pricing (Tarification.Pondere). A currency version is added when a
                    // currency row was found.
                    if (_IsModifcationPrix() && LigMvt.Instruction != null)
                    {
                        InstPrix = new InstMajPrix(LigMvt.No_Critmod, No_Magasin, PA_HC, PA, PV, Tarification.Pondere);
                        LigMvt.Instruction.Instructions.Add(InstPrix);
                        if (MonnaiesModif != null)
                        {
                            InstPrix_M = new InstMajPrix_M(LigMvt.No_Critmod, No_Magasin, MonnaiesModif.Pa_HC,
                                MonnaiesModif.Pa_HC, MonnaiesModif.No_Monnaies);
                            LigMvt.Instruction.Instructions.Add(InstPrix_M);
                        }
                    }
                    // Si l'instruction de la ligne de mvt existe on ajoute les insttructions des majpamp
                    if (LigMvt._CritMod.Instruction != null && LigMvt._CritMod.Instruction is InstructionInsert)
                    {
                        // Links are added in this order: price, currency price, cost, currency
                        // cost. Any instruction that was not built in this line stays null and is
                        // skipped.
                        if (InstPrix != null) LigMvt._CritMod.Instruction.Liens.Add(InstPrix.IdInsttruction);
                        if (InstPrix_M != null) LigMvt._CritMod.Instruction.Liens.Add(InstPrix_M.IdInsttruction);
                        if (InstPamp != null) LigMvt._CritMod.Instruction.Liens.Add(InstPamp.IdInsttruction);
                        if (InstPamp_M != null) LigMvt._CritMod.Instruction.Liens.Add(InstPamp_M.IdInsttruction);
                    }
                }
                // Gestion des plans
                if (Flag_Type < TypeMvt.SortiNonVente)
                {
                    // Each level holds the net quantity and the net value for one size.
                    var NivTailles = new List<InstPlantAchat.NiveauTaille>();
                    foreach (var DetMvt in LigMvt.DetMvts)
                    {
                        var NivTaille = new InstPlantAchat.NiveauTaille();
                        NivTaille.No_LibTaille = DetMvt.No_LibTaille;

                        // Example: Qt_Liv 5 at PA 12 and QteModif 3 at PaModif 10 give Qte 2 and
                        // PA 60 - 30 = 30. A size is dropped only when both are zero; 3 at 12
                        // against 3 at 10 still gives Qte 0 and PA 6 and is kept.
                        NivTaille.Qte = (DetMvt.Qt_Liv - DetMvt.QteModif);
                        NivTaille.PA = DetMvt.Qt_Liv * DetMvt.PA - DetMvt.QteModif * DetMvt.PaModif;
                        if (!(NivTaille.Qte == 0 && NivTaille.PA == decimal.Zero))
                            NivTailles.Add(NivTaille);
                    }
                    if (NivTailles.Count != 0)
                    {
                        // The plan instruction gets the store, variant, collection and header date
                        // as extra fields.
                        Field[] SupField = new[] {new Field("no_magasin", No_Magasin), new Field("no_critmod", LigMvt.No_Critmod), 
                            new Field("no_collection", No_Collection), new Field("date", Date_Ent)};
                        var Insttruction =
                            new GenPlan(SupField, 
                                NivTailles,
                                InstPlantAchat.TypeMouvement.Entree);

                        // L'instruction des plans est inserée apres la création de la ligne de mouvement.
                        if (LigMvt._CritMod._Instruction is InstructionInsert)
                            (LigMvt._CritMod._Instruction as InstructionInsert).Liens.Add(Insttruction.IdInsttruction);

                        // Goes under the line's instruction when it exists, otherwise into the
                        // header list.
                        if (LigMvt.Instruction != null)
                            LigMvt.Instruction.Instructions.Add(Insttruction);
                        else
                            List.Add(Insttruction);
                    }
                }
            }
            return List;
        }

        /// <summary>
        /// Cost is not recalculated for the two inventory types, non-sale exits and internal client
        /// returns.
        /// </summary>
        private bool _IsModifcationPamp()
        {
            switch (Flag_Type)
            {
                case TypeMvt.Inventaire_HC:
                case TypeMvt.Inventaire_HC_AjusteTaille:
                case TypeMvt.SortiNonVente:
                case TypeMvt.RetourClient_Interne:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Prices are not updated for the two inventory types, incoming transfers and internal
        /// client returns; non-sale exits still get price updates.
        /// </summary>
        private bool _IsModifcationPrix()
        {
            switch (Flag_Type)
            {
                case TypeMvt.Inventaire_HC:
                case TypeMvt.Inventaire_HC_AjusteTaille:
                case TypeMvt.TransfertEntre:
                case TypeMvt.RetourClient_Interne:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True only for a non-sale exit with ForcePA set.
        /// </summary>
        private bool _IsForcePamp()
        {
            if (Flag_Type == TypeMvt.SortiNonVente && ForcePA)
                return true;
            return false;
        }

        public TLigMvts LigMvts
        {
            get { return _LigMvts; }
        }
    }
}
