using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepMetier;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Partie de MetierMvt qui saisit les quantités et les prix d'un transfert par modèle (critmod) et taille, et qui
    /// met à jour les commandes internes et les réceptions de transfert par les quantités lues.
    /// </summary>
    public partial class MetierMvt
    {
        /// <summary>Une taille de la grille du modèle en cours.</summary>
        public class MvtTaille
        {
            public readonly long No_LibTaille;
            public readonly string libTaille;
            public readonly int Ordre;

            public MvtTaille(long No_LibTaille, string libTaille, int Ordre)
            {
                this.No_LibTaille = No_LibTaille;
                this.libTaille = libTaille;
                this.Ordre = Ordre;
            }
        }

        /// <summary>
        /// Les quantités d'un critmod dans un transfert : chaque taille a son détail sur l'entête d'émission et, pour un
        /// transfert, le même sur l'entête de réception.
        /// </summary>
        public class MvtTransfert
        {
            /// <summary>La quantité saisie : la demande (mvtdet.qt_cde).</summary>
            public enum TypeLigneAffiche
            {
                Demande
            }

            private readonly MetierMvt _Metier;
            private readonly TClassTable _Critmod;
            private readonly TClassTable _Emission;
            private readonly TClassTable _Reception;

            internal MvtTransfert(MetierMvt Metier, TClassTable Critmod, TClassTable Emission, TClassTable Reception)
            {
                _Metier = Metier;
                _Critmod = Critmod;
                _Emission = Emission;
                _Reception = Reception;
            }

            /// <summary>La quantité demandée de la taille (ordre dans la grille), sur l'émission et la réception.</summary>
            public void SetQuantite(ContexteMetier ContexteMetier, int Ordre, int Qte)
            {
                MagicNumber MvtMagasinId, MvtMagasinDependantId;
                SetQuantite(ContexteMetier, Ordre, Qte, false, out MvtMagasinId, out MvtMagasinDependantId);
            }

            /// <summary>
            /// Idem ; SiAbsent : la quantité n'est posée que sur un détail créé (un détail existant garde la sienne).
            /// Rend les détails touchés : celui de l'émission et celui de la réception (null sans réception).
            /// </summary>
            public void SetQuantite(ContexteMetier ContexteMetier, int Ordre, int Qte, bool SiAbsent, out MagicNumber MvtMagasinId, out MagicNumber MvtMagasinDependantId)
            {
                MvtMagasinId = _Metier._Quantite(ContexteMetier, _Emission, _Critmod, Ordre, Qte, SiAbsent).MagicNumber;
                MvtMagasinDependantId = _Reception == null ? null : _Metier._Quantite(ContexteMetier, _Reception, _Critmod, Ordre, Qte, SiAbsent).MagicNumber;
            }
        }

        /// <summary>
        /// Les prix d'un critmod (et d'une taille, toutes sans taille) sur l'entête magasin (magasin, sens, magasin lié)
        /// d'un transfert : PVMagE, le prix de cession du magasin émetteur (paht d'une réception, pvht sinon), et
        /// PvBoutiqueHT, le prix de vente hors taxes (pvht) ; les fixer marque les détails saisis à la main.
        /// </summary>
        public class MvtPrixTra
        {
            private readonly List<TClassTable> _Details = new List<TClassTable>();
            private readonly bool _Reception;

            public MvtPrixTra(MetierMvt Metier, long No_MagasinRecepteur, object No_MagasinEmetteur, int Sens, TClassTable Critmod, MvtTaille Taille)
            {
                TClassTable Entete = Metier._Entete(No_MagasinRecepteur, Sens, No_MagasinEmetteur);
                if (Entete == null && No_MagasinEmetteur != null) Entete = Metier._Entete(Convert.ToInt64(No_MagasinEmetteur), Sens, No_MagasinRecepteur);
                if (Entete == null) return;
                _Reception = Metier.GetMvtMagasinsTypeEnt(Entete.MagicNumber) == TypeRealMvt.ReceptionStock;
                foreach (TClassTable MvtLig in Entete.GetTables("mvtlig"))
                    if (Equals(MvtLig["no_critmod"], Critmod["no_critmod"]))
                        foreach (TClassTable MvtDet in MvtLig.GetTables("mvtdet"))
                            if (Taille == null || Metier._Ordre(MvtDet) == Taille.Ordre) _Details.Add(MvtDet);
            }

            public decimal PVMagE
            {
                get { return _Prix(_Reception ? "paht" : "pvht"); }
                set { _Fixer(_Reception ? "paht" : "pvht", value, SaisiePrix.FixePc); }
            }

            public decimal PvBoutiqueHT
            {
                get { return _Prix("pvht"); }
                set { _Fixer("pvht", value, SaisiePrix.FixePv); }
            }

            private decimal _Prix(string Colonne)
            {
                return _Details.Count == 0 || _Details[0][Colonne] == null ? 0M : Convert.ToDecimal(_Details[0][Colonne]);
            }

            private void _Fixer(string Colonne, decimal Prix, SaisiePrix Manuel)
            {
                foreach (TClassTable MvtDet in _Details)
                {
                    MvtDet[Colonne] = Prix;
                    MvtDet["manuel"] = Convert.ToInt32(MvtDet["manuel"]) | (int)Manuel;
                }
            }
        }

        /// <summary>L'entête magasin (magasin, sens, magasin lié) du document, null si aucune.</summary>
        private TClassTable _Entete(long No_Magasin, int Sens, object No_MagasinLien)
        {
            MagicNumber Magic;
            return _DicMvtMagasin.TryGetValue(_CleMag(No_Magasin, Sens, No_MagasinLien), out Magic) ? _MvtEnt.GetTables("mvtmagasin")[Magic] : null;
        }

        /// <summary>
        /// Le transfert d'un critmod du modèle en cours d'Emetteur vers Recepteur (ses entêtes sont créées au besoin),
        /// null si le critmod n'est pas dans le modèle en cours.
        /// </summary>
        public MvtTransfert GetTransfert(long No_MagasinEmetteur, long No_MagasinRecepteur, long No_Critmod, MvtTransfert.TypeLigneAffiche TypeLigneAffiche)
        {
            TClassTable Critmod = _Critmod(No_Critmod);
            if (Critmod == null) return null;
            MagicNumber Emission, Reception;
            AddEnteteTransfert(No_MagasinEmetteur, No_MagasinRecepteur, out Emission, out Reception);
            TClassTables MvtMagasins = _MvtEnt.GetTables("mvtmagasin");
            return new MvtTransfert(this, Critmod, MvtMagasins[Emission], Reception == null ? null : MvtMagasins[Reception]);
        }

        /// <summary>L'ordre dans la grille de la taille d'un détail (relu de son article pour un détail lu).</summary>
        private int _Ordre(TClassTable MvtDet)
        {
            if (MvtDet["ordre"] == null && MvtDet["no_article"] != null && ContexteMetier != null)
                _Lire(ContexteMetier, "SELECT lt.ordre FROM article AS a JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) WHERE a.no_article = @p0",
                    R => MvtDet.SetLecture("ordre", R.GetInt32(0)), MvtDet["no_article"]);
            return MvtDet["ordre"] == null ? -1 : Convert.ToInt32(MvtDet["ordre"]);
        }

        /// <summary>
        /// Pose la quantité demandée sur le détail de la taille dans la ligne du critmod de l'entête ; ligne et détail
        /// sont créés au besoin, un détail créé prend ses prix (SetPrix).
        /// </summary>
        private TClassTable _Quantite(ContexteMetier Contexte, TClassTable MvtMagasin, TClassTable Critmod, int Ordre, int Qte, bool SiAbsent)
        {
            ContexteMetier = Contexte;
            TClassTable MvtLig = null;
            foreach (TClassTable Ligne in MvtMagasin.GetTables("mvtlig"))
                if (Equals(Ligne["no_critmod"], Critmod["no_critmod"])) MvtLig = Ligne;
            if (MvtLig == null)
            {
                MvtLig = MvtMagasin.GetTables("mvtlig").AddNewClassTable();
                MvtLig["no_critmod"] = Critmod["no_critmod"];
            }
            _DicMvtLig[string.Format("{0}-{1}", MvtMagasin.MagicNumber.Magic, Critmod["no_critmod"])] = MvtLig;
            TClassTable MvtDet = null;
            foreach (TClassTable Detail in MvtLig.GetTables("mvtdet"))
                if (_Ordre(Detail) == Ordre) MvtDet = Detail;
            if (MvtDet != null)
            {
                if (!SiAbsent) MvtDet["qt_cde"] = Qte;
                return MvtDet;
            }
            MvtDet = MvtLig.GetTables("mvtdet").AddNewClassTable();
            MvtDet.SetLecture("ordre", Ordre);
            MvtDet["t_sens"] = MvtMagasin["sens"];
            MvtDet["manuel"] = (_PcManuel ? (int)SaisiePrix.FixePc : 0) | (_PvManuel ? (int)SaisiePrix.FixePv : 0);
            MvtDet["tarification"] = _MvtEnt["tarification"];
            MvtDet["qt_cde"] = Qte;
            SetPrix(MvtDet, Critmod.MagicNumber);
            return MvtDet;
        }

        /// <summary>
        /// Met à jour par les lignes lues (DicLignes, par critmod, émetteur et récepteur) les commandes internes (Cde) ou
        /// les réceptions de transfert Bons : chaque quantité lue est répartie sur les détails des bons de même critmod
        /// et taille (CalculMiseAJour) ; la part servie d'une commande devient un transfert créé (CreateTransfert), celle
        /// d'une réception s'ajoute à son mouvement (AjoutTailleTranfert), validé à la clôture. Ce qui ne trouve aucun bon va dans
        /// DicModeleErreur. Les bons reçoivent les quantités passées sur commande (qt_mvtcde) et annulées (qt_a).
        /// </summary>
        private static void ImportationTransfertAJourX(ContexteMetier ContexteMetier, Dictionary<string, LigneTra> DicLignes, Dictionary<string, MetierMvt> DicMetierMvt, string Libelle, decimal Coef_Pa, List<long> Bons, bool Reliquat, bool Preparation, DateTime? DateValidite, Instructions ListInsPlus, LogWriter LogWriter, bool Cde, Dictionary<string, RefErreur> DicModeleErreur)
        {
            Dictionary<string, Dictionary<long, LigneTra>> DicCde = new Dictionary<string, Dictionary<long, LigneTra>>();
            Dictionary<long, HashSet<long>> DicEnteteParMag = new Dictionary<long, HashSet<long>>();
            LectureBonMaj(ContexteMetier, DicCde, DicEnteteParMag, DateValidite, Bons);
            Dictionary<long, long> MagasinDuBon = new Dictionary<long, long>();
            foreach (KeyValuePair<long, HashSet<long>> Elt in DicEnteteParMag)
                foreach (long No_MvtMagasin in Elt.Value) MagasinDuBon[No_MvtMagasin] = Elt.Key;
            bool ModificationEmetteur = ContexteMetier.UserParam != null && ContexteMetier.UserParam.Get("ParamsOptionsModificationEmetteur", false);

            Dictionary<string, Instructions> DicIns = new Dictionary<string, Instructions>();
            Dictionary<string, LigneTra> DicNouvelles = new Dictionary<string, LigneTra>();
            Dictionary<string, HashSet<long>> DicLien = new Dictionary<string, HashSet<long>>();
            foreach (LigneTra Demande in DicLignes.Values)
            {
                string Cle = string.Format("{0}-{1}-{2}", Demande.No_CritMod, Demande.No_MagasinE, Demande.No_MagasinR);
                Dictionary<long, LigneTra> BonsLigne;
                DicCde.TryGetValue(Cle, out BonsLigne);
                Dictionary<int, int> NbParTaille = BonsLigne == null ? new Dictionary<int, int>() : CleTaille(BonsLigne);
                foreach (LigneTra.CTailles Taille in Demande.Tailles.Values)
                {
                    int Fin;
                    if (!NbParTaille.TryGetValue(Taille.Ordre, out Fin))
                    {
                        _AjoutErreur(DicModeleErreur, Demande, Taille);
                        continue;
                    }
                    int QteTotal = Taille.Qte;
                    foreach (KeyValuePair<long, LigneTra> Bon in BonsLigne)
                    {
                        LigneTra.CTailles TailleCde;
                        if (!Bon.Value.Tailles.TryGetValue(Taille.Ordre.ToString(), out TailleCde)) continue;
                        Fin--;
                        int Mvt = 0, MvtCde = 0, A = 0;
                        CalculMiseAJour(Reliquat, TailleCde, Fin, ref QteTotal, ref Mvt, ref MvtCde, ref A);
                        string Magasin = MagasinDuBon[Bon.Key].ToString();
                        if (MvtCde != 0 || A != 0)
                            AddIns(DicIns, Magasin, new InstMaj("mvtdet", TailleCde.No_MvtDet, false, new Field("qt_mvtcde", MvtCde), new Field("qt_a", A)));
                        if (Mvt == 0) continue;
                        if (!Cde)
                        {
                            AjoutTailleTranfert(ContexteMetier, Bon.Key.ToString(), Bon.Value, DicMetierMvt, Taille.Ordre, Mvt, DicIns, ModificationEmetteur);
                            continue;
                        }
                        // La part servie de la commande part en transfert, aux prix de la commande.
                        string CleNouvelle = CalculCleUniciteCritere(Bon.Value);
                        LigneTra Nouvelle;
                        if (!DicNouvelles.TryGetValue(CleNouvelle, out Nouvelle))
                        {
                            Nouvelle = new LigneTra
                            {
                                No_CritMod = Bon.Value.No_CritMod, No_MagasinE = Bon.Value.No_MagasinE, No_MagasinR = Bon.Value.No_MagasinR,
                                No_Collection = Bon.Value.No_Collection, DateTra = Bon.Value.DateTra, Coef_Pa = Bon.Value.Coef_Pa,
                                TypeUniversalMvt = Bon.Value.TypeUniversalMvt, PolitiquePrixBoutique = Bon.Value.PolitiquePrixBoutique,
                                PolitiquePrixCession = Bon.Value.PolitiquePrixCession, Pm = Bon.Value.Pm, TagTra = Bon.Value.TagTra
                            };
                            DicNouvelles.Add(CleNouvelle, Nouvelle);
                        }
                        LigneTra.CTailles Servie;
                        if (!Nouvelle.Tailles.TryGetValue(Taille.Ordre.ToString(), out Servie))
                        {
                            Servie = new LigneTra.CTailles(Taille.Ordre) { No_LibTaille = TailleCde.No_LibTaille, Manuel = TailleCde.Manuel, Tarification = TailleCde.Tarification, PvHt = TailleCde.PvHt };
                            Nouvelle.Tailles.Add(Taille.Ordre.ToString(), Servie);
                        }
                        Servie.Qte += Mvt;
                        if (!DicLien.ContainsKey(Cle)) DicLien.Add(Cle, new HashSet<long>());
                        DicLien[Cle].Add(Bon.Key);
                    }
                }
            }
            if (DicNouvelles.Count > 0)
            {
                CreateTransfert(ContexteMetier, DicNouvelles, LogWriter, DicLien, Coef_Pa, Libelle, Preparation, DicIns, DicMetierMvt);
                // Un contrôle refusé a tout annulé (journal écrit) : les bons ne sont pas touchés.
                if (DicMetierMvt.Count == 0) return;
            }
            // Les mises à jour des bons et des mouvements, par magasin (« émetteur-récepteur » pour les liens).
            foreach (KeyValuePair<string, Instructions> Elt in DicIns)
                ContexteMetier.SendToReplicateur(Elt.Value, RepCommon.Constantes.RepPriorities.Echange, RepCommon.Constantes.JobTypes.Standard, Elt.Key.Split('-'));
            if (ListInsPlus != null && ListInsPlus.Count > 0) ContexteMetier.SendToReplicateur(ListInsPlus);
            foreach (MetierMvt Mvt in DicMetierMvt.Values)
            {
                // Une réception mise à jour est validée à la clôture (ses quantités reçues entrent en stock).
                MetierMvt Recu = Mvt;
                if (!Cde) Recu.InterContexteTransaction.EvCloture += (sender, e) => Recu.SetValideMvt(ContexteMetier, false);
                Mvt.Commit();
            }
        }

        /// <summary>Une quantité lue qu'aucun bon ne prend (par critmod, taille et magasins).</summary>
        private static void _AjoutErreur(Dictionary<string, RefErreur> DicModeleErreur, LigneTra Ligne, LigneTra.CTailles Taille)
        {
            string Cle = string.Format("{0}-{1}-{2}-{3}", Ligne.No_CritMod, Taille.No_LibTaille, Ligne.No_MagasinE, Ligne.No_MagasinR);
            RefErreur Erreur;
            if (!DicModeleErreur.TryGetValue(Cle, out Erreur))
            {
                Erreur = new RefErreur { No_Critmod = Convert.ToInt64(Ligne.No_CritMod), No_LibTaille = Taille.No_LibTaille, No_MagasinE = Convert.ToInt64(Ligne.No_MagasinE), No_MagasinR = Convert.ToInt64(Ligne.No_MagasinR) };
                DicModeleErreur.Add(Cle, Erreur);
            }
            Erreur.Qte += Taille.Qte;
        }
    }
}
