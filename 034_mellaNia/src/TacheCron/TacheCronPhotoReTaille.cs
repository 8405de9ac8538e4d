/*
 * Shrinks stored photos whose width or height exceeds a configured maximum, as a cron task that
 * writes its own application log. Run collects photo numbers, loads each image, and passes
 * oversized ones to Photo, which builds an update instruction with the new data, size and MD5.
 * Each update goes through _SendToReplicateur as a replicated operation. Messages and exceptions
 * build up in _LogWriter and are written once by _WriteLog in the finally block, whose result
 * decides OutArgs.IsError.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using RepGestionBase;
using RepGestionBase.Utilitaire;
using RepGestionBase.Replication;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using ICSharpCode.SharpZipLib.Zip;


using TemplateObjet;
using norroZo.Utilitaire;
using LoadResources;
using IOLicence;
using RepGestionSQL;
using RepCommon;
using RepCommon.Constantes;

namespace mellaNia.TacheCron
{
    public class TacheCronPhotoReTaille : CronTacheWithArgs<CronArgsPhotoReTaille>
    {

        /// <summary>
        /// Internal number of the LogApplicatif row; empty until _WriteLog has inserted it, after
        /// which later writes by this instance update that row.
        /// </summary>
        string _No_LogApplicatif = "";
        LogWriter _LogWriter;

        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {

            // Automatic log creation is turned off because this task writes its own log through
            // _LogWriter and _WriteLog.
            Flags |= CronTabOptions.DontCreateAutoLog;

            OutArgs.IsError = false;

            _LogWriter = new LogWriter(LoadPack.StringFormat("ReTaillage automatique des photos"), TypeLogApplicatif.ReTaillagePhotos, ctx.Pool.BaseSchema);

            try
            {

                List<long> listphoto = new List<long>();

                // Photos are only listed when ReTailleModele is set; otherwise the list stays
                // empty, the loop does nothing and the message reports 0.
                if (_Configuration.ReTailleModele)
                {
                    StringBuilder str = new StringBuilder();
                    str.Append("SELECT no_photo ");
                    str.Append("FROM photo ");
                    str.Append("LEFT JOIN listesequencephoto USING(no_photo) ");
                    str.Append("LEFT JOIN critmod USING(no_sequencephoto) ");
                    // The null test on critmod makes the LEFT JOINs act as inner joins, so only
                    // photos linked to a critmod sequence are kept; a photo linked through several
                    // sequences comes back once per link.
                    str.Append("WHERE critmod.no_sequencephoto is not null");

                    SQLDirectReader lecteurListe = new SQLDirectReader(
                                ctx.SqlConnection,
                                str.ToString()
                            );
                    lecteurListe.DatasTraitment
                            +=(Reader, SqlDataResult)
                                =>
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Reader
                                            .CancelCheck();
                                        listphoto.Add(SqlDataResult.DataReader.GetInt64(0));
                                    }
                                };
                    lecteurListe.Execute(
                        ctx.ProgressTraitment
                            );
                }

                // The progress step is sized to the number of listed photos before any image is
                // loaded.
                ctx.ProgressTraitment.Stats.ChangeToStep(0, listphoto.Count);
                ctx.ProgressTraitment.Stats.Invalidate();

                int nbphotosmade = 0;

                foreach (long no_photo in listphoto)
                {
                    // The counter advances before loading, so photos that are skipped or fail
                    // still count as progress.
                    ctx.ProgressTraitment.Stats.CurrentNbMade++;

                    Image photo = null;

                    StringBuilder sql = new StringBuilder();
                    sql.Append("SELECT data ");
                    sql.Append("FROM photo AS p ");
                    sql.AppendFormat("WHERE p.no_photo = {0} ", no_photo);

                    SQLDirectReader lecteurPhoto = new SQLDirectReader(
                                ctx.SqlConnection,
                                sql.ToString()
                            );
                    lecteurPhoto.DatasTraitment
                            +=(Reader, SqlDataResult)
                                =>
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Reader
                                            .CancelCheck();

                                        // If the query returned several rows, only the last
                                        // decoded image would be kept; no_photo is expected to
                                        // match one row.
                                        photo = StringSQL.ImgFromSQL(SqlDataResult.DataReader.GetString(0));
                                    }
                                };
                    lecteurPhoto.Execute(
                            ctx.ProgressTraitment
                            );

                    if (photo != null)
                    {
                        // Strictly greater: with TailleMax 1024, a 1200x800 photo is resized but a
                        // 1024x1024 one is left unchanged.
                        if (photo.Height > _Configuration.TailleMax || photo.Width > _Configuration.TailleMax)
                        {
                            // Any error while resizing or sending one photo ends only that photo:
                            // it is not counted and the loop moves on.
                            try
                            {
                                // The out argument replaces the local photo with the resized image
                                // returned by Photo.
                                _SendToReplicateur(ctx, Photo(no_photo, photo, _Configuration.TailleMax, out photo));
                                nbphotosmade++;
                            }
                            catch
                            {

                            }
                        }
                    }
                }
                _Message(LoadPack.StringFormat("Nombre de photos traitées : {0}", nbphotosmade));
            }

            catch (Exception e)
            {
                _WriteException(e);
            }
            finally
            {
                // The log is written even when the try block threw, so exceptions recorded by
                // _WriteException are saved.
                _WriteLog(ctx);
            }

            // Any log level other than Information, such as an error from _WriteException, marks
            // the run as failed.
            if (_LogWriter.NiveauErreur != Typeligne.Information)
                OutArgs.IsError = true;

        }

        void TacheCronPhotoReTaille_UploadProgress(CronTache Tache, CronTache.UploadProgressEventArgs Args)
        {
            Args.PercentProgress = 10;
        }

        /// <summary>
        /// A positive PhotosSizeMax is the size limit; zero or less falls back to the current
        /// user's diaporama insert size. The resized image is saved to bytes, hashed to hex MD5,
        /// and sent as base64 in an update of table photo keyed by no_photo.
        /// </summary>
        public static InstructionUpdate Photo(long no_photo, Image Img, int PhotosSizeMax, out Image Image_out)
        {

            #region Blobs
            Image img = Img;
            //Manage the case when there are streams to dispose
            MemoryStream Asteam = null;
            try
            {
                if (PhotosSizeMax > 0)
                {
                    img = LoadPack.RetailImg(Img, PhotosSizeMax);
                }
                else
                {
                    img = LoadPack.RetailImg(Img, Parametre.CurrentUser.Params.Comportement.DiaporamaInsertPhotoMaxSize);
                }

                byte[] sourceImg = LoadPack.HiResSaveImg(img, null);

                string source_md5 = Md5Hash.HexaHash(sourceImg);


                return new InstructionUpdate("photo",
                    new Field[] {
                        new Field("md5", source_md5),
                        new Field("size", sourceImg.Length),
                        new Field("data", System.Convert.ToBase64String(sourceImg))
                    },
                    no_photo.ToString()
                );
            }
            finally
            {
                if (Asteam != null)
                    Asteam.Close();
                // Set in finally so the caller always gets an image: the resized one, or the input
                // if RetailImg threw.
                Image_out = img;
            }

            #endregion

        }

        void _Message(string Msg)
        {
            _LogWriter.Add(Msg, Typeligne.Information);

        }


        void _WriteLog(ContexteReplicateur ctx)
        {
            NoReturns noretours;
            // First call inserts the log and its lines, clears the lines so they are not written
            // again, and keeps the returned internal number.
            if (_No_LogApplicatif == "")
            {

                noretours = _SendToReplicateur(ctx, _LogWriter.InstructionsWrite());
                _LogWriter.LigneWriters.Clear();


                _No_LogApplicatif = noretours.ReturnNo_Interne("LogApplicatif");

            }
            else
            {

                Instructions list = new Instructions();

                // Later calls update only the Flag of the existing row, then add the new lines to
                // it.
                InstructionUpdate cmd = new InstructionUpdate("LogApplicatif",
                    new Field[] { new Field("Flag", _LogWriter.Flag) },
                    _No_LogApplicatif);
                list.Add(cmd);

                _LogWriter.InsertLigne(list, _No_LogApplicatif);

                _SendToReplicateur(ctx, list);
            }

        }


        /// <summary>
        /// Both overloads wrap their argument in one Operation with Client_Day priority and run it
        /// at once on the context's connection, returning the numbers it produced.
        /// </summary>
        NoReturns _SendToReplicateur(ContexteReplicateur ctx, Instructions Instructions)
        {

            Operation op = new Operation();
            op.Instructions.Add(Instructions);
            op.Priority = RepPriorities.Client_Day;

            return op.TraitementOperation(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection);
        }
        NoReturns _SendToReplicateur(ContexteReplicateur ctx, Instruction Instruction)
        {

            Operation op = new Operation();
            op.Instructions.Add(Instruction);
            op.Priority = RepPriorities.Client_Day;
            return op.TraitementOperation(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection);
        }


        void _WriteException(Exception e)
        {

            // Walks the inner exception chain, adding one Error line per exception. Newlines
            // become <br/> so the text shows as HTML, and the source and stack trace are in
            // italics.
            while (e != null)
            {
                _LogWriter.Add(e.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + e.Source.Replace("\n", "<br/>") + e.StackTrace.Replace("\n", "<br/>") + "</i>", Typeligne.Error);
                e = e.InnerException;
            }
        }

    }


    public class CronArgsPhotoReTaille : SerializableXml<CronArgsPhotoReTaille>
    {
        public bool ReTailleModele;
        public bool ReTailleClient;
        /// <summary>
        /// Default limit of 1024 pixels, applied to both width and height.
        /// </summary>
        public int TailleMax = 1024;//Largeur ou hauteur
    }


}
