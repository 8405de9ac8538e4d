/*
 * Turns print-preparation enum values into display text and writes print-preparation log entries
 * to the replicator. The two P-methods read the value from the first Reader argument, which can be
 * the enum itself or anything Convert.ToInt32 accepts, and keep only the description text before
 * its first '='. The two Log overloads build the same French sentence for each preparation and add
 * it to a LogWriter tagged PREP_IMPRESSION. They send the writer's instructions through
 * SGBDM.SendToReplicateur and throw RepException when the answer is not Ok.
 */
using System;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using NetworkLayer;
using Parametre;
using RepClient;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Utilitaire;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElneVel.PreparationImpression
{
	public class ManagePrepaImpression
	{
		/// <summary>
		/// Any failure, such as an empty Reader or a null or non-numeric value, returns an empty
		/// string instead of throwing.
		/// </summary>
		public static string PTypeImpression(IParamsValues UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
		{
			string result;
			try
			{
				TypeImpression typeImpression;
				if (Reader[0] is TypeImpression)
				{
					typeImpression = (TypeImpression)Reader[0];
				}
				else
				{
					// A value that is not the enum, such as a boxed integer or a numeric string,
					// goes through Convert.ToInt32 before the cast.
					typeImpression = (TypeImpression)Convert.ToInt32(Reader[0]);
				}
				// A description "A = B" yields "A", and one with no '=' is kept whole after
				// trimming. Unlike PStatutImpression, the result also passes through
				// FormatString.Style.
				result = FormatString.Style(EnumDescription.ReturnDescription(typeImpression).Split(new char[]
				{
					'='
				})[0].Trim());
			}
			catch
			{
				result = "";
			}
			return result;
		}

		public static string PStatutImpression(IParamsValues UserParam, IDonneeTransform IDonneeTransform, params object[] Reader)
		{
			string result;
			try
			{
				StatutImpression statutImpression;
				if (Reader[0] is StatutImpression)
				{
					statutImpression = (StatutImpression)Reader[0];
				}
				else
				{
					statutImpression = (StatutImpression)Convert.ToInt32(Reader[0]);
				}
				result = EnumDescription.ReturnDescription(statutImpression).Split(new char[]
				{
					'='
				})[0].Trim();
			}
			catch
			{
				result = "";
			}
			return result;
		}

		public static void Log(TypeAction action, string no_prepa, string libelle, int nbpages, VForm parent, InfoTables InfoTables)
		{
			// Placeholder indexes follow the argument array, not reading order: {3} is the date,
			// {4} the styled username and {5} the page count.
			string pattern = "{0} de la préparation n°{1} - {2} ({5} page(s)), le {3}, par le profil {4}.";
			string text = LoadPack.StringFormat(pattern, new object[]
			{
				EnumDescription.ReturnDescription(action).Split(new char[]
				{
					'='
				})[0].Trim(),
				ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, new object[]
				{
					no_prepa
				}),
				libelle,
				DateTime.Now.ToShortDateString(),
				FormatString.Style(Parametre.CurrentUser.Params.Username),
				nbpages.ToString()
			});
			LogWriter logWriter = new LogWriter(EnumDescription.ReturnDescription(action).Split(new char[]
			{
				'='
			})[0].Trim(), TypeLogApplicatif.PREP_IMPRESSION, InfoTables);
			logWriter.Add(text, Typeligne.Ecriture);
			Traitment traitment = new Traitment();
			// The send and the non-Ok check live in this delegate, which BeginExecute starts with
			// parent as owner.
			traitment.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
			{
				RepMessage repMessage = SGBDM.SendToReplicateur(Source, logWriter.InstructionsWrite());
				if (repMessage.AnswerCode != RepMessage.AnswerStatus.Ok)
				{
					throw new RepException(repMessage);
				}
			};
			traitment.BeginExecute(parent, new object[0]);
		}

		/// <summary>
		/// Batch form: each preparation becomes one line in a single LogWriter, sent once on the
		/// caller's LogTraitment. With an empty sequence no line is added, but the send still
		/// happens.
		/// </summary>
		public static void Log(ProgressTraitment LogTraitment, TypeAction action, IEnumerable<ParamsImpression> prepas, InfoTables InfoTables)
		{
			LogWriter logWriter = new LogWriter(EnumDescription.ReturnDescription(action).Split(new char[]
			{
				'='
			})[0].Trim(), TypeLogApplicatif.PREP_IMPRESSION, InfoTables);
			foreach (ParamsImpression current in prepas)
			{
				string pattern = "{0} de la préparation n°{1} - {2} ({5} page(s)), le {3}, par le profil {4}.";
				string text = LoadPack.StringFormat(pattern, new object[]
				{
					EnumDescription.ReturnDescription(action).Split(new char[]
					{
						'='
					})[0].Trim(),
					ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, new object[]
					{
						current.NoPrepa
					}),
					current.libelle,
					DateTime.Now.ToShortDateString(),
					FormatString.Style(Parametre.CurrentUser.Params.Username),
					current.nbpages.ToString()
				});
				logWriter.Add(text, Typeligne.Ecriture);
			}
			RepMessage repMessage = SGBDM.SendToReplicateur(LogTraitment, logWriter.InstructionsWrite());
			if (repMessage.AnswerCode != RepMessage.AnswerStatus.Ok)
			{
				throw new RepException(repMessage);
			}
		}
	}
}
