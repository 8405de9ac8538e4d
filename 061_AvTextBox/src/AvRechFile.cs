using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using RepGestionSQL;

namespace AvTextBox
{
    /// <summary>
    /// Choix d'un enregistrement d'une table (TableToUse) par recherche : le texte saisi est
    /// cherché (Entrée ou bouton) au début du libellé ou comme numéro ; un seul résultat est pris,
    /// plusieurs sont proposés dans une liste. Choix est le numéro choisi, le texte son libellé.
    /// </summary>
    public class AvRechFile : UserControl
    {
        /// <summary>Tables où chercher.</summary>
        public enum table { Vendeur, ModeReglement, filecondition, param_referencier, SiteInternet }

        // Table, numéro, libellé de chaque table.
        private static readonly Dictionary<table, string[]> _Tables = new Dictionary<table, string[]>
        {
            { table.Vendeur, new[] { "vendeur", "no_vendeur", "TRIM(COALESCE(code_vendeur::text, '') || ' ' || COALESCE(nom, '') || ' ' || COALESCE(prenom, ''))" } },
            { table.ModeReglement, new[] { "reglement", "no_reglement", "COALESCE(libelle, '')" } },
            { table.filecondition, new[] { "sous_famille", "no_sous_famille", "TRIM(COALESCE(code_rfs, '') || ' ' || COALESCE(libelle, ''))" } },
            { table.param_referencier, new[] { "param_referencier", "no_param_referencier", "COALESCE(libelle, '')" } },
            { table.SiteInternet, new[] { "si_site", "no_si_site", "COALESCE(main_domain_name, '')" } },
        };

        private readonly TextBox _Texte = new TextBox { Dock = DockStyle.Fill };
        private readonly Button _Bouton = new Button { Dock = DockStyle.Right, Width = 24, Text = "…", TabStop = false };
        private string _Choix = "";
        private VCtrlHotSpot _Erreur;

        /// <summary>Levé à la fin de chaque recherche.</summary>
        public event EventHandler EvFinRecherche;

        /// <summary>Levé quand l'utilisateur a choisi un enregistrement.</summary>
        public event EventHandler AvValidated;

