using System;
using System.Collections.Generic;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet.ParamsControl;
using TemplateObjet.ParamsControl.TypeParametre;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Partie de MetierMvt qui ne compile qu'avec les pièces MetierMvt.cs à .7.cs (elle lit leurs champs) :
    /// hors de la compilation tant que ces pièces sont sur la liste NotYetCompiling ; à déplacer dans
    /// src/norteRo/Metier/Mouvement avec elles.
    /// </summary>
    public partial class MetierMvt
    {
        /// <summary>L'entête mvtent, racine du document (ses filles : mvtmagasin, mvtcde, mvtrec).</summary>
        private TClassTable _MvtEnt;
        private TypeRealMvt _TypeRealMvtConfiguration = TypeRealMvt.Aucune;
        private TypeUniversalMvt _SousType = TypeUniversalMvt.Aucun;
        private IParamsValues _ParamsValues;
        /// <summary>Sauver les entêtes magasin même sans ligne (une seule sauvegarde).</summary>
        private bool _ForceSauveEntete;
        /// <summary>Magasin et coefficient de réception d'une réception de commandes par transfert (écrits sur entcde).</summary>
        private long? _no_magasinreception;
        private decimal _no_coefpaception;

        /// <summary>La règle d'arrondi des prix du mouvement (IOptionOArondi).</summary>
        public Arrondi GetArrondi()
        {
            return _Arrondi;
        }

        public void SetMvtEntLibelle(string Libelle)
        {
            _MvtEnt["libelle"] = Libelle;
        }

        public void SetMvtEntCoefPa(decimal Coef_Pa)
        {
            _MvtEnt["coef_pa"] = Coef_Pa;
        }

        public void SetMvtEntPolitiquePrixBoutique(PolitiquePrixBoutique PolitiquePrixBoutique)
        {
            _MvtEnt["politiqueprixboutique"] = (int)PolitiquePrixBoutique;
        }

        public void SetMvtEntPolitiqueDeSaisie(PolitiqueDeSaisie PolitiqueDeSaisie)
        {
            _MvtEnt["politiquedesaisie"] = (int)PolitiqueDeSaisie;
        }

        /// <summary>La collection du document : celle de l'entête et de chacune de ses entêtes magasin.</summary>
        public void SetMvtEntNoCollection(long No_Collection)
        {
            _MvtEnt["no_collection"] = No_Collection;
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                MvtMagasin["no_collection"] = No_Collection;
        }

        /// <summary>La date de valeur du document (le jour), portée par chacune de ses entêtes magasin.</summary>
        public void SetMvtEntDateValeur(DateTime DateValeur)
        {
            _DateValeur = DateValeur.Date;
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
                MvtMagasin["datevaleur"] = _DateValeur;
        }

        /// <summary>Le type réel du document ; écrit dans mvtent.optionent à la sauvegarde.</summary>
        public void SetMvtEntTypeEntConfiguration(TypeRealMvt TypeRealMvt)
        {
            _TypeRealMvtConfiguration = TypeRealMvt;
        }

        public TypeUniversalMvt GetMvtEntSousTypeConfiguration()
        {
            return _SousType;
        }

        public void SetMagasinReception(long No_Magasin)
        {
            _no_magasinreception = No_Magasin;
        }

        public long? GetMagasinReception()
        {
            return _no_magasinreception;
        }

        public void SetMvtCdeCoefPa(decimal Coef_Pa)
        {
            _no_coefpaception = Coef_Pa;
        }

        public decimal GetMvtCdeCoefPa()
        {
            return _no_coefpaception;
        }

        /// <summary>Les codes (code_ent) des entêtes magasin déjà numérotées.</summary>
        public List<long> GetListCodeEnt()
        {
            List<long> Retour = new List<long>();
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                if (MvtMagasin["code_ent"] != null && !Retour.Contains(Convert.ToInt64(MvtMagasin["code_ent"])))
                    Retour.Add(Convert.ToInt64(MvtMagasin["code_ent"]));
            }
            return Retour;
        }

        /// <summary>Le repère (tag) d'une entête magasin ; null laisse le repère en place.</summary>
        public void SetMvtMagasinsTag(MagicNumber MagicMagasin, string Tag)
        {
            if (Tag != null)
                ((TClassTable)_MvtEnt.GetTables("mvtmagasin"))[MagicMagasin]["tag"] = Tag;
        }

        /// <summary>
        /// Clé d'une entête magasin dans _DicMvtMagasin : magasin, sens et magasin lié (vide sans lien), une entête
        /// par combinaison.
        /// </summary>
        private static string _CleMag(long No_Magasin, int Sens, object No_MagasinLien)
        {
            return string.Format("{0}-{1}-{2}", No_Magasin, Sens, No_MagasinLien ?? "");
        }

        #region Ref_MvtLig
        // Classe pour la gestion de la table mvtlig : une ligne par modèle (critmod), ses détails par taille
        private class Ref_MvtLig : TRefTable
        {
            public Ref_MvtLig(TypeRW TypeRW)
                : base("mvtlig")
            {
                this.TypeRW = TypeRW;
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_MvtDet(TypeRW));
                };
            }
        }

        // Classe pour la gestion de la table mvtdet : quantités et prix d'une taille
        private class Ref_MvtDet : TRefTable
        {
            public Ref_MvtDet(TypeRW TypeRW)
                : base("mvtdet")
            {
                this.TypeRW = TypeRW;
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    e.Parent.SetLecture("qt_cde", 0);
                    e.Parent.SetLecture("qt_mvt", 0);
                    e.Parent.SetLecture("qt_mvtcde", 0);
                    e.Parent.SetLecture("qt_a", 0);
                    e.Parent.SetLecture("manuel", (int)SaisiePrix.Auto);
                    e.Parent.SetLecture("tarification", 0);
                };
            }
        }
        #endregion Ref_MvtLig
    }
}
