/*
 * Imports a product reference file: each line whose barcode is unknown becomes a barcode code, a
 * size link and one article per given store, creating the model, its variant and the size when
 * they are missing. Importer reads the whole file, skips header and blank lines, rejects short
 * lines and passes the trimmed columns to ImporterLigne. Reads go through Valeur, a parameterised
 * scalar query, and Fiche, which tries the reference mapping, then the label, and caches the
 * answer. All reads and writes use the business context that Importer creates, so Importer must
 * run before any other method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using logger;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionSQL;
using TemplateObjet;

namespace mellaNia.Importateur
{
    /// <summary>
    /// Importation d'un référencier de modèles. Chaque ligne (colonnes du fichier de commandes fournisseurs) :
    /// Gencod ; Code modele ; Niveau1..4 ; Code RFS ; Sous-famille ; Collection ; Saison ; Marque ; Taille ; PA ; PV ;
    /// Categorie1..4. Les fiches sont prises par leur code dans le mappage du référencier (ref_[table]), sinon par
    /// leur libellé ; la sous-famille par son code RFS. Un gencod inconnu crée, au besoin, le modèle (et sa
    /// déclinaison), la taille, le code et ses articles dans les magasins donnés ; un gencod connu est laissé,
    /// sauf en mise à jour forcée où ses articles reprennent les prix du fichier.
    /// </summary>
    public class IModele
    {
        private readonly Utilitaire.IExtracteur _IExtracteur;
        private readonly Common.OptionImp _OptionImp;
        private readonly long _No_Collection;
        private readonly string _No_Param_Referencier, _No_Saison, _No_Groupe_Taxe, _No_Sous_Famille;
        private readonly List<string> _Magasins;
        private readonly bool _ForceMAJ;
        /// <summary>
        /// Null until Importer sets it; ImporterLigne, Fiche and Valeur all read the connection or
        /// the replicator through it.
        /// </summary>
        private ContexteMetier _Contexte;
        /// <summary>
        /// Keyed "table|code" and holds the number found or null, so an unknown label is queried
        /// and warned about only once per instance, across every file this instance imports.
        /// </summary>
        private readonly Dictionary<string, object> _Cache = new Dictionary<string, object>();

        /// <summary>
        /// Importer never resets these counters, so they add up over successive files imported by
        /// the same instance.
        /// </summary>
        public int Crees, Connus, Rejetes;

        public IModele(Utilitaire.IExtracteur IExtracteur, TemplateObjet.ParamsControl.IParamsValues UserParams, Common.OptionImp OptionImp, string No_Param_Referencier,
            long No_Collection, string No_Saison, string No_Groupe_Taxe, List<string> Magasins, bool ForceMAJ, string No_Sous_Famille)
        {
            _IExtracteur = IExtracteur;
            _OptionImp = OptionImp;
            _No_Param_Referencier = No_Param_Referencier;
            _No_Collection = No_Collection;
            _No_Saison = No_Saison;
            _No_Groupe_Taxe = No_Groupe_Taxe;
            _Magasins = Magasins;
            _ForceMAJ = ForceMAJ;
            _No_Sous_Famille = No_Sous_Famille;
        }

        public void Importer(string Fichier, ProgressTraitment Traitment)
        {
            // A new context is created on each call, and the cache outlives it.
            _Contexte = _IExtracteur.CreateContexteMetier();
            string[] Lignes = File.ReadAllLines(Fichier, _OptionImp.Encoding);
            for (int i = _OptionImp.SautLigne; i < Lignes.Length; i++)
            {
                if (Lignes[i].Trim() == "")
                    continue;
                List<string> C = EDI.LecteurFile.AvSplit(Lignes[i], _OptionImp.Separateur);
                // Fourteen columns are needed because the sale price sits at index 13; the
                // category columns after it are optional. A line with 13 fields is rejected even
                // when it has a barcode and a model code.
                if (C.Count < 14 || C[0].Trim() == "" || C[1].Trim() == "")
                {
                    Journal(LoadResources.LoadPack.StringFormat("Ligne {0} rejetée : gencod ou code modèle absent", i + 1), Typeligne.Erreur);
                    Rejetes++;
                    continue;
                }
                // The columns are trimmed once here, so every lookup below compares trimmed text.
                ImporterLigne(C.ConvertAll(s => s.Trim()));
            }
            Journal(LoadResources.LoadPack.StringFormat("Référencier : {0} code(s) créé(s), {1} connu(s), {2} rejeté(s)", Crees, Connus, Rejetes), Typeligne.Information);
        }

        private void ImporterLigne(List<string> C)
        {
            object No_Code = Valeur("SELECT no_code FROM code WHERE code = @p0 AND type = 1", C[0]);
            // The prices are parsed before the branch because both the forced update and the
            // creation use them.
            decimal PA = Prix(C[12]), PV = Prix(C[13]);
            if (No_Code != null)
            {
                Connus++;
                // For a known barcode under a forced update, each store receives one article
                // instruction per critcode row of that code, carrying the file's prices. Nothing
                // else is changed.
                if (_ForceMAJ)
                {
                    Instructions Maj = new Instructions();
                    foreach (string Magasin in _Magasins)
                        _Contexte.SQLReader(string.Format("SELECT no_critmod, no_libtaille FROM critcode WHERE no_code = {0}", No_Code), delegate (SQLReaderResult R)
                        {
                            Maj.Add(new InstArticle(new Field("no_critmod", R.DataReader.GetInt64(0)), new Field("no_magasin", Convert.ToInt64(Magasin)),
                                new Field("no_libtaille", R.DataReader.GetInt64(1)), new Field("pa_hc", PA), new Field("pa", PA), new Field("pva", PV)));
                        });
                    // Nothing is sent when the code has no critcode rows.
                    if (Maj.Count > 0)
                        _Contexte.SendToReplicateur(Maj);
                }
                // A known barcode counts only in Connus, even when its prices were updated.
                return;
            }

            // The subfamily is found by its RFS code (column 6), then by its label (column 7),
            // then by the default parameter, which is used only when it parses as a number.
            object No_Sous_Famille = Valeur("SELECT no_sous_famille FROM sous_famille WHERE code_rfs = @p0", C[6]) ?? Fiche("sous_famille", "libelle", C[7]) ?? NoDefaut(_No_Sous_Famille);
            object No_Critmod = null;
            object No_Modele = Valeur("SELECT no_modele FROM modele WHERE code_modele = @p0", C[1]);
            // An existing model reuses its lowest-numbered critmod. A model without any leaves
            // No_Critmod null, so a critmod is created.
            if (No_Modele != null)
                No_Critmod = Valeur("SELECT MIN(no_critmod) FROM critmod WHERE no_modele = @p0", No_Modele);
            if (No_Critmod == null)
            {
                // The tax group comes from the subfamily, otherwise from the default parameter.
                object No_Groupe_Taxe = (No_Sous_Famille == null ? null : Valeur("SELECT no_groupe_taxe FROM sous_famille WHERE no_sous_famille = @p0", No_Sous_Famille)) ?? NoDefaut(_No_Groupe_Taxe);
                object No_Saison = Fiche("saison", "libelle", C[9]) ?? NoDefaut(_No_Saison);
                // Champs drops the fields whose lookup returned null, so an unknown level,
                // collection or season is simply not written.
                InstructionInsert Critmod = new InsInsertMagic("critmod", Champs(new Field("libelle", ""), new Field("quarantaine", 0), new Field("no_saison", No_Saison),
                    new Field("no_collection", Fiche("collection", "libelle", C[8]) ?? NoDefaut(_No_Collection.ToString())),
                    new Field("no_niveau1", Fiche("niveau1", "libelle", C[2])), new Field("no_niveau2", Fiche("niveau2", "libelle", C[3])),
                    new Field("no_niveau3", Fiche("niveau3", "libelle", C[4])), new Field("no_niveau4", Fiche("niveau4", "libelle", C[5]))));
                Instructions Creation = new Instructions();
                // For a new model, the model's label is its code, and the critmod is added as a
                // child instruction of the model insert instead of receiving no_modele.
                if (No_Modele == null)
                {
                    InstructionInsert Modele = new InsInsertMagic("modele", Champs(new Field("code_modele", C[1]), new Field("libelle", C[1]), new Field("quarantaine", 0),
                        new Field("no_marque", Fiche("marque", "nom", C[10])), new Field("no_sous_famille", No_Sous_Famille), new Field("no_groupe_taxe", No_Groupe_Taxe),
                        new Field("no_saison", No_Saison), new Field("no_categorie1", Categorie(C, 1)), new Field("no_categorie2", Categorie(C, 2)),
                        new Field("no_categorie3", Categorie(C, 3)), new Field("no_categorie4", Categorie(C, 4))));
                    Modele.Instructions.Add(Critmod);
                    Creation.Add(Modele);
                }
                else
                {
                    // For an existing model without a critmod, the model number is set on the
                    // critmod directly.
                    Critmod.Fields.Add(new Field("no_modele", No_Modele));
                    Creation.Add(Critmod);
                }
                // The creation is sent as a single batch, and the new critmod number is read back
                // from the replicator's result.
                No_Critmod = _Contexte.SendToReplicateur(Creation).ReturnNo_Interne("critmod");
            }

            // The size is matched by its exact label, taking the lowest number. A missing size is
            // inserted on its own first, so its number can go on the critcode link.
            object No_LibTaille = Valeur("SELECT MIN(no_libtaille) FROM libtaille WHERE libelle = @p0", C[11]);
            Instructions Liste = new Instructions();
            if (No_LibTaille == null)
                No_LibTaille = _Contexte.SendToReplicateur(new InsInsertMagic("libtaille", new Field("libelle", C[11]))).ReturnNo_Interne("libtaille");
            // The critcode insert, a child of the code insert, links the critmod and the size to
            // the barcode.
            InstructionInsert Code = new InsInsertMagic("code", new Field("code", C[0]), new Field("type", 1));
            Code.Instructions.Add(new InstructionInsert("critcode", new Field("no_critmod", Convert.ToInt64(No_Critmod)), new Field("no_libtaille", Convert.ToInt64(No_LibTaille))));
            Liste.Add(Code);
            // The purchase price fills both pa_hc and pa; the sale price fills pva.
            foreach (string Magasin in _Magasins)
                Liste.Add(new InstArticle(new Field("no_critmod", Convert.ToInt64(No_Critmod)), new Field("no_magasin", Convert.ToInt64(Magasin)),
                    new Field("no_libtaille", Convert.ToInt64(No_LibTaille)), new Field("pa_hc", PA), new Field("pa", PA), new Field("pva", PV)));
            // The code and its articles go out together in one batch.
            _Contexte.SendToReplicateur(Liste);
            Crees++;
        }

        private decimal Prix(string Texte)
        {
            decimal P;
            // Commas become dots and the invariant culture is used, so "12,50" reads as 12.50.
            // Unreadable text silently gives 0.
            if (!decimal.TryParse(Texte.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out P))
                return 0;
            // When TypeDePrix is set, prices are taken as hundredths: "1250" gives 12.50.
            return _OptionImp.TypeDePrix ? P / 100 : P;
        }

        private object Categorie(List<string> C, int n)
        {
            // Categories sit in columns 14 to 17. For n = 2, the list needs more than 15 fields
            // and C[15] is read; a missing column gives null, which Champs then drops.
            return C.Count > 13 + n ? Fiche("categorie" + n, "libelle", C[13 + n]) : null;
        }

        private static object NoDefaut(string No)
        {
            long N;
            // A default that is empty or not a number gives null, so the field is left out.
            return long.TryParse(No, out N) ? (object)N : null;
        }

        /// <summary>Champs donnés, sans ceux qui n'ont pas de valeur.</summary>
        private static Field[] Champs(params Field[] Liste)
        {
            return Array.FindAll(Liste, F => F.Value != null);
        }

        /// <summary>
        /// Fiche de Table désignée par Code : par le mappage du référencier, sinon par sa colonne Libelle (sans la casse).
        /// </summary>
        private object Fiche(string Table, string Libelle, string Code)
        {
            if (string.IsNullOrEmpty(Code))
                return null;
            string Cle = Table + "|" + Code;
            object No;
            if (_Cache.TryGetValue(Cle, out No))
                return No;
            long Ref;
            // The mapping table is tried only when the referencier parameter parses as a number.
            if (long.TryParse(_No_Param_Referencier, out Ref))
                No = Valeur(string.Format("SELECT MIN(no_{0}) FROM ref_{0} WHERE no_param_referencier = @p0 AND code_{0} = @p1", Table), Ref, Code);
            // The fallback compares the label case-insensitively, trimming the column; the code is
            // already trimmed by Importer.
            No = No ?? Valeur(string.Format("SELECT MIN(no_{0}) FROM {0} WHERE LOWER(TRIM({1})) = LOWER(@p0)", Table, Libelle), Code);
            if (No == null)
                Journal(LoadResources.LoadPack.StringFormat("{0} inconnu(e) : {1}", Table, Code), Typeligne.Avertissement);
            // A null result is cached too, so the warning above appears once per table and code.
            return _Cache[Cle] = No;
        }

        private object Valeur(string Sql, params object[] Valeurs)
        {
            using (IDbCommand Commande = _Contexte.SqlConnection.CreateCommand())
            {
                Commande.CommandText = Sql;
                for (int i = 0; i < Valeurs.Length; i++)
                {
                    IDbDataParameter P = Commande.CreateParameter();
                    // Parameters are named p0, p1… in the order of the values given, matching @p0,
                    // @p1 in the queries.
                    P.ParameterName = "p" + i;
                    P.Value = Valeurs[i];
                    Commande.Parameters.Add(P);
                }
                object R = Commande.ExecuteScalar();
                // Both null and DBNull become null, so a MIN over no rows counts as "not found"
                // for the ?? chains and null tests.
                return R == null || R is DBNull ? null : R;
            }
        }

        private void Journal(string Texte, Typeligne Type)
        {
            // The task's log writer is optional. The application log always gets the line, and
            // errors are written there as warnings.
            if (_IExtracteur.LogWriter != null)
                _IExtracteur.LogWriter.Add(Texte, Type);
            if (Type == Typeligne.Information)
                ULog.AppLog.Info(Texte);
            else
                ULog.AppLog.Warning(Texte);
        }
    }
}
