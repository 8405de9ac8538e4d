/*
 * Edits one member record in four text boxes, with two ways to create one: a new client family
 * with its head member, or a new member of an existing family. Loading reads the member whose
 * number is in _Reference and fills the boxes. Saving first requires a name, then builds either an
 * update or the variant's insert and sends it to the replicator for the current shop. On creation,
 * the new member number comes back into _Reference. Champs feeds the update and both inserts, so
 * the same four trimmed columns are written in every case.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateRecord;

namespace Clients
{
    /// <summary>
    /// Fiche d'un membre (client) : nom, prénom, téléphone, courriel. Créée, elle écrit le membre (et,
    /// pour un nouveau client, sa famille) par le réplicateur ; GetActiveReference rend le numéro du membre.
    /// </summary>
    public abstract class FicheMembre : RecordObjectControl
    {
        private readonly TextBox _Nom = new TextBox { Width = 220 };
        private readonly TextBox _Prenom = new TextBox { Width = 220 };
        private readonly TextBox _Tel = new TextBox { Width = 160 };
        private readonly TextBox _Mail = new TextBox { Width = 220 };

        protected FicheMembre()
        {
            TableLayoutPanel Grille = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
            // Each pair adds a label and then its box, so the two-column grid puts every label to
            // the left of its field.
            foreach (KeyValuePair<string, Control> Champ in new Dictionary<string, Control> { { "Nom", _Nom }, { "Prénom", _Prenom }, { "Téléphone", _Tel }, { "Courriel", _Mail } })
            {
                Grille.Controls.Add(new Label { Text = LoadPack.Translate(Champ.Key), AutoSize = true });
                Grille.Controls.Add(Champ.Value);
            }
            Controls.Add(Grille);
            Grille.BringToFront();
            FocusControl = _Nom;
        }

        protected override string GetSQLTableName()
        {
            return "membre";
        }

        protected Field[] Champs()
        {
            // Values are trimmed the same way as in CheckData, so the name that is saved is the
            // one that was checked.
            return new[] { new Field("nom", _Nom.Text.Trim()), new Field("prenom", _Prenom.Text.Trim()), new Field("tel1", _Tel.Text.Trim()), new Field("mail", _Mail.Text.Trim()) };
        }

        protected override bool CheckData()
        {
            if (_Nom.Text.Trim() != "") return true;
            MessageBox.Show(this, LoadPack.Translate("Le nom du client est obligatoire."), LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }

        protected override object LoadingData(Traitment ReadingTraitment)
        {
            string[] Membre = null;
            // COALESCE turns NULL columns into empty strings, so the GetString calls below never
            // meet DBNull. Apostrophes in the reference are doubled to keep it inside the SQL
            // literal.
            SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions,
                "SELECT COALESCE(nom, ''), COALESCE(prenom, ''), COALESCE(tel1, ''), COALESCE(mail, '') FROM membre WHERE no_membre = '" + Convert.ToString(_Reference).Replace("'", "''") + "'");
            Reader.DatasTraitment += (SQLDirectReader r, SQLReaderResult Result) =>
            {
                // Only the first row is read. With no row, Membre stays null and DataLoaded leaves
                // the boxes unchanged.
                if (Result.DataReader.Read())
                    Membre = new[] { Result.DataReader.GetString(0), Result.DataReader.GetString(1), Result.DataReader.GetString(2), Result.DataReader.GetString(3) };
            };
            Reader.Execute(ReadingTraitment);
            return Membre;
        }

        protected override void DataLoaded(object LoadedData)
        {
            string[] Membre = LoadedData as string[];
            if (Membre == null) return;
            _Nom.Text = Membre[0];
            _Prenom.Text = Membre[1];
            _Tel.Text = Membre[2];
            _Mail.Text = Membre[3];
        }

        /// <summary>Création : l'instruction du nouvel enregistrement ; la modification met à jour le membre.</summary>
        protected abstract Instruction Creation();

        protected override object PrepareSaving(ref bool Cancel)
        {
            // The replicator always receives a batch of one instruction: the variant's insert in
            // creation, otherwise an update keyed on the current reference.
            return new Instructions { IsInCreation ? Creation() : new InstructionUpdate("membre", Champs(), Convert.ToString(_Reference)) };
        }

        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            RepClient.RepMessage Reponse = SGBDM.SendToReplicateur(WritingTraitment, GetOpPriority(), (Instructions)Data, SGBDM.Replicateur.CurrentService.NoMagasin);
            // Any answer other than Ok becomes an exception, so _Reference is never replaced after
            // a failed write.
            if (Reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                throw new RepGestionBase.RepException(Reponse);
            // The reply's StrErr holds the XML of the numbers given to inserted rows; the one for
            // membre becomes the new reference.
            if (IsInCreation)
                _Reference = TemplateObjet.SerializableXml<NoReturns>.LoadFromXML(Reponse.StrErr).ReturnNo_Interne("membre");
        }
    }

    /// <summary>Nouveau client (famille et son membre chef de famille), ou modification d'un membre (LoadData de son numéro).</summary>
    public class ClientsModif : FicheMembre
    {
        public ClientsModif()
        {
            Text = LoadPack.Translate("Client");
        }

        protected override Instruction Creation()
        {
            // The family row is the outer insert and the member insert is nested in its
            // Instructions, so both travel as a single instruction.
            InstructionInsert Famille = new InstructionInsert("familleclient", new Field("date_create", DateTime.Now), new Field("no_magasin", SGBDM.Replicateur.CurrentService.NoMagasin), new Field("quarantaine", 0));
            // Same four fields as an edit, plus chef set to true, which marks this member as head
            // of the new family.
            List<Field> Membre = new List<Field>(Champs()) { new Field("chef", true), new Field("quarantaine", 0) };
            Famille.Instructions.Add(new InstructionInsert("membre", Membre.ToArray()));
            return Famille;
        }
    }

    /// <summary>Nouveau membre d'une famille de clients (SetBrowseContext : le numéro de la famille).</summary>
    public class MembreModif : FicheMembre
    {
        private string _No_FamilleClient = "";

        public MembreModif()
        {
            Text = LoadPack.Translate("Membre");
        }

        public override void SetBrowseContext(object Data)
        {
            // If this is never called, the number stays empty and the member insert carries an
            // empty no_familleclient.
            _No_FamilleClient = Convert.ToString(Data);
        }

        protected override Instruction Creation()
        {
            List<Field> Membre = new List<Field>(Champs()) { new Field("no_familleclient", _No_FamilleClient), new Field("chef", false), new Field("quarantaine", 0) };
            return new InstructionInsert("membre", Membre.ToArray());
        }
    }
}
