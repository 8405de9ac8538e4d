using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Port;

namespace ImpressionDirect
{
    /// <summary>
    /// Base des modules d'impression directe : commandes ESC/POS (imprimante ticket, bande caisse,
    /// facturette/chèque, afficheur client) envoyées sur le port reçu de TOptionPort.CreatePort.
    /// Les commandes sont des object[] d'octets ; Command les aplatit (tableaux imbriqués, chaînes
    /// converties dans la page de code de l'imprimante).
    /// </summary>
    public class CodePos : IPortEdition
    {
        const byte ESC = 0x1B, GS = 0x1D, US = 0x1F;

        public static readonly object[] InitPrint = { ESC, (byte)'@' };
        /// <summary>ESC t 19 : page PC858 (PC850 avec le symbole euro).</summary>
        public static readonly object[] CodePage = { ESC, (byte)'t', (byte)19 };
        public static readonly object[] SautLigne = { (byte)0x0A };
        public static readonly object[] Centrer = { ESC, (byte)'a', (byte)1 };
        public static readonly object[] Gauche = { ESC, (byte)'a', (byte)0 };

        // ESC ! n : bit 0 police B, bit 3 gras, bit 4 double hauteur, bit 5 double largeur.
        public static readonly object[] FontANormal = { ESC, (byte)'!', (byte)0x00 };
        public static readonly object[] FontAGras = { ESC, (byte)'!', (byte)0x08 };
        public static readonly object[] FontAGrasX2Y2 = { ESC, (byte)'!', (byte)0x38 };
        public static readonly object[] FontBNormal = { ESC, (byte)'!', (byte)0x01 };
        public static readonly object[] FontBGras = { ESC, (byte)'!', (byte)0x09 };
        public static readonly object[] FontBGrasX2 = { ESC, (byte)'!', (byte)0x29 };
        public static readonly object[] FontBGrasX2Y2 = { ESC, (byte)'!', (byte)0x39 };

        // ESC c 0 n : station d'impression (1 bande caisse, 2 ticket, 4 facturette/chèque) ;
        // ESC c 1 n : station visée par les réglages qui suivent.
        public static readonly object[] SelectBandeCaisse = { ESC, (byte)'c', (byte)'0', (byte)0x01 };
        public static readonly object[] SelectTicket = { ESC, (byte)'c', (byte)'0', (byte)0x02 };
        public static readonly object[] SelectFacturette = { ESC, (byte)'c', (byte)'0', (byte)0x04 };
        public static readonly object[] CommandFacturette = { ESC, (byte)'c', (byte)'1', (byte)0x04 };

        /// <summary>GS V 1 : coupe partielle du papier.</summary>
        public static readonly object[] Coupe = { GS, (byte)'V', (byte)0x01 };
        /// <summary>ESC p 0 t1 t2 : impulsion sur la broche 2 du tiroir-caisse (50 ms / 500 ms).</summary>
        public static readonly object[] OuvreTiroir = { ESC, (byte)'p', (byte)0, (byte)25, (byte)250 };

        /// <summary>GS k 2 : EAN-13, données terminées par FinChaine.</summary>
        public static readonly object[] CodeBarres = { GS, (byte)'k', (byte)2 };
        public static readonly object[] FinChaine = { '\0' };

        // Mode page (facturette/chèque) : ESC L entre, ESC S revient au mode standard, ESC W fixe la
        // zone (8 octets de paramètres), ESC T la direction, FF imprime la page et éjecte.
        public static readonly object[] ModePage = { ESC, (byte)'L' };
        public static readonly object[] ModeStandard = { ESC, (byte)'S' };
        public static readonly object[] PrintEreaWidth = { ESC, (byte)'W' };
        public static readonly object[] Direction = { ESC, (byte)'T' };
        public static readonly object[] EjectPaper = { (byte)0x0C };

