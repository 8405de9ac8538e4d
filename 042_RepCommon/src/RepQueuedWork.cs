using System;
using TemplateObjet;

namespace RepCommon
{
	/// <summary>
	/// Un travail mis en file d'attente sur le service de réplication (requête « ENQUEUE »).
	/// Les sous-classes s'enregistrent par SerializableXml&lt;RepQueuedWork&gt;.AddInheritance pour
	/// être relues depuis leur XML.
	/// </summary>
	[Serializable]
	public abstract class RepQueuedWork : SerializableXml<RepQueuedWork>
	{
		public DateTime CreationDate = DateTime.Now;
		/// <summary>Date avant laquelle le travail n'est pas exécuté</summary>
		public DateTime ExecutionDate = DateTime.MinValue;
		/// <summary>Nombre d'essais déjà faits</summary>
		public int Tries = 0;
	}
}
