using System;
using System.Globalization;
using AvSaisie.Champs;
using RepCommon;
using TemplateObjet.API;

namespace Ventes
{
    /// <summary>
    /// Lecture d'un nombre saisi : séparateurs de milliers ôtés, « . » lu comme séparateur décimal
    /// de la langue courante (comme EditBoxReg).
    /// </summary>
    internal static class SaisieNombre
    {
        public static bool Lire(string Texte, out decimal Valeur)
        {
            Texte = Texte.Replace(NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim()
                         .Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
            return decimal.TryParse(Texte, NumberStyles.Number, NumberFormatInfo.CurrentInfo, out Valeur);
        }
    }

    /// <summary>
    /// Saisie de la quantité d'une ligne de vente. La cellule porte { quantité, libellé } ; la
    /// quantité est gardée en sous-unités : à l'unité elle est entière, au système métrique la
    /// saisie est en unités de vente (1,5 m) et TailleConvert sous-unités font une unité.
    /// </summary>
    public class EditBoxQte : EditBoxVte
    {
        public SystemeMetrique SystemeMetrique = SystemeMetrique.Unite;
        /// <summary>Sous-unités par unité de vente pour l'affichage et pour la conversion de la saisie.</summary>
        public int Taille = 1;
        public int TailleConvert = 1;
        private int _Qte = 0;
        private string _Abandon = null;

        private string Libelle(int Qte)
        {
            if (SystemeMetrique == SystemeMetrique.SM && Taille > 1)
                return (Qte / (decimal)Taille).ToString("0.###", NumberFormatInfo.CurrentInfo);
            return Qte.ToString(NumberFormatInfo.CurrentInfo);
        }

        public override object Donnee
        {
            get { return new object[] { _Qte, _Abandon ?? Libelle(_Qte) }; }
            set
            {
                object Valeur = value is object[] && ((object[])value).Length > 0 ? ((object[])value)[0] : value;
                _Abandon = null;
                _Qte = Valeur == null || Valeur is DBNull ? 0 : Convert.ToInt32(Valeur);
                base.Donnee = Libelle(_Qte);
            }
        }

        public override bool OnValidating()
        {
            string Texte = _Edit.Text.Trim();
            decimal Valeur;
            _Abandon = null;
            if (Texte.ToUpper() == OVentes.Abandon)
            {
                _Abandon = Texte;
                return true;
            }
            if (!SaisieNombre.Lire(Texte, out Valeur))
            {
                Donnee = _Qte;
                return false;
            }
            if (SystemeMetrique == SystemeMetrique.SM && TailleConvert > 1)
                _Qte = (int)Math.Round(Valeur * TailleConvert);
            else if (Valeur == Math.Truncate(Valeur))
                _Qte = (int)Valeur;
            else
            {
                // Une quantité à l'unité est entière.
                Donnee = _Qte;
                return false;
            }
            return true;
        }

        public override void Defaut()
        {
            Donnee = 0;
        }
    }

    /// <summary>
    /// Saisie d'un pourcentage (solde d'une ligne) : affiché et saisi en pour cent, rendu en fraction
    /// (60 donne 0,6).
    /// </summary>
    public class EditBoxP100 : EditBoxVte
    {
        private object _Donnee = 0m;

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                if (value is string && ((string)value).ToUpper() == OVentes.Abandon)
                {
                    _Donnee = value;
                    _Edit.Text = (string)value;
                    return;
                }
                decimal Fraction = value == null || value is DBNull ? 0m : Convert.ToDecimal(value is object[] ? ((object[])value)[0] : value);
                _Donnee = Fraction;
                _Edit.Text = (Fraction * 100m).ToString("0.##", NumberFormatInfo.CurrentInfo);
                _Edit.SelectAll();
            }
        }

        public override bool OnValidating()
        {
            string Texte = _Edit.Text.Replace("%", "").Trim();
            decimal Valeur;
            if (Texte.ToUpper() == OVentes.Abandon)
            {
                _Donnee = Texte;
                return true;
            }
            if (!SaisieNombre.Lire(Texte, out Valeur) || Valeur < 0m || Valeur > 100m)
            {
                Donnee = _Donnee is decimal ? _Donnee : 0m;
                return false;
            }
            _Donnee = Valeur / 100m;
            return true;
        }

