/*
 * Manages an inventory record (invent) and its per-shop rows (invmagasin) as a loaded object tree.
 * It also runs the bulk jobs that fill or update the inventory lines in invnewarticle and
 * invnewcritmod. Static Load and Create methods build an instance, and the constructor's
 * after-load hook indexes its invmagasin rows by shop number in _DicMagasin; the accessors and Add
 * methods then read and grow that tree, mostly through the first invent row. The long jobs
 * (old-format conversion, stock preparation, barcode-file update, markdown update) each open a
 * transaction, queue replication instructions, flush them in blocks through SauvegardeParBlock and
 * commit. They roll back on any exception, and most treat CancelException as a quiet rollback.
 * LoadCritmod reads several result sets at once into the SaisiesDirectes grid used for per-size
 * entry of one model.
 */
using logger;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using LoadResources;
using Filters;





namespace norteRo.Utilitaire.Inventaires
{
    /// <summary>
    /// Builds on CMetier, whose Load, transaction, BlockSauvegarde and SauvegardeParBlock members
    /// it uses throughout; the constructor is private, so instances come only from the static
    /// methods below.
    /// </summary>
    public class MetierInventaire : CMetier
    {
        #region MEMBRES

        /// <summary>
        /// Root collection of invent rows, created in NewClass. Index 0 is the inventory every
        /// accessor works on; PreparationInventaire can append further rows, one per shop, through
        /// AddInvent.
        /// </summary>
        private TClassTables _Inventaires;
        /// <summary>
        /// Flat copy of the inventory header filled by LoadCompatibleInventaire; it keeps its
        /// defaults until that method has run.
        /// </summary>
        public Inventaire CompatibleInventaire = new Inventaire();
        /// <summary>
        /// Maps a shop number to its invmagasin row. It is rebuilt after each Load and extended by
        /// AddInvMagasin, and the jobs take the no_invmagasin magic field from here when writing
        /// lines.
        /// </summary>
        private Dictionary<long, TClassTable> _DicMagasin = new Dictionary<long, TClassTable>();

    #endregion

        #region CONSTRUCTEURS

        /// <summary>
        /// Constructeur Prive utilisé par les methodes LoadXXX
        /// </summary>
        private MetierInventaire() {
            // Sets the base class job type to TeteDeReseau, the same value passed to the
            // replication saves later in the file.
            JobTypes = JobTypes.TeteDeReseau;
            // After every Load the shop index is rebuilt from the invmagasin children of every
            // loaded invent. Dictionary.Add throws if two of those rows carry the same no_magasin,
            // so one shop can appear under only one loaded invent.
            EvApresLoad += (sender, e) =>
                        {
                            _DicMagasin.Clear();
                            foreach (TClassTable TClassTable in _Inventaires)
                                foreach (TClassTable inventaire_magasins in TClassTable.GetTables("invmagasin"))
                                    _DicMagasin.Add((long)inventaire_magasins["no_magasin"], inventaire_magasins);

                        };
        }
        #endregion

        #region PUBLICS

        /// <summary>
        /// No data checks are defined for inventories: the list is empty whatever the parameters.
        /// </summary>
        public override List<int> ListCheckData(IParamsValues IParamsValues)
        {
            List<int> result = new List<int>();

            return result;
        }

        #endregion

        #region PRIVES

        #region OVERRIDES

        /// <summary>
        /// Called by the base class to build the object tree. This is where _Inventaires is created
        /// from Ref_Invent, so every accessor and Add method depends on it having run.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Inventaires = new TClassTables(Parent, new Ref_Invent(), ContexteCMetier);
            return new TClassTable[] { _Inventaires };
        }

        #endregion

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g.
        /// l'article becomes l''article; null is returned unchanged.
        /// </summary>
        private static string ChaineSQL(string Valeur)
        {
            return Valeur == null ? null : Valeur.Replace("'", "''");
        }

        #region Accesseurs

        /// <summary>
        /// Getters read only the first invent row and unbox the stored value directly, so the casts
        /// to DateTime, the state enum, long and bool throw if that column holds null.
        /// </summary>
        public string GetInventLibelle() { return (string)_Inventaires[0]["libelle"]; }
        public DateTime GetInventDate() { return (DateTime)_Inventaires[0]["date"]; }
        public InventaireStates GetInventState() { return (InventaireStates)_Inventaires[0]["state"]; }
        public string GetInventFiltreXML() { return (string)_Inventaires[0]["filtre"]; }
        public long GetInventNoMonnaies() { return (long)_Inventaires[0]["no_monnaies"]; }
        /// <summary>
        /// no_invent and no_entmvt are read as nullable, so a row not yet saved returns null here;
        /// ConversionInventaire and LoadCritmod test for that.
        /// </summary>
        public long? GetInventNoInvent() { return (long?)_Inventaires[0]["no_invent"]; }
        public long? GetInventNoEntMvt() { return (long?)_Inventaires[0]["no_entmvt"]; }
        /// <summary>
        /// ConversionInventaire returns early when this is true, and sets newformat to true itself
        /// in its final header update.
        /// </summary>
        private bool GetInventNewFormat() { return (bool)_Inventaires[0]["newformat"]; }

        /// <summary>
        /// The label is stored trimmed and lower-cased, so "  Stock Hiver " becomes "stock hiver";
        /// a null argument throws.
        /// </summary>
        public void SetInventLibelle(string Libelle) { _Inventaires[0]["libelle"] = Libelle.Trim().ToLower(); }
        /// <summary>
        /// Only the date part is kept. PreparationInventaire and the tax query in LoadCritmod
        /// compare movement and rate dates against this day.
        /// </summary>
        public void SetInventDate(DateTime Date) { _Inventaires[0]["date"] = Date.Date; }
        /// <summary>
        /// Stored as the integer value of the enum, which GetInventState casts back.
        /// </summary>
        public void SetInventState(InventaireStates InventaireStates) { _Inventaires[0]["state"] = (int)InventaireStates; }
        public void SetInventFiltreXML(string FiltreXML) { _Inventaires[0]["filtre"] = FiltreXML; }
        public void SetInventNoMonnaies(long No_Monnaies) { _Inventaires[0]["no_monnaies"] = No_Monnaies; }
        public void SetInventNoEntMVt(long? No_EntMvt) { _Inventaires[0]["no_entmvt"] = No_EntMvt; }
        /// <summary>
        /// Takes no argument, so it can only switch the flag on.
        /// </summary>
        private void SetInventNewFormat() { _Inventaires[0]["newformat"] = true; }


        #endregion

