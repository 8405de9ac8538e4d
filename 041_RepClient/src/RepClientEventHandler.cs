using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// Changement d'état d'un lien de réplication
	/// </summary>
	public delegate void RepClientEventHandler(RepStream Source);

	/// <summary>
	/// Un utilisateur vient d'être identifié sur le service
	/// </summary>
	public delegate void RepClientLoginEventHandler(ProgressTraitment Traitment, RepStream Source, RepConnectedUser User);

	/// <summary>
	/// Le lien vient d'être ouvert et le service identifié
	/// </summary>
	public delegate void RepClientConnectEventHandler(ProgressTraitment Traitment, RepStream Source, RepServerInfos Service);
}
