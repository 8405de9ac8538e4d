using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Lecture d'une archive zip d'un flux, chiffrée si Password est donné (null : en clair).
	/// SansDossier : les fichiers sont extraits à plat, sans les dossiers de l'archive.
	/// </summary>
	public class ZipSecurizedArchiveReader : IDisposable
	{
		private readonly ZipFile _Zip;
		public bool SansDossier;

		public ZipSecurizedArchiveReader(Stream Flux)
		{
			_Zip = new ZipFile(Flux, true);
		}

		public string Password
		{
			set { _Zip.Password = value; }
		}

		/// <summary>
		/// Extrait tous les fichiers de l'archive dans Dossier (créé au besoin), en écrasant les fichiers présents
		/// </summary>
		public void ExpandTo(string Dossier)
		{
			foreach (ZipEntry Entree in _Zip)
			{
				if (!Entree.IsFile) continue;
				string Cible = Path.Combine(Dossier, SansDossier ? Path.GetFileName(Entree.Name) : Entree.Name.Replace('/', Path.DirectorySeparatorChar));
				Directory.CreateDirectory(Path.GetDirectoryName(Cible));
				using (Stream Source = _Zip.GetInputStream(Entree))
				using (FileStream Destination = File.Create(Cible))
					Source.CopyTo(Destination);
			}
		}

		public void Dispose()
		{
			_Zip.Close();
		}
	}
}
