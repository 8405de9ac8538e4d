/*
 * Scheduled import of loyalty customers from semicolon-separated files. Run builds a store-mapping
 * dictionary, then fetches files named "client" plus a mapping code, either over FTP or from a
 * local folder, into a temp folder for each licence. There it decompresses them and reads each one
 * line by line. For each line it looks up the member by card code and loads that member's family,
 * or creates a new one, through two SQLDirectReader handlers that pass data along in
 * ContextReturnData. It then fills in name, title, sex, birth date, address and points, adds
 * defaults for new families, and writes the resulting instructions. Any exception stops the run,
 * sets IsError and reports the last line read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IOLicence;
using TemplateObjet;
using TemplateObjet.API;
using norroZo.Utilitaire;
using mellaNia;
using EDI = mellaNia.EDI;

namespace obraVel
{
	public class TachePririfenClient : CronTacheWithArgs<CronArgsPririfenClient>
	{
		/// <summary>
		/// Keyed by the trimmed Mapping code. Duplicate codes hit the empty catch, so the first
		/// entry wins. The values only supply the store of new families.
		/// </summary>
		private Dictionary<string, CronArgsPririfen.MapMagasin> _DicMapp = new Dictionary<string, CronArgsPririfen.MapMagasin>();

        protected override void Run(RepGestionBase.ContexteReplicateur ctx, norroZo.Utilitaire.CronTache.CronTacheRunOutArgs OutArgs)
		{
			OutArgs.IsError = false;
			// Holds the last line read so that the error message shows the line that failed.
			string strReplic = "";

			try
			{
				_DicMapp.Clear();
				foreach (CronArgsPririfen.MapMagasin mapMagasin in _Configuration.MappingMagasin)
				{
					try
					{
						_DicMapp.Add(mapMagasin.Mapping.Trim(), mapMagasin);
					}
					catch { }
				}

				Dictionary<string, string> listefichier = new Dictionary<string, string>();
				// The folder sits under the current directory, one per licence name. It is cleared
				// and recreated, so each run reads only the files it fetched itself.
				string strTemp = Environment.CurrentDirectory + @"\TempImport-" + ctx.Daemon.Licence.Name;

				System.IO.DirectoryInfo dirTempClient = null;
				if (System.IO.Directory.Exists(strTemp))
				{
					dirTempClient = new System.IO.DirectoryInfo(strTemp);
                    TemplateObjet.IOPlus.DeleteDossier(strTemp);
				}
				dirTempClient = System.IO.Directory.CreateDirectory(strTemp);

				// A non-empty host means FTP; otherwise URL.Path is read as a local folder.
				if (_Configuration.URL.Host != "")
				{ //si host vide on appel en file system sinon ftp
					NetworkLayer.Utilitaires.FtpClient ftp = new NetworkLayer.Utilitaires.FtpClient(ctx.Daemon.Config.Proxy);
					ftp.URL = _Configuration.URL;
					ftp.Login(ctx.ProgressTraitment);
					try
					{
						foreach (string fichier in ftp.GetFileList(ctx.ProgressTraitment))
						{
							// listefichier skips names already seen and records the fetched files
							// for the decompression step.
							if (!listefichier.ContainsKey(fichier) && _ControleMapp(fichier))
							{
								listefichier.Add(fichier, "");
								ftp.Download(ctx.ProgressTraitment, fichier, strTemp + @"\" + fichier);
							}
						}
					}
					finally
					{
						// The FTP session is closed even when a listing or a download fails.
						ftp.Close();
					}
				}
				else
				{
					// Forward slashes become backslashes and trailing backslashes are removed,
					// e.g. "D:/in/" → "D:\in". The change is written back into _Configuration.URL.
					_Configuration.URL.Path = _Configuration.URL.Path.Replace('/', '\\').TrimEnd(new char[] { '\\' });
					System.IO.DirectoryInfo dirSource = new System.IO.DirectoryInfo(_Configuration.URL.Path);
					foreach (System.IO.FileInfo fichier in dirSource.GetFiles())
					{
						if (!listefichier.ContainsKey(fichier.Name) && _ControleMapp(fichier.Name))
						{
							listefichier.Add(fichier.Name, "");
							fichier.CopyTo(strTemp + @"\" + fichier.Name, true);
						}
					}
				}

				// After extraction, listefichier is rebuilt from the folder's actual files, so
				// whatever the folder holds afterwards is what gets read.
				mellaNia.Utilitaire.Extracteur.DecompressionLocal(strTemp, listefichier, null);

				listefichier.Clear();
				foreach (System.IO.FileSystemInfo tt in dirTempClient.GetFileSystemInfos())
				{
					// Subfolders are skipped; only plain files are imported.
					if ((tt.Attributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
					{
						listefichier.Add(tt.Name, "");
					}
				}

				// These field descriptions supply the column sizes that ALaBonneTaille cuts each
				// value to.
				RepCommon.InfoTable tableClient = ctx.Pool.BaseSchema.ReturnObject("membre");
				RepCommon.InfoTable tableAdresse = ctx.Pool.BaseSchema.ReturnObject("adresses");
				RepCommon.DescriptionChamp nomClient = tableClient.Champs.ReturnObject("nom");
				RepCommon.DescriptionChamp prenomClient = tableClient.Champs.ReturnObject("prenom");
				RepCommon.DescriptionChamp identClient = tableClient.Champs.ReturnObject("ident");
				RepCommon.DescriptionChamp Adresse1 = tableAdresse.Champs.ReturnObject("adresse1");
				RepCommon.DescriptionChamp Adresse2 = tableAdresse.Champs.ReturnObject("adresse2");
				RepCommon.DescriptionChamp CodePostaux = tableAdresse.Champs.ReturnObject("code_postal");
				RepCommon.DescriptionChamp Ville = tableAdresse.Champs.ReturnObject("ville");

				foreach (string fichier in listefichier.Keys)
				{
					using (System.IO.StreamReader stream = new System.IO.StreamReader(strTemp + @"\" + fichier))
					{
						// The first line is the header and is skipped.
						if (!stream.EndOfStream) stream.ReadLine();//en tete des champs 
                        while (!stream.EndOfStream)
                        {
                            strReplic = stream.ReadLine();
                            List<string> buffer = EDI.LecteurFile.AvSplit(strReplic, mellaNia.Common.TSeparateur.PointVirgule);
                            // Leading zeros are removed, e.g. " 000123 " → "123". Single quotes
                            // are doubled before the code goes into the SQL text.
                            buffer[1] = buffer[1].Trim().TrimStart(new char[] { '0' });
                            string _request = string.Format("SELECT m.no_membre FROM " +
                                "membre AS m LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) " +
                                "LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) LEFT JOIN code AS co ON(co.no_code = cc.no_code) " +
                                "WHERE co.code = '{0}' AND {1}", buffer[1].Replace("'", "''"), RepCommon.ConditionCode.RetourWhereClient("co"));
                            // read_client leaves the member number, or null, in its
                            // ContextReturnData. That value is passed to readfamille's Execute,
                            // whose handler reads it as the first element of ContextDatas.
                            RepGestionSQL.SQLDirectReader read_client = new RepGestionSQL.SQLDirectReader(ctx.SqlConnection, _request);
                            read_client.DatasTraitment += new RepGestionSQL.SQLDirectReader.DataTraitmentEventHandler(read_client_DatasTraitment);
                            read_client.Execute(ctx.ProgressTraitment);

                            RepGestionSQL.SQLDirectReader readfamille = new RepGestionSQL.SQLDirectReader(ctx.SqlConnection);
                            readfamille.RawTraitement += new RepGestionSQL.SQLDirectReader.RawTraitementEventHandler(readfamille_RawTraitement);
                            readfamille.Execute(ctx.ProgressTraitment, read_client.ContextReturnData);

                            // This is either the existing family of the member found or a new
                            // empty family.
                            GestionBase.ClassWrite.TFamilleClient famille = (GestionBase.ClassWrite.TFamilleClient)readfamille.ContextReturnData;

                            famille.Membres[0].Nom = ALaBonneTaille(buffer[3], nomClient);
                            famille.Membres[0].Prenom = ALaBonneTaille(buffer[4], prenomClient);

                            // The title is trimmed and lower-cased before it is stored and
                            // matched: "Mme" gives Femme, "M." gives Homme, and any other value
                            // gives NSPP.
                            buffer[2] = buffer[2].Trim().ToLower();
                            famille.Membres[0].Ident = ALaBonneTaille(buffer[2], identClient);
                            switch (buffer[2])
                            {
                                case "mme":
                                case "mell":
                                    famille.Membres[0].Sexe = RepCommon.Sexe.Femme;
                                    break;
                                case "mr":
                                case "m.":
                                    famille.Membres[0].Sexe = RepCommon.Sexe.Homme;
                                    break;
                                default:
                                    famille.Membres[0].Sexe = RepCommon.Sexe.NSPP;
                                    break;
                            }

                            try
                            {
                                // A date that fails to parse is ignored by the empty catch, and
                                // the member keeps the values it already had.
                                DateTime dtNaiss = FormatDate.GetDate(buffer[5]);
                                // Years below 1900 move into the 1900s by their last two digits:
                                // year 85 → 85 + (−85 + 85 + 1900) = 1985, and 1850 → 1950. Day
                                // and month are always set; a year of 1900 gives AA1 = 0.
                                if (dtNaiss.Year < 1900)
                                    dtNaiss = dtNaiss.AddYears(-dtNaiss.Year + (dtNaiss.Year % 100) + 1900);
                                famille.Membres[0].JJ1 = dtNaiss.Day;
                                famille.Membres[0].MM1 = dtNaiss.Month;
                                if (dtNaiss.Year <= 1900)
                                    famille.Membres[0].AA1 = 0;
                                else
                                    famille.Membres[0].AA1 = dtNaiss.Year;
                            }
                            catch { }

                            famille.Adresses.Adresse1 = ALaBonneTaille(buffer[6], Adresse1);
                            famille.Adresses.Adresse2 = ALaBonneTaille(buffer[7], Adresse2);
                            famille.Adresses.Code_Postal = ALaBonneTaille(buffer[8], CodePostaux);
                            famille.Adresses.Ville = ALaBonneTaille(buffer[9], Ville);



                            // The comma becomes a dot and the value is parsed with en-GB.
                            // Convert.ToInt32 then rounds half to even: "12,6" → 13, "12,5" → 12.
                            System.IFormatProvider culture = new System.Globalization.CultureInfo("en-GB", true);
                            famille.Membres[0].Cartes[0].N_Point = Convert.ToInt32(Convert.ToDecimal(buffer[13].Replace(',', '.'), culture));

                            // An empty No_Interne marks a new family. It gets the store of the
                            // first mapping the dictionary enumerates, the card code from the
                            // file, the default card type, creation and issue dates set to now,
                            // mailing status NotRecu and the default country.
                            if (famille.No_Interne == "")
                            {
                                foreach (CronArgsPririfen.MapMagasin magasin in _DicMapp.Values)
                                {
                                    famille.No_Magasin = magasin.No_Magasin;
                                    break;
                                }
                                famille.Date_Create = DateTime.Now;
                                famille.Membres[0].Cartes[0].CodeCartes[0].Code.Code = buffer[1];
                                famille.Membres[0].Cartes[0].No_TypeCarte = Clients.OptionClient.CarteDefaut;
                                famille.Membres[0].Cartes[0].Date_Emit = DateTime.Now;
                                famille.Membres[0].TypeMailingMembre = RepCommon.TypeMailingMembre.NotRecu;
                                famille.Adresses.No_Pays = ctx.UserParam.Comportement.PaysDefaut;
                            }
                            // Only a non-empty instruction list is written, as one Operation per
                            // file line.
                            RepGestionBase.Replication.Instructions instruc = famille.InstructionWrite();
                            if (instruc.Count > 0)
                            {
                                RepGestionBase.Replication.Operation TraiteOP = new RepGestionBase.Replication.Operation();
                                TraiteOP.Instructions.Add(instruc);
                                TraiteOP.TraitementOperation(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OutArgs.IsError = true;
                OutArgs.Message = ex.ToString() + "\n" + strReplic;
            }
        }

        /// <summary>
        /// ContextDatas[0] is the member number found by read_client, or null when no card matched.
        /// </summary>
        private void readfamille_RawTraitement(RepGestionSQL.SQLDirectReader Reader)
        {
            string ret = (string)((object[])Reader.ContextDatas)[0];
            if (ret != null)
                Reader.ContextReturnData = GestionBase.ClassWrite.TFamilleClient.CreateFamilleClientToMembre(ret, Reader);
            else
                Reader.ContextReturnData = GestionBase.ClassWrite.TFamilleClient.CreateFamilleClient();
        }

        void read_client_DatasTraitment(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
        {
            // Reset first so that no row means null, which leads to a new family. When several
            // rows match, the last one wins.
            Reader.ContextReturnData = null;
            while (SqlDataResult.DataReader.Read())
            {
                // Called for each row so that a cancel from the progress can stop the read.
                Reader.CancelCheck();
                Reader.ContextReturnData = SqlDataResult.DataReader.GetString(0);
            }
        }

		/// <summary>
		/// True when the first 11 characters, lower-cased, equal "client" plus a trimmed mapping. A
		/// five-character mapping such as "01234" matches "CLIENT01234_a.csv". Any other length
		/// matches only a file name exactly as long as "client" plus that mapping.
		/// </summary>
		private bool _ControleMapp(string fichier)
		{
			bool autoriser = false;
			foreach (CronArgsPririfen.MapMagasin map in _Configuration.MappingMagasin)
			{
				if (fichier.Substring(0,Math.Min(11, fichier.Length)).ToLower() == "client" + map.Mapping.Trim())
				{
					autoriser = true;
					break;
				}
			}
			return autoriser;
		}

        /// <summary>
        /// Cuts the value to the field's Taille, e.g. Taille 5 turns "Dupontel" into "Dupon".
        /// Shorter values are returned unchanged.
        /// </summary>
        protected string ALaBonneTaille(string Donnne, RepCommon.DescriptionChamp DChamp)
		{
			return Donnne.Substring(0, Math.Min(Convert.ToInt32(DChamp.Taille), Donnne.Length));
		}
	}

	/// <summary>
	/// Settings of the Pririfen export task; the client import also uses its nested MapMagasin.
	/// </summary>
	public class CronArgsPririfen : SerializableXml<CronArgsPririfen>
	{
		public bool ExportArticle, ExportMagasin, ExportVente;
		public NetworkLayer.Utilitaires.VNWURL URL = new NetworkLayer.Utilitaires.VNWURL();
		public string No_Fournisseur = "";
		public int NbJours = 10;
		public string Date = "<TODAY>";
		public List<string> ListeMagasin = new List<string>();

		public List<MapMagasin> MappingMagasin = new List<MapMagasin>();

		/// <summary>
		/// Links a store number to the code that follows "client" in import file names.
		/// </summary>
		public class MapMagasin
		{
			public string No_Magasin = "";
			public string Mapping = "";
		}

		public string EmailAddress = "";
		public string EmailSubject = "";
	}

	/// <summary>
	/// Settings read by TachePririfenClient: an URL whose empty host selects a local folder, and
	/// the store mappings that filter files and give new families their store.
	/// </summary>
	public class CronArgsPririfenClient : SerializableXml<CronArgsPririfenClient>
	{
		public NetworkLayer.Utilitaires.VNWURL URL = new NetworkLayer.Utilitaires.VNWURL();

		public string EmailAddress = "";
		public string EmailSubject = "";

        public List<CronArgsPririfen.MapMagasin> MappingMagasin = new List<CronArgsPririfen.MapMagasin>();
	}
}
