using System.Runtime.CompilerServices;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Options de la vente au poste, lues dans les valeurs des paramètres sous la clé « ParamsVente » + nom du membre :
    /// limites de remise et de solde (en %), ouverture du tiroir, détaxe, devises, fond de caisse, promotions, colonnes
    /// affichées (TypeAffichageVte, un bit par colonne).
    /// </summary>
    public partial class ParamsOptionVente
    {
        protected readonly IParamsValues _Values;
        public ParamsOptionVente(IParamsValues Values) { _Values = Values; }
        protected ParamsOptionVente(ParamsOptionVente Source) : this(Source._Values) { }

        private T Get<T>(T Default, [CallerMemberName] string Name = "") { return _Values.Get("ParamsVente" + Name, Default); }

        /// <summary>Limiter la remise du débit à P100Remise % du total des articles.</summary>
        public bool BP100Remise { get { return Get(false); } }
        public decimal P100Remise { get { return Get(100M); } }
        /// <summary>Limiter la solde, la promotion ou la remise d'une ligne à P100Solde %.</summary>
        public bool BP100Solde { get { return Get(false); } }
        public decimal P100Solde { get { return Get(100M); } }
        /// <summary>Ouvrir le tiroir à l'encaissement ; OpenTiroirES : seulement pour les espèces ou le rendu.</summary>
        public bool OpenTiroir { get { return Get(true); } }
        public bool OpenTiroirES { get { return Get(false); } }
        public bool DetaxeSup { get { return Get(false); } }
        public bool DetaxeFlottant { get { return Get(false); } }
        /// <summary>Valeur en devise arrondie à l'unité supérieure.</summary>
        public bool DeviseSup { get { return Get(false); } }
        public bool GestionFondCaisse { get { return Get(false); } }
        public bool IdentFondCaisse { get { return Get(false); } }
        /// <summary>Vrai : la remise des promotions est répartie sur les lignes ; faux : un règlement de remise.</summary>
        public bool Promotion { get { return Get(false); } }
        public int TypeAffichageVte { get { return Get(0); } }
    }
}