        // Logo : ESC 3 n (interligne, n suit), ESC * 1 nL nH (ligne d'image 8 points, double
        // densité, largeur et colonnes suivent), ESC 2 (interligne par défaut).
        public static readonly object[] EspaceLigne = { ESC, (byte)'3' };
        public static readonly object[] PrintLigneLogoNormal = { ESC, (byte)'*', (byte)1 };
        public static readonly object[] EspaceDefautLigne = { ESC, (byte)'2' };

        // Afficheur client : ESC = n choisit le périphérique quand l'afficheur est chaîné derrière
        // l'imprimante ; ESC Q A / ESC Q B écrivent la ligne haute / basse jusqu'au CR ; US C 0
        // éteint le curseur.
        public static readonly object[] Imprimante = { ESC, (byte)'=', (byte)1 };
        public static readonly object[] Afficheur = { ESC, (byte)'=', (byte)2 };
        public static readonly object[] WLigne1 = { ESC, (byte)'Q', (byte)'A' };
        public static readonly object[] WLigne2 = { ESC, (byte)'Q', (byte)'B' };
        public static readonly object[] CurOff = { US, (byte)'C', (byte)0 };

        /// <summary>
        /// Verrou partagé par l'afficheur et les impressions : un afficheur chaîné derrière
        /// l'imprimante et un ticket n'écrivent jamais en même temps sur le port.
        /// </summary>
        public static readonly object VerrouAfficheur = new object();

        /// <summary>
        /// Vrai : Open attend que l'afficheur ait fini d'écrire et le tient jusqu'à Close.
        /// </summary>
        public bool AttentAfficheur = true;

        bool _Verrou;

        public IPort PortImpression;

        IPort IPortEdition.Port
        {
            get { return PortImpression; }
            set { PortImpression = value; }
        }

        public CodePos()
        {
        }

        public CodePos(IPort Port)
        {
            PortImpression = Port;
        }

        public bool IsPort()
        {
            return PortImpression != null;
        }

        public void Open()
        {
            if (AttentAfficheur && !_Verrou)
            {
                System.Threading.Monitor.Enter(VerrouAfficheur);
                _Verrou = true;
            }
            try
            {
                PortImpression.Open();
            }
            catch
            {
                LacheVerrou();
                throw;
            }
        }

        public void Close()
        {
            try
            {
                PortImpression.Close();
            }
            finally
            {
                LacheVerrou();
            }
        }

        void LacheVerrou()
        {
            if (_Verrou)
            {
                _Verrou = false;
                System.Threading.Monitor.Exit(VerrouAfficheur);
            }
        }

        #region Page de code
        static readonly Encoding _PC850 = Encoding.GetEncoding(850);

        /// <summary>
        /// Un caractère converti dans la page PC858 de l'imprimante, rendu comme une chaîne dont
        /// chaque caractère est un octet à envoyer.
        /// </summary>
        public static string ConvertChar(char C)
        {
            if (C < 0x80)
                return C.ToString();
            if (C == '€')
                return ((char)0xD5).ToString();
            byte[] b = _PC850.GetBytes(new char[] { C });
            StringBuilder s = new StringBuilder(b.Length);
            foreach (byte o in b)
                s.Append((char)o);
            return s.ToString();
        }

        static void AjouteTexte(List<byte> Octets, string Texte)
        {
            foreach (char C in Texte)
                foreach (char o in ConvertChar(C))
                    Octets.Add((byte)o);
        }

        static void Aplatit(List<byte> Octets, object Element)
        {
            if (Element is byte[])
                Octets.AddRange((byte[])Element);
            else if (Element is IEnumerable<byte>)
                Octets.AddRange((IEnumerable<byte>)Element);
            else if (Element is object[])
                foreach (object o in (object[])Element)
                    Aplatit(Octets, o);
            else if (Element is string)
                AjouteTexte(Octets, (string)Element);
            else if (Element is char)
                AjouteTexte(Octets, Element.ToString());
            else
                Octets.Add(Convert.ToByte(Element));
        }
        #endregion

