using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using mellaNia.Common;
using mellaNia.EDI;
using MelnoBex;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace Referencier.Importateur
{
    /// <summary>
    /// Importation d'un fichier de référencier : chaque ligne donne le code du fournisseur puis le libellé de la
    /// fiche (catégorie, niveau, collection, magasin, marque, sous-famille ou saison) ; la fiche de ce libellé
    /// reçoit le mappage (ref_[table]) du référencier choisi. Les libellés inconnus sont listés.
    /// </summary>
    public class InterfaceImportation : VForm
    {
        /// <summary>Type d'importation : table mappée et colonne de son libellé.</summary>
        internal static readonly Dictionary<TImp, string[]> Tables = new Dictionary<TImp, string[]>
        {
            { TImp.Cat1, new[] { "categorie1", "libelle" } }, { TImp.Cat2, new[] { "categorie2", "libelle" } },
            { TImp.Cat3, new[] { "categorie3", "libelle" } }, { TImp.Cat4, new[] { "categorie4", "libelle" } },
            { TImp.Niv1, new[] { "niveau1", "libelle" } }, { TImp.Niv2, new[] { "niveau2", "libelle" } },
            { TImp.Niv3, new[] { "niveau3", "libelle" } }, { TImp.Niv4, new[] { "niveau4", "libelle" } },
            { TImp.Collection, new[] { "collection", "libelle" } }, { TImp.Magasin, new[] { "magasin", "nom" } },
            { TImp.Marque, new[] { "marque", "nom" } }, { TImp.RFS, new[] { "sous_famille", "libelle" } },
            { TImp.Saison, new[] { "saison", "libelle" } },
        };

        protected AvTextBox.AvRechFile avReferencier;
        protected VComboBox vType, vSeparateur;
        protected VTextBox vFichier, vCompteRendu;

        public InterfaceImportation()
        {
            Text = LoadPack.Translate("Importation de référenciers");
            Size = new System.Drawing.Size(520, 420);
            avReferencier = new AvTextBox.AvRechFile { TableToUse = AvTextBox.AvRechFile.table.param_referencier, Dock = DockStyle.Top, Name = "avReferencier" };
            vType = new VComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Name = "vType" };
            foreach (TImp t in Tables.Keys)
                vType.Items.Add(new ElementType(t));
            vType.SelectedIndex = 0;
            vSeparateur = new VComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Name = "vSeparateur", DataSource = Enum.GetValues(typeof(TSeparateur)) };
            vFichier = new VTextBox { Dock = DockStyle.Top, Name = "vFichier" };
            Button Parcourir = new VButton { Text = LoadPack.Translate("Fichier..."), Dock = DockStyle.Top };
            Parcourir.Click += (s, e) =>
            {
                using (OpenFileDialog Choix = new OpenFileDialog())
                    if (Choix.ShowDialog(this) == DialogResult.OK)
                        vFichier.Text = Choix.FileName;
            };
            Button Importer = new VButton { Text = LoadPack.Translate("Importer"), Dock = DockStyle.Bottom };
            Importer.Click += Importer_Click;
            vCompteRendu = new VTextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Name = "vCompteRendu" };
            Controls.Add(vCompteRendu);
            foreach (Control c in new Control[] { Parcourir, vFichier, vSeparateur, vType, avReferencier })
                Controls.Add(c);
            Controls.Add(Importer);
        }

        private class ElementType
        {
            public readonly TImp Type;
            public ElementType(TImp Type) { this.Type = Type; }
            public override string ToString() { return EnumDescription.ReturnDescription(Type); }
        }

        private void Importer_Click(object sender, EventArgs e)
        {
            if (!avReferencier.CheckMustExist(true) || !File.Exists(vFichier.Text))
                return;
            long NoReferencier = avReferencier.ChoixNo;
            TImp Type = ((ElementType)vType.SelectedItem).Type;
            TSeparateur Separateur = (TSeparateur)vSeparateur.SelectedItem;
            string[] Lignes = File.ReadAllLines(vFichier.Text, Encoding.UTF8);
            List<string> Inconnus = null;
            Traitment Import = new Traitment(LoadPack.Translate("Importation..."));
            Import.TraitmentProc += (Traitment Source, ProgressStats Stats) => Inconnus = Importe(new ContexteFrontEnd(Source), NoReferencier, Type, Lignes, Separateur);
            Import.TraitmentComplete += (Traitment Source, Exception Erreur, ref bool Traitee) =>
            {
                if (Erreur == null)
                    vCompteRendu.Text = LoadPack.StringFormat("{0} ligne(s) lue(s), {1} libellé(s) inconnu(s)", Lignes.Length, Inconnus.Count) + Environment.NewLine + string.Join(Environment.NewLine, Inconnus);
            };
            Import.BeginExecute(this);
        }

        /// <summary>
        /// Écrit par le service le mappage de chaque ligne « code ; libellé » dont le libellé (sans tenir compte de
        /// la casse) désigne une fiche de la table du type ; rend les libellés inconnus. Une ligne sans code est laissée.
        /// </summary>
        public static List<string> Importe(ContexteMetier Contexte, long NoReferencier, TImp Type, IEnumerable<string> Lignes, TSeparateur Separateur)
        {
            string Table = Tables[Type][0];
            Dictionary<string, long> Fiches = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Contexte.SQLReader(string.Format("SELECT no_{0}, COALESCE({1}, '') FROM {0}", Table, Tables[Type][1]), delegate (SQLReaderResult R)
            {
                Fiches[R.DataReader.GetString(1).Trim()] = R.DataReader.GetInt64(0);
            });
            List<string> Inconnus = new List<string>();
            Instructions Liste = new Instructions();
            foreach (string Ligne in Lignes)
            {
                List<string> Champs = LecteurFile.AvSplit(Ligne, Separateur);
                if (Champs.Count < 2 || Champs[0].Trim() == "")
                    continue;
                long No;
                if (!Fiches.TryGetValue(Champs[1].Trim(), out No))
                {
                    Inconnus.Add(Champs[1].Trim());
                    continue;
                }
                Liste.Add(new InstructionDeleteWithCondition("ref_" + Table, "no_param_referencier = {0} AND no_" + Table + " = {1}", new Field("no_param_referencier", NoReferencier), new Field("no_" + Table, No)));
                Liste.Add(new InsInsertMagic("ref_" + Table, new Field("no_param_referencier", NoReferencier), new Field("code_" + Table, Champs[0].Trim()), new Field("no_" + Table, No)));
            }
            if (Liste.Count > 0)
                Contexte.SendToReplicateur(Liste);
            return Inconnus;
        }
    }
}
