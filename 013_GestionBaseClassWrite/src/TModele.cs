/*
 * Writes a model row with its variants, themes and four category links. The factory methods load a
 * model through a SQL condition on its own number, on a variant number or on a barcode.
 * InstructionWrite builds an insert or update for the model when it or any category changed, links
 * the category instructions to it, and nests theme and variant instructions inside it. When
 * nothing on the model changed, the theme and variant instructions go straight into the returned
 * list. The four No_Categorie setters keep the matching category objects' numbers in step with the
 * model's columns.
 */
using System;
using RepCommon;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    public class TModele : StuctureTable.AModele
    {
        /// <summary>
        /// These collections and category objects are marked NonWrited and are written by
        /// InstructionWrite through their own writers.
        /// </summary>
        [NonWrited] private TCritMods _CritMods = new TCritMods();
        [NonWrited] private TThemeModeles _ThemeModeles = new TThemeModeles();
        [NonWrited] internal LCategorie1 _Categorie1 = new LCategorie1();
        [NonWrited] internal LCategorie2 _Categorie2 = new LCategorie2();
        [NonWrited] internal LCategorie3 _Categorie3 = new LCategorie3();
        [NonWrited] internal LCategorie4 _Categorie4 = new LCategorie4();
        [NonWrited] internal TSous_Famille _Sous_Famille = new TSous_Famille();
        /// <summary>
        /// Set only when a new model gets an insert.
        /// </summary>
        public MagicField MagicFieldModele;

        public TModele()
        {
        }

        /// <summary>
        /// Wraps the value in single quotes, doubles embedded quotes and turns null into ''.
        /// </summary>
        private static string Quote(string Value)
        {
            return "'" + (Value ?? "").Replace("'", "''") + "'";
        }

        public static TModele CreateModele(string No_Modele, RepGestionSQL.SQLDirectReader Source)
        {
            var M = new TModele {Traitment = Source};
            M.Read("modele.no_modele = " + Quote(No_Modele));
            return M;
        }

        /// <summary>
        /// Reads the model that owns the given variant, through a subquery on critmod.
        /// </summary>
        public static TModele CreateModeleOnCritmod(string No_Critmod, RepGestionSQL.SQLDirectReader Source)
        {
            var M = new TModele {Traitment = Source};
            M.Read("modele.no_modele IN (SELECT cm.no_modele FROM critmod AS cm " + "WHERE cm.no_critmod = "
                   + Quote(No_Critmod) + ")");
            return M;
        }

        /// <summary>
        /// Follows barcode to critcode, critcode to critmod and critmod to model. The WHERE on
        /// cod.code drops rows where a join found nothing, so only models with a matching barcode
        /// are read.
        /// </summary>
        public static TModele CreateModeleOnCodeBarre(string CodeBarre, RepGestionSQL.SQLDirectReader Source)
        {
            var M = new TModele {Traitment = Source};
            M.Read("modele.no_modele IN (SELECT m.no_modele FROM modele AS m "
                   + "LEFT JOIN critmod AS cm ON (cm.no_modele = m.no_modele) "
                   + "LEFT JOIN critcode AS cc ON (cm.no_critmod = cc.no_critmod) "
                   + "LEFT JOIN code AS cod ON (cod.no_code = cc.no_code) " + "WHERE cod.code = " + Quote(CodeBarre) + ")");
            return M;
        }

        public override Instructions InstructionWrite()
        {
            AutoClean();
            var List = new Instructions();
            // Category changes alone are enough to rebuild the model instruction, even when the
            // model's own fields did not change.
            if (IsCreateInstruction() || _Categorie1._Modifier || _Categorie2._Modifier || _Categorie3._Modifier
                || _Categorie4._Modifier)
            {
                var F = new Fields();
                // Lowercases the stored code before AutoFields copies it, so both the record and
                // the written field are lowercase.
                _C_Code_Modele = _C_Code_Modele.ToLower();
                AutoFields(F);
                Instruction InsttructionAdmin;
                // An empty internal number means a new row. It gets an insert with a MagicField
                // built from MagicNumber.CreateMagic(); an existing row gets an update keyed by
                // its number.
                if (_I_No_Modele.Length == 0)
                {
                    MagicFieldModele = new MagicField("No_Modele", _I_No_Modele, MagicNumber.CreateMagic());
                    F.Add(MagicFieldModele);
                    InsttructionAdmin = new InstructionInsert("Modele", F);
                }
                else
                {
                    F.Add(new Field("No_Modele", _I_No_Modele));
                    InsttructionAdmin = new InstructionUpdate("Modele", F, _I_No_Modele);
                }
                _Instruction = InsttructionAdmin;

                Instructions InstructionCategorie1;
                Instructions InstructionCategorie2;
                Instructions InstructionCategorie3;
                Instructions InstructionCategorie4;
                // Only the first instruction of each category is linked to the model instruction's
                // id.
                InstructionCategorie1 = _Categorie1.InstructionWrite();
                InstructionCategorie2 = _Categorie2.InstructionWrite();
                InstructionCategorie3 = _Categorie3.InstructionWrite();
                InstructionCategorie4 = _Categorie4.InstructionWrite();
                if (InstructionCategorie1.Count > 0) InstructionCategorie1[0].Liens.Add(InsttructionAdmin.IdInsttruction);
                if (InstructionCategorie2.Count > 0) InstructionCategorie2[0].Liens.Add(InsttructionAdmin.IdInsttruction);
                if (InstructionCategorie3.Count > 0) InstructionCategorie3[0].Liens.Add(InsttructionAdmin.IdInsttruction);
                if (InstructionCategorie4.Count > 0) InstructionCategorie4[0].Liens.Add(InsttructionAdmin.IdInsttruction);
                // Category instructions are added before the model instruction in the returned
                // list.
                List.Add(InstructionCategorie1);
                List.Add(InstructionCategorie2);
                List.Add(InstructionCategorie3);
                List.Add(InstructionCategorie4);
                List.Add(InsttructionAdmin);
                // Themes and variants are nested inside the model instruction, not placed in the
                // top-level list.
                OnInstructionsRenderer(InsttructionAdmin.Instructions);
                ListTheme(InsttructionAdmin.Instructions);
                ListCrit(InsttructionAdmin.Instructions);
            }
            else
            {
                // With no model change, renderer, theme and variant instructions go directly into
                // the returned list.
                OnInstructionsRenderer(List);
                ListTheme(List);
                ListCrit(List);
            }
            return List;
        }

        private void ListCrit(Instructions List)
        {
            foreach (var CritMods_loopVariable in CritMods)
            {
                var CritMod = CritMods_loopVariable;
                // A variant is written when it or any of its four levels changed.
                if (CritMod.IsCreateInstruction() || CritMod._Niveau1._Modifier || CritMod._Niveau2._Modifier
                    || CritMod._Niveau3._Modifier || CritMod._Niveau4._Modifier)
                {
                    // A new variant whose quarantine is ALL gets no instruction and falls through
                    // to the renderer call on List.
                    if (!(CritMod._I_No_CritMod.Length == 0 && CritMod._C_Quarantaine == TypeQuarantaine.ALL))
                    {
                        Instructions InsttructionCategorie1;
                        Instructions InsttructionCategorie2;
                        Instructions InsttructionCategorie3;
                        Instructions InsttructionCategorie4;
                        Instruction InstructionAdmin;
                        var F = new Fields();
                        CritMod.AutoFields(F);
                        F.Add(new Field("No_Modele", _I_No_Modele));
                        // An empty variant number gives an insert; an existing one gets an update
                        // with No_Critmod added to the fields.
                        if (CritMod._I_No_CritMod.Length == 0)
                        {
                            InstructionAdmin = new InstructionInsert("Critmod", F);
                        }
                        else
                        {
                            F.Add(new Field("No_Critmod", CritMod._I_No_CritMod));
                            InstructionAdmin = new InstructionUpdate("Critmod", F, CritMod._I_No_CritMod);
                        }
                        CritMod._Instruction = InstructionAdmin;

                        InsttructionCategorie1 = CritMod._Niveau1.InstructionWrite();
                        InsttructionCategorie2 = CritMod._Niveau2.InstructionWrite();
                        InsttructionCategorie3 = CritMod._Niveau3.InstructionWrite();
                        InsttructionCategorie4 = CritMod._Niveau4.InstructionWrite();
                        if (InsttructionCategorie1.Count > 0)
                            InsttructionCategorie1[0].Liens.Add(InstructionAdmin.IdInsttruction);
                        if (InsttructionCategorie2.Count > 0)
                            InsttructionCategorie2[0].Liens.Add(InstructionAdmin.IdInsttruction);
                        if (InsttructionCategorie3.Count > 0)
                            InsttructionCategorie3[0].Liens.Add(InstructionAdmin.IdInsttruction);
                        if (InsttructionCategorie4.Count > 0)
                            InsttructionCategorie4[0].Liens.Add(InstructionAdmin.IdInsttruction);
                        List.Add(InsttructionCategorie1);
                        List.Add(InsttructionCategorie2);
                        List.Add(InsttructionCategorie3);
                        List.Add(InsttructionCategorie4);
                        List.Add(InstructionAdmin);
                        CritMod.OnInstructionsRenderer(InstructionAdmin.Instructions);
                        // Skips the renderer call below, so each written variant renders only into
                        // its own instruction.
                        continue;
                    }
                }
                // Variants that did not change, or were skipped, render into the list passed in.
                CritMod.OnInstructionsRenderer(List);
            }
        }

        private void ListTheme(Instructions List)
        {
            // Themes are rewritten as a whole: an existing model first has all its theme links
            // deleted, then each theme is inserted again.
            if (_ThemeModeles.IsCreateInstruction())
            {
                if (_I_No_Modele.Length != 0)
                    List.Add(new InstDeleteLien("ThemeModele", _I_No_Modele, "No_Modele"));
                var F = new Fields();
                F.Add(new Field("No_Modele", _I_No_Modele));
                foreach (var ThemeModele in _ThemeModeles)
                {
                    // The same field set is reused for every theme; each insert copies it when
                    // built and keeps the last No_Theme given, so it receives only its own.
                    F.Add(new Field("No_Theme", ThemeModele._I_No_Theme));
                    List.Add(new InstInsLien("ThemeModele", F));
                }
            }
        }

        public string No_Modele
        {
            get { return _I_No_Modele; }
        }

        public TCritMods CritMods
        {
            get { return _CritMods; }
        }

        public TThemeModeles ThemeModeles
        {
            get { return _ThemeModeles; }
        }

        public override string No_Categorie1
        {
            set
            {
                // Lowercases the value and copies it into the category object, so the category's
                // writer uses the same number as the model column.
                if (_C_No_Categorie1 != value.ToLower())
                {
                    _C_No_Categorie1 = value.ToLower();
                    _Categorie1._I_No_Categorie1 = _C_No_Categorie1;
                    _Modifier = true;
                }
            }
            get { return _C_No_Categorie1; }
        }

        public override string No_Categorie2
        {
            set
            {
                if (_C_No_Categorie2 != value.ToLower())
                {
                    _C_No_Categorie2 = value.ToLower();
                    _Categorie2._I_No_Categorie2 = _C_No_Categorie2;
                    _Modifier = true;
                }
            }
            get { return _C_No_Categorie2; }
        }

        public override string No_Categorie3
        {
            set
            {
                if (_C_No_Categorie3 != value.ToLower())
                {
                    _C_No_Categorie3 = value.ToLower();
                    _Categorie3._I_No_Categorie3 = _C_No_Categorie3;
                    _Modifier = true;
                }
            }
            get { return _C_No_Categorie3; }
        }

        public override string No_Categorie4
        {
            set
            {
                if (_C_No_Categorie4 != value.ToLower())
                {
                    _C_No_Categorie4 = value.ToLower();
                    _Categorie4._I_No_Categorie4 = _C_No_Categorie4;
                    _Modifier = true;
                }
            }
            get { return _C_No_Categorie4; }
        }

        public TSous_Famille Sous_Famille
        {
            get { return _Sous_Famille; }
        }

        public LCategorie1 Categorie1
        {
            get { return _Categorie1; }
        }

        public LCategorie2 Categorie2
        {
            get { return _Categorie2; }
        }

        public LCategorie3 Categorie3
        {
            get { return _Categorie3; }
        }

        public LCategorie4 Categorie4
        {
            get { return _Categorie4; }
        }
    }
}