        public AvRechFile()
        {
            Controls.Add(_Texte);
            Controls.Add(_Bouton);
            Height = _Texte.PreferredHeight;
            _Bouton.Click += (s, e) => Rechercher();
            _Texte.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Rechercher(); } };
            _Texte.TextChanged += (s, e) => { if (_Erreur != null) { _Erreur.Close(); _Erreur = null; } };
        }

        /// <summary>Base lue (par défaut celle du poste, LienSGBDM.SGBDM.ListeConnexions).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ISqlConnectionsPool SqlPool
        {
            get { return _SqlPool ?? LienSGBDM.SGBDM.ListeConnexions; }
            set { _SqlPool = value; }
        }
        private ISqlConnectionsPool _SqlPool;

        [DefaultValue(table.Vendeur)]
        public table TableToUse { get; set; }

        /// <summary>Numéro jamais proposé ("" : aucun).</summary>
        [DefaultValue("")]
        public string IgnoreRef { get; set; } = "";

        /// <summary>Taille de la liste de choix (vide : taille par défaut).</summary>
        public Size FormSize { get; set; }

        /// <summary>Numéro choisi ("" : aucun) ; l'affecter relit son libellé.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Choix
        {
            get { return _Choix; }
            set
            {
                _Choix = value ?? "";
                List<string[]> l = _Choix == "" ? new List<string[]>() : Cherche(null, _Choix);
                _Texte.Text = l.Count > 0 ? l[0][1] : "";
            }
        }

        /// <summary>Choix en nombre (0 : aucun).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public long ChoixNo
        {
            get { long n; return long.TryParse(_Choix, out n) ? n : 0; }
            set { Choix = value == 0 ? "" : value.ToString(); }
        }

        public override string Text
        {
            get { return _Texte.Text; }
            set { _Texte.Text = value; }
        }

        /// <summary>Pose le choix et son libellé sans lire la base.</summary>
        public void FixeValeur(string Choix, string Libelle)
        {
            _Choix = Choix ?? "";
            _Texte.Text = Libelle ?? "";
        }

        /// <summary>Vide le choix.</summary>
        public void ResetObject()
        {
            FixeValeur("", "");
        }

        public void SelectAll()
        {
            _Texte.Focus();
            _Texte.SelectAll();
        }

        /// <summary>Vrai si le choix désigne un enregistrement existant ; sinon, Afficher le signale.</summary>
        public bool CheckMustExist(bool Afficher)
        {
            bool ok = _Choix != "" && Cherche(null, _Choix).Count > 0;
            if (!ok && Afficher && _Erreur == null)
                _Erreur = new VCtrlHotSpot(this, 150994945);
            return ok;
        }

        /// <summary>Cherche le texte saisi et prend le choix (seul résultat, ou choisi dans la liste).</summary>
        public void Rechercher()
        {
            List<string[]> l = Cherche(_Texte.Text.Trim(), null);
            string[] pris = l.Count == 1 ? l[0] : l.Count > 1 ? Choisir(l) : null;
            if (pris != null)
            {
                FixeValeur(pris[0], pris[1]);
                if (AvValidated != null) AvValidated(this, EventArgs.Empty);
            }
            if (EvFinRecherche != null) EvFinRecherche(this, EventArgs.Empty);
        }

        // Lignes (numéro, libellé) de la table : celle du numéro, ou celles dont le libellé commence par Texte.
        private List<string[]> Cherche(string Texte, string Numero)
        {
            string[] t = _Tables[TableToUse];
            string sql = string.Format("SELECT {1}, {2} FROM {0} WHERE COALESCE(quarantaine, 0) = 0 AND ", t[0], t[1], t[2])
                + (Numero != null ? t[1] + "::text = @n" : "(" + t[2] + " ILIKE @t || '%' OR " + t[1] + "::text = @t) AND " + t[1] + "::text <> @i")
                + " ORDER BY 2 LIMIT 500";
            List<string[]> lignes = new List<string[]>();
            SQLDirectReader r = new SQLDirectReader(SqlPool);
            r.RawTraitement += Reader =>
            {
                IDbCommand cmd = Reader.CreateCommand(sql);
                try
                {
                    Parametre(cmd, "n", Numero);
                    Parametre(cmd, "t", (Texte ?? "").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_"));
                    Parametre(cmd, "i", IgnoreRef ?? "");
                    using (IDataReader d = cmd.ExecuteReader())
                        while (d.Read())
                            lignes.Add(new[] { Convert.ToString(d.GetValue(0)), Convert.ToString(d.GetValue(1)) });
                }
                finally
                {
                    Reader.CloseCommand(cmd);
                }
            };
            r.Execute();
            return lignes;
        }

        private static void Parametre(IDbCommand Cmd, string Nom, string Valeur)
        {
            if (!Cmd.CommandText.Contains("@" + Nom)) return;
            IDbDataParameter p = Cmd.CreateParameter();
            p.ParameterName = Nom;
            p.DbType = DbType.String;
            p.Value = Valeur ?? "";
            Cmd.Parameters.Add(p);
        }

        private string[] Choisir(List<string[]> Lignes)
        {
            using (Form f = new Form { Text = LoadPack.Translate("Choix"), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                if (!FormSize.IsEmpty) f.Size = FormSize;
                ListBox liste = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                foreach (string[] l in Lignes) liste.Items.Add(l[1]);
                liste.SelectedIndex = 0;
                Button ok = new Button { Text = LoadPack.Translate("Valider"), Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                liste.DoubleClick += (s, e) => f.DialogResult = DialogResult.OK;
                f.Controls.Add(liste);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                return f.ShowDialog(FindForm()) == DialogResult.OK && liste.SelectedIndex >= 0 ? Lignes[liste.SelectedIndex] : null;
            }
        }
    }
}
