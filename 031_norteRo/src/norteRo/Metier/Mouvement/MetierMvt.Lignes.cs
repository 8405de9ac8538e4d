using System;
using System.Collections.Generic;
using RepGestionBase.Replication;
using RepMetier;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Partie de MetierMvt qui porte les lignes échangées par les imports de transferts : codes lus
    /// et leurs quantités, lignes de transfert par modèle et taille, erreurs.
    /// </summary>
    public partial class MetierMvt
    {
        /// <summary>Un code barres lu et la quantité lue pour lui.</summary>
        public class CodeQte
        {
            public string Code;
            public int Qte;

            public CodeQte(string Code, int Qte)
            {
                this.Code = Code;
                this.Qte = Qte;
            }
        }

        /// <summary>
        /// Une quantité à transférer pour un modèle (critmod) et une taille, d'un magasin émetteur à un
        /// magasin récepteur : QteD demandée, QteM déjà mise à jour.
        /// </summary>
        public class InfoTra
        {
            public long No_Critmod;
            public long No_MagasinE;
            public long No_MagasinR;
            public int Ordre;
            public int QteD;
            public int QteM;
            public long No_TraCode;
            public long No_LibTaille;
            public long No_MvtLig;
            public long No_Magasin;
            public decimal Coef_Pa;
            public long No_Collection;
            public DateTime? DateValeur;
            public long? No_MvtMagasin;

            public InfoTra(long No_Critmod, long No_MagasinE, long No_MagasinR, int Ordre, int QteD, int QteM, long No_TraCode, long No_LibTaille,
                long No_MvtLig, long No_Magasin, decimal Coef_Pa, long No_Collection, DateTime? DateValeur, long? No_MvtMagasin)
            {
                this.No_Critmod = No_Critmod;
                this.No_MagasinE = No_MagasinE;
                this.No_MagasinR = No_MagasinR;
                this.Ordre = Ordre;
                this.QteD = QteD;
                this.QteM = QteM;
                this.No_TraCode = No_TraCode;
                this.No_LibTaille = No_LibTaille;
                this.No_MvtLig = No_MvtLig;
                this.No_Magasin = No_Magasin;
                this.Coef_Pa = Coef_Pa;
                this.No_Collection = No_Collection;
                this.DateValeur = DateValeur;
                this.No_MvtMagasin = No_MvtMagasin;
            }

            /// <summary>
            /// Le mouvement lié (no_mvtmagasin lu avec la ligne), en MagicField sans Tag : magasin et type sont
            /// relus de la base à l'écriture du lien ; vide sans mouvement.
            /// </summary>
            public List<MagicField> No_MvtMagasinsLien
            {
                get
                {
                    List<MagicField> Retour = new List<MagicField>();
                    if (No_MvtMagasin != null) Retour.Add(new MagicField("no_mvtmagasin", No_MvtMagasin.Value));
                    return Retour;
                }
            }

            /// <summary>La quantité qui reste à passer : demandée moins déjà mise à jour.</summary>
            public int Qte()
            {
                return QteD - QteM;
            }
        }

        /// <summary>
        /// Une ligne de transfert : un modèle (critmod) d'un magasin émetteur vers un récepteur, à une
        /// date et dans une collection, avec ses quantités par taille (Tailles, par clé de taille).
        /// </summary>
        public class LigneTra
        {
            public string No_CritMod = "";
            public string No_MagasinE = "";
            public string No_MagasinR = "";
            public string No_Collection = "";
            public DateTime DateTra = DateTime.Today;
            public decimal Coef_Pa = 1;
            public TypeUniversalMvt TypeUniversalMvt = TypeUniversalMvt.Aucun;
            public long No_MvtMagasin;
            /// <summary>Politiques de prix du bon (-1 : la ligne n'en impose pas, le bon garde les siennes).</summary>
            public int PolitiquePrixBoutique = -1;
            public int PolitiquePrixCession = -1;
            public bool Pm;
            public string TagTra;
            /// <summary>Ligne liée (le mouvement de l'autre sens) : ses entêtes reçoivent les numéros de celle-ci.</summary>
            public LigneTra LienLigneTra;
            /// <summary>Entêtes mvtmagasin créées pour la ligne (MagicField de no_mvtmagasin).</summary>
            public List<MagicField> No_MvtMagasinsLien = new List<MagicField>();
            public Dictionary<string, CTailles> Tailles = new Dictionary<string, CTailles>();

            /// <summary>Quantité et prix d'une taille de la ligne (ordre de la taille dans sa grille).</summary>
            public class CTailles
            {
                public readonly int Ordre;
                public long No_LibTaille;
                public long No_MvtDet;
                public int Qte;
                public decimal Pa_hcE;
                public decimal PaE;
                public decimal PvE;
                public decimal PvHt;
                public decimal PaR;
                public decimal PvR;
                public int Manuel;
                public int Tarification;

                public CTailles(int Ordre)
                {
                    this.Ordre = Ordre;
                }
            }
        }

        /// <summary>Une quantité demandée qu'aucun bon n'a pu prendre : modèle, taille, magasins et quantité.</summary>
        public class RefErreur
        {
            public long No_Critmod;
            public long No_LibTaille;
            public long No_MagasinE;
            public long No_MagasinR;
            public int Qte;
        }

        /// <summary>Les deux entêtes mvtmagasin d'un même couple de magasins : l'émission et la réception.</summary>
        public class InfomagasinLien
        {
            public TClassTable MvtMagasinE;
            public TClassTable MvtMagasinR;
        }
        /// <summary>
        /// Ce qu'un mouvement sait d'un magasin qu'il touche : sa monnaie, son dépôt (magasin.code_depot),
        /// s'il figure dans le document (ActifPlan) et sa politique de prix de cession en vente locale.
        /// </summary>
        public class InfoMagasin
        {
            public long No_Magasin;
            public string Nom = "";
            public long No_Monnaies;
            public long? No_Depot;
            public bool ActifPlan;
            public bool OptionsPolitiquePrixCessionVteLocal;
            public PolitiquePrixCession OptionsPolitiquePrixCessionVteMagasin = PolitiquePrixCession.Aucune;

            /// <summary>Vrai si No_MagasinLien est le dépôt de ce magasin et tient la même monnaie que lui.</summary>
            public bool IsDepot(object No_MagasinLien, long No_MonnaiesLien)
            {
                return No_MagasinLien != null && No_Depot != null && No_Depot.Value == Convert.ToInt64(No_MagasinLien) && No_Monnaies == No_MonnaiesLien;
            }
        }
        /// <summary>Une entête mvtmagasin mise à jour : sa collection, son code et son numéro (pour le journal).</summary>
        public class EnteteInfo
        {
            public long No_Collection;
            public long Code_Ent;
            public long No_MvtMagasin;

            public EnteteInfo(long No_Collection, long Code_Ent, long No_MvtMagasin)
            {
                this.No_Collection = No_Collection;
                this.Code_Ent = Code_Ent;
                this.No_MvtMagasin = No_MvtMagasin;
            }
        }

        /// <summary>Une taille demandée par un magasin dans un transfert : quantité commandée et quantité livrée.</summary>
        public class TransfertInfo
        {
            public long No_CritMod;
            public long No_LibTaille;
            public int Ordre;
            public long No_MagasinDemande;
            public int Qt_Cde;
            public int Qt_Liv;
        }

        /// <summary>
        /// Une taille d'une commande fournisseur (detcde) encore ouverte : quantité restant à recevoir (QteCde),
        /// prix, magasin et ligne de commande ; qteLiv est la part que le transfert lui livre.
        /// </summary>
        public class CdeArt
        {
            public long no_entcde;
            public long no_ligcde;
            public long No_DetCde;
            public long no_critmod;
            public long No_LibTaille;
            public int Order;
            public long No_Magasin;
            public int QteCde;
            public int qteLiv;
            public decimal PA_HC;
            public decimal PA;
            public decimal PV;
            public bool PM;
            public long no_groupe_taxe;
        }
    }
}
