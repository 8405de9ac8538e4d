using System.Drawing;

namespace ImpressionDirect
{
    /// <summary>
    /// Réglages d'impression directe du poste (une seule option commune : paramétrage par poste).
    /// </summary>
    public partial class ParamIDirect
    {
        public static Options OptionIDirect = new Options();

        /// <summary>
        /// Nombre de caractères par ligne selon la police.
        /// </summary>
        public class Largeur
        {
            public int PoliceA;
            public int PoliceB;

            public Largeur() { }

            public Largeur(int PoliceA, int PoliceB)
            {
                this.PoliceA = PoliceA;
                this.PoliceB = PoliceB;
            }
        }

        /// <summary>
        /// Caractéristiques de l'imprimante : largeurs par station, hauteurs de ligne en unités de
        /// l'imprimante (1/180 pouce), lignes à avancer avant la coupe.
        /// </summary>
        public class InformationsEpson
        {
            public Largeur LargeurTicket = new Largeur(42, 56);
            public Largeur LargeurBande = new Largeur(30, 42);
            public Largeur LargeurFacturette = new Largeur(60, 80);
            public int HauteurLigneNormal = 30;
            public int HauteurLigneLogo = 24;
            public int SautFin = 5;
            public bool SupportCodeBarre = true;
        }

        public partial class Options
        {
            public InformationsEpson InformationEpson = new InformationsEpson();

            /// <summary>Imprime l'entête du ticket suivant dans l'avance papier de celui-ci.</summary>
            public bool Economique;
            public TypeRegroupementTicket TypeRegroupement = TypeRegroupementTicket.Aucun;
            public bool EditeLogo = true;
            public bool EditeClient = true;
            public bool EditeTVA = true;
            public bool EditeTCaissier = true;
            public bool EditePourcentageRemise = true;
            public bool InfoArticle;
            public bool EditeTicketCP_Carte = true;
            // Entête du ticket (T) et de la facturette (F).
            public bool EditeTNomMag = true, EditeTAdresseMag = true, EditeTTelFaxMag = true, EditeTMailMag = true, EditeTWebMag = true, EditeTPaysMag = true;
            public bool EditeFNomMag = true, EditeFAdresseMag = true, EditeFTelFaxMag = true, EditeFMailMag = true, EditeFWebMag = true, EditeFPaysMag = true;
            public string MessageDeFinDeTicket = "";
            public string MessageDeFinDeTicketCP_Carte = "";
            public string TitreCP_Carte = "CARTE PREPAYEE";
            /// <summary>Lignes blanches en tête de facturette.</summary>
            public int NbLigneDebut;
            /// <summary>Afficheur client branché derrière l'imprimante (ESC = n).</summary>
            public bool AvecPRN;
            /// <summary>
            /// Messages qui défilent sur l'afficheur client hors vente ([DATE], [HEURE] remplacés),
            /// temps de chaque pas (ms) et sens du défilement.
            /// </summary>
            public string[] MessagesAfficheur = new string[0];
            public int DefilementAfficheur = 3000;
            public Parametrage.Controls.Afficheur.TypeGestionLigne GestionLigneAfficheur;

            /// <summary>Bon sur la station chèque imprimé en travers.</summary>
            public bool ChVertical;
            // Positions des champs du bon sur la station chèque (mode page) ; (0,0) : non imprimé.
            public Point BCCodeBarreCheque, BCCodeCheque, BCClient, BCCodeClient, BCCodeBarreClient;
            public Point BCDateCreation, BCDateValidite, BCMontantA, BCMontantB, BCMagasin, BCVille1, BCVille2;

            // Positions des champs du chèque (mode page de la station chèque).
            public Point ChMontant = new Point(1000, 30), ChLettres1 = new Point(120, 70), ChLettres2 = new Point(20, 100);
            public Point ChOrdre = new Point(60, 130), ChVille = new Point(800, 160), ChDate = new Point(1000, 160);

            // Etiquettes Eltron : impression des cartes, décalages en points, attente (ms).
            public bool EltronCarte;
            public int EltronDelayCarte = 1000;
            public int EltronXCarte, EltronYCarte, EltronXCli, EltronYCli;
        }
    }
}
