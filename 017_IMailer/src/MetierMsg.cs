using System.Data;
using System.Globalization;
using System.IO;
using RepGestionBase;
using RepGestionSQL;

namespace IMailer
{
    /// <summary>
    /// Opérations sur les messages internes
    /// </summary>
    public static class MetierMsg
    {
        /// <summary>
        /// Ecrit la pièce jointe dans Filename.
        /// </summary>
        public static void DownloadAttachment(ContexteMetier Contexte, MetierMsgAttachement PJ, string Filename)
        {
            using (FileStream Sortie = File.Create(Filename))
                CopyTo(Contexte, PJ, Sortie);
        }

        /// <summary>
        /// Copie le contenu de la pièce jointe dans Sortie : depuis sa source locale tant qu'elle n'est
        /// pas en base, sinon depuis ses blocs en base, dans l'ordre.
        /// </summary>
        public static void CopyTo(ContexteMetier Contexte, MetierMsgAttachement PJ, Stream Sortie)
        {
            if (PJ.NoAttachment == "")
            {
                byte[] Donnees = PJ.AttachmentDataSource ?? File.ReadAllBytes(PJ.AttachmentDataSourceFilename);
                Sortie.Write(Donnees, 0, Donnees.Length);
                return;
            }
            Contexte.SQLReader(delegate(SQLDirectReader Reader)
            {
                IDbCommand Command = Reader.CreateCommand("SELECT data FROM piece_jointe_data WHERE no_piece_jointe = @pj ORDER BY ordre");
                IDbDataParameter P = Command.CreateParameter();
                P.ParameterName = "pj";
                P.Value = long.Parse(PJ.NoAttachment, CultureInfo.InvariantCulture);
                Command.Parameters.Add(P);
                using (IDataReader R = Command.ExecuteReader())
                    while (R.Read())
                    {
                        Reader.CancelCheck();
                        if (!R.IsDBNull(0))
                        {
                            byte[] Bloc = (byte[])R.GetValue(0);
                            Sortie.Write(Bloc, 0, Bloc.Length);
                        }
                    }
            });
        }
    }
}
