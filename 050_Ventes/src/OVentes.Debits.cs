using GestionBase.ClassWrite;
using LienSGBDM;
using DesignProgress;
using RepCommon;
using static norteRo.QueVeuxTu;

namespace Ventes
{
    /// <summary>Ouverture et reprise des débits (appelées par InitNewDebit et _Demande).</summary>
    public partial class OVentes
    {
        /// <summary>
        /// Ouvre un débit vide de la journée et le montre ; un débit VTI est suivi par le poste
        /// (GestionVte.CMain) tant qu'il est en cours.
        /// </summary>
        private void AddDebitVente(TypDebit Type)
        {
            _DebitEncours = new TLigVte(new TLigVte.TInfoEntete(InfoVente.Date_Vte, InfoVente.No_Magasin, InfoVente.Caisse, InfoVente.Code_Magasin, SGBDM.Replicateur.CurrentUser.No_Profil),
                new TLigVte.TOptionMaj(InfoVente.OptionsVente.MajAuto, InfoVente.OptionsVente.Negatif, Parametre.CurrentUser.Params.Comportement.RbRemise,
                    Parametre.CurrentUser.Params.Comportement.DateDActivation, Parametre.CurrentUser.Params.Comportement.TailleDecimal));
            _DebitEncours.No_EntVte = InfoVente.No_EntVte;
            _DebitEncours.CompteurAZero();
            _DebitEncours.CarteActive = true;
            if (Type == TypDebit.VTI)
                GestionVte.CMain.PCVente.LigVtes.Ajouter(_DebitEncours);
            _Promo.SetDebit(_DebitEncours);
            Lieur(_DebitEncours);
            _FenetreVente.ListDetvte.ClassWrites = _DebitEncours.DetVtes;
            _FenetreVente.ListReglement.ClassWrites = _DebitEncours.ModRegs;
            _FenetreVente.ListDetvte.GeneListeNonThread();
            _FenetreVente.ListReglement.GeneListeNonThread();
        }

        /// <summary>
        /// Le caissier qui commence la vente : lu comme le vendeur choisi (ChangeVendeur), il devient le vendeur des
        /// lignes (InfoVente.Vendeur) et le caissier du débit en cours (ligvte.no_vendeur).
        /// </summary>
        private void ChangeCaissier(string No_Caissier)
        {
            Traitment Lecture = new Traitment();
            Lecture.TraitmentProc += Traitment_TraitmentProc_ChangeVendeur;
            Lecture.TraitmentComplete += (Traitment Source, System.Exception Error, ref bool ExceptionHandled) =>
            {
                Traitment_TraitmentCompleteChangeVendeur(Source, Error, ref ExceptionHandled);
                if (Error == null && _DebitEncours != null)
                    _DebitEncours.SetVendeur((LVendeur)InfoVente.Vendeur.Clone());
            };
            Lecture.ContextData = No_Caissier;
            Lecture.BeginExecute(_FenetreVente.GetForm());
        }

        /// <summary>Poste distant : rapatrie le débit en cours N_Debit de la caisse tenu par le poste central.</summary>
        private void RetreiveVTI(int Caisse, long N_Debit)
        {
            TLigVte LigVte = ClassRemote.AClassDBLM.Remoting?.RetreiveVTI(Caisse, N_Debit);
            if (LigVte != null)
                GestionVte.CMain.PCVente.LigVtes.Ajouter(LigVte);
        }

        /// <summary>Reprend le débit en cours demandé ; introuvable (débit d'un poste distant non rapatrié), un débit neuf est ouvert.</summary>
        private void ControlRunOver(TLigVte LigVte, long Demande)
        {
            if (LigVte == null)
            {
                InitNewDebit("");
                return;
            }
            _DebitEncours = LigVte;
            _Promo.SetDebit(LigVte);
            Lieur(LigVte);
            _RepriseDebit(LigVte);
            AfficheDebit(LigVte);
        }
    
        /// <summary>
        /// Ajoute au débit la ligne de l'article (critère, taille, code) : lecture de sa tarification
        /// et de son critère puis ligne posée (AjoutArticle).
        /// </summary>
        private void _AjouterInfoAprèsAjout(string No_Critmod, string No_LibTaille, string Code, TAction action, int qte, decimal pv, decimal pvs_a, decimal pvs_p, object pTag)
        {
            AjoutArticle Ajout = new AjoutArticle { action = action, qte = qte, pv = pv, pvs_a = pvs_a, pvs_p = pvs_p, pTag = pTag, oVentes = this };
            Traitment Process = new Traitment();
            Process.TraitmentProc += Ajout.ChargeArticle;
            Process.TraitmentComplete += Ajout.ArticleCharge;
            Process.BeginExecute(_FenetreVente.GetForm(), No_Critmod, No_LibTaille, Code, action);
        }

        /// <summary>
        /// Ajoute le règlement No_Reglement (montant, pourcentage) s'il est permis (ChargementReglement) ;
        /// appelé directement ou après l'autorisation d'un responsable.
        /// </summary>
        private void _AddReglement(params object[] Parametre)
        {
            ChargementReglement Chargement = new ChargementReglement
            {
                No_Reglement = (string)Parametre[0],
                Montant = Parametre.Length > 1 ? (decimal)Parametre[1] : 0m,
                Pourcentage = Parametre.Length > 2 ? (decimal)Parametre[2] : 0m,
                oVentes = this
            };
            Traitment Process = new Traitment();
            Process.TraitmentProc += Chargement.ChargeReglement;
            Process.TraitmentComplete += Chargement.ReglementCharge;
            Process.BeginExecute(_FenetreVente.GetForm());
        }
    
        /// <summary>Fin de la mise en attente d'un panier vendeur : la saisie, verrouillée pendant l'enregistrement, est rendue.</summary>
        private void CloseTheDroit()
        {
            _VerrouSaisie(false);
        }

        /// <summary>Le débit mis en attente quitte l'écran : il n'est plus suivi, l'afficheur et les listes sont vidés.</summary>
        private void FormerVente()
        {
            if (_DebitEncours != null)
                GestionVte.CMain.PCVente.LigVtes.Retirer(_DebitEncours);
            _DebitEncours = null;
            if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
            _FenetreVente.ListDetvte.ClassWrites = null;
            _FenetreVente.ListReglement.ClassWrites = null;
            _FenetreVente.ListDetvte.GeneListeNonThread();
            _FenetreVente.ListReglement.GeneListeNonThread();
        }
    }
}