        #region Envoi
        /// <summary>
        /// Envoie une commande et ses paramètres : Command(PrintEreaWidth, 100, 0, ...),
        /// Command(CodeBarres, "0123456789012", FinChaine).
        /// </summary>
        public void Command(params object[] Commandes)
        {
            List<byte> octets = new List<byte>();
            Aplatit(octets, Commandes);
            PortImpression.Write(octets.ToArray());
        }

        public void CommandCodePage()
        {
            Command(CodePage);
        }

        public void Write(string Donnee)
        {
            Command(Donnee ?? "");
        }

        /// <summary>
        /// Un octet brut (Write(13) : retour chariot).
        /// </summary>
        public void Write(int Octet)
        {
            PortImpression.Write(new byte[] { (byte)Octet });
        }

        public void Write(IEnumerable<byte> Octets)
        {
            PortImpression.Write(new List<byte>(Octets).ToArray());
        }

        /// <summary>
        /// Mode page : place le texte à la position absolue p (ESC $ horizontal, GS $ vertical).
        /// </summary>
        public virtual void Write(Point p, string donnee)
        {
            Command(ESC, (byte)'$', (byte)(p.X & 0xFF), (byte)((p.X >> 8) & 0xFF),
                    GS, (byte)'$', (byte)(p.Y & 0xFF), (byte)((p.Y >> 8) & 0xFF), donnee);
        }

        public virtual void WriteLn(string donnee)
        {
            Command(donnee ?? "", SautLigne);
        }

        /// <summary>
        /// Texte coupé en lignes de Largeur caractères au plus.
        /// </summary>
        public virtual void WriteLn(string donnee, int Largeur)
        {
            string texte = donnee ?? "";
            if (Largeur <= 0 || texte.Length <= Largeur)
            {
                WriteLn(texte);
                return;
            }
            for (int i = 0; i < texte.Length; i += Largeur)
                WriteLn(texte.Substring(i, Math.Min(Largeur, texte.Length - i)));
        }

        public void CutTicket()
        {
            Command(Coupe);
        }

        /// <summary>
        /// Code-barres centré, texte lisible dessous : EAN-13 (complété de zéros à gauche) pour un
        /// code numérique d'au plus 13 chiffres, CODE39 sinon.
        /// </summary>
        public void PrintCodeBarre(string Code)
        {
            string code = (Code ?? "").Trim();
            Command(Centrer);
            // GS H 2 : texte sous les barres ; GS h : hauteur ; GS w : largeur de module.
            Command(GS, (byte)'H', (byte)2, GS, (byte)'h', (byte)80, GS, (byte)'w', (byte)2);
            bool numerique = code.Length > 0 && code.Length <= 13;
            foreach (char c in code)
                numerique &= c >= '0' && c <= '9';
            if (numerique)
                Command(CodeBarres, code.PadLeft(13, '0'), FinChaine);
            else
                Command(GS, (byte)'k', (byte)4, code.ToUpperInvariant(), FinChaine);
            Command(SautLigne, Gauche);
        }
        #endregion

        #region Lecture
        /// <summary>
        /// Lit Sql sur la base du contexte, ses valeurs passées en paramètres (nom, valeur, nom, valeur...), et
        /// appelle Ligne pour chaque ligne lue (lecteur SQLDataReader : un texte NULL se lit null).
        /// </summary>
        protected static void LireSQL(RepGestionBase.ContexteMetier ContexteMetier, string Sql, Action<System.Data.IDataReader> Ligne, params object[] Parametres)
        {
            ContexteMetier.SQLReader((RepGestionSQL.SQLDirectReader Reader) =>
            {
                System.Data.IDbCommand cmd = Reader.CreateCommand(Sql);
                try
                {
                    for (int i = 0; i + 1 < Parametres.Length; i += 2)
                    {
                        System.Data.IDbDataParameter p = cmd.CreateParameter();
                        p.ParameterName = (string)Parametres[i];
                        p.Value = Parametres[i + 1] ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }
                    using (System.Data.IDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            Reader.CancelCheck();
                            Ligne(r);
                        }
                }
                finally
                {
                    Reader.CloseCommand(cmd);
                }
            });
        }
        #endregion
    }
}
