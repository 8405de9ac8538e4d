using System;
using System.Collections.Generic;
using System.Data;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Article d'un modèle (critmod), d'un magasin et d'une taille : repris s'il existe (sa clé est portée aux
    /// instructions liées), sinon créé. Avec des champs de prix, ceux-ci sont écrits ; sans, l'article créé prend
    /// les prix d'un article du même modèle (de la même taille d'abord, du même magasin ensuite).
    /// </summary>
    public class InstArticle : InstInsToUpdate
    {
        private static readonly string[] _Cles = { "no_critmod", "no_magasin", "no_libtaille" };
        private const string _Prix = "premier_pa, pa_hc, pa, pamp, pva, pvb, pvc, pvd, pve, pvf";
        private readonly bool _Deviner;

        public InstArticle(params Field[] Fields)
            : base("article", _Cles, Fields)
        {
        }

        public InstArticle(Fields Fields)
            : this(Fields.ToArray())
        {
        }

        public InstArticle(string No_Critmod, string No_Magasin, string No_LibTaille)
            : base("article", _Cles, new Field("no_critmod", No_Critmod), new Field("no_magasin", No_Magasin), new Field("no_libtaille", No_LibTaille))
        {
            _Deviner = true;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            // La clé reçue de l'instruction mère (no_ligmvt...) n'est pas une colonne de l'article.
            Fields.RemoveAll(F => F.Name.Trim().StartsWith("no_", StringComparison.OrdinalIgnoreCase) && Array.IndexOf(_Cles, F.Name.Trim().ToLower()) < 0);
            if (_Deviner)
            {
                Contexte.Commande();
                string Existant = Contexte.ExecuteRetour(string.Format("SELECT no_article FROM article WHERE no_critmod = {0} AND no_magasin = {1} AND no_libtaille = {2}",
                    Contexte.Parametre(this["no_critmod"]), Contexte.Parametre(this["no_magasin"]), Contexte.Parametre(this["no_libtaille"])), "no_article");
                if (!string.IsNullOrEmpty(Existant))
                {
                    Contexte.Cle(this, Existant);
                    return 1;
                }
                using (IDbCommand Command = Contexte.Connection.CreateCommand())
                {
                    Command.CommandText = "SELECT " + _Prix + " FROM article WHERE no_critmod = @critmod ORDER BY (no_libtaille = @taille) DESC, (no_magasin = @magasin) DESC, no_article DESC LIMIT 1";
                    GuessPrice.Param(Command, "critmod", Convert.ToInt64(this["no_critmod"]));
                    GuessPrice.Param(Command, "taille", Convert.ToInt64(this["no_libtaille"]));
                    GuessPrice.Param(Command, "magasin", Convert.ToInt64(this["no_magasin"]));
                    using (IDataReader R = Command.ExecuteReader())
                        if (R.Read())
                            for (int i = 0; i < R.FieldCount; i++)
                                if (!R.IsDBNull(i)) Completer(new Field(R.GetName(i), R.GetDecimal(i)));
                }
            }
            return base.Ecrire(Contexte);
        }

        /// <summary>
        /// Prix proposés pour un article à créer, pris à un article du même modèle (de la même taille pour un
        /// modèle à prix par taille, PM ; de la même taille puis du même magasin d'abord sinon) : prix catalogue
        /// (PCF, hors frais), d'achat (PA) et de vente (PVA à PVF), convertis dans la monnaie du magasin par les
        /// parités en cours et arrondis à TailleDecimal décimales. FindPrice rend faux sans article qui convienne.
        /// </summary>
        public class GuessPrice
        {
            public decimal PCF, PA, PVA, PVB, PVC, PVD, PVE, PVF;

            public bool FindPrice(ProgressTraitment Traitment, ISqlConnectionsPool Pool, bool PM, string No_Critmod, string No_Magasin, string No_LibTaille,
                                  string No_Monnaies, long No_MonnaieDefaut, int TailleDecimal)
            {
                bool Trouve = false;
                SQLDirectReader Reader = new SQLDirectReader(Pool);
                Reader.RawTraitement += r =>
                {
                    IDbCommand Command = r.CreateCommand(
                        "SELECT COALESCE(a.pa_hc, a.pa, 0), COALESCE(a.pa, 0), COALESCE(a.pva, 0), COALESCE(a.pvb, 0), COALESCE(a.pvc, 0), COALESCE(a.pvd, 0), " +
                        "COALESCE(a.pve, 0), COALESCE(a.pvf, 0), COALESCE(m.no_monnaies, @defaut) FROM article AS a LEFT JOIN magasin AS m ON (m.no_magasin = a.no_magasin) " +
                        "WHERE a.no_critmod = @critmod " + (PM ? "AND a.no_libtaille = @taille " : "") +
                        "ORDER BY (a.no_libtaille = @taille) DESC, (a.no_magasin = @magasin) DESC, a.no_article DESC LIMIT 1");
                    decimal[] Prix = new decimal[8];
                    long Monnaie = 0;
                    try
                    {
                        Param(Command, "defaut", No_MonnaieDefaut);
                        Param(Command, "critmod", Convert.ToInt64(No_Critmod));
                        Param(Command, "taille", Convert.ToInt64(No_LibTaille));
                        Param(Command, "magasin", Convert.ToInt64(No_Magasin));
                        using (IDataReader R = Command.ExecuteReader())
                            if (R.Read())
                            {
                                Trouve = true;
                                for (int i = 0; i < 8; i++) Prix[i] = R.GetDecimal(i);
                                Monnaie = Convert.ToInt64(R.GetValue(8));
                            }
                    }
                    finally
                    {
                        r.CloseCommand(Command);
                    }
                    if (!Trouve) return;
                    long Cible = string.IsNullOrEmpty(No_Monnaies) ? No_MonnaieDefaut : Convert.ToInt64(No_Monnaies);
                    decimal Taux = Monnaie != Cible ? _Parite(r, Monnaie) / _Parite(r, Cible) : 1;
                    for (int i = 0; i < 8; i++) Prix[i] = Math.Round(Prix[i] * Taux, TailleDecimal);
                    PCF = Prix[0]; PA = Prix[1]; PVA = Prix[2]; PVB = Prix[3]; PVC = Prix[4]; PVD = Prix[5]; PVE = Prix[6]; PVF = Prix[7];
                };
                Reader.Execute(Traitment);
                return Trouve;
            }

            internal static void Param(IDbCommand Command, string Nom, object Valeur)
            {
                IDbDataParameter P = Command.CreateParameter();
                P.ParameterName = Nom;
                P.Value = Valeur;
                Command.Parameters.Add(P);
            }

            /// <summary>Parité en cours d'une monnaie (1 sans parité connue)</summary>
            private static decimal _Parite(SQLDirectReader r, long No_Monnaies)
            {
                IDbCommand Command = r.CreateCommand("SELECT parite FROM parites WHERE no_monnaies = @m AND date_debut <= now() AND date_fin > now() AND parite <> 0 ORDER BY date_debut DESC LIMIT 1");
                try
                {
                    Param(Command, "m", No_Monnaies);
                    object V = Command.ExecuteScalar();
                    return V == null || V is DBNull ? 1m : Convert.ToDecimal(V);
                }
                finally
                {
                    r.CloseCommand(Command);
                }
            }
        }
    }
}
