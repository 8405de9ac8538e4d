using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using IMailer;
using NetworkLayer.Comm;
using RepClient.RepMessaging;
using RepGestionSQL;

namespace RepDaemon
{
    /// <summary>
    /// « CTRLCOPY PJ … » : les rapatriements de pièces jointes demandés par chaque profil. Les blocs d'une pièce
    /// jointe (piece_jointe_data) sont lus dans la base du service ; son avancement est le nombre de blocs présents
    /// sur son total (piece_jointe.total_block).
    /// </summary>
    public partial class RepDaemon
    {
        private readonly Dictionary<string, List<PJProfil>> _CopiesPJ = new Dictionary<string, List<PJProfil>>();
        private static readonly XmlSerializer _PJProgressionXml = new XmlSerializer(typeof(PJProgression));

        /// <summary>
        /// « PJ COPY profil n° » lance (ou reprend) le rapatriement, « PJ PAUSE profil n° » le suspend,
        /// « PJ STATUS profil » rend l'avancement de ceux du profil (XML de PJProgression), « PJ CLEAR profil »
        /// oublie ceux qui sont terminés.
        /// </summary>
        private VNWPacket[] CopiePJ(string Data)
        {
            string[] A = Data.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string Verbe = A.Length < 3 || A[0].ToUpper() != "PJ" ? "" : A[1].ToUpper();
            if ((Verbe == "COPY" || Verbe == "PAUSE") && A.Length < 4 || Verbe == "")
                return Reponse(RepProtocol.SyntaxError, "Syntaxe : CTRLCOPY PJ COPY|PAUSE profil n° ou PJ STATUS|CLEAR profil");
            List<PJProfil> Copies;
            lock (_CopiesPJ)
            {
                if (!_CopiesPJ.TryGetValue(A[2], out Copies)) _CopiesPJ[A[2]] = Copies = new List<PJProfil>();
                PJProfil Copie = A.Length < 4 ? null : Copies.Find(c => c.PieceJointe.No_PieceJointe == A[3]);
                switch (Verbe)
                {
                    case "COPY":
                        if (Copie == null) Copies.Add(Copie = new PJProfil { PieceJointe = new PJAvancement { No_PieceJointe = A[3] } });
                        Copie.Pause = false;
                        break;
                    case "PAUSE":
                        if (Copie != null) Copie.Pause = true;
                        break;
                    case "STATUS":
                    case "CLEAR":
                        break;
                    default:
                        return Reponse(RepProtocol.SyntaxError, "Commande inconnue : CTRLCOPY " + Data);
                }
                Copies = new List<PJProfil>(Copies);
            }
            foreach (PJProfil Copie in Copies) Avancement(Copie.PieceJointe);
            if (Verbe == "CLEAR")
                lock (_CopiesPJ) _CopiesPJ[A[2]].RemoveAll(c => c.PieceJointe.Erreur == "" && c.PieceJointe.NbBlockDone == c.PieceJointe.NbBlockTotal);
            if (Verbe != "STATUS") return Reponse(RepProtocol.OK, "");
            using (StringWriter W = new StringWriter())
            {
                _PJProgressionXml.Serialize(W, new PJProgression { Progressions = Copies.ToArray() });
                return Reponse(RepProtocol.OK, W.ToString());
            }
        }

        /// <summary>
        /// Les blocs présents et le total de la pièce jointe, lus dans la base ; une pièce jointe inconnue est en erreur.
        /// </summary>
        private void Avancement(PJAvancement PJ)
        {
            long N;
            PJ.Erreur = LoadResources.LoadPack.StringFormat("Pièce jointe {0} inconnue", PJ.No_PieceJointe);
            SQLDirectReader.Lire(Daemon.SqlPool, null, "SELECT p.total_block, (SELECT count(*) FROM piece_jointe_data AS d WHERE d.no_piece_jointe = p.no_piece_jointe) FROM piece_jointe AS p WHERE p.no_piece_jointe = @p0",
                R =>
                {
                    PJ.NbBlockTotal = R.IsDBNull(0) ? 0 : R.GetInt32(0);
                    PJ.NbBlockDone = (int)R.GetInt64(1);
                    PJ.Erreur = "";
                }, long.TryParse(PJ.No_PieceJointe, out N) ? N : -1L);
        }
    }
}
