using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Ecriture d'une archive zip dans un flux, chiffrée si Password est donné (null : en clair).
	/// L'archive est terminée par Dispose ; le flux reste à son propriétaire.
	/// </summary>
	public class ZipSecurizedArchive : IDisposable
	{
		private readonly ZipOutputStream _Zip;

		public ZipSecurizedArchive(Stream Flux)
		{
			_Zip = new ZipOutputStream(Flux) { IsStreamOwner = false };
		}

		public string Password
		{
			get { return _Zip.Password; }
			set { _Zip.Password = value; }
		}

		/// <summary>
		/// Ajoute le fichier Fichier sous le nom NomDansArchive
		/// </summary>
		public void AddFile(string Fichier, string NomDansArchive)
		{
			ZipEntry Entree = new ZipEntry(ZipEntry.CleanName(NomDansArchive)) { DateTime = File.GetLastWriteTime(Fichier) };
			_Zip.PutNextEntry(Entree);
			using (FileStream Source = File.OpenRead(Fichier)) Source.CopyTo(_Zip);
			_Zip.CloseEntry();
		}

		public void Dispose()
		{
			_Zip.Finish();
			_Zip.Dispose();
		}
	}
}
