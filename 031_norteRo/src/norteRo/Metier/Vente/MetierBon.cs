using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.Vente
{
    /// <summary>
    /// Un bon (table bon) et son code (code) : avoir, bon cadeau, acompte, arrhes... émis par un règlement ou repris en
    /// paiement.
    /// </summary>
    public class MetierBon : CMetier
    {
        private TClassTable _Bon;

        public MetierBon(List<PluginMetier> PluginMetiers = null) : base(PluginMetiers)
        {
        }

        /// <summary>
        /// Objet sur une ligne bon déjà construite (table fille d'un autre objet).
        /// </summary>
        private MetierBon(TClassTable Bon) : base(false)
        {
            _Bon = Bon;
            ClassTables = new TClassTable[] { Bon };
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Bon = new TClassTable(Parent, new Ref_Bon(TypeRW.Write), ContexteCMetier);
            return new TClassTable[] { _Bon };
        }

        public static MetierBon LoadFromBon(ContexteMetier Contexte, long No_Bon)
        {
            MetierBon Bon = new MetierBon();
            Bon.Load(Contexte, new ChampWhere("bon", string.Format("bon.no_bon = {0}", No_Bon)));
            return Bon;
        }

        public static MetierBon CreateBon(TClassTable Bon)
        {
            return new MetierBon(Bon);
        }

        /// <summary>
        /// Ajoute sous Parent une table bon nommée Alias (avec son code).
        /// </summary>
        public static TClassTable AddRefBon(TClassTable Parent, string Alias, TypeRW TypeRW)
        {
            TClassTable Bon = new TClassTable(Parent, new Ref_Bon(TypeRW));
            Bon.Comportement.Alias = Alias;
            return Bon;
        }

        private static T _Val<T>(object V, T Defaut)
        {
            return V == null ? Defaut : (T)Convert.ChangeType(V, typeof(T));
        }

        public string GetBonCode()
        {
            TClassTable Code = _Bon.GetTable("code");
            return Code == null ? "" : Convert.ToString(Code["code"]).Trim();
        }

        public decimal GetBonMontant() { return _Val(_Bon["montant"], 0M); }
        public long GetBonNoMonnaies() { return _Val(_Bon["no_monnaies"], 0L); }
        public int GetBonNRetour() { return _Val(_Bon["n_retour"], 0); }
        /// <summary>Sans date, le bon n'échoit pas (DateTime.MaxValue).</summary>
        public DateTime GetBonDateValidite() { return _Val(_Bon["date_validite"], DateTime.MaxValue); }
        public TypeQuarantaine GetBonQuarantaine() { return (TypeQuarantaine)_Val(_Bon["quarantaine"], 0); }
        /// <summary>Membre du bon (null : bon sans client) et date de son dernier retour (null : jamais retourné).</summary>
        public long? GetBonNoMembre() { return _Bon["no_membre"] == null ? (long?)null : _Val(_Bon["no_membre"], 0L); }
        public DateTime? GetBonDateRetour() { return _Bon["date_retour"] == null ? (DateTime?)null : _Val(_Bon["date_retour"], DateTime.MinValue); }
        public TType_Bon GetBonTypeBon() { return (TType_Bon)_Val(_Bon["type_bon"], 0); }

        /// <summary>
        /// Type du règlement qui reprend le bon : celui porté par son flag (règlement qui l'a émis), à défaut celui de
        /// son type de bon.
        /// </summary>
        public ComportementReglement GetTypeReglementBon()
        {
            ComportementReglement Type = (ComportementReglement)_Val(_Bon["flag"], 0) & ComportementReglement.TYPE_REGLEMENT;
            if (Type != 0) return Type;
            switch (GetBonTypeBon())
            {
                case TType_Bon.BonCadeau: return ComportementReglement.BP_CADEAUX;
                case TType_Bon.Avance: return ComportementReglement.COMPTANT;
                case TType_Bon.ebArrhes_Client: return ComportementReglement.BRUT;
                case TType_Bon.Retenue: return ComportementReglement.Retenue;
                case TType_Bon.SurPlus: return ComportementReglement.TROP_PERCU;
                case TType_Bon.Valeur_escompte: return ComportementReglement.ValeurEscompte;
                default: return ComportementReglement.AVOIR;
            }
        }

        private class Ref_Bon : TRefTable
        {
            public Ref_Bon(TypeRW TypeRW) : base("bon", TypeRW)
            {
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    new TClassTable(e.Parent, new TRefTable("code", TypeRW.Read));
                };
            }
        }
    }
}
