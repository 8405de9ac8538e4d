using System;

namespace IOLicence
{
	/// <summary>
	/// Un droit à contrôler et le droit d'autorisation qui permet de passer outre
	/// </summary>
	public class QDroit : IEquatable<QDroit>
	{
		public readonly CSTRights Droit;
		public readonly CSTRights Question;

		public QDroit(CSTRights Droit, CSTRights Question)
		{
			this.Droit = Droit;
			this.Question = Question;
		}

		public bool Equals(QDroit Other)
		{
			return Other != null && Droit == Other.Droit && Question == Other.Question;
		}

		public override bool Equals(object Obj)
		{
			return Equals(Obj as QDroit);
		}

		public override int GetHashCode()
		{
			return Droit.GetHashCode() * 397 ^ Question.GetHashCode();
		}
	}
}
