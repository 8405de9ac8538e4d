using System;
using System.Collections.Generic;
using System.Data;
using DesignProgress;
using LienSGBDM;
using RepGestionBase.Replication;

namespace TemplateRecord
{
    /// <summary>
    /// Fiche d'une ligne d'une table (GetSQLTableName, clé no_&lt;table&gt;) sans objet métier : la ligne est lue
    /// en colonnes (Valeurs), l'écran la montre (DataLoaded) et donne ses champs (Implementation) ; seuls les
    /// champs changés sont envoyés au réplicateur (insertion en création, mise à jour sinon).
    /// </summary>
    public class RecordSQLObject : RecordObjectControl
    {
        /// <summary>Colonnes de la ligne lue (vide en création)</summary>
        protected Dictionary<string, object> Valeurs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Champs de l'écran à écrire</summary>
        protected virtual void Implementation(Fields Champs)
        {
        }

        /// <summary>Valeur lue d'une colonne, en texte ("" pour NULL ou absente)</summary>
        protected string Valeur(string Colonne)
        {
            object v;
            return Valeurs.TryGetValue(Colonne, out v) && v != null && !(v is DBNull) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        protected override void OnOpeningCreation()
        {
            base.OnOpeningCreation();
            Valeurs.Clear();
        }

        protected override object LoadingData(Traitment ReadingTraitment)
        {
            var lu = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var reader = new RepGestionSQL.SQLDirectReader(SGBDM.ListeConnexions);
            reader.RawTraitement += r =>
            {
                IDbCommand cmd = r.CreateCommand(string.Format("SELECT * FROM {0} WHERE no_{0} = @no", GetSQLTableName()));
                try
                {
                    IDbDataParameter p = cmd.CreateParameter();
                    p.ParameterName = "no";
                    p.Value = Convert.ToInt64(_Reference);
                    cmd.Parameters.Add(p);
                    using (IDataReader dr = cmd.ExecuteReader())
                        if (dr.Read())
                            for (int i = 0; i < dr.FieldCount; i++) lu[dr.GetName(i)] = dr.GetValue(i);
                }
                finally { r.CloseCommand(cmd); }
            };
            reader.Execute(ReadingTraitment);
            if (lu.Count == 0) throw new logger.UEG_Exception(16777242);
            Valeurs = lu;
            return lu;
        }

        /// <summary>Champs de l'écran qui diffèrent de la ligne lue</summary>
        private Fields Changements()
        {
            Fields champs = new Fields(), changes = new Fields();
            Implementation(champs);
            foreach (Field f in champs)
            {
                string v = f.Value == null || f.Value is DBNull ? "" : Convert.ToString(f.Value, System.Globalization.CultureInfo.InvariantCulture);
                if (IsInCreation || v != Valeur(f.Name)) changes.Add(f);
            }
            return changes;
        }

        /// <summary>Instruction d'écriture des champs changés ; sans changement, rien n'est enregistré.</summary>
        protected override object PrepareSaving(ref bool Cancel)
        {
            Fields changes = Changements();
            if (changes.Count == 0)
            {
                Cancel = true;
                if (CloseWindowAfterSave) GetWindow().Close();
                return null;
            }
            Instruction i = IsInCreation ? (Instruction)new InstructionInsert(GetSQLTableName(), changes) : new InstructionUpdate(GetSQLTableName(), changes, _Reference);
            return new Instructions { i };
        }

        protected override void WritingData(Traitment WritingTraitment, object Data)
        {
            if (Parametre.Params.DesignMode)
                return;
            var reponse = SGBDM.SendToReplicateur(WritingTraitment, GetOpPriority(), (Instructions)Data, No_Magasins);
            if (reponse.AnswerCode != RepClient.RepMessage.AnswerStatus.Ok)
                throw new RepGestionBase.RepException(reponse);
            if (IsInCreation)
            {
                var noi = TemplateObjet.SerializableXml<NoReturns>.LoadFromXML(reponse.StrErr).ReturnNo_Interne(GetSQLTableName());
                if (noi.Length > 0) _Reference = noi;
            }
        }

        public override bool ContainHasBeenModified()
        {
            return Changements().Count > 0;
        }
    }
}
