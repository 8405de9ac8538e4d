// Stand-in : le serveur FTP où les tâches automatisées déposent et prennent leurs fichiers
// (NetworkLayer.Utilitaires.FtpClient : ftp actif, pftp passif), sur 127.0.0.1.
//   mono ServeurFtp.exe <port> <dossier> [utilisateur motdepasse]
// FubarDev.FtpServer sert le dossier (racine « / ») à un seul compte ; sans compte, « anonymous » avec tout mot de passe.
// Pas de TLS : les adresses ftps/pftps ne le joignent pas.
using System;
using System.IO;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs.Ftp
{
    public sealed class ServeurFtp : IDisposable
    {
        public readonly string Dossier;
        private readonly ServiceProvider _Services;
        private readonly IFtpServerHost _Hote;

        /// <summary>Le seul compte admis (utilisateur et mot de passe donnés ; mot de passe nul : tout mot de passe)</summary>
        private sealed class Compte : IMembershipProvider
        {
            private readonly string _Utilisateur, _MotDePasse;

            public Compte(string Utilisateur, string MotDePasse)
            {
                _Utilisateur = Utilisateur;
                _MotDePasse = MotDePasse;
            }

            public Task<MemberValidationResult> ValidateUserAsync(string Utilisateur, string MotDePasse)
            {
                if (Utilisateur != _Utilisateur || (_MotDePasse != null && MotDePasse != _MotDePasse))
                    return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser,
                    new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, Utilisateur) }, "ftp"))));
            }
        }

        public ServeurFtp(int Port, string Dossier, string Utilisateur = null, string MotDePasse = null)
        {
            this.Dossier = Path.GetFullPath(Dossier);
            Directory.CreateDirectory(this.Dossier);
            ServiceCollection Services = new ServiceCollection();
            Services.AddLogging();
            Services.Configure<DotNetFileSystemOptions>(o => o.RootPath = this.Dossier);
            Services.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = Port; });
            Services.AddFtpServer(b => b.UseDotNetFileSystem().UseSingleRoot());
            Services.AddSingleton<IMembershipProvider>(string.IsNullOrEmpty(Utilisateur) ? new Compte("anonymous", null) : new Compte(Utilisateur, MotDePasse ?? ""));
            _Services = Services.BuildServiceProvider();
            _Hote = _Services.GetRequiredService<IFtpServerHost>();
            _Hote.StartAsync(CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            _Hote.StopAsync(CancellationToken.None).Wait();
            _Services.Dispose();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            using (new ServeurFtp(args.Length > 0 ? int.Parse(args[0]) : 2121, args.Length > 1 ? args[1] : "ftp",
                                  args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null))
                Thread.Sleep(Timeout.Infinite);
        }
    }
}
