using System;
using System.Windows.Forms;
using AvForm;
using Browse;
using DesignProgress;
using LienSGBDM;
using Listes;
using LoadResources;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace Referencier.TableRef
{
    /// <summary>
    /// Fenêtre de mappage d'une table pour un référencier : chaque fiche de la table (libellé) et le code que
    /// le fournisseur lui donne, gardé dans ref_[table] (no_param_referencier, code_[table], no_[table]),
    /// où les importations le lisent. Le code se saisit dans la liste ; vide, le mappage est retiré.
    /// </summary>
    public class RefMappage : VForm
    {
        /// <summary>
        /// The table name is built into every SQL string of the window: the row key, the code
        /// subquery, and the ref_ table and its columns.
        /// </summary>
        private readonly string _Table;
        private readonly BrowseColumnHeader _Code;
        protected AvTextBox.AvRechFile avReferencier;
        protected Browse.Browse browse1;

        protected RefMappage(string Table, string ChampLibelle, string Titre)
        {
            _Table = Table;
            Text = Titre;
            Size = new System.Drawing.Size(520, 480);
            avReferencier = new AvTextBox.AvRechFile { TableToUse = AvTextBox.AvRechFile.table.param_referencier, Dock = DockStyle.Top, Name = "avReferencier" };
            avReferencier.AvValidated += (s, e) => GeneListe();
            // Both column expressions use the alias "t". The row key no_<table> is read back by
            // GetChampDeReference when a code is entered.
            browse1 = new Browse.Browse { Dock = DockStyle.Fill, Name = "browse1", SqlAddTable = Table + " AS t", SqlChampDeReference = "t.no_" + Table, SaisieBox = true };
            _Code = new BrowseColumnHeader { Text = LoadPack.Translate("Code fournisseur"), Width = 150, ColonneEdit = true };
            _Code.TypeSaisie = (ColumnInputType)browse1.ControlSaisies.Add(new AvSaisie.Champs.EditBoxVte());
            // COALESCE shows an empty label rather than NULL.
            browse1.Columns.AddRange(new ColumnHeader[] { new BrowseColumnHeader { Text = LoadPack.Translate("Libellé"), ChampSQL = "COALESCE(t." + ChampLibelle + ", '')", AutoTrie = true, Width = 250 }, _Code });
            browse1.ValideChampSaisie += browse1_ValideChampSaisie;
            // Docked controls are laid out from the last added to the first. The label takes the
            // top edge first, the search box goes below it, and the list, added first, fills what
            // is left.
            Controls.Add(browse1);
            Controls.Add(avReferencier);
            Controls.Add(new Label { Text = LoadPack.Translate("Référencier"), Dock = DockStyle.Top, AutoSize = true });
        }

        /// <summary>Base lue par la fenêtre (celle du poste par défaut).</summary>
        public ISqlConnectionsPool SqlPool
        {
            get { return browse1.SqlPool; }
            set { browse1.SqlPool = value; avReferencier.SqlPool = value; }
        }

        /// <summary>Référencier montré (0 : aucun) ; l'affecter relit la liste.</summary>
        public long Referencier
        {
            get { return avReferencier.ChoixNo; }
            // Setting the value reloads the list at once. Changing it in the search box reloads
            // through AvValidated.
            set { avReferencier.ChoixNo = value; GeneListe(); }
        }

        /// <summary>Relit les fiches et leur code pour le référencier choisi.</summary>
        public void GeneListe()
        {
            // MAX keeps the subquery to one value even if ref_<table> holds several rows for a
            // fiche and referencier. COALESCE shows '' when there is no mapping. For example, with
            // "saison" and referencier 12 the filter reads "r.no_saison = t.no_saison AND
            // r.no_param_referencier = 12".
            _Code.ChampSQL = string.Format("COALESCE((SELECT MAX(r.code_{0}) FROM ref_{0} AS r WHERE r.no_{0} = t.no_{0} AND r.no_param_referencier = {1}), '')", _Table, Referencier);
            browse1.GeneListeNonThread();
        }

        private void browse1_ValideChampSaisie(object sender, EventArgsEdit e)
        {
            // With no referencier chosen, the entry is refused and nothing is written.
            if (Referencier == 0)
            {
                e.Valide = false;
                return;
            }
            long NoInterne = Convert.ToInt64(browse1.GetChampDeReference(e.Ligne));
            // A null entry or one of only spaces gives "", which removes the mapping.
            string Code = Convert.ToString(e.ControlSaisie.Donnee).Trim();
            // The referencier is read once here, so both instructions carry the same number.
            long NoReferencier = Referencier;
            Instructions Liste = new Instructions();
            // The delete runs first, so a new code replaces every earlier row of the pair. With an
            // empty code, only the delete is sent.
            Liste.Add(new InstructionDeleteWithCondition("ref_" + _Table, "no_param_referencier = {0} AND no_" + _Table + " = {1}",
                new Field("no_param_referencier", NoReferencier), new Field("no_" + _Table, NoInterne)));
            if (Code != "")
                Liste.Add(new InsInsertMagic("ref_" + _Table, new Field("no_param_referencier", NoReferencier), new Field("code_" + _Table, Code), new Field("no_" + _Table, NoInterne)));
            Traitment Ecriture = new Traitment(LoadPack.Translate("Enregistrement..."));
            // Both instructions go in one send, so the delete and the insert travel together.
            Ecriture.TraitmentProc += (Traitment Source, ProgressStats Stats) => new ContexteFrontEnd(Source).SendToReplicateur(Liste);
            Ecriture.BeginExecute(this);
        }
    }

    /// <summary>
    /// The window title uses the label the user's settings give to each category or level.
    /// </summary>
    public class RefCategorie1 : RefMappage { public RefCategorie1() : base("categorie1", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Categorie1)) { } }
    public class RefCategorie2 : RefMappage { public RefCategorie2() : base("categorie2", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Categorie2)) { } }
    public class RefCategorie3 : RefMappage { public RefCategorie3() : base("categorie3", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Categorie3)) { } }
    public class RefCategorie4 : RefMappage { public RefCategorie4() : base("categorie4", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Categorie4)) { } }
    public class RefNiveau1 : RefMappage { public RefNiveau1() : base("niveau1", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Niveau1)) { } }
    public class RefNiveau2 : RefMappage { public RefNiveau2() : base("niveau2", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Niveau2)) { } }
    public class RefNiveau3 : RefMappage { public RefNiveau3() : base("niveau3", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Niveau3)) { } }
    public class RefNiveau4 : RefMappage { public RefNiveau4() : base("niveau4", "libelle", LoadPack.StringFormat("Mappage {0}", Parametre.CurrentUser.Params.Comportement.Niveau4)) { } }
    public class RefCollection : RefMappage { public RefCollection() : base("collection", "libelle", LoadPack.Translate("Mappage collection")) { } }
    public class RefMagasin : RefMappage { public RefMagasin() : base("magasin", "nom", LoadPack.Translate("Mappage magasin")) { } }
    public class RefMarque : RefMappage { public RefMarque() : base("marque", "nom", LoadPack.Translate("Mappage marque")) { } }
    public class RefRFS : RefMappage { public RefRFS() : base("sous_famille", "libelle", LoadPack.Translate("Mappage sous-famille")) { } }
    public class RefSaison : RefMappage { public RefSaison() : base("saison", "libelle", LoadPack.Translate("Mappage saison")) { } }
}