        #region Reference
        /// <summary>
        /// Reference for the invent table: each invent row built from it gets an invmagasin child
        /// collection, and SetLecture("stat", 0) is applied to that row.
        /// </summary>
        private class Ref_Invent : TRefTable
        {
            public Ref_Invent() :
                base("invent")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_InvMagasin());
                    e.Parent.SetLecture("stat", 0);
                    
                };
            }
        }
        /// <summary>
        /// Reference for invmagasin rows; its construction handler adds nothing, so these rows have
        /// no child tables.
        /// </summary>
        private class Ref_InvMagasin : TRefTable
        {
            public Ref_InvMagasin() :
                base("invmagasin")
            {
                EvConstruction += (sender, e) =>
                {
                    
                };
            }
        }
        #endregion

        #endregion
        #region LOADS

        /// <summary>
        /// Charge l'invnetaire depuis la base TETE DE RESEAU
        /// </summary>
        /// <param name="ContexteMetier">Contexte Métier</param>
        /// <param name="No_Invent">Inventaire à charger</param>
        /// <returns>retourne un objet de la classe MetierInventaire</returns>
        public static MetierInventaire LoadInvent(ContexteMetier ContexteMetier, string No_Invent )
        {
            // Restricts the invent table to the given number, quoted and escaped with ChaineSQL;
            // the constructor hook then indexes that inventory's shops.
            MetierInventaire Res = new MetierInventaire();
            Res.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("invent", string.Format("invent.no_invent = '{0}'", 
                                                                                                                ChaineSQL(No_Invent)), "", "")}
               );
            return Res;
        }
        /// <summary>
        /// Builds an inventory with one empty invent row and no shops; the setters and
        /// AddInvMagasin fill it before saving.
        /// </summary>
        public static MetierInventaire CreateInvent()
        {
            MetierInventaire Res = new MetierInventaire();
            Res._Inventaires.AddNewClassTable();


            return Res;
        }

        /// <summary>
        /// Loads only the inventory and the single invmagasin row referenced by a barcode file
        /// header, then runs _MAJInvBar on that instance. ForceMaj and Nur are passed through
        /// unchanged.
        /// </summary>
        public static NoReturns MAJInvBar(ContexteMetier ContexteMetier, string No_EntInvbar, bool ForceMaj, bool Nur = false)
        {
            MetierInventaire Res = new MetierInventaire();
            // IsControleWhere is switched off only for this load, whose where clauses go through
            // subqueries on entinvbar.
            Res.IsControleWhere = false;
            // The second clause limits invmagasin to the file's shop, so _DicMagasin holds at most
            // that one shop afterwards.
            Res.Load(ContexteMetier, new ChampWhere[] { new ChampWhere("invent", string.Format("invent.no_invent IN(SELECT no_invent FROM entinvbar WHERE no_entinvbar = '{0}')", ChaineSQL(No_EntInvbar)), "", ""),
                                                        new ChampWhere("invmagasin", string.Format("invmagasin.no_magasin IN(SELECT no_magasin FROM entinvbar WHERE no_entinvbar = '{0}')", ChaineSQL(No_EntInvbar)), "", "")}
               );
            return Res._MAJInvBar(ContexteMetier, No_EntInvbar, ForceMaj, Nur);
        }

        /// <summary>
        /// Deletes an inventory and everything under it in one transaction, children first: old
        /// lines (invarticle, invcritmod), new lines (invnewcritmod, invnewarticle), shops
        /// (invmagasin), then the invent row itself. Nothing happens when IsDeleteMasseSQL refuses
        /// the number.
        /// </summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long no)
        {
            if (!IsDeleteMasseSQL(ContexteMetier, "invent", no))
                return;

            ContexteMetier.Transaction();
            try
            {
                // Errors from the two old-format deletes are caught and ignored, so the remaining
                // deletes still run inside the same transaction.
                try
                {
                    DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_invarticle FROM invarticle  WHERE no_invent = {0}", no), "invarticle");
                }
                catch
                {
                }
                try
                {
                    DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_invcritmod FROM invcritmod  WHERE no_invent = {0}", no), "invcritmod");
                }
                catch
                {
                }
                // Composite-key tables pass a select returning both key columns and a where
                // template whose {0} and {1} receive those columns in the order given.
                DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_critmod, no_invent FROM invnewcritmod  WHERE no_invent = {0}", no), "invnewcritmod", "no_critmod = {0} and no_invent = {1}", "no_critmod", "no_invent");
                // invnewarticle rows are reached through invmagasin, whose no_invent column
                // selects the inventory.
                DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_article, no_invmagasin FROM invnewarticle LEFT JOIN invmagasin using(no_invmagasin) WHERE no_invent = {0}", no), "invnewarticle", "no_article = {0} and no_invmagasin = {1}", "no_article", "no_invmagasin");
                DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_invmagasin  FROM invmagasin  WHERE no_invent = {0}", no), "invmagasin");
                DeleteMasseSQL(ContexteMetier, "invent", no);
                ContexteMetier.Commit();
            }
            catch (Exception)
            {
                // Any failure after the transaction opens undoes every delete already made and
                // rethrows the exception.
                ContexteMetier.RollBack();
                throw;
            }
        }

        #endregion

        #region Methodes de mise a jour

        /// <summary>
        /// Rewrites an old-format inventory (invarticle lines) into the new format: one
        /// invnewarticle line per row with a non-zero quantity and one invnewcritmod row per model,
        /// then the old rows are deleted. Returns true only after a successful commit, and false
        /// when the guard fails or the user cancels.
        /// </summary>
        public bool ConversionInventaire(ContexteMetier ContexteMetier)
        {
            // Runs only on a saved inventory (no_invent set) that is not yet converted, and only
            // for an administrator in the TLR context.
            if (GetInventNewFormat() || GetInventNoInvent() == null || !ContexteMetier.IsTLR || !ContexteMetier.IsAdmin)
                return false;
            // Progress has two steps, conversion then save; step 0 gets its real total once the
            // invarticle count has been read.
            ContexteMetier.ProgressTraitment.Stats.ClearSteps();
            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);
            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Inventaire"),
                                                                            LoadPack.Translate("Conversion de inventaire"),
                                                                            true));

            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"),
                                                                            LoadPack.Translate("Enregistre les données de l'inventaire dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"),
                                                                            true));

            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);


            // Currency of each shop, used the first time a shop is met in the loop; a shop of
            // invarticle missing from this map would make the lookup throw.
            Dictionary<long,long> monnaiesmagasin = new Dictionary<long,long>();
            string sql = "SELECT no_magasin, no_monnaies FROM magasin";
            ContexteMetier.SQLReader(sql, 
                delegate(SQLReaderResult data)
                {
                   monnaiesmagasin.Add(data.DataReader.GetInt64(0),data.DataReader.GetInt64(1));
                });        


            // The old line count becomes both the progress total and the denominator of the
            // percentage computed per row.
            sql = string.Format("SELECT count(*) FROM invarticle where no_invent = {0}", GetInventNoInvent());
            ContexteMetier.SQLReader(sql,
               delegate(SQLReaderResult data) { ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, data.DataReader.GetInt64(0)); });




            // Pending instructions. magasins, critmods and invarticles remember what has already
            // been handled, and magasinsblock holds the shops touched since the last flush.
            Instructions listeIArticle = new Instructions();
            HashSet<long> magasins = new HashSet<long>();
            HashSet<long> critmods = new HashSet<long>();
            HashSet<long> invarticles = new HashSet<long>();
            HashSet<string> magasinsblock = new HashSet<string>();


            // Last percentage queued to invent.percentprepa, so that only changes produce an
            // update instruction.
            long oldp100 = 0;
            sql = string.Format("SELECT no_invarticle, qsr, qsb, qsi, invarticle.pamp, decote, no_magasin, no_critmod, no_article " +
                                 "FROM invarticle " +
                                 "LEFT JOIN article USING (no_article) " +
                                 "where no_invent =  {0}",
                                  GetInventNoInvent());



            // The first queued instruction resets percentprepa to 0 and sets state to 1 on the
            // saved invent row, addressed by its magic no_invent field.
            InsUpdateMagic ium = new InsUpdateMagic("invent", new[] { new Field("percentprepa", 0), new Field("state", 1) }, _Inventaires[0].GetMagicField("no_invent"));
            listeIArticle.Add(ium);


            // The transaction opens only here, so the currency and count queries above run outside
            // it.
            BeginTransation(ContexteMetier, true);
            try
            {
                ContexteMetier.SQLReader(sql,
                    delegate(SQLReaderResult data)
                    {
                        ContexteMetier.ProgressTraitment.Stats.CurrentNbMade++;
                        // Percentage with a ten-row lead: with 1000 lines, row 90 gives (90 + 10)
                        // × 100 / 1000 = 10. Integer division means a new value appears about once
                        // per 1% of rows.
                        long p100 = ((ContexteMetier.ProgressTraitment.Stats.CurrentNbMade+10) * 100) / ContexteMetier.ProgressTraitment.Stats.CurrentNbToDo;
                        if (p100 != oldp100)
                        {
                            oldp100 = p100;
                         ium = new InsUpdateMagic("invent", new[] { new Field("percentprepa", p100) }, _Inventaires[0].GetMagicField("no_invent"));
                         listeIArticle.Add(ium);
                        }

                        // Columns follow the SELECT order: invarticle number, the three
                        // quantities, pamp, markdown, shop, model and article.
                        long no_invarticle = data.DataReader.GetInt64(0);
                        int qsr = data.DataReader.GetInt32(1);
                        int qsb = data.DataReader.GetInt32(2);
                        int qsi = data.DataReader.GetInt32(3);
                        decimal pamp = data.DataReader.GetDecimal(4);
                        decimal decote = data.DataReader.GetDecimal(5);
                        long magasin = data.DataReader.GetInt64(6);
                        long critmod = data.DataReader.GetInt64(7);
                        long no_article = data.DataReader.GetInt64(8);
                        
            
                        // First row for a shop: AddInvent(0, …) always reuses the first invent row
                        // and gives it this shop's currency, so the last new shop's currency is
                        // the one kept. The shop then gets its invmagasin row, and BlockSauvegarde
                        // is called, as in PreparationInventaire.
                        if (!magasins.Contains(magasin))
                        {
                            AddInvent(0, monnaiesmagasin[magasin]);
                            AddInvMagasin(magasin);  
                            magasins.Add(magasin);
                          

                            BlockSauvegarde();
                        }

                        // Rows whose three quantities are all zero produce no line, but they still
                        // feed the model and deletion sets below.
                        if (qsr != 0 || qsb != 0 || qsi != 0)
                        {
                            // exclusion des qte rydicules
                            if (qsr > 10000000 || qsr < -10000000)
                                qsr = 0;
                            if (qsb > 10000000 || qsb < -10000000)
                                qsb = 0;
                            if (qsi > 10000000 || qsi < -10000000)
                                qsi = 0;
                        
                            // Each quantity outside ±10,000,000 was set to 0 just above, e.g. qsr
                            // 25,000,000 is written as 0 while qsb and qsi keep their values;
                            // qtransit always starts at 0.
                            Fields Fields = new Fields();
                            Fields.Add(new Field("no_article", no_article));

                            Fields.Add(new Field("qsr", qsr));
                            // The entry exists because AddInvMagasin ran when this shop was first
                            // seen in this loop.
                            Fields.Add(_DicMagasin[magasin].GetMagicField("no_invmagasin"));
                            Fields.Add(new Field("qsb", qsb));
                            Fields.Add(new Field("pamp", pamp));
                            Fields.Add(new Field("qtransit", 0));            
                            Fields.Add(new Field("qsi", qsi));
                            Fields.Add(new Field("decote", decote));

                            InstInsertToUpdateMagic inst = new InstInsertToUpdateMagic("invnewarticle", Fields);
                            listeIArticle.Add(inst);
                        }


                        // Every old line number is kept, including zero-quantity rows, because all
                        // of them are deleted at the end.
                        if (!invarticles.Contains(no_invarticle))
                        {
                            invarticles.Add(no_invarticle);
                        
                        }

                        // One invnewcritmod row per distinct model across the whole conversion,
                        // all linked to the single invent row.
                        if(!critmods.Contains(critmod))
                        {
                            critmods.Add(critmod);
                        
                            InstInsertToUpdateMagic insert = new InstInsertToUpdateMagic("invnewcritmod ", 
                                                                                       new Field[]{new Field("no_critmod", critmod),
                                                                                                   _Inventaires[0].GetMagicField("no_invent")});
                            listeIArticle.Add(insert);

                        }

                        // Instructions are flushed every 100 items to bound memory, replicated to
                        // every shop whose rows are in the batch.
                        magasinsblock.Add(magasin.ToString());
                        if (listeIArticle.Count >= 100)
                        {
                            SauvegardeParBlock(1000, listeIArticle, magasinsblock.ToArray());
                            listeIArticle.Clear();
                            magasinsblock.Clear();
                        }

                    });


                //update de l'entete

                ium = new InsUpdateMagic("invent", new[] {
                                                            new Field("percentprepa", 100),
                                                            new Field("state", (int)InventaireStates.PreparationFini),
                                                            new Field("newformat", true)
                                                            
                                                          }, _Inventaires[0].GetMagicField("no_invent"));
                // Final header update: 100 %, state PreparationFini and newformat true, which
                // makes a later call stop at the guard.
                listeIArticle.Add(ium);


                // The remaining instructions are flushed to the shops of the rows they hold.
                SauvegardeParBlock(1000, listeIArticle, magasinsblock.ToArray());
                listeIArticle.Clear();
                magasinsblock.Clear();
                //suppression de invarticle
                List<string> nos_invarticle = new List<string>();
                // Old lines are deleted in batches of at most 2000 numbers per
                // InstructionDeleteMasse; 4500 lines give batches of 2000, 2000 and 500.
                foreach (long no_invarticle in invarticles)
                {
                    nos_invarticle.Add(no_invarticle.ToString());
                    if (nos_invarticle.Count >= 2000)
                    {
                        listeIArticle.Add(new InstructionDeleteMasse("invarticle", nos_invarticle));
                        nos_invarticle = new List<string>();
                    }
                }

                if( nos_invarticle.Count > 0)
                    listeIArticle.Add(new InstructionDeleteMasse("invarticle", nos_invarticle));

                // The invcritmod deletes use the same 2000-number batching, and their template
                // also limits each delete to this inventory through the no_invent magic field.
                nos_invarticle = new List<string>();

                // These deletes are saved one instruction per block, with no target shop,
                // Important priority and the TeteDeReseau job type.
                SauvegardeParBlock(1, listeIArticle, null, RepPriorities.Important, JobTypes.TeteDeReseau, true);
                listeIArticle.Clear();

                //suppression de invcritmod
                foreach (long no_critmod in critmods)
                {
                    nos_invarticle.Add(no_critmod.ToString());
                    if (nos_invarticle.Count >= 2000)
                    {
                        listeIArticle.Add(new InstructionDeleteMasse("invcritmod", nos_invarticle, "no_critmod IN({0}) and no_invent = {1}",
                                                                       new Field[]{ _Inventaires[0].GetMagicField("no_invent")}));
                        nos_invarticle = new List<string>();
                    }
                }
                if(nos_invarticle.Count > 0)
                      listeIArticle.Add(new InstructionDeleteMasse("invcritmod",nos_invarticle,"no_critmod IN({0}) and no_invent = {1}",
                                                                       new Field[]{ _Inventaires[0].GetMagicField("no_invent")}));
                nos_invarticle = new List<string>();

                nos_invarticle.Add(GetInventNoInvent().ToString());


                // The conditional deletes then remove any invcritmod rows of this inventory whose
                // model never appeared in an invarticle row, along with any remaining invarticle
                // rows.
                listeIArticle.Add(new InstructionDeleteWithCondition("invcritmod","no_invent = {0} ",new Field[]{_Inventaires[0].GetMagicField("no_invent")}));              

                listeIArticle.Add(new InstructionDeleteWithCondition("invarticle", "no_invent = {0} ", new Field[] { _Inventaires[0].GetMagicField("no_invent") }));

                SauvegardeParBlock(1, listeIArticle, null, RepPriorities.Important, JobTypes.TeteDeReseau, true);
                listeIArticle.Clear();

                // Commit can itself raise a cancellation; it is rolled back, and the method falls
                // through to return false.
                try
                {
                    Commit();
                    return true;
                }
                catch (CancelException)
                {
                    RollBack();
                }
                catch
                {
                    RollBack();
                    throw;
                }
            }
            catch (CancelException)
            {
                // A cancellation at any earlier step rolls back and returns false; other errors
                // roll back and propagate.
                RollBack();
            }
            catch
            {
                RollBack();
                throw;
            }
            // Reached only after a cancellation, since success returns inside the try and other
            // errors are rethrown.
            return false;
        }

        /// <summary>
        /// Sets one markdown on every invnewarticle line of this inventory that passes the given
        /// XML filter. decote arrives as a percentage and is stored as a fraction between 0 and 1.
        /// </summary>
        public void SaisieDecode(ContexteMetier ContexteMetier, string xmlfilter, decimal decote)
        {
            string sql1 = string.Format(@"SELECT ia.no_article,  ia.no_invmagasin, im.no_magasin
                                                     FROM invnewarticle AS ia 
                                                     LEFT JOIN invmagasin AS im USING(no_invmagasin)
                                                     LEFT JOIN article AS art ON (art.no_article = ia.no_article) 
                                                     LEFT JOIN critmod AS c ON (c.no_critmod = art.no_critmod) 
                                                     LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) 
                                                     WHERE im.no_invent = '{0}'",
                GetInventNoInvent());

            // FilterQuery is given the full query before SQLFilter is read, and a non-empty
            // condition is appended with AND to the existing WHERE.
            FilterComponent filter1 = ContexteMetier.CreateFilter();
            filter1.XMLFilter = xmlfilter;
            filter1.FilterQuery(sql1);

            if (filter1.SQLFilter != "")
                sql1 += " AND " + filter1.SQLFilter;

            ContexteMetier.ProgressTraitment.Stats.ClearSteps();
            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);
            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Identification des articles concernés"),
                                                                                LoadPack.Translate("Le programme passe en revue les articles pouvant convenir à vos critères de recherche"),
                                                                                false));

            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Mise à jour des décôtes"),
                                                                                LoadPack.Translate("Les décôtes de tous les articles trouvés sont mises à jour"),
                                                                                true));
            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"),
                                                                                LoadPack.Translate("Enregistre les données de décote dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"),
                                                                                true));
            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);
            // Percentage to fraction, then clamped: 25 gives 0.25, 150 gives 1, and -5 gives 0.
            decote /= 100m;
            if (decote < 0)
                decote = 0;
            if (decote > 1)
                decote = 1;

            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 3);

            // Rows are grouped by shop, then by column 1, holding the column 0 values; NbTotal
            // counts the rows and becomes the total of progress step 1.
            DecoteInfos dinfos = new DecoteInfos();
            ContexteMetier.SQLReader(sql1,
               delegate(SQLReaderResult SqlDataResult)
               {
                   // Going by the SELECT order, noarticle holds no_invmagasin and column 0 holds
                   // no_article; the update below puts each value back in its matching column.
                   string noarticle = SqlDataResult.DataReader.GetString(1);
                   string magasin = SqlDataResult.DataReader.GetString(2);

                   if (!dinfos.NoInvArticleByMags.ContainsKey(magasin))
                       dinfos.NoInvArticleByMags.Add(magasin, new Dictionary<string, List<string>>());
                   if (!dinfos.NoInvArticleByMags[magasin].ContainsKey(noarticle))
                       dinfos.NoInvArticleByMags[magasin].Add(noarticle, new List<string>());
                   dinfos.NoInvArticleByMags[magasin][noarticle].Add(SqlDataResult.DataReader.GetString(0));
                   dinfos.NbTotal++;
               });
            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(1, dinfos.NbTotal);


            // One instruction list per shop, so each list can be saved with only that shop as
            // target.
            Dictionary<string, Instructions> imags = new Dictionary<string, Instructions>();

            BeginTransation(ContexteMetier, true);
            try
            {
                foreach (KeyValuePair<string, Dictionary<string, List<string>>> datamags in dinfos.NoInvArticleByMags)
                {
                    if (!imags.ContainsKey(datamags.Key))
                        imags.Add(datamags.Key, new Instructions());

                    foreach (KeyValuePair<string, List<string>> datarticle in datamags.Value)
                        foreach (string noinvarticle in datarticle.Value)
                        {
                            // Conditional update on the pair (no_article, no_invmagasin); only
                            // decote changes.
                            imags[datamags.Key].Add(new InsUpdateConditionMagic("invnewarticle",
                                                                                   new Field[] { new Field("decote", decote) },
                                                                                   "no_article = {0} and no_invmagasin = {1}",
                                                                                   new Field[]{ new Field("no_article", noinvarticle),
                                                                                                new Field("no_invmagasin", datarticle.Key)}));

                            ContexteMetier.ProgressTraitment.Stats.CurrentNbMade++;
                        }
                }

                // Each shop's list is saved in blocks of 1000, then a single commit covers every
                // shop.
                foreach (KeyValuePair<string, Instructions> imag in imags)
                    SauvegardeParBlock(1000, imag.Value,new string[]{imag.Key});

                try
                {
                    Commit();
                }
                catch (CancelException)
                {
                    RollBack();
                }
                catch
                {
                    RollBack();
                    throw;
                }
            }
            catch (CancelException)
            {
                RollBack();
            }
            catch
            {
                RollBack();
                throw;
            }
        }

        /// <summary>
        /// Holds what SaisieDecode finds before its transaction starts.
        /// </summary>
        private class DecoteInfos
        {
            public int NbTotal = 0;
            public Dictionary<string, Dictionary<string, List<string>>> NoInvArticleByMags = new Dictionary<string, Dictionary<string, List<string>>>();
        }


        /// <summary>
        /// Applies one scanned barcode file (an entinvbar header with its invcode lines) to the
        /// inventory lines of its shop by adding scanned quantities to qsi, and logs what was
        /// applied or rejected. The log is always sent to the replicator in finally, and a
        /// cancellation is rethrown only after that.
        /// </summary>
        private NoReturns _MAJInvBar(ContexteMetier ContexteMetier, string NoEntInvBar, bool ForceMaj, bool Nur = false)
        {
            ContexteMetier.ProgressTraitment.Stats.ClearSteps();
            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);
            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Inventaire"),
                                                                            LoadPack.Translate("Calcule des inventaires"),
                                                                            true));
                      

            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"),
                                                                            LoadPack.Translate("Enregistre les données des inventaires dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"),
                                                                            true));

            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);

            // Log filled during the run and sent in finally; its NiveauErreur becomes the tag of
            // the logapplicatif return.
            LogWriter logwriter = new LogWriter(LoadPack.Translate("Mise à jour du fichier inventaire"), TypeLogApplicatif.InventaireBarCode, ContexteMetier.Pool.BaseSchema);
            logwriter.DateTime = DateTime.Now;

            // Default target shop for the log; the header row read below replaces it with the
            // file's shop.
            string no_magasin = ContexteMetier.RepNoMagasin;
            NoReturns res = new NoReturns();
            bool abandon = false;
            try
            {

                string LibelleFichier="";
                string noInvMagasin = "";
                string CodeMag = "";
                string LibelleInvent= "";
                

                // Header query: file label, shop, inventory label, the shop's invmagasin in this
                // inventory and the newformat flag. The two checks inside run only when newformat
                // is not null, that is when the join found the inventory.
                ContexteMetier.SQLReader(string.Format("SELECT e.libelle, m.no_magasin, m.code_magasin, i.libelle, im.no_invmagasin, i.newformat " +
                                                       "FROM entinvbar AS e " +
                                                       "LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) " +
                                                       "LEFT JOIN invent AS i ON (i.no_invent = e.no_invent) " +
                                                       "LEFT JOIN invmagasin AS im ON (im.no_invent = e.no_invent AND im.no_magasin = m.no_magasin) " +
                                                       "WHERE e.no_entinvbar = '{0}'", ChaineSQL(NoEntInvBar)),
                    delegate(SQLReaderResult data)
                    {
                        LibelleFichier = data.DataReader.GetString(0);
                        no_magasin = data.DataReader.GetString(1);
                        CodeMag    = data.DataReader.GetString(2);
                        LibelleInvent   = data.DataReader.GetString(3);
                        noInvMagasin = data.DataReader.GetString(4);
                        if(!data.DataReader.IsDBNull(5))
                        {
                            if(!data.DataReader.GetBoolean(5))
                                logwriter.Add(LoadPack.StringFormat("L'inventaire n'a pas le bon format"), Typeligne.Erreur);
                            if(noInvMagasin==null)
                                logwriter.Add(LoadPack.Translate("L'inventaire disponible sur ce poste ou le magasin ne correspond pas!"), Typeligne.Erreur);
                        }
                    });

             
                // CodeMag stays empty when no header row was read, which is logged as a file that
                // cannot be found.
                if (CodeMag == "")
                   logwriter.Add(LoadPack.Translate("Le fichier d'inventaire spécifié est introuvable !"), Typeligne.Erreur);

                // A null inventory label means the file has no inventory linked; only the error is
                // logged and no quantity is touched.
                if (LibelleInvent == null)
                {
                    logwriter.Add(LoadPack.StringFormat("Aucun inventaire n'a été sélectionné. La mise à jour du fichier «{0}» pour le magasin «[(MAG {1})]» n'est donc pas possible !", LibelleFichier, CodeMag),
                                  Typeligne.Erreur);
                }
                else
                {
                    logwriter.Add(LoadPack.StringFormat("Fichier «{0}», concernant le magasin «[(MAG {1})]» et l'inventaire «{2}»...", LibelleFichier, CodeMag, LibelleInvent),
                                  Typeligne.Normal);

                    // Counts eligible non-quarantined lines for progress. When Nur is false, the
                    // first operand is formatted as True and every line passes; when Nur is true,
                    // only lines whose no_invcode low 14 bits (& 16383) equal ContexteMetier.NUR
                    // pass.
                    ContexteMetier.SQLReader(string.Format("SELECT count(*) FROM invcode AS ic WHERE no_entinvbar = '{0}' and ic.quarantaine = 0 and ({1} or (ic.no_invcode & 16383) = {2})", ChaineSQL(NoEntInvBar), !Nur, ContexteMetier.NUR),
                        delegate(SQLReaderResult data)
                        {
                            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, data.DataReader.GetInt64(0));
                        });


                    // Models found without an inventory row, barcodes matching several codes, and
                    // barcodes unknown to the inventory; each non-empty set is reported in the log
                    // after the commit.
                    HashSet<long> critmods = new HashSet<long>();
                    List<string> codesd = new List<string>();
                    List<string> codesi = new List<string>();



                    // Each invcode line is joined to code either on the exact code (types up to 2,
                    // or 10) or, for type 2, on the scanned code minus its last character;
                    // count(no_code) tells how many codes matched. The article is looked up in
                    // this shop by model and size, and inc tells whether the model belongs to this
                    // inventory.
                    string sql = string.Format(@"SELECT no_invcode, count(no_code) , cc.no_critmod, inc.no_critmod, ic.code, a.no_article, cc.no_libtaille, ic.qte_d, ic.qte_m
                                        FROM invcode AS ic
                                        LEFT JOIN code AS co ON((co.type <= 2 or co.type = 10) AND ic.code = co.code OR (co.type = 2  AND substring(ic.code from 1 for length(ic.code) - 1)  = co.code))
                                        LEFT JOIN critcode AS cc USING(no_code)
                                        LEFT JOIN invnewcritmod AS inc ON(inc.no_critmod = cc.no_critmod AND inc.no_invent = {1})
                                        LEFT JOIN article AS a ON(cc.no_critmod = a.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = {2})

                                        WHERE no_entinvbar = '{0}' and ic.quarantaine = 0 and ({3} or (ic.no_invcode & 16383) = {4})",
                                                                                                                      ChaineSQL(NoEntInvBar), 
                                                                                                                      GetInventNoInvent(),
                                                                                                                      no_magasin,
                                                                                                                      !Nur, ContexteMetier.NUR);

                    // Without ForceMaj, lines whose maj equals OpMaj.Modifie are left out of the
                    // query.
                    if (!ForceMaj)
                        sql += string.Format(" AND maj <> '{0}'", Convert.ToInt32(OpMaj.Modifie));

                    sql += " GROUP BY no_invcode, cc.no_critmod, inc.no_critmod, ic.code, a.no_article, cc.no_libtaille";

                    Instructions imaginvent = new Instructions();


                    BeginTransation(ContexteMetier, true);
                    try
                    {
                        ContexteMetier.SQLReader(sql,
                     delegate(SQLReaderResult data)
                     {
                         // The trimmed code is the key used in the unknown and duplicate lists.
                         string codebarre = data.DataReader.GetString(4).Trim();

                         if (data.DataReader.IsDBNull(3)) //modèle absent de invnewcritmod => article inconnu dans l'inventaire
                         {
                             ContexteMetier.ProgressTraitment.Stats.CurrentNbMade++;
                             if (!codesi.Contains(codebarre))
                                 codesi.Add(codebarre);
                         }
                         else//article trouve
                         {
                             if (data.DataReader.GetInt64(1) > 1)//code barre avec plusieurs article correspondants => erreur l'inventaire en cours n'est pas entièrement de type article organise
                             {
                                 if (!codesd.Contains(codebarre))
                                     codesd.Add(codebarre);
                             }
                             else
                             {
                                 // Only single-match rows and unknown codes advance progress;
                                 // duplicate rows do not.
                                 ContexteMetier.ProgressTraitment.Stats.CurrentNbMade++;
                                 long lcritmod = data.DataReader.GetInt64(2);

                                 if (data.DataReader.IsDBNull(3)) //article modele non inventorie: couleur explosee
                                 {
                                     if (!critmods.Contains(lcritmod))
                                         critmods.Add(lcritmod);

                                 }
                                 else
                                 {
                                     string noarticlemaster = data.DataReader.GetString(5);
                                     // Instruction for the article of this model, shop and size;
                                     // its no_article magic field is shared with the inventory
                                     // line below, so both refer to the same article.
                                     InstArticleSansPrix insarticle = new InstArticleSansPrix(lcritmod.ToString(), no_magasin, data.DataReader.GetString(6));

                                     // When no article exists yet, the magic number created here
                                     // is what ties the queued article creation to the new
                                     // inventory line.
                                     MagicField masterfield = new MagicField("no_article", noarticlemaster == null ? "" : noarticlemaster, MagicNumber.CreateMagic());
                                     insarticle.Fields.Add(masterfield);

                                     if (noarticlemaster == null) //l'article doit etre créée dans la base master - il faut donc reajoute l'instruction
                                         imaginvent.Add(insarticle);


                                     Fields finfoarticle = new Fields();
                                     finfoarticle.Add(masterfield);
                                     finfoarticle.Add(new Field("no_invmagasin", noInvMagasin));

                                     // Quantity to add: with ForceMaj, the full scanned qte_d;
                                     // otherwise qte_d minus qte_m, the part already applied. For
                                     // example, qte_d 12 and qte_m 5 add 7 to qsi and raise qte_m
                                     // to 12, so a rerun adds 0.
                                     int qtegerant;
                                     int qtescannee = data.DataReader.GetInt32(7);
                                     if (ForceMaj)
                                         qtegerant = qtescannee;
                                     else
                                         qtegerant = qtescannee - data.DataReader.GetInt32(8); //ajout de qte scannee (ref qte_d) à qte (ref qte_m)


                                     // A zero difference writes nothing. qsi is incremented
                                     // through UField "+", and ForceUpdateMaster is off on this
                                     // line instruction.
                                     if (qtegerant != 0)
                                     {
                                         finfoarticle.Add(new UField("qsi", qtegerant, "+", ""));
                                         InstInsertToUpdateMagic insarticle_inventaire = new InstInsertToUpdateMagic("invnewarticle", finfoarticle);
                                         insarticle_inventaire.ForceUpdateMaster = false;
                                         imaginvent.Add(insarticle_inventaire);
                                         
                                         // qte_m records what has been applied: with ForceMaj it
                                         // is set to the scanned quantity, otherwise it is raised
                                         // by the difference; the row is keyed by the invcode
                                         // number in column 0.
                                         InsUpdateMagic insertmvtinventairedetail = new InsUpdateMagic("invcode",
                                                                                                              new Field[] { 
                                                                                                                            ForceMaj ? new Field("qte_m", qtegerant) : new UField("qte_m", qtegerant, "+", "") 
                                                                                                                         }, data.DataReader.GetString(0));
                                         imaginvent.Add(insertmvtinventairedetail);
                                     }


                                 }

                             }

                         }

                     });

                        // Saved with the file's shop as the only target, passing null for the last
                        // two arguments.
                        SauvegardeParBlock(1000, imaginvent, new string[] { no_magasin },null,null);

                        try
                        {
                            Commit();
                        }
                        catch (CancelException)
                        {
                            RollBack();
                        }
                        catch
                        {
                            RollBack();
                            throw;
                        }
                    }
                    catch (CancelException)
                    {
                        RollBack();
                    }
                    catch { 
                        RollBack();
                        throw;
                    
                    }

                    // Both code lists are copied, sorted and formatted with StringSQL.GenerationIN
                    // before being logged.
                    if (codesi.Count > 0)
                    {
                        List<string> l = new List<string>(codesi);
                        l.Sort();
                        logwriter.Add(LoadPack.StringFormat("Liste des codes barres inconnus dans l'inventaire : {0}", StringSQL.GenerationIN(l)), Typeligne.AharmoniserAvecLog);
                    }

                    if (codesd.Count > 0)
                    {
                        List<string> l = new List<string>(codesd);
                        l.Sort();
                        logwriter.Add(LoadPack.StringFormat("Liste des codes barres en doublons ou de type \"double\" : {0}", StringSQL.GenerationIN(l)),Typeligne.AharmoniserAvecLog);
                    }

                    // Models are listed by code, upper-cased, followed by their non-empty level
                    // labels, ordered by code and then levels.
                    if (critmods.Count > 0)
                    {
                        logwriter.Add(LoadPack.Translate("Les modèles suivants ne font pas partir de l'inventaire : "));

                        ContexteMetier.SQLReader(string.Format(@"SELECT mod.code_modele, n1.libelle AS niv1, n2.libelle AS niv2, n3.libelle AS niv3, n4.libelle AS niv4
                                                FROM JOIN critmod AS cm   
                                                LEFT JOIN modele AS mod ON (mod.no_modele = cm.no_modele) 
                                                LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = cm.no_niveau1)
                                                LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = cm.no_niveau2)
                                                LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = cm.no_niveau3)
                                                LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = cm.no_niveau4)
                                                WHERE cm.no_critmod IN({0}) 
                                                ORDER BY  mod.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle", StringSQL.GenerationIN(critmods)),
                                                delegate(SQLReaderResult data)
                                                {
                                                    logwriter.Add(LoadPack.StringFormat("{0} {1}", data.DataReader.GetString(data.DataReader.GetOrdinal("code_modele")).ToUpper(),
                                                                                               FormatString.SansChaineVide(
                                                                                               data.DataReader.GetString(data.DataReader.GetOrdinal("niv1")),
                                                                                               data.DataReader.GetString(data.DataReader.GetOrdinal("niv2")),
                                                                                               data.DataReader.GetString(data.DataReader.GetOrdinal("niv3")),
                                                                                               data.DataReader.GetString(data.DataReader.GetOrdinal("niv4")))),
                                                                                               Typeligne.AharmoniserAvecLog);

                                                });
                    }

                    logwriter.Add(LoadPack.Translate("Mise à jour terminée"), Typeligne.Normal);
                }
            }
            catch (Exception ex)
            {
                // Each exception in the InnerException chain is logged as one error line, with
                // newlines turned into <br/> and the source and stack trace in italics; a
                // cancellation sets abandon.
                if (ex is CancelException)
                    abandon = true;
                while (ex != null)
                {
                    logwriter.Add(ex.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + ex.Source.Replace("\n", "<br/>") + ex.StackTrace.Replace("\n", "<br/>") + "</i>", Typeligne.Erreur);
                    ex = ex.InnerException;
                }


            }
            finally
            {
                // Table log applicatif
                res.Add(ContexteMetier.SendToReplicateur(logwriter.InstructionsWrite(no_magasin), RepPriorities.Important, JobTypes.TeteDeReseau, new string[] { no_magasin }, false));
                // The log goes to the replicator for the file's shop even after an error; a
                // cancellation is raised again only here, after the log is sent, so the caller
                // still sees it.
                res.ReturnNoReturn("logapplicatif").Tag = logwriter.NiveauErreur;
                if (abandon)
                    throw new CancelException(false);

            }
            return res;
        }
    
        /// <summary>
        /// Builds an instruction that adds QteOrdi to qsr on the line for this article and
        /// invmagasin, in the same insert-or-update form used by the jobs, with ForceUpdateMaster
        /// off.
        /// </summary>
        public static InstInsertToUpdateMagic InvArticleAddQSRQty(int QteOrdi, string No_InvMagasin, string No_Article)
        {
            Fields Fields = new Fields();
            Fields.Add(new UField("qsr", QteOrdi, "+", ""));
            Fields.Add(new Field("no_invmagasin", No_InvMagasin));
            Fields.Add(new Field("no_article", No_Article));
            InstInsertToUpdateMagic inst = new InstInsertToUpdateMagic("invnewarticle", Fields);
            inst.ForceUpdateMaster = false;
            return inst;
        }

        /// <summary>
        /// Reads the saved inventory into CompatibleInventaire, taking entmulti from the linked
        /// entmvt; with no link, Ajust_NoEntMulti is set to an empty string instead of null.
        /// </summary>
        public void LoadCompatibleInventaire(ContexteMetier ContexteMetier)
        {
            ContexteMetier.SQLReader(string.Format("SELECT i.no_invent, i.libelle, i.date, i.filtre, i.state, i.no_monnaies, e.entmulti, i.priv " +
                                                   "FROM invent AS i LEFT JOIN entmvt AS e ON (e.no_entmvt = i.no_entmvt) " +
                                                   "WHERE i.no_invent = '{0}'", 
                    GetInventNoInvent()), 
              
                delegate(SQLReaderResult SqlDataResult)
                {
                    CompatibleInventaire.NoInvent = SqlDataResult.DataReader.GetString(0);
                    CompatibleInventaire.Name = SqlDataResult.DataReader.GetString(1);
                    // The date column is read as text and converted with
                    // StringSQL.FromSQLDateTime.
                    CompatibleInventaire.Date = StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(2));
                    CompatibleInventaire.XMLFilter = SqlDataResult.DataReader.GetString(3);
                    CompatibleInventaire.State = (InventaireStates)SqlDataResult.DataReader.GetInt32(4);
                    CompatibleInventaire.NoMonnaies = SqlDataResult.DataReader.GetString(5);
                    CompatibleInventaire.Ajust_NoEntMulti = SqlDataResult.DataReader.GetString(6);
                    if (CompatibleInventaire.Ajust_NoEntMulti == null)
                        CompatibleInventaire.Ajust_NoEntMulti = "";
      
                });
        }




        /// <summary>
        /// Builds the entry grid for one model: every shop of the inventory filter, each article by
        /// size with prices and stock, the quantities already entered, and optionally adjustment
        /// quantities and tax rates. All queries run through one SQLDirectReader, and their results
        /// are dispatched by UID.
        /// </summary>
        public SaisiesDirectes LoadCritmod(ContexteMetier ContexteMetier, string NoCritmod, bool LoadAjust)
        {
            SaisiesDirectes saisies = new SaisiesDirectes();

            StringBuilder sbsql1 = new StringBuilder();
            StringBuilder sbsql0 = new StringBuilder();

            // Formatted shop columns: they start at column 1 in the shop query, after
            // mag.no_magasin, and at column 10 in the article query, after its ten fixed columns.
            string inventColumns = ProcedureFormatage.ChampSqlMagasin("mag");

            sbsql0.AppendLine("SELECT mag.no_magasin, ");
            sbsql0.AppendLine(inventColumns);
            sbsql0.AppendLine("FROM magasin AS mag ");

            // The WHERE keyword is added only when the filter yields a non-empty condition.
            UserFilterComponent filter_magasin = ContexteMetier.CreateFilter();
            filter_magasin.FilterQuery(sbsql0.ToString());
            filter_magasin.XMLFilter = GetInventFiltreXML();

            if (filter_magasin.SQLFilter != "")
            {
                sbsql0.AppendLine("WHERE ");
                sbsql0.AppendLine(filter_magasin.SQLFilter);
            }

            sbsql1.AppendLine("SELECT a.no_article, a.no_magasin, lt.ordre, lt.libelle, MIN(c.code) AS code, ");
            sbsql1.AppendLine("a.no_libtaille, a.pa, a.pa_hc, a.pva, a.stock, ");
            sbsql1.AppendLine(inventColumns);
            sbsql1.AppendLine("FROM article AS a LEFT JOIN magasin AS mag ON (a.no_magasin = mag.no_magasin)");
            sbsql1.AppendLine("LEFT JOIN libtaille AS lt ON (a.no_libtaille = lt.no_libtaille)");
            sbsql1.AppendLine("LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)");
            sbsql1.AppendLine("LEFT JOIN code AS c ON (c.no_code = cc.no_code)");
            // Only sizes with a non-empty label are kept. After grouping, only articles with at
            // least one code remain, and MIN(c.code) picks one code per article.
            sbsql1.AppendLine(string.Format("WHERE a.no_critmod = '{0}' AND lt.libelle <> ''", ChaineSQL(NoCritmod)));

            // filter_article is the same component as filter_magasin, now pointed at the article
            // query, which already has a WHERE and so gets AND.
            UserFilterComponent filter_article = filter_magasin;
            filter_article.FilterQuery(sbsql1.ToString());
            filter_article.XMLFilter = GetInventFiltreXML();

            if (filter_article.SQLFilter != "")
            {
                sbsql1.AppendLine(" AND ");
                sbsql1.AppendLine(filter_article.SQLFilter);
            }

            sbsql1.AppendLine("GROUP BY a.no_article, a.no_magasin, lt.ordre, lt.libelle, a.no_libtaille, a.pa, a.pva, a.stock, a.pa_hc, ");
            sbsql1.AppendLine(inventColumns);
            sbsql1.AppendLine("HAVING MIN(c.code) IS NOT NULL");
            sbsql1.AppendLine("ORDER BY mag.code_magasin,  lt.ordre");

            List<SQLQuery> list = new List<SQLQuery>();
            // UIDs: 0 articles, 99 shops, 1 entered inventory quantities, 2 adjustment movements,
            // 3 tax rates.
            list.Add(new SQLQuery(0, sbsql1.ToString()));
            list.Add(new SQLQuery(99, sbsql0.ToString()));

            list.Add(new SQLQuery(1, string.Format("SELECT a.no_magasin, ia.no_article, ia.qsi, ia.qsr, ia.qsb, ia.no_invmagasin " +
                                                   "FROM invnewarticle AS ia " +
                                                   "LEFT JOIN invmagasin AS im USING(no_invmagasin) " +
                                                   "LEFT JOIN article AS a ON (a.no_article = ia.no_article) " +
                                                   "WHERE im.no_invent = '{1}' AND a.no_critmod = '{0}'", ChaineSQL(NoCritmod), GetInventNoInvent())));




            // Adjustment movements and taxes are read only when requested and only when the
            // inventory has an adjustment document.
            if (LoadAjust)
            {
                if( GetInventNoEntMvt() != null)
                {
                // Delivered quantities on the adjustment document's lines for this model, matched
                // through entmulti.
                list.Add(new SQLQuery(2, string.Format("SELECT e.no_magasin, d.no_article, d.qt_liv " +
                                                       "FROM detmvt AS d LEFT JOIN ligmvt AS l ON (l.no_ligmvt = d.no_ligmvt) " +
                                                       "LEFT JOIN entmvt AS e ON (e.no_entmvt = l.no_entmvt) WHERE l.no_critmod = '{0}' AND e.entmulti = '{1}'", ChaineSQL(NoCritmod), GetInventNoEntMvt())));


                // For each shop, the rates of the model's tax group in the shop's country with
                // ordre 1 and 10, taking the latest non-quarantined rate dated on or before the
                // inventory date; a missing rate becomes 0.
                list.Add(new SQLQuery(3, string.Format("SELECT mag.no_magasin, COALESCE(tt1.taux,0), COALESCE(tt2.taux,0) " +
                                                       "FROM magasin AS mag " +
                                                       "LEFT JOIN critmod AS c ON(c.no_critmod = '{0}') " +
                                                       "LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) " +
                                                       "LEFT JOIN taxe AS t1 ON(m.no_groupe_taxe = t1.no_groupe_taxe AND t1.no_pays = mag.no_pays AND t1.ordre = 1) " +
                                                       "LEFT JOIN tauxtaxe AS tt1 ON(tt1.no_taxe = t1.no_taxe AND tt1.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date <= '{1}' AND tt.no_taxe = t1.no_taxe AND tt.quarantaine = '{2}')) " +
                                                       "LEFT JOIN taxe AS t2 ON(m.no_groupe_taxe = t2.no_groupe_taxe AND t2.no_pays = mag.no_pays AND t2.ordre = 10) " +
                                                       "LEFT JOIN tauxtaxe AS tt2 ON(tt2.no_taxe = t2.no_taxe AND tt2.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date <= '{1}' AND tt.no_taxe = t2.no_taxe AND tt.quarantaine = '{2}')) ",
                                                    ChaineSQL(NoCritmod), StringSQL.FormatSQLDate(GetInventDate()), 0)));
                }
            }

            SQLDirectReader sqldr = new SQLDirectReader(ContexteMetier.Pool, list.ToArray());
            sqldr.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                // Cases 1 and 2 update only articles already placed by case 0, and case 3 only
                // shops already in Entetes, so their rows are ignored unless those results were
                // handled first.
                switch (SqlDataResult.Query.UID)
                {
                    case 99://magasin
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string no_magasin = SqlDataResult.DataReader.GetString(0);

                            // A shop passing the filter but holding no article of this model still
                            // gets a header, with no cells.
                            if (!saisies.Entetes.ContainsKey(no_magasin))//mag introuvable dans l'inventaire ?!
                            {
                                SaisieDirecteEnteteInfos sai = new SaisieDirecteEnteteInfos();
                                sai.No_Magasin = no_magasin;
                                sai.Nom_Magasin = ProcedureFormatage.PMagasin(ContexteMetier.UserParam, null, ProcedureFormatage.ExtractObjects(SqlDataResult.DataReader, 1, ProcedureFormatage.NbSqlField_Magasin));
                                saisies.NoMagasins.Add(no_magasin);
                                saisies.Entetes.Add(no_magasin, sai);
                            }
                        }
                        break;
                    case 3://taxes
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string no_magasin = SqlDataResult.DataReader.GetString(0);
                            if (saisies.Entetes.ContainsKey(no_magasin))
                            {
                                SaisieDirecteEnteteInfos sai = saisies.Entetes[no_magasin];
                                // Stored as multipliers: a rate of 0.2 gives 1.2, and a missing
                                // rate gives 1.
                                sai.Taxe1 = 1m + SqlDataResult.DataReader.GetDecimal(1);
                                sai.Taxe2 = 1m + SqlDataResult.DataReader.GetDecimal(2);
                            }
                        }
                        break;
                    case 0: //datas 
                        SaisieDirecteEnteteInfos entetereader = null;


                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string no_magasin = SqlDataResult.DataReader.GetString(1);

                            // The size order (lt.ordre) is the grid position, and the first label
                            // read for each position is kept.
                            if (!saisies.LibTailles.ContainsKey(SqlDataResult.DataReader.GetInt32(2)))
                                saisies.LibTailles.Add(SqlDataResult.DataReader.GetInt32(2), SqlDataResult.DataReader.GetString(3));
                            if (!saisies.Entetes.ContainsKey(no_magasin))
                            {
                                entetereader = new SaisieDirecteEnteteInfos();
                                entetereader.No_Magasin = no_magasin;
                                entetereader.Nom_Magasin = ProcedureFormatage.PMagasin(ContexteMetier.UserParam, null, ProcedureFormatage.ExtractObjects(SqlDataResult.DataReader, 10, ProcedureFormatage.NbSqlField_Magasin));
                                saisies.NoMagasins.Add(no_magasin);
                                saisies.Entetes.Add(no_magasin, entetereader);
                            }
                            else
                                entetereader = saisies.Entetes[no_magasin];

                            SaisieDirecteInfos datareader = new SaisieDirecteInfos(entetereader);

                            datareader.PositionGrilleTaille = SqlDataResult.DataReader.GetInt32(2);
                            datareader.No_Article = SqlDataResult.DataReader.GetString(0);
                            datareader.No_Magasin = no_magasin;
                            datareader.Code_barres = SqlDataResult.DataReader.GetString(4).Trim();

                            datareader.PA = SqlDataResult.DataReader.GetDecimal(6);
                            datareader.PA_HC = SqlDataResult.DataReader.GetDecimal(7);
                            datareader.PV = SqlDataResult.DataReader.GetDecimal(8);
                            datareader.CurrentStock = SqlDataResult.DataReader.GetInt32(9);
                            datareader.No_LibTaille = SqlDataResult.DataReader.GetString(5);

                            if (!entetereader.NoArticle_PositionGr.ContainsKey(datareader.No_Article))
                                entetereader.NoArticle_PositionGr.Add(datareader.No_Article, datareader.PositionGrilleTaille);
                            // Datas.Add throws if a shop has two articles with the same size
                            // order; NoArticle_PositionGr lets cases 1 and 2 find the cell from an
                            // article number.
                            entetereader.Datas.Add(datareader.PositionGrilleTaille, datareader);
                            // The barcode kept for a position is the first one read, whichever
                            // shop it came from.
                            if (!saisies.CodesBarres.ContainsKey(datareader.PositionGrilleTaille))
                                saisies.CodesBarres.Add(datareader.PositionGrilleTaille, datareader.Code_barres);
                        }
                        break;
                    case 1://saisie inv
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();

                            string magasin = SqlDataResult.DataReader.GetString(0);
                            string article = SqlDataResult.DataReader.GetString(1);

                            if (saisies.Entetes.ContainsKey(magasin) && saisies.Entetes[magasin].NoArticle_PositionGr.ContainsKey(article))
                            {
                                SaisieDirecteInfos sai = saisies.Entetes[magasin].Datas[saisies.Entetes[magasin].NoArticle_PositionGr[article]];

                                // Several rows for the same article are summed, and QSOI receives
                                // the same total as QSI.
                                sai.No_InvMagasin = SqlDataResult.DataReader.GetString(5);
                                sai.QSI = sai.QSI + SqlDataResult.DataReader.GetInt32(2);
                                sai.QSOI = sai.QSI;
                                sai.QSR = sai.QSR + SqlDataResult.DataReader.GetInt32(3);
                                sai.QSB = sai.QSB + SqlDataResult.DataReader.GetInt32(4);
                            }
                        }
                        break;
                    case 2://mvt ajust
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string magasin = SqlDataResult.DataReader.GetString(0);
                            string article = SqlDataResult.DataReader.GetString(1);

                            if (saisies.Entetes.ContainsKey(magasin) && saisies.Entetes[magasin].NoArticle_PositionGr.ContainsKey(article))
                            {
                                SaisieDirecteInfos sai = saisies.Entetes[magasin].Datas[saisies.Entetes[magasin].NoArticle_PositionGr[article]];
                                // Adjustment quantities are summed the same way, with QSOA
                                // receiving the same total as QSA.
                                sai.QSA = sai.QSA + SqlDataResult.DataReader.GetInt32(2);
                                sai.QSOA = sai.QSA;
                            }
                        }
                        break;
                    default:
                        break;
                };
            });

            // Runs every query with the current progress object; the handler calls CancelCheck on
            // each row it reads.
            sqldr.Execute(ContexteMetier.ProgressTraitment);

            return saisies;
        }
        /// <summary>
        /// Result of LoadCritmod: size labels by position, shop numbers in first-seen order, a
        /// header per shop and one barcode per position.
        /// </summary>
        public class SaisiesDirectes
        {
            public Dictionary<int, string> LibTailles = new Dictionary<int, string>();
            /// <summary>
            /// Shops are listed in the order their first row was handled, whether that row came
            /// from query 99 or from query 0.
            /// </summary>
            public List<string> NoMagasins = new List<string>();
            public Dictionary<string, SaisieDirecteEnteteInfos> Entetes = new Dictionary<string, SaisieDirecteEnteteInfos>();
            public Dictionary<int /*PositionGrTaille*/, string> CodesBarres = new Dictionary<int, string>();
        }

        /// <summary>
        /// One grid cell: an article of a shop at a size position, with its prices, current stock
        /// and the quantities summed from the inventory and adjustment results.
        /// </summary>
        public class SaisieDirecteInfos
        {
            public int PositionGrilleTaille;

            public string No_Article = "";
            public string No_InvMagasin = "";
            public string No_LibTaille = "";
            public string No_Magasin = "";
            public string Code_barres = "";
            public decimal PA;
            public decimal PA_HC;
            public decimal PV;
            public int QSB;
            public int QSR;
            public int QSI;
            public int QSOI;
            public int QSA;
            public int QSOA;
            public int CurrentStock;
            /// <summary>
            /// Header of the shop this cell belongs to, fixed at construction.
            /// </summary>
            public readonly SaisieDirecteEnteteInfos Entete;

            public SaisieDirecteInfos(SaisieDirecteEnteteInfos entete)
            {
                Entete = entete;
            }


        }

        /// <summary>
        /// Per-shop header holding the tax multipliers, the formatted name and the cells by size
        /// position; Taxe1 and Taxe2 stay 0 when taxes are not loaded.
        /// </summary>
        public class SaisieDirecteEnteteInfos
        {
            public decimal Taxe1;
            public decimal Taxe2;
            public string No_Magasin = "";
            public string Nom_Magasin = "";
            public Dictionary<int, SaisieDirecteInfos> Datas = new Dictionary<int, SaisieDirecteInfos>();
            public Dictionary<string, int> NoArticle_PositionGr = new Dictionary<string, int>();
            public string No_Monnaies = "";

        }


        #endregion


        #region prearation inventaire


        /// <summary>
        /// Computes each shop's stock and average cost as of the inventory date and writes them as
        /// invnewarticle lines, creating invent and invmagasin rows as needed. It then prunes shops
        /// and models that no longer match the filter. With UninvParMagasin and several shops, each
        /// shop gets its own invent row named after it; ForceSaisieZero also resets qsi to 0.
        /// </summary>
        public void PreparationInventaire(ContexteMetier ContexteMetier, bool UninvParMagasin = false, bool ForceSaisieZero = false)
        {
            // Runs only in the TLR context; anywhere else it throws UEG_Exception.
            if (!ContexteMetier.IsTLR)
                throw new UEG_Exception(16777378, LoadPack.Translate("La préaration de l'inventaire peut se faire que sur le TLR"));


            List<long> magasins = new List<long>();
            Dictionary<long, long> monnaiesmagasin = new Dictionary<long, long>();
            Dictionary<long, string> magnom = new Dictionary<long, string>();
            ContexteMetier.ProgressTraitment.Stats.ClearSteps();
            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);

            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Inventaire"),
                                                                            LoadPack.Translate("Calcule des inventaires"),
                                                                            true));

            ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"),
                                                                            LoadPack.Translate("Enregistre les données des inventaires dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"),
                                                                            true));

            ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, 0);
            // When ParamsMajNegatif is off, a negative computed stock is written as 0.
            bool paramsmajnegatif = ContexteMetier.UserParam.GetBool("ParamsMajNegatif");

            // Shops come from the inventory's XML filter plus quarantaine = 0, and the same filter
            // component is later pointed at the article queries.
            UserFilterComponent filtersmag = ContexteMetier.CreateFilter();
            filtersmag.XMLFilter = GetInventFiltreXML();
            filtersmag.FilterQuery("FROM magasin");
            string sqlmag = "SELECT no_magasin, no_monnaies, code_magasin, nom, ville, t_nomsociete FROM magasin WHERE quarantaine = 0";

            string filsql = filtersmag.SQLFilter;
            if (filsql != "")
                sqlmag += " AND " + filsql;

            ContexteMetier.SQLReader(sqlmag,
                delegate(SQLReaderResult data)
                {
                    magasins.Add(data.DataReader.GetInt64(0));
                    monnaiesmagasin.Add(data.DataReader.GetInt64(0),data.DataReader.GetInt64(1));
                    magnom.Add(data.DataReader.GetInt64(0), ProcedureFormatage.PMagasin(ContexteMetier.UserParam, null,
                                                                                        data.DataReader.GetInt32(2),
                                                                                        data.DataReader.GetString(3),
                                                                                        data.DataReader.GetString(4),
                                                                                        data.DataReader.GetString(5)));
                });

            // With no matching shop nothing is written, and the inventory state is left unchanged.
            if (magasins.Count == 0)
                return;

            // Article count across all shops, the progress total used when UninvParMagasin is off.
            string sqlart = "SELECT count(*) FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) WHERE modele.quarantaine = 0 and critmod.quarantaine = 0";

          
            filtersmag.FilterQuery(" FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) ");

            filsql = filtersmag.SQLFilter;
            if (filsql != "")
                sqlart += " AND " + filsql;

            ContexteMetier.SQLReader(sqlart,
                delegate(SQLReaderResult data)
                {
                    ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, data.DataReader.GetInt64(0));
                });

            int cptentete = 0;
            int CptParBlock = 0;
           // The base label is read before the loop, because the first invent row may be
           // relabelled for its shop.
           string libelle = GetInventLibelle();


            BeginTransation(ContexteMetier, true);
            // Reset values applied to all existing lines of a shop before it is recomputed; since
            // lines are rewritten only for non-zero stock or transit, articles no longer in stock
            // end at 0 instead of keeping old figures.
            Fields qsart = new Fields();
            qsart.Add(new Field("qsr", 0));
            qsart.Add(new Field("qsb", 0));
            qsart.Add(new Field("qtransit", 0));
            if (ForceSaisieZero)
                qsart.Add(new Field("qsi", 0));

            try
            {
                HashSet<string> critmods = new HashSet<string>();
                Instructions listeIArticle = new Instructions();
                // One pass per shop: temp tables, invent and invmagasin rows, reset of existing
                // lines, then the stock query and its save.
                foreach (long no_magasin in magasins)
                {
                    // Rebuilds the _solid_view_ temp tables that the stock query below reads.
                    _ViewMagasin(ContexteMetier, no_magasin);
                    // cptentete stays 0 unless UninvParMagasin is set, so without it every shop
                    // hangs under the first invent row, whose currency ends as the last shop's.
                    AddInvent(cptentete , monnaiesmagasin[no_magasin]);
                    if (UninvParMagasin && magasins.Count > 1)
                    {
                        // Label becomes the base label plus " (" + formatted shop name + ")",
                        // lower-cased, and the filter is a copy limited to this shop.
                        _Inventaires[cptentete]["libelle"] = (libelle + " (" + magnom[no_magasin] + ")").ToLower();
                        UserFilterComponent df = ContexteMetier.CreateFilter();
                        df.XMLFilter = GetInventFiltreXML();
                        df.FilterQuery(" FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) ");
                        df.ExcludeAll("Magasin");
                        df.Include("Magasin", no_magasin.ToString());

                        _Inventaires[cptentete]["filtre"] = df.XMLFilter;
                    }
                    AddInvMagasin(no_magasin, cptentete);
                    BlockSauvegarde();

                    Int64 total_article = 0;
                    // Per-shop article count for the percentage, raised to at least 1 so the
                    // division below is never by zero.
                    if (UninvParMagasin)
                    {
                        sqlart = string.Format("SELECT count(*) FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) WHERE modele.quarantaine = 0 and critmod.quarantaine = 0 AND article.no_magasin = {0}",
                                      no_magasin
                        );

                        filtersmag.FilterQuery(" FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) ");

                        filsql = filtersmag.SQLFilter;
                        if (filsql != "")
                            sqlart += " AND " + filsql;

                        ContexteMetier.SQLReader(sqlart,
                            delegate(SQLReaderResult data)
                            {
                                total_article = data.DataReader.GetInt64(0);
                            });
                        if (total_article == 0)
                            total_article++;
                    }

                    StringBuilder sb = new StringBuilder();

                        // Stock on the inventory date is the current stock plus the signed totals
                        // of movements dated after it. The subquery adds sales, transfer emissions
                        // and wholesale sales, and subtracts transfer receptions and mvt entries;
                        // transit adds received transit and subtracts theoretical emissions.
                        string stockplusmvt0 = "a.stock + SUM(COALESCE(h.qte, 0))";

                    sb.Append("SELECT ");
                    sb.Append("a.no_article, ");
                    sb.Append(stockplusmvt0);
                    sb.Append(" AS stock, ");
                    // Average cost as of the date: current stock value plus the summed paqte,
                    // passed to SDIV together with the recomputed stock.
                    sb.Append("SDIV(a.stock * a.pamp + SUM(COALESCE(h.paqte, 0)), ");
                    sb.Append(stockplusmvt0);
                    sb.Append(") AS pamp, ");
                    // Transit quantity is qtraem plus the transit column of the subquery.
                    sb.Append("a.qtraem + SUM(COALESCE(h.transit, 0)), a.no_critmod ");

                    sb.Append("FROM ");
                        sb.Append("article");
                    sb.Append(" AS a ");


                    sb.Append("LEFT JOIN (");
                        sb.Append("SELECT v.no_article, sum(v.qte) as qte, sum(v.paqte) as paqte, 0 as transit ");
                        sb.AppendFormat("FROM _view_histo_vte AS v LEFT JOIN article AS a1 USING(no_article) WHERE v.datevaleur > '{0}' AND a1.no_magasin = {1} ", StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                        sb.Append("GROUP BY ");
                        sb.Append("v.no_article ");
                        sb.Append(" UNION ALL ");
                            sb.Append("SELECT e.no_article, sum(e.qte) as qte, sum(e.paqte) as paqte, 0 as transit ");
                            sb.AppendFormat("FROM _view_histo_traemission AS e LEFT JOIN article AS a1 USING(no_article) WHERE e.datevaleur > '{0}' AND a1.no_magasin = {1} ", StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                        sb.Append("GROUP BY ");
                        sb.Append("e.no_article ");
                    sb.Append(" UNION ALL ");
                            sb.Append("SELECT t.no_article, 0 as qte, 0 as paqte, sum(t.qte) as transit ");
                            sb.AppendFormat("FROM _view_histo_receptransit AS t LEFT JOIN article AS a1 USING(no_article) WHERE t.datevaleur > '{0}' AND a1.no_magasin = {1} ", StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                        sb.Append("GROUP BY ");
                        sb.Append("t.no_article ");
                        sb.Append(" UNION ALL ");
                            sb.Append("SELECT t.no_article, 0 as qte, 0 as paqte, -sum(t.qte) as transit ");
                            sb.AppendFormat("FROM _view_histo_traemissiontheorique AS t LEFT JOIN article AS a1 USING(no_article) WHERE t.datevaleur > '{0}' AND a1.no_magasin = {1} ", StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                            sb.Append("GROUP BY ");
                            sb.Append("t.no_article ");
                        sb.Append(" UNION ALL ");
                            sb.Append("SELECT g.no_article, sum(g.qte) as qte, sum(g.paqte) as paqte, 0 as transit ");
                            sb.AppendFormat("FROM _view_histo_vtegros AS g LEFT JOIN article AS a1 USING(no_article) WHERE g.datevaleur > '{0}' AND a1.no_magasin = {1} ", StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                        sb.Append("GROUP BY ");
                        sb.Append("g.no_article ");
                        sb.Append(" UNION ALL ");
                            sb.Append("SELECT r.no_article, -sum(r.qte) as qte, -sum(r.paqte) as paqte, 0 as transit ");
                            sb.AppendFormat("FROM _view_histo_trareception AS r LEFT JOIN article AS a1 USING(no_article) WHERE r.datevaleur > '{0}' AND a1.no_magasin = {1} ", StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                        sb.Append("GROUP BY ");
                        sb.Append("r.no_article ");
                    sb.Append(" UNION ALL ");
                            sb.Append("SELECT m.no_article, -sum(m.qte) as qte, -sum(m.paqte) as paqte, 0 as transit ");
                            sb.AppendFormat("FROM _view_histo_mvt AS m LEFT JOIN article AS a1 USING(no_article) WHERE m.datevaleur > '{0}' AND a1.no_magasin = {1} ", StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                        sb.Append("GROUP BY ");
                        sb.Append("m.no_article ");
                    sb.Append(") AS h USING(no_article) ");




                        sb.Append("LEFT JOIN ");
                        sb.Append("critmod");
                        sb.Append(" USING(no_critmod) ");
                        sb.Append("LEFT JOIN ");
                        sb.Append("modele");
                        sb.Append(" USING(no_modele) ");
                        // The filter is given the query up to its joins, before WHERE is appended,
                        // and its condition is added after the two quarantine tests.
                        filtersmag.FilterQuery(sb.ToString());

                        sb.Append("WHERE ");
                            sb.Append("modele.quarantaine = 0 AND ");
                            sb.Append("critmod.quarantaine = 0");
                        if (filtersmag.SQLFilter != "")
                        {
                             sb.Append(" AND ");
                            sb.Append(filtersmag.SQLFilter);
                }
                        sb.AppendFormat(" AND a.no_magasin = {0} ", no_magasin);
                        sb.Append("GROUP BY ");
                            sb.Append("a.no_article, a.no_critmod");

                            sb.Append(", ");
                            sb.Append("a.stock, ");
                            sb.Append("a.pamp, ");
                            sb.Append("a.qtraem ");
 

// Ordering by model keeps the rows of one model consecutive, which the model-change test in the
// row handler relies on.
sb.Append("ORDER BY ");
                        sb.Append("a.no_critmod");



                    List<string> articles = new List<string>();
                    // For an invmagasin row already saved, percentprepa goes back to 0 and all its
                    // lines are reset with qsart, saved at once for this shop.
                    if (_DicMagasin[no_magasin]["no_invmagasin"] != null)
                    {
                        InsUpdateMagic ium = new InsUpdateMagic("invent", new[] { new Field("percentprepa", 0) }, _Inventaires[cptentete].GetMagicField("no_invent"));
                        listeIArticle.Add(ium);

                        InstructionUpdateWithCondition updatetotalarticle = new InstructionUpdateWithCondition("invnewarticle",
                                                                                                              qsart.ToArray(),
                                                                                                              "no_invmagasin = {0}",
                                                                                                              new Field[] { new Field("no_invmagasin", (long)_DicMagasin[no_magasin]["no_invmagasin"]) });
                        articles = new List<string>();
                        listeIArticle.Add(updatetotalarticle);
                        SauvegardeParBlock(100, listeIArticle, new string[] { no_magasin.ToString() });
                        listeIArticle.Clear();
                    }


                    long oldp100 = 0;



                    long cpt_mag = 0;
                    // Model of the previous row; a change triggers the invnewcritmod insert. The
                    // query text sent below reads the _solid_view_ temp tables instead of the
                    // _view_ views.
                    string no_critmodref = "";
                    // Parcours des datas
                    ContexteMetier.SQLReader(sb.ToString().Replace("_view_","_solid_view_"),
                       delegate(SQLReaderResult Data)
                       {

                           ContexteMetier.ProgressTraitment.Stats.CurrentNbMade++;

                           cpt_mag++;
                            long p100 = 0;
                            // With one invent per shop the percentage is per shop, otherwise it
                            // runs across all shops; for example, cpt_mag 40 of 200 gives (40 +
                            // 10) × 100 / 200 = 25.
                            if(UninvParMagasin)
                                p100 = ((cpt_mag + 10) * 100) / total_article;
                            else
                                  p100 = ((ContexteMetier.ProgressTraitment.Stats.CurrentNbMade + 10) * 100) / ContexteMetier.ProgressTraitment.Stats.CurrentNbToDo;

                         if (p100 != oldp100)
                         {
                             oldp100 = p100;
                             InsUpdateMagic ium = new InsUpdateMagic("invent", new[] { new Field("percentprepa", p100) }, _Inventaires[cptentete].GetMagicField("no_invent"));
                             listeIArticle.Add(ium);
                         }




                       long no_article = Data.DataReader.GetInt64(0);
                       int qsr = Data.DataReader.GetInt32(1);
                       int qtransite = Data.DataReader.GetInt32(3);


                       if (qsr < 0 && !paramsmajnegatif)
                           qsr = 0;

                       decimal pamp = Data.DataReader.GetDecimal(2);

                       long nocritmod = Data.DataReader.GetInt64(4);
                       string nomodcrit = nocritmod.ToString();


                       // A line is written only for a non-zero stock or transit. qsb is set equal
                       // to qsr, and a stock beyond ±10,000,000 is written as 0.
                       if (qsr != 0 || qtransite != 0)
                       {
                           // exclusion des qte rydicules
                           if (qsr > 10000000 || qsr < -10000000)
                               qsr = 0;

                           Fields Fields = new Fields();
                           Fields.Add(new Field("no_article", no_article));
                           Fields.Add(new Field("qsr", qsr));
                           Fields.Add(_DicMagasin[no_magasin].GetMagicField("no_invmagasin"));
                           Fields.Add(new Field("qsb", qsr));
                           Fields.Add(new Field("pamp", pamp));
                           Fields.Add(new Field("qtransit", qtransite));
                           if (ForceSaisieZero)
                               Fields.Add(new Field("qsi", 0));

                           articles.Add(no_article.ToString());

                           InstInsertToUpdateMagic inst = new InstInsertToUpdateMagic("invnewarticle", Fields);
                           listeIArticle.Add(inst);

                       }

                       // With one invent per shop, each model is inserted for that shop's invent
                       // at its first row there; with a single invent it is inserted only once
                       // over all shops. critmods gathers every model for the final prune.
                       if (no_critmodref != nomodcrit)
                       {
                           if (UninvParMagasin)
                           {

                               if (!critmods.Contains(nomodcrit))
                                   critmods.Add(nomodcrit);

                               InstInsertToUpdateMagic insert = new InstInsertToUpdateMagic("invnewcritmod ",
                                                                                          new Field[]{new Field("no_critmod", nomodcrit),
                                                                                                      _Inventaires[cptentete].GetMagicField("no_invent")});
                               listeIArticle.Add(insert);
                           }
                           else if (!critmods.Contains(nomodcrit)) 
                           {
                               critmods.Add(nomodcrit);
                               InstInsertToUpdateMagic insert = new InstInsertToUpdateMagic("invnewcritmod ",
                                                                                          new Field[]{new Field("no_critmod", nomodcrit),
                                                                                                      _Inventaires[cptentete].GetMagicField("no_invent")});
                               listeIArticle.Add(insert);
                           }
                           no_critmodref = nomodcrit;

                       }              


                   });


                    if (UninvParMagasin)
                    {
                        InsUpdateMagic ium = new InsUpdateMagic("invent", new[] { new Field("percentprepa", 100) }, _Inventaires[cptentete].GetMagicField("no_invent"));
                        listeIArticle.Add(ium);
                    }

                    // Counts blocks of 100 for the save step: 250 instructions give 2 + 1 = 3, and
                    // 200 give 2.
                    int NbBlock = (listeIArticle.Count / 100) + (listeIArticle.Count%100==0 ? 0 : 1);
                    CptParBlock += NbBlock;

                    SauvegardeParBlock(100, listeIArticle, new string[] { no_magasin.ToString() });
                    listeIArticle.Clear();

                    if(UninvParMagasin)
                        cptentete++;
                }

                // Saved invmagasin rows whose shop is no longer in the filtered list are deleted.
                foreach (TClassTable invinvmagasin in _DicMagasin.Values)
                {
                    if (invinvmagasin["no_invmagasin"] != null && !magasins.Contains((long)invinvmagasin["no_magasin"]))
                        listeIArticle.Add(new InstructionDelete("invmagasin", ((long)invinvmagasin["no_invmagasin"]).ToString()));
                }


                
                // For each saved invent, model rows and lines whose model is outside critmods are
                // deleted; critmods spans all shops, so each invent is pruned against the combined
                // set. Every invent then gets PreparationFini and the current UTC time.
                foreach( TClassTable inve in _Inventaires)
                {
                    if(inve["no_invent"] != null)
                    {
                      List<string> listech = new List<string>() ;
                      listech.AddRange(critmods) ;
                      InstructionDeleteMasse instdmcritmod = new InstructionDeleteMasse("invnewcritmod", listech, "no_invent = {1} AND no_critmod NOT IN({0})",new Field[]{new Field("no_invent" , (long)inve["no_invent"])});
                      listeIArticle.Add(instdmcritmod);

                      instdmcritmod = new InstructionDeleteMasse("invnewarticle", listech, "no_article IN(SELECT no_article FROM article WHERE no_critmod NOT IN({0})) AND no_invmagasin IN(SELECT no_invmagasin FROM invmagasin WHERE no_invent = {1})", new Field[] { new Field("no_invent", (long)inve["no_invent"]) });
                      listeIArticle.Add(instdmcritmod);
                    }

                    inve["state"] = (int)InventaireStates.PreparationFini;
                    inve["date_derniere_prepa"] = DateTime.Now.ToUniversalTime();
                }
           

                // Each of these instructions is saved alone and counts as one block.
                CptParBlock += listeIArticle.Count;

                // Saved with an empty target-shop array, unlike the per-shop saves inside the
                // loop.
                SauvegardeParBlock(1, listeIArticle, new string[] { });

                BlockSauvegarde();

                // Step 1 of progress gets the total number of blocks counted during this run.
                ContexteMetier.ProgressTraitment.Stats.ChangeToStep(1, CptParBlock);


                try
                {
                    Commit();
                }
                catch (CancelException)
                {
                    RollBack();
                }
                catch (Exception ex)
                {
                    // Unexpected commit errors are written to ContexteMetier.Logs before the
                    // rollback.
                    ContexteMetier.Logs.Error(ex);
                    RollBack();
                    throw;
                }
            }
            catch (CancelException)
            {
                RollBack();
            }
            catch
            {
                RollBack();
                throw;
            }
        }

        /// <summary>
        /// For each history view, drops and recreates a local temporary table
        /// _solid_view_&lt;name&gt; holding the view's rows with non-zero qte, indexed on
        /// no_article. The tables cover all shops; the shop restriction is applied in the stock
        /// query.
        /// </summary>
        private void _ViewMagasin(ContexteMetier ContexteMetier, long? No_Magasin)
        {
            string[] vues = new string[] { "histo_vte", "histo_traemission", "histo_receptransit", "histo_vtegros", "histo_trareception", "histo_mvt", "histo_traemissiontheorique" };
            foreach (string vue in vues)
            {
                ContexteMetier.SQLReader(string.Format("DROP TABLE IF EXISTS _solid_view_{0}", vue),
                    delegate(SQLReaderResult data) { });
                ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_{0} AS SELECT * FROM _view_{0} WHERE qte <> 0", vue),
                    delegate(SQLReaderResult data) { });
                ContexteMetier.SQLReader(string.Format("CREATE INDEX ix__solid_view_{0}no_article ON _solid_view_{0} USING btree(no_article)", vue),
                    delegate(SQLReaderResult data) { });
            }
        }
        #endregion
        #region Add

        /// <summary>
        /// Returns the magic number of the shop's invmagasin row. An existing entry is restored and
        /// reused, so a shop keeps the invent row it was first attached to; otherwise a new row is
        /// added under invent row Cpt and indexed.
        /// </summary>
        public MagicNumber AddInvMagasin(long No_Magasin, int Cpt = 0)
        {
            if (_DicMagasin.ContainsKey(No_Magasin))
            {
                _DicMagasin[No_Magasin].Restore();
                return _DicMagasin[No_Magasin].MagicNumber;
            }

            TClassTable ctt = _Inventaires[Cpt].GetTables("invmagasin").AddNewClassTable();

            ctt["no_magasin"] = No_Magasin;
            _DicMagasin.Add(No_Magasin, ctt);

            return ctt.MagicNumber;
        }

        /// <summary>
        /// Reuses invent row Cpt when it exists, calling Restore and resetting stat, currency and
        /// preparation date. Otherwise it appends one row copying date, label and filter from row
        /// 0, which lands at index Cpt only when Cpt equals Count; PreparationInventaire advances
        /// Cpt one at a time.
        /// </summary>
        public MagicNumber AddInvent(int Cpt, long No_Monnaies)
        {

            if (_Inventaires.Count > Cpt)
            {
                _Inventaires[Cpt].Restore();
                _Inventaires[Cpt]["stat"] = 1;
                _Inventaires[Cpt]["no_monnaies"] = No_Monnaies;
                _Inventaires[Cpt]["date_derniere_prepa"] = DateTime.Now.ToUniversalTime();

                return _Inventaires[Cpt].MagicNumber;
            }

            TClassTable iv = _Inventaires.AddNewClassTable();

            iv["date"] = _Inventaires[0]["date"];
            iv["libelle"] = _Inventaires[0]["libelle"];
            iv["filtre"] = _Inventaires[0]["filtre"];
            iv["stat"] = 1;
            iv["no_monnaies"] = No_Monnaies;
            iv["date_derniere_prepa"] = DateTime.Now.ToUniversalTime();
            return iv.MagicNumber;
        }

        #endregion


    }
}
