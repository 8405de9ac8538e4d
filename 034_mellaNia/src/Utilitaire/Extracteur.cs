using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using LoadResources;
using RepCommon;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Utilitaire
{
    /// <summary>
    /// Importation d'un fichier plat (Importation) : chaque ligne, après les SautLigne premières, est lue selon la
    /// disposition du référencier pour TypeImport (_InfoImportation) puis passée à TraitmentEntete et Import ; une
    /// ligne qui lève une erreur est rejetée et comptée (CptError). Fin décide de l'écriture (_ToBeContinue) ; hors
    /// mode graphique, Enregistrement écrit ensuite ce qui a été lu. Outils communs : recherche des fiches par leur
    /// code (mappage du référencier ou code du logiciel), dates, codes barres, fichier de contrôle, dépliage des archives.
    /// </summary>
    public abstract partial class Extracteur
    {
        protected readonly IExtracteur _IExtracteur;
        protected readonly IParamsValues _UserParams;
        protected readonly Common.OptionImp _OptionImp;
        protected readonly string _No_Param_Referencier;
        protected Common.InfoImportation _InfoImportation;
        /// <summary>Lignes rejetées du fichier en cours</summary>
        protected int CptError;
        /// <summary>Ce qui a été lu est à écrire (Fin le retire)</summary>
        protected bool _ToBeContinue;
        private string _Fichier = "";

        // Recherche des fiches : {0} le code (guillemets doublés), {1} le référencier.
        protected readonly string _RMagasin = "SELECT no_magasin FROM ref_magasin WHERE code_magasin = '{0}' AND no_param_referencier = '{1}'";
        protected readonly string _RSousFamille = "SELECT no_sous_famille FROM ref_sous_famille WHERE code_sous_famille = '{0}' AND no_param_referencier = '{1}'";
        protected readonly string _RSousFamilleNormal = "SELECT no_sous_famille FROM sous_famille WHERE code_rfs = '{0}'";
        protected readonly string _RVendeur = "SELECT no_vendeur FROM vendeur WHERE code_vendeur::text = ltrim('{0}', '0')";
        /// <summary>Codes inconnus déjà signalés</summary>
        protected readonly List<string> _ErrMagasin = new List<string>(), _ErrSous_Famille = new List<string>();
        /// <summary>Un code au moins est resté sans fiche</summary>
        protected bool _OpenMagasin, _OpenSous_Famille;

        /// <summary>
        /// Le référencier No_Param_Referencier donne la disposition et les réglages (OptionImp). Les trois derniers
        /// arguments servent aux importations qui les demandent ; celle des ventes n'en a pas l'usage.
        /// </summary>
        protected Extracteur(IExtracteur IExtracteur, IParamsValues UserParams, Common.OptionImp OptionImp, string No_Param_Referencier,
            string No_Magasin, bool ForcerMonnaies, string No_Monnaies)
        {
            _IExtracteur = IExtracteur;
            _UserParams = UserParams;
            _OptionImp = OptionImp;
            _No_Param_Referencier = No_Param_Referencier;
        }

        public IExtracteur IExtracteur
        {
            get { return _IExtracteur; }
        }

        public abstract Common.TImp TypeImport { get; }
        protected abstract void Init(ProgressTraitment Source);
        protected abstract void TraitmentEntete(ProgressTraitment Source, string Ligne);
        protected abstract void Import(ProgressTraitment Source, int Cpt, string Ligne);
        protected abstract void Fin(ProgressTraitment Source);
        public abstract void Enregistrement(ProgressTraitment Source);

        /// <summary>
        /// Importe le fichier : rien n'est écrit s'il a des lignes rejetées.
        /// </summary>
        public void Importation(ProgressTraitment Source, string Fichier)
        {
            _Fichier = Fichier;
            _InfoImportation = new Common.InfoImportation(_OptionImp, TypeImport);
            CptError = 0;
            _ToBeContinue = true;
            _IExtracteur.Message(LoadPack.StringFormat("Importation du fichier {0}", Path.GetFileName(Fichier)));
            Init(Source);
            string[] Lignes = File.ReadAllLines(Fichier, _OptionImp.Encoding);
            for (int Cpt = _OptionImp.SautLigne; Cpt < Lignes.Length; Cpt++)
            {
                Source.CancelCheck();
                if (Lignes[Cpt].Trim() == "")
                    continue;
                try
                {
                    _InfoImportation.Lire(Lignes[Cpt]);
                    TraitmentEntete(Source, Lignes[Cpt]);
                    Import(Source, Cpt, Lignes[Cpt]);
                }
                catch (Exception Ex) when (!(Ex is CancelException))
                {
                    CptError++;
                    MessageErr(LoadPack.StringFormat("Ligne {0} rejetée : {1}", Cpt + 1, Ex.Message));
                }
            }
            Fin(Source);
            // En mode graphique, Fin enregistre elle-même.
            if (_ToBeContinue && !_IExtracteur.Graphique)
                Enregistrement(Source);
        }

        protected void MessageErr(string Message)
        {
            _IExtracteur.LogWriter.Add(Message, RepGestionBase.Utilitaire.Typeligne.Erreur);
        }

        /// <summary>Vrai pour un numéro de fiche trouvé (ni vide ni NULL)</summary>
        protected static bool _AModifier(string No)
        {
            return !string.IsNullOrEmpty(No) && No != "%nil%";
        }

        /// <summary>La donnée coupée à la taille de la colonne (une taille 0 est sans limite).</summary>
        protected static string ALaBonneTaille(string Donnee, DescriptionChamp DChamp)
        {
            return DChamp.Taille > 0 && Donnee.Length > DChamp.Taille ? Donnee.Substring(0, DChamp.Taille) : Donnee;
        }

        /// <summary>
        /// Numéro de la fiche dont Code est mappé (Requete : mappage de Table.Champ) ; Libelle reçoit le code. Un code
        /// sans fiche rend "", ouvre le mappage (Open), passe dans NewReturn et n'est signalé (Message) qu'une fois.
        /// </summary>
        protected string _CalculNo(ProgressTraitment Source, string Code, List<string> Err, string Requete, ref bool Open, ref string Libelle,
            string Table, string Champ, string Message, ref string NewReturn)
        {
            Libelle = ALaBonneTaille(Code, _IExtracteur.InfoTables[Table].Champs[Champ]);
            string No = _IExtracteur.DonneeMoiLeNoDe(Source, string.Format(Requete, Libelle.Replace("'", "''"), _No_Param_Referencier));
            NewReturn = _AModifier(No) ? "" : Libelle;
            if (NewReturn == "")
                return No;
            Open = true;
            if (!Err.Contains(Libelle))
            {
                Err.Add(Libelle);
                MessageErr(string.Format(Message, Libelle));
            }
            return "";
        }

        /// <summary>Numéro du magasin de code Code (guillemets déjà doublés), "" s'il n'existe pas.</summary>
        protected string NoMagasin(ProgressTraitment Source, string Code)
        {
            return _IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_magasin FROM magasin WHERE code_magasin::text = ltrim('{0}', '0')", Code));
        }

        /// <summary>La date lue selon le réglage Option (TDate).</summary>
        protected DateTime DeFormatDate(string Date, Common.OptionImportion Option)
        {
            switch ((Common.TDate)_InfoImportation[Option].Donnee)
            {
                case Common.TDate.YYYYMMDD: return DateTime.ParseExact(Date, "yyyyMMdd", CultureInfo.InvariantCulture);
                case Common.TDate.YYYY_MM_DD: return DateTime.ParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                case Common.TDate.YYMMDD: return DateTime.ParseExact(Date, "yyMMdd", CultureInfo.InvariantCulture);
                default: return Convert.ToDateTime(Date);
            }
        }

        /// <summary>Le code barres de la ligne, sa clé ajoutée avec le réglage CalCle.</summary>
        protected string Ean(string Ligne)
        {
            string Code = _InfoImportation[Common.ChampDImportation.Ean].Champ;
            return _InfoImportation[Common.OptionImportion.CalCle].TBool == Common.TBool.True ? Code + AutoCodeBarres.CleEAN(Code) : Code;
        }

        /// <summary>Marque le fichier importé (filecontrol : empreinte MD5, taille, type d'importation).</summary>
        protected Instructions AddControlFile()
        {
            return new Instructions { new InstInsToUpdate("filecontrol", new Field[] { new Field("md5", Md5Hash.FormatHash(Md5Hash.Hash(_Fichier))),
                new Field("size", new FileInfo(_Fichier).Length), new Field("type", (int)TypeImport) }) };
        }

        /// <summary>
        /// Déplie dans Dossier chaque archive zip de Fichiers (noms de fichiers de Dossier), puis la supprime ;
        /// les noms des fichiers sortis sont ajoutés à Decompresses quand il est donné. Les autres fichiers restent tels quels.
        /// </summary>
        public static void DecompressionLocal(string Dossier, Dictionary<string, string> Fichiers, List<string> Decompresses)
        {
            foreach (string Nom in new List<string>(Fichiers.Keys))
            {
                string Chemin = Path.Combine(Dossier, Nom);
                if (!EstUneArchive(Chemin))
                    continue;
                using (ZipFile Zip = new ZipFile(Chemin))
                {
                    foreach (ZipEntry Entree in Zip)
                    {
                        if (!Entree.IsFile)
                            continue;
                        string Sortie = Path.GetFileName(Entree.Name);
                        using (Stream Source = Zip.GetInputStream(Entree))
                        using (FileStream Cible = File.Create(Path.Combine(Dossier, Sortie)))
                            Source.CopyTo(Cible);
                        if (Decompresses != null)
                            Decompresses.Add(Sortie);
                    }
                }
                File.Delete(Chemin);
            }
        }

        /// <summary>
        /// Vrai pour un fichier qui commence par l'en-tête d'une archive zip (PK\x03\x04).
        /// </summary>
        private static bool EstUneArchive(string Chemin)
        {
            if (!File.Exists(Chemin))
                return false;
            byte[] Entete = new byte[4];
            using (FileStream F = File.OpenRead(Chemin))
                if (F.Read(Entete, 0, 4) < 4)
                    return false;
            return Entete[0] == 0x50 && Entete[1] == 0x4B && Entete[2] == 3 && Entete[3] == 4;
        }
    }
}
