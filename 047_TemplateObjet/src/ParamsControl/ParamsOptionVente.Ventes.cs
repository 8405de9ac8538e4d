using TemplateObjet.ParamsControl.TypeParametre;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Options de l'écran de vente (OVentes) : caissier et vendeur automatiques, fin de transaction
    /// automatique, claviers tactiles, colonnes de l'aide article, arrondis, bons.
    /// </summary>
    public partial class ParamsOptionVente
    {
        /// <summary>Caissier imposé (No_Caissier) sans saisie du code caissier.</summary>
        public bool AutoCaissier { get { return Get(false); } }
        public string No_Caissier { get { return Get(""); } }
        /// <summary>Reprend le dernier vendeur dans la saisie du caissier.</summary>
        public bool AutoVendeur { get { return Get(false); } }
        /// <summary>Valide le débit (FT) dès que les règlements le soldent.</summary>
        public bool AutoFT { get { return Get(false); } }
        public bool ValiderLeCodeDebit { get { return Get(false); } }
        public bool ForceLaSaisieDUnClient { get { return Get(false); } }
        public bool RefuserLesArticleInexistant { get { return Get(false); } }
        /// <summary>Demande le code postal (localisation) du client au débit ; ForceSaisieLocalisation : saisie obligatoire.</summary>
        public bool Localisation { get { return Get(false); } }
        public bool ForceSaisieLocalisation { get { return Get(false); } }
        /// <summary>Mise à jour automatique du stock et vente en stock négatif permise.</summary>
        public bool MajAuto { get { return Get(true); } }
        public bool Negatif { get { return Get(true); } }
        /// <summary>Taux de change saisi à chaque règlement en devise.</summary>
        public bool TauxFlottant { get { return Get(false); } }
        /// <summary>Groupe de taxe appliqué aux ventes (obligatoire pour ouvrir l'écran de vente).</summary>
        public string TaxeVenteDefaut { get { return Get(""); } }
        /// <summary>Claviers tactiles (table clavierstactile) affichés en bas et à droite de l'écran, clavier visuel.</summary>
        public bool TactileBas { get { return Get(false); } }
        public string No_TactileBas { get { return Get(""); } }
        public bool TactileDroite { get { return Get(false); } }
        public string No_TactileDroite { get { return Get(""); } }
        public bool OpenClavier { get { return Get(false); } }
        /// <summary>Colonnes de l'aide article : stock de tous les magasins, commandes, date de commande, ventes, réservations.</summary>
        public bool ListeDesMagasin { get { return Get(false); } }
        public bool LigneCommande { get { return Get(false); } }
        public bool LigneDateCommande { get { return Get(false); } }
        public bool LigneVente { get { return Get(false); } }
        public bool LigneReservation { get { return Get(false); } }
        /// <summary>Arrondis de la remise du débit et du prix soldé (paramètres ParamsArrondiRemise / ParamsArrondiSolde).</summary>
        public Arrondi ArrondiRemise { get { return _Values.GetValue("ParamsArrondiRemise") as Arrondi ?? new Arrondi(); } }
        public Arrondi ArrondiSolde { get { return _Values.GetValue("ParamsArrondiSolde") as Arrondi ?? new Arrondi(); } }

        /// <summary>Remise en banque proposée à la fin de journée ; EnAveugle : saisie en aveugle (les montants attendus
        /// ne sont pas montrés), ErreurAveugle essais permis avant que l'écart soit accepté et journalisé.</summary>
        public bool GestionRemiseBanque { get { return Get(false); } }
        public bool EnAveugle { get { return Get(false); } }
        public int ErreurAveugle { get { return Get(3); } }

        /// <summary>Sorties de la fin de journée : ticket Z (avec la remise en banque, les bons, la remise espèces),
        /// brouillard de caisse (détail des règlements, clients, lignes classées en A4, vendeurs, documents
        /// comptables), feuille de journée, ouverture du tiroir.</summary>
        public bool SortieZ { get { return Get(true); } }
        public bool SortieBanque { get { return Get(false); } }
        public bool Bons { get { return Get(false); } }
        public bool RemiseEs { get { return Get(false); } }
        public bool SortieBouillard { get { return Get(false); } }
        public bool Detailcaisse { get { return Get(false); } }
        public bool ClientBrouillard { get { return Get(false); } }
        public bool ZA4 { get { return Get(false); } }
        public bool DetailVendeur { get { return Get(false); } }
        public bool DocComptable { get { return Get(false); } }
        public bool SortieFeuilleJournee { get { return Get(false); } }
        public bool OpenTiroirFin { get { return Get(false); } }

        /// <summary>Options d'impression du type de bon donné (paramètre « ParamsOptionsBon » + type).</summary>
        public OptionsBon SelectParamBon(System.Enum Type_Bon)
        {
            return _Values.GetValue("ParamsOptionsBon" + System.Convert.ToInt32(Type_Bon)) as OptionsBon ?? new OptionsBon();
        }

        /// <summary>Copie des options pour une journée de vente.</summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
