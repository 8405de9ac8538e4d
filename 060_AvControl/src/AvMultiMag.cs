using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using AvForm;
using Filters;
using LoadResources;
using RepGestionSQL;

namespace AvControl
{
    /// <summary>
    /// Choix de plusieurs magasins : les magasins de la base (hors quarantaine, sous le filtre
    /// LiaisonFiltre ou, à défaut, le filtre de session de l'utilisateur), à cocher ; Tous et
    /// Aucun cochent ou décochent tout. Les magasins sont désignés par leur no_magasin.
    /// </summary>
    public class AvMultiMag : UserControl
    {
        private readonly CheckedListBox _Liste = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        private readonly List<string> _Numeros = new List<string>();
        private List<string> _Attente = new List<string>();
        private bool _Lu, _Change;
        private VCtrlHotSpot _Erreur;

        /// <summary>Levé quand l'utilisateur change la sélection (pas par IncludeListMags).</summary>
        public event EventHandler EvChangeSelection;

        public AvMultiMag()
        {
            FlowLayoutPanel barre = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            Button tous = new Button { Text = LoadPack.Translate("Tous"), AutoSize = true };
            Button aucun = new Button { Text = LoadPack.Translate("Aucun"), AutoSize = true };
            tous.Click += (s, e) => { SelectTousMagasin(); Signale(); };
            aucun.Click += (s, e) => { IncludeListMags(new List<string>()); Signale(); };
            barre.Controls.Add(tous);
            barre.Controls.Add(aucun);
            Controls.Add(_Liste);
            Controls.Add(barre);
            _Liste.ItemCheck += (s, e) => { if (!_Change) BeginInvoke((Action)Signale); };
        }

        /// <summary>Base lue (par défaut celle du poste, LienSGBDM.SGBDM.ListeConnexions).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ISqlConnectionsPool SqlPool
        {
            get { return _SqlPool ?? LienSGBDM.SGBDM.ListeConnexions; }
            set { _SqlPool = value; }
        }
        private ISqlConnectionsPool _SqlPool;

        /// <summary>Filtre qui borne les magasins proposés (null : le filtre de session).</summary>
        [DefaultValue(null)]
        public FilterComponent LiaisonFiltre { get; set; }

        private void Signale()
        {
            if (_Erreur != null) { _Erreur.Close(); _Erreur = null; }
            if (EvChangeSelection != null) EvChangeSelection(this, EventArgs.Empty);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!DesignMode) Charge();
        }

        /// <summary>Relit les magasins proposés, en gardant la sélection.</summary>
        public void Charge()
        {
            List<string> selection = GetListMags();
            string sql = "SELECT no_magasin, code_magasin, nom FROM magasin";
            FilterComponent filtre = LiaisonFiltre ?? new ExtractionWindow.FrontEndFilterComponent();
            filtre.FilterQuery(sql);
            string condition = filtre.SQLFilter;
            sql += " WHERE COALESCE(magasin.quarantaine, 0) = 0" + (condition != "" ? " AND " + condition : "") + " ORDER BY code_magasin, nom";
            List<string[]> lignes = new List<string[]>();
            new SQLDirectReader(SqlPool, sql).OnData((r, res) =>
            {
                while (res.DataReader.Read())
                    lignes.Add(new[] { Convert.ToString(res.DataReader.GetValue(0)), Convert.ToString(res.DataReader.GetValue(1)), Convert.ToString(res.DataReader.GetValue(2)) });
            }).Execute();
            _Change = true;
            _Liste.Items.Clear();
            _Numeros.Clear();
            foreach (string[] l in lignes)
            {
                _Numeros.Add(l[0]);
                _Liste.Items.Add((l[1] + " " + l[2]).Trim(), selection.Contains(l[0]));
            }
            _Change = false;
            _Lu = true;
        }

        /// <summary>Coche tous les magasins proposés.</summary>
        public void SelectTousMagasin()
        {
            if (!_Lu) Charge();
            IncludeListMags(new List<string>(_Numeros));
        }

        /// <summary>Coche exactement les magasins de Mags (no_magasin).</summary>
        public void IncludeListMags(List<string> Mags)
        {
            _Attente = new List<string>(Mags ?? new List<string>());
            _Change = true;
            for (int i = 0; i < _Numeros.Count; i++)
                _Liste.SetItemChecked(i, _Attente.Contains(_Numeros[i]));
            _Change = false;
            if (_Erreur != null) { _Erreur.Close(); _Erreur = null; }
        }

        /// <summary>No_magasin des magasins cochés.</summary>
        public List<string> GetListMags()
        {
            if (!_Lu) return new List<string>(_Attente);
            List<string> r = new List<string>();
            for (int i = 0; i < _Numeros.Count; i++)
                if (_Liste.GetItemChecked(i)) r.Add(_Numeros[i]);
            return r;
        }

        /// <summary>
        /// Vrai si la saisie est en erreur (aucun magasin coché) ; Afficher la signale sur le contrôle.
        /// </summary>
        public bool ControlSaisie(bool Afficher)
        {
            if (GetListMags().Count > 0) return false;
            if (Afficher && _Erreur == null) _Erreur = new VCtrlHotSpot(this, 150994945);
            return true;
        }
    }
}
