/*
 * Exposes behaviour settings as typed, read-only properties over an IParamsValues, passing each
 * property's literal as the Default argument of Values.Get. Nothing is cached: every read goes
 * back to Values, so a changed value shows on the next read. ParamsComportement builds its keys as
 * "Params" plus the calling member's name. ParamCodeBarres reads fixed keys. ParamsTheme uses the
 * member name itself as the key.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Les réglages de comportement, lus dans les valeurs des paramètres sous la clé
    /// « Params » + nom du membre (ParamsTailleDecimal...).
    /// </summary>
    public class ParamsComportement
    {
        protected readonly IParamsValues Values;

        public ParamsComportement(IParamsValues Values) { this.Values = Values; }

        /// <summary>
        /// The key comes from CallerMemberName, so renaming a property changes the key it reads.
        /// For example, TailleDecimal reads "ParamsTailleDecimal" and falls back to 2. Callers must
        /// let the compiler fill in Name.
        /// </summary>
        protected T Get<T>(T Default, [CallerMemberName] string Name = "") { return Values.Get("Params" + Name, Default); }

        public int TailleDecimal { get { return Get(2); } }
        public bool RbRemise { get { return Get(false); } }
        public DateTime DateDActivation { get { return Get(DateTime.MinValue); } }
        public DateTime DateDebutSolde { get { return Get(DateTime.MinValue); } }
        public DateTime DateFinSolde { get { return Get(DateTime.MinValue); } }
        public long CollectionDefaut { get { return Get(0L); } }
        public long MonnaieDefaut { get { return Get(0L); } }
        public string PaysDefaut { get { return Get(""); } }
        public long TaxeDefault { get { return Get(0L); } }
        public bool AllowRetourNegatif { get { return Get(false); } }
        public bool AutoriserSoldeCarteZero { get { return Get(false); } }
        public bool CodeFournisseur { get { return Get(false); } }
        public bool OptionsCoefAll { get { return Get(false); } }
        public int TypeModele { get { return Get(0); } }
        public int TypeVendeur { get { return Get(0); } }
        public int TypePhone { get { return Get(0); } }
        public int TypeMembre { get { return Get(0); } }
        public int TypeMagasin { get { return Get(0); } }
        public int AffJourSemaine { get { return Get(0); } }
        public int DiaporamaInsertPhotoMaxSize { get { return Get(800); } }
        /// <summary>Les dix lettres qui codent les chiffres 0 à 9 du prix d'achat.</summary>
        public string MotAchatCode { get { return Get("0123456789"); } }
        /// <summary>
        /// Each price-level label defaults to its own letter, A to F.
        /// </summary>
        public string TarificationA { get { return Get("A"); } }
        public string TarificationB { get { return Get("B"); } }
        public string TarificationC { get { return Get("C"); } }
        public string TarificationD { get { return Get("D"); } }
        public string TarificationE { get { return Get("E"); } }
        public string TarificationF { get { return Get("F"); } }
        /// <summary>
        /// The default label is translated on every read, before Get runs, even when a stored value
        /// is then returned instead.
        /// </summary>
        public string Categorie1 { get { return Get(LoadResources.LoadPack.Translate("Catégorie 1")); } }
        public string Categorie2 { get { return Get(LoadResources.LoadPack.Translate("Catégorie 2")); } }
        public string Categorie3 { get { return Get(LoadResources.LoadPack.Translate("Catégorie 3")); } }
        public string Categorie4 { get { return Get(LoadResources.LoadPack.Translate("Catégorie 4")); } }
        public string Niveau1 { get { return Get(LoadResources.LoadPack.Translate("Niveau 1")); } }
        public string Niveau2 { get { return Get(LoadResources.LoadPack.Translate("Niveau 2")); } }
        public string Niveau3 { get { return Get(LoadResources.LoadPack.Translate("Niveau 3")); } }
        public string Niveau4 { get { return Get(LoadResources.LoadPack.Translate("Niveau 4")); } }
        /// <summary>Ordre d'affichage du niveau (-1 : non affiché).</summary>
        public int UNiveau1 { get { return Get(-1); } }
        /// <summary>
        /// UNiveau2 to UNiveau4 follow UNiveau1: -1 when nothing is stored.
        /// </summary>
        public int UNiveau2 { get { return Get(-1); } }
        public int UNiveau3 { get { return Get(-1); } }
        public int UNiveau4 { get { return Get(-1); } }
        /// <summary>
        /// Event labels get translated defaults in the same way as the category and level labels.
        /// </summary>
        public string EvtClient1 { get { return Get(LoadResources.LoadPack.Translate("Evènement 1")); } }
        public string EvtClient2 { get { return Get(LoadResources.LoadPack.Translate("Evènement 2")); } }

        /// <summary>
        /// A new wrapper is built on each access over the same Values. It always reflects current
        /// values, but two reads never return the same instance.
        /// </summary>
        public ParamCodeBarres ParamCodeBarres { get { return new ParamCodeBarres(Values); } }
        /// <summary>
        /// The sale options read their keys with the "ParamsVente" prefix through their own Get,
        /// not through this class's prefix.
        /// </summary>
        public ParamsOptionVente OptionVente { get { return new ParamsOptionVente(Values); } }
    }

    /// <summary>Réglages de lecture des codes barres (paramètres du poste).</summary>
    public class ParamCodeBarres
    {
        private readonly IParamsValues _Values;
        public ParamCodeBarres(IParamsValues Values) { _Values = Values; }
        /// <summary>
        /// Key checking defaults to on and the other two checks default to off. Partiel reads
        /// "ParamsCodeBarresparciel", a fixed key that does not follow the property name.
        /// </summary>
        public bool VerifeCle { get { return _Values.Get("ParamsVerifeCle", true); } }
        public bool VerifeAlpha { get { return _Values.Get("ParamsVerifeAlpha", false); } }
        public bool Partiel { get { return _Values.Get("ParamsCodeBarresparciel", false); } }
    }

    /// <summary>Le thème de l'utilisateur : couleurs et polices, clés « Params... » du nom du membre.</summary>
    public class ParamsTheme
    {
        private readonly IParamsValues _Values;
        public ParamsTheme(IParamsValues Values) { _Values = Values; }

        /// <summary>
        /// Unlike ParamsComportement.Get, no prefix is added, because these property names already
        /// begin with "Params".
        /// </summary>
        private T Get<T>(T Default, [CallerMemberName] string Name = "") { return _Values.Get(Name, Default); }

        /// <summary>
        /// Defaults come from the system palette, so an unset theme follows the system colours.
        /// </summary>
        public Color ParamsCouleurfond1 { get { return Get(SystemColors.Control); } }
        public Color ParamsCouleurfond2 { get { return Get(SystemColors.ControlLight); } }
        public Color ParamsCouleurText { get { return Get(SystemColors.ControlText); } }
        public Color ParamsCouleurSaisie { get { return Get(SystemColors.WindowText); } }
        public Color ParamsCouleurTextMenu { get { return Get(SystemColors.MenuText); } }
        public Color ParamsCouleurSelecteMenu { get { return Get(SystemColors.Highlight); } }
        public Color ParamsCouleurFondMenu { get { return Get(SystemColors.Menu); } }
        public Color ParamsCouleurBarMenu { get { return Get(SystemColors.MenuBar); } }
        /// <summary>
        /// The alert colours default to fixed named colours rather than to system ones.
        /// </summary>
        public Color ParamsCouleurAlert1Html { get { return Get(Color.Red); } }
        public Color ParamsCouleurAlert2Html { get { return Get(Color.DarkOrange); } }
        public Color ParamsCouleurAlert3Html { get { return Get(Color.Green); } }
        /// <summary>
        /// Fonts default to the system fonts. Through ParamsValues, a value stored as text is
        /// parsed by FontConverter, which gives a new Font on every read.
        /// </summary>
        public Font ParamsFontMenu { get { return Get(SystemFonts.MenuFont); } }
        public Font ParamsFontFenetre { get { return Get(SystemFonts.DefaultFont); } }
        /// <summary>Petite barre d'outils.</summary>
        public bool ParamsBar { get { return Get(false); } }
    }
}