        public override void Defaut()
        {
            Donnee = 0m;
        }
    }

    /// <summary>
    /// Saisie du vendeur d'une ligne par son code : rend { code, nom, prénom, no_vendeur } comme
    /// LVendeur.CreateOnSaisie les attend (vendeur lu dans la table vendeur), no_vendeur en long si la
    /// cellule l'avait ainsi (MetierDebit.Vendeur de l'écran NF525).
    /// </summary>
    public class EditBoxVendeur : EditBoxVte
    {
        private object[] _Vendeur = new object[] { 0, "", "", "%nil%" };

        public override object Donnee
        {
            get { return _Vendeur; }
            set
            {
                object[] Valeur = value as object[];
                if (Valeur != null && Valeur.Length >= 4)
                    _Vendeur = Valeur;
                _Edit.Text = Convert.ToString(Valeur != null && Valeur.Length > 0 ? Valeur[0] : value);
                _Edit.SelectAll();
            }
        }

        public override bool OnValidating()
        {
            int Code;
            if (!int.TryParse(_Edit.Text.Trim(), out Code))
                return false;
            object[] Trouve = null;
            RepGestionSQL.SQLDirectReader Reader = new RepGestionSQL.SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions,
                "SELECT code_vendeur, nom, prenom, no_vendeur FROM vendeur WHERE code_vendeur = " + Code + " AND quarantaine = 0");
            Reader.DatasTraitment += (RepGestionSQL.SQLDirectReader Sender, RepGestionSQL.SQLReaderResult Result) =>
            {
                if (Result.DataReader.Read())
                    Trouve = new object[] { Result.DataReader.GetInt32(0), Convert.ToString(Result.DataReader.GetValue(1)), Convert.ToString(Result.DataReader.GetValue(2)),
                        _Vendeur[3] is long ? Result.DataReader.GetValue(3) : Convert.ToString(Result.DataReader.GetValue(3)) };
            };
            Reader.Execute();
            if (Trouve == null)
                return false;
            _Vendeur = Trouve;
            return true;
        }

        public override void Defaut()
        {
            _Vendeur = new object[] { 0, "", "", "%nil%" };
            _Edit.Text = "";
        }
    }

    /// <summary>
    /// Saisie de la donnée d'un règlement selon ce qu'il demande : { valeur, ComportementReglement },
    /// la valeur étant une date (date différée), un montant ou un taux (devise), un taux de remise
    /// saisi en pour cent et rendu en fraction, ou un texte (libellé, code-barres) ; « AB » abandonne.
    /// </summary>
    public class EditBoxDonneeReg : EditBoxVte
    {
        private object[] _Donnee = new object[] { "", ComportementReglement.Aucun };

        private static bool EstRemise(ComportementReglement Comp)
        {
            return (Comp & ComportementReglement.DemandeTauxRemise) == ComportementReglement.DemandeTauxRemise;
        }

        /// <summary>Texte de la cellule « donnée » d'un règlement.</summary>
        public static string PTDonneeReg(TemplateObjet.ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, params object[] Reader)
        {
            if (Reader == null || Reader.Length == 0 || Reader[0] == null || Reader[0] is DBNull) return "";
            object Valeur = Reader[0];
            ComportementReglement Comp = Reader.Length > 1 && Reader[1] is ComportementReglement ? (ComportementReglement)Reader[1] : ComportementReglement.Aucun;
            if (Valeur is DateTime) return ((DateTime)Valeur).ToString("d");
            if (Valeur is decimal && EstRemise(Comp)) return ((decimal)Valeur * 100m).ToString("0.##") + " %";
            if (Valeur is decimal) return ((decimal)Valeur).ToString("n" + (UserParams != null ? UserParams.Get("ParamsTailleDecimal", 2) : 2));
            return Convert.ToString(Valeur).Trim();
        }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                object[] Valeur = value as object[];
                _Donnee = Valeur != null && Valeur.Length > 1 ? new object[] { Valeur[0], Valeur[1] } : new object[] { value, _Donnee[1] };
                _Edit.Text = PTDonneeReg(null, null, _Donnee).Replace(" %", "");
                _Edit.SelectAll();
            }
        }

        public override bool OnValidating()
        {
            string Texte = _Edit.Text.Trim();
            ComportementReglement Comp = (ComportementReglement)_Donnee[1];
            decimal Valeur;
            if (Texte.ToUpper() == OVentes.Abandon)
                _Donnee = new object[] { Texte, Comp };
            else if ((Comp & ComportementReglement.DemandeDateDif) == ComportementReglement.DemandeDateDif)
            {
                DateTime Date;
                if (!DateTime.TryParse(Texte, CultureInfo.CurrentCulture, DateTimeStyles.None, out Date)) return false;
                _Donnee = new object[] { Date, Comp };
            }
            else if ((Comp & (ComportementReglement.DemandeTauxChange | ComportementReglement.DemandeMontantDevise | ComportementReglement.DemandeTauxRemise)) != 0)
            {
                if (!SaisieNombre.Lire(Texte.Replace("%", ""), out Valeur)) return false;
                _Donnee = new object[] { EstRemise(Comp) ? Valeur / 100m : Valeur, Comp };
            }
            else
                _Donnee = new object[] { Texte, Comp };
            return true;
        }

        public override void Defaut()
        {
            Donnee = new object[] { "", _Donnee[1] };
        }
    }
}
