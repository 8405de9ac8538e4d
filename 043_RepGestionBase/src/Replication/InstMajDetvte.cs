using System.Collections.Generic;
using System.Data;
using RepGestionBase.Utilitaire;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Report d'une ligne de vente (detvte) sur son article : quantité vendue (qvt), vendue soldée ou en promotion
    /// (qvs, quand le prix total est sous le prix × quantité), dates de première et dernière vente ; la ligne est
    /// alors marquée reportée (maj = Insert). Negatif : la ligne est retirée (quantités de signe opposé).
    /// Ligne sans clé : celle de l'instruction mère (la ligne insérée).
    /// Avec une StuctureCorrection active (mise à jour de journée avec correction automatique), une ligne dont le
    /// code désigne un modèle et une taille sans article dans le magasin de la vente n'est pas reportée : son code
    /// est noté à créer (ListCodeACreer) et l'instruction gardée pour être rejouée (ListARemettreAJour).
    /// </summary>
    public class InstMajDetvte : InstructionUpdate
    {
        /// <summary>Type des mouvements d'ajustement de la mise à jour de journée (entmvt.flag_type).</summary>
        private const int FlagTypeAjustement = 132;
        public bool Negatif;
        /// <summary>Sous-famille donnée aux lignes qui n'en ont pas (correction automatique)</summary>
        public string No_Sous_Famille;
        public LogWriter LogWriter;
        public StuctureCorrection _StuctureCorrection;

        /// <summary>Code vendu sans article dans le magasin : l'article à créer et ce qui en a été vendu.</summary>
        public class InfoCode
        {
            public string No_CritMod, No_LibTaille, No_Magasin;
            public int Qte;
            public decimal PVU, PVT;
        }

        /// <summary>Stock manquant d'un article (à transférer ou ajuster) et quantités vendues (qvt, qvs) à reporter.</summary>
        public class InfoStock
        {
            public string No_Article;
            public int Qte, QteVte, QteVts;

            public InfoStock(string No_Article, int Qte, int QteVte, int QteVts)
            {
                this.No_Article = No_Article;
                this.Qte = Qte;
                this.QteVte = QteVte;
                this.QteVts = QteVts;
            }
        }

        /// <summary>
        /// Corrections d'une mise à jour de journée, partagées par toutes ses instructions : codes à créer
        /// (clé modèle-taille-magasin), instructions à rejouer par magasin, stock des articles à couvrir.
        /// Actif : les lignes sans article sont retenues (faux pour le second passage).
        /// </summary>
        public class StuctureCorrection
        {
            public bool Actif = true;
            public bool Retour;
            public string No_Sous_Famille;
            public readonly Dictionary<string, InfoCode> ListCodeACreer = new Dictionary<string, InfoCode>();
            public readonly Dictionary<string, List<InstMajDetvte>> ListARemettreAJour = new Dictionary<string, List<InstMajDetvte>>();
            public readonly Dictionary<string, InfoStock> ListArticleStock = new Dictionary<string, InfoStock>();
        }

        public InstMajDetvte(object No_DetVte)
            : base("detvte", new Field[0], No_DetVte)
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            object Cle = No_Interne.GetValue(Contexte);
            if ((Cle == null || (Cle as string) == "") && _Mere != null) Cle = _Mere.CleLigne(Contexte);
            if (!string.IsNullOrEmpty(No_Sous_Famille))
            {
                Contexte.Commande();
                Contexte.Execute(string.Format("UPDATE detvte SET no_sous_famille = {1} WHERE no_detvte = {0} AND no_sous_famille IS NULL", Contexte.Parametre(Cle), Contexte.Parametre(No_Sous_Famille)));
            }
            // Ligne retenue pour la correction : l'instruction a abouti (la ligne sera rejouée), le lot continue.
            if (_StuctureCorrection != null && _StuctureCorrection.Actif && _ACreer(Contexte, Cle))
                return 1;
            Contexte.Commande();
            string Ligne = Contexte.Parametre(Cle), Signe = Negatif ? "-" : "";
            // Ligne rejouée d'un article créé que l'ajustement de la journée a couvert : l'ajustement y a déjà remis ses
            // ventes (qvt, qvs), elles ne sont pas comptées deux fois.
            string Qte = _StuctureCorrection == null || _StuctureCorrection.Actif ? "d.qt_vte" : string.Format("CASE WHEN EXISTS (SELECT 1 FROM detmvt AS dm " +
                "JOIN ligmvt AS lm ON(lm.no_ligmvt = dm.no_ligmvt) JOIN entmvt AS em ON(em.no_entmvt = lm.no_entmvt) WHERE dm.no_article = a.no_article AND em.flag_type = {0}) THEN 0 ELSE d.qt_vte END", FlagTypeAjustement);
            Contexte.Execute(string.Format(
                "UPDATE article AS a SET qvt = COALESCE(a.qvt, 0) + {1}{2}, " +
                "qvs = COALESCE(a.qvs, 0) + CASE WHEN abs(d.pv * d.qt_vte) > abs(d.pvt) THEN {1}{2} ELSE 0 END, " +
                "premiere_date_vte = LEAST(a.premiere_date_vte, d.date_vte), derniere_date_vte = GREATEST(a.derniere_date_vte, d.date_vte) " +
                "FROM detvte AS d WHERE d.no_detvte = {0} AND a.no_article = d.no_article", Ligne, Signe, Qte));
            Contexte.Commande();
            return Contexte.Execute(string.Format("UPDATE detvte SET maj = {1} WHERE no_detvte = {0}", Contexte.Parametre(Cle), Contexte.Parametre((int)RepCommon.OpMaj.Insert)));
        }

        /// <summary>
        /// Ligne sans article dont le code désigne un modèle et une taille : note le code à créer (quantités et prix
        /// cumulés) et garde l'instruction à rejouer. Les retours (quantité négative) ne sont retenus qu'avec Retour.
        /// </summary>
        private bool _ACreer(ContexteApplication Contexte, object Cle)
        {
            InfoCode Info = new InfoCode();
            using (IDbCommand Cmd = Contexte.Commande())
            {
                Cmd.CommandText = string.Format("SELECT cc.no_critmod, cc.no_libtaille, e.no_magasin, d.qt_vte, d.pv, d.pvt FROM detvte AS d " +
                    "LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) " +
                    "JOIN code AS c ON(c.code = d.code) JOIN critcode AS cc ON(cc.no_code = c.no_code AND (d.no_critmod IS NULL OR cc.no_critmod = d.no_critmod)) " +
                    "WHERE d.no_detvte = {0} AND d.no_article IS NULL AND NOT EXISTS(SELECT 1 FROM article AS a " +
                    "WHERE a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = e.no_magasin) LIMIT 1", Contexte.Parametre(Cle));
                using (IDataReader dr = Cmd.ExecuteReader())
                {
                    if (!dr.Read() || dr.IsDBNull(2)) return false;
                    Info.No_CritMod = dr.GetValue(0).ToString();
                    Info.No_LibTaille = dr.GetValue(1).ToString();
                    Info.No_Magasin = dr.GetValue(2).ToString();
                    Info.Qte = dr.IsDBNull(3) ? 0 : System.Convert.ToInt32(dr.GetValue(3));
                    Info.PVU = dr.IsDBNull(4) ? 0 : System.Convert.ToDecimal(dr.GetValue(4));
                    Info.PVT = dr.IsDBNull(5) ? 0 : System.Convert.ToDecimal(dr.GetValue(5));
                }
            }
            if (Negatif) { Info.Qte = -Info.Qte; Info.PVT = -Info.PVT; }
            if (Info.Qte < 0 && !_StuctureCorrection.Retour) return false;
            string Clef = Info.No_CritMod + "-" + Info.No_LibTaille + "-" + Info.No_Magasin;
            InfoCode Existant;
            if (_StuctureCorrection.ListCodeACreer.TryGetValue(Clef, out Existant))
            {
                Existant.Qte += Info.Qte;
                Existant.PVT += Info.PVT;
            }
            else
                _StuctureCorrection.ListCodeACreer.Add(Clef, Info);
            List<InstMajDetvte> ARejouer;
            if (!_StuctureCorrection.ListARemettreAJour.TryGetValue(Info.No_Magasin, out ARejouer))
                _StuctureCorrection.ListARemettreAJour.Add(Info.No_Magasin, ARejouer = new List<InstMajDetvte>());
            ARejouer.Add(this);
            if (LogWriter != null)
                LogWriter.Add(LoadResources.LoadPack.StringFormat("Vente {0} : article à créer (modèle {1}, taille {2})", Cle, Info.No_CritMod, Info.No_LibTaille), Typeligne.Attention);
            return true;
        }
    }
}
