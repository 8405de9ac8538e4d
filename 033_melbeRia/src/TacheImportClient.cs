/*
 * Imports client records into the replicated database. It first loads the client card types into
 * _TypeCartes, which RetourTypeCarte later reads for every card group. It then gathers client
 * files from an FTP URL or a local folder into a working folder and unpacks the zip archives. Each
 * line of each file is matched to an existing member by card code, mail or phone, and lines not
 * newer than the stored timestamp are skipped. The member, its address and its cards are filled,
 * and the resulting write instructions go to the replicator. Per-line errors collect in one buffer
 * that becomes the task's output message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;

using ICSharpCode.SharpZipLib.Zip;


using RepCommon;
using RepCommon.Constantes;

using RepGestionBase;
using RepGestionBase.Replication;

using RepGestionSQL;

using mellaNia;
using mellaNia.Common;
using mellaNia.EDI;

using torbeZo;

using GestionBase.ClassWrite;
using GestionBase.ClassWrite.StuctureTable;

using norroZo.Utilitaire;
using NetworkLayer.Utilitaires;
using IOLicence;
using TemplateObjet;

namespace melbeRia
{
	/// <summary>
	/// Scheduled task whose arguments type is CronArgsImportClient; the import source comes from
	/// _Configuration.URL.
	/// </summary>
	public class TacheImportClient : CronTacheWithArgs<CronArgsImportClient>
	{
		protected override void Run(ContexteReplicateur ctx, norroZo.Utilitaire.CronTache.CronTacheRunOutArgs OutArgs)
		{
			// The task counts as successful unless a line or a global step adds to erreur; the
			// message is built from that shared buffer.
			OutArgs.IsError=false;
			StringBuilder erreur=new StringBuilder();
			try
			{
				// First pass: read the numbers of the card types that are not quarantined. Each
				// one is loaded as a full TTypeCarte in a second reader.
				List<string> no_cartes=new List<string>();
			
				SQLDirectReader lecteur=new SQLDirectReader(ctx.Pool,"SELECT no_typecarte FROM typecarte WHERE quarantaine = 0");
	
				lecteur.DatasTraitment+=delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
				
						no_cartes.Add(SqlDataResult.DataReader.GetString(0));
					}
				};
				lecteur.Execute(ctx.ProgressTraitment);
				
				lecteur=new SQLDirectReader(ctx.Pool);
				// Only types whose ActionCarte is TCarteClient are kept. RetourTypeCarte depends
				// on this list being filled before any line is processed.
				lecteur.RawTraitement+=delegate(SQLDirectReader Reader)
				{
					foreach (string no_carte in no_cartes)
					{
						TTypeCarte cart= TTypeCarte.CreateTypeCarte(no_carte, Reader);
				
						if(cart.OptionCarte.ActionCarte==TypeCarte.TCarteClient)
						{
							_TypeCartes.Add(cart);
						}
					}
				};
				lecteur.Execute(ctx.ProgressTraitment);
				
				// Keys are file names already taken. The dictionary stops a name from being
				// fetched twice, and its values are never used.
				Dictionary<string,string> fileDowns=new Dictionary<string,string>();
				string chemindetravail=System.Environment.CurrentDirectory+"\\TempImport-" + ctx.RepEnvironment.Daemon.Licence.Name;
				DirectoryInfo tempDir=null;
				
				// An existing working folder is emptied but kept (DeleteDossier removes only its
				// contents). Otherwise it is created, so tempDir always points at an empty folder.
				if(Directory.Exists(chemindetravail))
				{
					tempDir=new DirectoryInfo(chemindetravail);
					DeleteDossier(chemindetravail);
				}
				else
				{
					tempDir=Directory.CreateDirectory(chemindetravail);
				}
				// A non-empty host means FTP. Every remote file is listed, and _ControleMapp
				// filters the names before download.
				if(this._Configuration.URL.Host!="")
				{
					FtpClient clientLocal=new FtpClient(ctx.RepEnvironment.Daemon.Config.Proxy);
					clientLocal.URL=_Configuration.URL;
					clientLocal.Login(ctx.ProgressTraitment);
					try
					{
						foreach (string fichier in clientLocal.GetFileList(ctx.ProgressTraitment, "*.*"))
						{
							if (!fileDowns.ContainsKey(fichier) && _ControleMapp(fichier, ctx.RepEnvironment.Daemon.Environment.LicenceID))
							{
								fileDowns.Add(fichier, "");
								clientLocal.Download(ctx.ProgressTraitment, fichier,chemindetravail + "\\" + fichier);
							}
						}
					}
					finally
					{
						// The FTP session is closed even when a download fails; the failure then
						// reaches the outer catch and ends the run.
						clientLocal.Close();
					}
				}
				else
				{
					// Local source: slashes become backslashes and trailing separators are dropped
					// so the path can be combined with "\\". Only files matching ClientPrivate*.*
					// are copied, overwriting any copy already there.
					this._Configuration.URL.Path=this._Configuration.URL.Path.Replace('/','\\').TrimEnd(new char[]{'\\'});
					DirectoryInfo dir=new DirectoryInfo(_Configuration.URL.Path);
					foreach(FileInfo f in dir.GetFiles("ClientPrivate*.*"))
					{
						if (!fileDowns.ContainsKey(f.Name) && _ControleMapp(f.Name, ctx.RepEnvironment.Daemon.Environment.LicenceID))
						{
							fileDowns.Add(f.Name, "");
							f.CopyTo(chemindetravail+"\\"+ f.Name,true);
						}
					}
				}
				
				foreach (string fichier in fileDowns.Keys)
				{
					// Any name containing ".ZIP" in any case is treated as an archive. It is
					// expanded into the working folder with SansDossier set, and the archive
					// itself is then deleted.
					if (fichier.ToUpper().IndexOf(".ZIP")>=0)
					{
						FileInfo file=new FileInfo(chemindetravail+"\\"+fichier);
						using(FileStream fichierZippe=new FileStream(chemindetravail+"\\"+fichier,FileMode.Open))
						{
							using(ZipSecurizedArchiveReader zipFile=new ZipSecurizedArchiveReader(fichierZippe))
							{
								zipFile.SansDossier=true;
								zipFile.Password=null;
								zipFile.ExpandTo(chemindetravail);
							}
						}
						file.Delete();
					}
				}
				// The list is rebuilt from the working folder's top-level files. This way plain
				// downloaded files and files extracted from archives are both processed, while
				// subfolders are ignored.
				fileDowns.Clear();
				FileSystemInfo[] fs=tempDir.GetFileSystemInfos();
				foreach(FileSystemInfo f in fs)
				{
					if ((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
					{
						fileDowns.Add(f.Name, "");
					}
				}
				
				// Field descriptions from the schema give the column sizes that ALaBonneTaille
				// truncates imported values to.
				InfoTable membre=ctx.RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject("membre");
				InfoTable adresses=ctx.RepEnvironment.Daemon.SqlPool.BaseSchema.ReturnObject("adresses");
				DescriptionChamp nom=membre.Champs.ReturnObject("nom");
				DescriptionChamp prenom=membre.Champs.ReturnObject("prenom");
				DescriptionChamp identMemb=membre.Champs.ReturnObject("ident");
				DescriptionChamp addr1=adresses.Champs.ReturnObject("adresse1");
				DescriptionChamp addr2=adresses.Champs.ReturnObject("adresse2");
				DescriptionChamp cpos=adresses.Champs.ReturnObject("code_postal");
				DescriptionChamp vil=adresses.Champs.ReturnObject("ville");
				DescriptionChamp tel1=membre.Champs.ReturnObject("tel1");
				DescriptionChamp mail=membre.Champs.ReturnObject("mail");
				DescriptionChamp motDepasse=membre.Champs.ReturnObject("motdepasse");
				
				
				foreach (string nomFichier in fileDowns.Keys)
				{
					StreamReader sr=new StreamReader(chemindetravail + "\\"+ nomFichier, System.Text.Encoding.UTF8);
					try
					{
						while (!sr.EndOfStream)
						{
							string ligne=sr.ReadLine();
							try
							{
								// Fields are indexed by position. Field 36 holds the
								// comma-separated card codes, which are stripped of spaces and
								// leading zeros, so "00123" becomes "123".
								List<string> l=LecteurFile.AvSplit(ligne, TSeparateur.AvCSV);
								List<string> listCartes=new List<string>();
								foreach (string part in l[36].Split(','))
								{
									listCartes.Add(part.Trim().TrimStart('0'));
								}
								// Collects the cards already handled on this line, keyed by card
								// type. A second group resolving to the same type is reported as
								// an error and skipped.
								Dictionary<string, TCarte> dnewC=new Dictionary<string, TCarte>();
								
								StringBuilder sCl=new StringBuilder();
								sCl.Append("SELECT m.no_membre, ");
								sCl.Append(TacheExportClient.ReadDate());
								sCl.Append("FROM membre AS m ");
								sCl.Append("LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) ");
								sCl.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) ");
								sCl.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
								// The first query finds members by card code and reads a date
								// through TacheExportClient.ReadDate. The optional UNION branches
								// below add members by mail or phone with a fixed 1950 date.
								sCl.AppendFormat("WHERE (co.code IN({0}) AND {1})", StringSQL.GenerationINCote(listCartes), ConditionCode.RetourWhereClient("co"));
								
								// Mail matching applies only when field 18 contains "@". Phone
								// matching needs more than 9 characters after trimming.
								if (l[18].Trim() != "" && l[18].Trim().IndexOf("@")>=0)
								{
									sCl.Append(" UNION ");
									sCl.Append("SELECT m.no_membre, ");
									sCl.Append("'1950-01-01 00:00:00' :: timestamp ");
									sCl.Append("FROM membre AS m ");
									sCl.Append("LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) ");
									sCl.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) ");
									sCl.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
									sCl.AppendFormat("WHERE m.mail = '{0}' AND m.mail like '%@%.%' AND m.mail <> 'non@non.fr' AND m.quarantaine = 0",ALaBonneTaille(l[18],mail).Trim().ToLower().Replace("'", "''"));
								}
								if (l[3].Trim() != "" && l[3].Trim().Length>9)
								{
									sCl.Append(" UNION ");
									sCl.Append("SELECT m.no_membre, ");
									sCl.Append("'1950-01-01 00:00:00' :: timestamp ");
									sCl.Append("FROM membre AS m ");
									sCl.Append("LEFT JOIN carte AS c ON(c.no_membre = m.no_membre) ");
									sCl.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = c.no_carte) ");
									sCl.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
									sCl.AppendFormat("WHERE m.tel1 = '{0}' AND length(m.tel1) > 9 AND m.quarantaine = 0",ALaBonneTaille(l[3],tel1).Trim().ToLower().Replace("'", "''"));
								}

								
								string no_membre=null;
								DateTime datemaj=DateTime.MinValue;
								
								lecteur=new SQLDirectReader(ctx.Pool,sCl.ToString());
								try
								{
									HashSet<string> hno_membre=new HashSet<string>();
									// Counts distinct member numbers. A second distinct match
									// records an error and throws, and the catch below then skips
									// the whole line. Any other query failure also skips the line,
									// but without a message.
									lecteur.DatasTraitment+=delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
									{
										int compteur=0;
										while (SqlDataResult.DataReader.Read())
										{
											Reader.CancelCheck();

											no_membre=SqlDataResult.DataReader.GetString(0);
											if(!hno_membre.Contains(no_membre))
											{
												datemaj=SqlDataResult.DataReader.GetDateTime(1);
												hno_membre.Add(no_membre);
												compteur++;
												if(compteur>1)
												{
													erreur.AppendFormat("Erreur selection multiple de client : {0}\n",l[36]);
													throw new logger.UEG_Exception(16777385,new object[]{l[36]});
												}
											}
										}
									};
									lecteur.Execute(ctx.ProgressTraitment);
								}
								catch
								{
									continue;
								}
								
								// The stored date is formatted as an SQL string and compared, as a
								// string, to field 38. The line is skipped unless field 38 sorts
								// strictly later, so both must share the same format for string
								// order to follow time order.
								if (datemaj!=DateTime.MinValue && StringSQL.FormatSQLDateTime(datemaj).CompareTo(l[38])>=0)
								{
									continue;
								}
								
								TFamilleClient famille=null;

								// An existing member loads its whole family; a null no_membre
								// creates an empty family, whose No_Interne is "" and drives the
								// new-client branches below.
								lecteur=new SQLDirectReader(ctx.Pool);
								lecteur.RawTraitement+=delegate(SQLDirectReader Reader)
								{
									if (no_membre!=null)
									{
										famille=TFamilleClient.CreateFamilleClientToMembre(no_membre, Reader);
									}
									else
									{
										famille=TFamilleClient.CreateFamilleClient();
									}
								};
								lecteur.Execute(ctx.ProgressTraitment);
								
								famille.Membres[0].Nom=ALaBonneTaille(l[1],nom);
								famille.Membres[0].Prenom=ALaBonneTaille(l[2],prenom);
								famille.Membres[0].Ident=ALaBonneTaille(l[0].ToLower(),identMemb);
	
								// Only the sex field falls back to 0 on bad input. The other
								// Convert.ToInt32 calls throw, and the line catch logs the line
								// and its exception.
								int sexe=0;
								try
								{
									sexe=Convert.ToInt32(l[5]);
								}
								catch
								{
								}
	
								famille.Membres[0].Sexe=(Sexe)sexe;
								famille.Membres[0].JJ1=Convert.ToInt32(l[6]);
								famille.Membres[0].MM1=Convert.ToInt32(l[9]);
								famille.Membres[0].AA1=Convert.ToInt32(l[12]);
								famille.Membres[0].JJ2=Convert.ToInt32(l[7]);
								famille.Membres[0].MM2=Convert.ToInt32(l[10]);
								famille.Membres[0].AA2=Convert.ToInt32(l[13]);
								famille.Membres[0].JJ3=Convert.ToInt32(l[8]);
								famille.Membres[0].MM3=Convert.ToInt32(l[11]);
								famille.Membres[0].AA3=Convert.ToInt32(l[14]);
	
								famille.Membres[0].Crit1=Convert.ToInt32(l[15]);
								famille.Membres[0].Crit2=Convert.ToInt32(l[16]);
								famille.Membres[0].Crit3= Convert.ToInt32(l[17]);
									
								famille.Membres[0].Tel1=ALaBonneTaille(l[3],tel1);
								famille.Membres[0].Tel2=ALaBonneTaille(l[4],tel1);
								famille.Membres[0].Mail=ALaBonneTaille(l[18],mail);
								// Passwords are set only for new families. A 13-character value is
								// stored as the MD5 hex of its UTF-8 bytes, and any other value is
								// stored as given.
								if (famille.No_Interne == "")
								{
									famille.Membres[0].ModifMotDePasse=true;
									if (l[19].Trim().Length == 13)
									{
										famille.Membres[0].MotDePasse= Md5Hash.HexaHash(Encoding.UTF8.GetBytes(l[19].Trim()));
									}
									else
									{
										famille.Membres[0].MotDePasse=l[19].Trim();
									}
								}
								famille.Membres[0].TypeMailingMembre=(TypeMailingMembre)Convert.ToInt32(l[20]);
								famille.Adresses.Adresse1=ALaBonneTaille(l[21],addr1);
								famille.Adresses.Adresse2=ALaBonneTaille(l[22],addr2);
								famille.Adresses.Adresse3=ALaBonneTaille(l[23],addr2);
								famille.Adresses.Code_Postal=ALaBonneTaille(l[24],cpos);
								famille.Adresses.Ville=ALaBonneTaille(l[25],vil);
								famille.Adresses.Tel1=ALaBonneTaille(l[26],tel1);
								famille.Adresses.Fax=ALaBonneTaille(l[27],tel1);
								famille.Adresses.No_Pays=l[28];
								famille.Date_Create=StringSQL.FromSQLDateTime(l[29]).Date;
									
								CultureInfo ci=new CultureInfo("en-GB",true);
								
								// Fields 33, 34 and 35 hold validity dates, issue dates and rates,
								// and are indexed by j. Fields 36 and 37 hold one code and one
								// group key per entry and are indexed by k.
								string[] nombre=l[37].Split(',');
								string[] date=l[33].Split(',');
								string[] dregl=l[34].Split(',');
								string[] rem=l[35].Split(',');
								string[] code2=l[36].Split(',');
								// Counts how many codes belong to each group key. For example,
								// keys "A,A,B" give A=2 and B=1.
								Dictionary<string,int> compCode=new Dictionary<string, int>();
								foreach (string nb in nombre)
								{
									if (!compCode.ContainsKey(nb))
									{
										compCode.Add(nb,1);
									}
									else
									{
										compCode[nb]+=1;
									}
								}
								Dictionary<string,int> dInserted=new Dictionary<string, int>();
								// New family: the shop number is set to "16384" and any default
								// cards are cleared before the groups are added.
								if (famille.No_Interne == "")
								{
									famille.No_Magasin = "16384";
									famille.Membres[0].Cartes.Clear();
									
									int j=0;
									int k=0;
									
									// Only the first occurrence of each key takes its codes,
									// consuming compCode[key] codes in order through k. With keys
									// "A,A,B" and codes "01,02,03", A takes ["1","2"] using date
									// index 0, and B takes ["3"] using index 2, because j jumps to
									// k after each group.
									foreach (string code in nombre)
									{
										if (!dInserted.ContainsKey(code))
										{
											dInserted.Add(code,0);
											List<string> lcode2=new List<string>();
											for (int i = 0; i < Convert.ToInt32(compCode[code]); i++)
											{
												lcode2.Add(code2[k++].Trim().TrimStart('0'));
											}
											string no_type_carte=RetourTypeCarte(lcode2);
											TCarte carte=new TCarte();
											if (dnewC.ContainsKey(no_type_carte))
											{
												erreur.AppendLine(LoadResources.LoadPack.StringFormat("Erreur sur le code {0}",lcode2[0].Trim()));
												// Duplicate card type: the group's codes are already
												// consumed, so j still moves to k to keep the dates
												// aligned with the next group.
												j=k;
											}
											else
											{
												dnewC.Add(no_type_carte,carte);
												carte.Date_Emit=StringSQL.FromSQLDateTime(dregl[j]).Date;
												// "%nil%" marks a card without a validity date,
												// stored as DateTime.MinValue.
												if (date[j] != "%nil%")
												{
													carte.Date_Validite=StringSQL.FromSQLDateTime(date[j]).Date;
												}
												else
												{
													carte.Date_Validite=DateTime.MinValue;
												}
												carte.P_Rem=StringSQL.SQLToDecimal(rem[j]);
												carte.No_TypeCarte=no_type_carte;
												carte.CodeCartes.Clear();
												foreach(string c in lcode2)
												{
													TCodeCarte codec=new TCodeCarte();
													codec.Code.Code=c;
													codec.Code.Type=TTypeDeCode.ARTICLE;
													carte.CodeCartes.Add(codec);

												}
												famille.Membres[0].Cartes.Add(carte);
												j=k;
											}
										}
									}
								}
								else
								{
									int j=0;
									int k=0;
									
									foreach (string code in nombre)
									{
										if (!dInserted.ContainsKey(code))
										{
											dInserted.Add(code,0);
											List<string> lcode2=new List<string>();
											for (int i = 0; i < Convert.ToInt32(compCode[code]); i++)
											{
												lcode2.Add(code2[k++].Trim().TrimStart('0'));
											}
											string no_type_carte=RetourTypeCarte(lcode2);
											
											// Reuses a member card that shares a code or has the
											// same type, or gets a new TCarte whose No_Interne is
											// "".
											TCarte carte=RechercheCarte(famille.Membres[0], lcode2, no_type_carte);
											if (dnewC.ContainsKey(no_type_carte))
											{
												erreur.AppendLine(LoadResources.LoadPack.StringFormat("Erreur sur le code {0}",lcode2[0].Trim()));
												j=k;
												continue;
											}
											dnewC.Add(no_type_carte,carte);

											if (date[j] != "%nil%")
											{
												carte.Date_Validite=StringSQL.FromSQLDateTime(date[j]).Date;
											}
											else
											{
												carte.Date_Validite=DateTime.MinValue;
											}
											carte.P_Rem=StringSQL.SQLToDecimal(rem[j]);
											// A card not yet in the database gets its issue date,
											// codes and member number and is added to the member.
											// An existing card keeps its codes, and only codes it
											// lacks are appended, tagged with its number.
											if (carte.No_Interne == "")
											{
												carte.Date_Emit=StringSQL.FromSQLDateTime(dregl[j]).Date;
												carte.No_TypeCarte=no_type_carte;
												carte.CodeCartes.Clear();
												foreach(string c in lcode2)
												{
													TCodeCarte codec=new TCodeCarte();
													codec.Code.Code=c;
													codec.Code.Type=TTypeDeCode.ARTICLE;
													carte.CodeCartes.Add(codec);
		
												}
												carte.No_Membre= famille.Membres[0].No_Membre;
												famille.Membres[0].Cartes.Add(carte);
											}
											else
											{
												carte.No_TypeCarte=no_type_carte;
												foreach(string c in lcode2)
												{
													bool codeExist=false;
													foreach (TCodeCarte w in carte.CodeCartes)
													{
														if (w.Code.Code == c)
														{
															codeExist=true;
															break;
														}
													}
													if (!codeExist)
													{
														TCodeCarte codec=new TCodeCarte();
														codec.Code.Code=c;
														codec.Code.Type=TTypeDeCode.ARTICLE;
														codec.No_Carte=carte.No_Interne;
														carte.CodeCartes.Add(codec);
													}
												}
											}
											j=k;
										}
									}
								}
								// Nothing is sent, and no timestamp is stamped, when the family
								// produces no instructions.
								Instructions instructions=famille.InstructionWrite();
								if (instructions.Count > 0)
								{
									NoReturns noReturns;
									
									noReturns = ctx.SendToReplicateur(instructions);
									
									if (no_membre == null)
									{
										// A new member's number is known only after the first
										// send, through the replicator's returned numbers.
										no_membre = noReturns.ReturnNo_Interne("membre");
									}
								
									instructions.Clear();
									
									// Second batch: stamps field 38 as t_lastmaj on the member and
									// on its address, cards and family. This is the value the next
									// import compares against at the skip check.
									instructions.Add(new InstUpdateNoInterne("membre", new Field[]{new Field("t_lastmaj", l[38])}, no_membre));
									instructions.Add(new InstructionUpdateWithCondition("adresses", new Field[]{new Field("t_lastmaj",l[38])}, "no_adresses IN(SELECT no_adresses FROM familleclient LEFT JOIN membre USING(no_familleclient) WHERE no_membre = {0})",new Field[]{new Field("nombre",no_membre)},true));
									instructions.Add(new InstructionUpdateWithCondition("carte", new Field[]{new Field("t_lastmaj",l[38])}, "no_membre = {0}",new Field[]{new Field("nombre",no_membre)},true));
									instructions.Add(new InstructionUpdateWithCondition("familleclient", new Field[]{new Field("t_lastmaj",l[38])}, "no_familleclient IN(SELECT no_familleclient FROM familleclient LEFT JOIN membre USING(no_familleclient) WHERE no_membre = {0})",new Field[]{new Field("nombre",no_membre)},true));
									noReturns=ctx.SendToReplicateur(instructions);
								}
									
							}
							catch(Exception ex)
							{
								erreur.AppendLine(ligne);
								erreur.AppendLine(ex.ToString());
							}
						}
					}
					finally
					{
						sr.Close();
					}
				
	
				
	
					// Checked after each file. erreur is cumulative, so the message holds every
					// error up to that file.
					if (erreur.Length > 0)
					{
						OutArgs.IsError=true;
						OutArgs.Message=erreur.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				// A failure outside the per-line handling ends the run. It is appended after any
				// line errors already gathered.
				OutArgs.IsError=true;
				erreur.AppendLine(ex.ToString());
				OutArgs.Message=erreur.ToString();
			}
		}
		/// <summary>
		/// Client card types filled at the start of Run and read by RetourTypeCarte.
		/// </summary>
		List<TTypeCarte> _TypeCartes = new List<TTypeCarte>();
		
		/// <summary>
		/// Returns the first member card that has any code in lcode2 or whose type equals
		/// no_type_carte, otherwise a new TCarte. A card with no codes is never matched, because
		/// the type test sits inside the loop over its codes.
		/// </summary>
		private TCarte RechercheCarte(TMembre tMembre, List<string> lcode2, string no_type_carte)
		{
			foreach (TCarte c in tMembre.Cartes)
			{
				foreach (TCodeCarte cc in c.CodeCartes)
				{
					foreach (string w in lcode2)
					{
						if (cc.Code.Code == w || c.No_TypeCarte == no_type_carte)
						{
							return c;
						}
					}
				}
			}
			return new TCarte();
		}
		/// <summary>
		/// Returns the number of the first listed type that is not marked EncodageDefaut and whose
		/// trimmed FormatCode is an ordinal prefix of some code. If none match, it returns "16384".
		/// An empty FormatCode matches any code.
		/// </summary>
		private string RetourTypeCarte(List<string> lcode)
		{
			foreach (TTypeCarte tcart in _TypeCartes)
			{
				if (!tcart.OptionCarte.EncodageDefaut)
				{
					string formatCode=tcart.OptionCarte.FormatCode.Trim();
					foreach (string code in lcode)
					{
						if (code.StartsWith(formatCode, StringComparison.Ordinal))
						{
							return tcart.No_Interne;
						}
					}
				}
			}
			return "16384";
		}
		
		private string RetourMotDePasse(List<string> lcode)
		{
			foreach (TTypeCarte tcart in _TypeCartes)
			{
				if (!tcart.OptionCarte.EncodageDefaut)
				{
					string formatCode=tcart.OptionCarte.FormatCode.Trim();
					foreach (string code in lcode)
					{
						if (code.Substring(0,formatCode.Length) == formatCode)
						{
							return code;
						}
					}
				}
			}
			return "";
		}
		
		
		/// <summary>
		/// Rejects the file named ClientPrivate followed by this licence ID with a .Txt or .Zip
		/// extension, compared without case. Every other name is accepted.
		/// </summary>
		bool _ControleMapp(string fichier, string LicenceID)
		{
			if (fichier.ToLower()==string.Format("ClientPrivate{0}.Txt", LicenceID).ToLower())
			{
				return false;
			}
			if (fichier.ToLower()==string.Format("ClientPrivate{0}.Zip", LicenceID).ToLower())
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Recursively removes everything inside chemindetravail: each subfolder is emptied before
		/// it is deleted, and the folder itself is kept.
		/// </summary>
		private void DeleteDossier(string chemindetravail)
		{
			DirectoryInfo t=new DirectoryInfo(chemindetravail);
			FileSystemInfo[] fs=t.GetFileSystemInfos();
			foreach(FileSystemInfo f in fs)
			{
				if ((f.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
				{
					DeleteDossier(chemindetravail.TrimEnd(new char[] {'\\', '/'}) + "\\" + f.Name);
				}
				f.Delete();
			}
		}
		/// <summary>
		/// Cuts Donnne to the column size DChamp.Taille. With a size of 5, "Dupontel" becomes
		/// "Dupon", and shorter values are returned unchanged.
		/// </summary>
		protected string ALaBonneTaille(string Donnne, DescriptionChamp DChamp)
		{
			return Donnne.Substring(0,Math.Min(Convert.ToInt32(DChamp.Taille),Donnne.Length));
		}
	}
}
