/*
 * Runs two technical utilities through Execute with a RepConfig and a ProgressTraitment. The first
 * test creates a throwaway role and function in the MAGASIN_DB database, runs CheckBaseOwner, and
 * checks that the function now belongs to the connection's user; it drops both in finally. The
 * second test points a non-master configuration at a SessionDeVente service and runs
 * ChangementSuperviseur's interface hooks and Execute. It then checks that server-keys.xml in a
 * temporary folder lists that service's certificate.
 */
using System;
using System.IO;
using System.Linq;
using global::RepClient;
using Magasin.Tests.Ventes;
using NetworkLayer.Utilitaires;
using Npgsql;
using TechUtils.Utilitaires;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepDaemon
{
    /// <summary>
    /// Utilitaires techniques lancés comme le service les lance (Execute avec sa configuration).
    /// </summary>
    public class UtilitairesTests
    {
        [Fact]
        public void Reparation_des_permissions_rend_les_fonctions_au_proprietaire_de_la_base()
        {
            string Base = Environment.GetEnvironmentVariable("MAGASIN_DB");
            var Db = new NpgsqlConnectionStringBuilder(Base);
            // The role takes the first 12 hex characters of a new GUID so that concurrent runs do
            // not clash, and the function name is built from the role name.
            string Role = "r_" + Guid.NewGuid().ToString("N").Substring(0, 12), Fonction = "f_" + Role;
            // Each call opens and closes its own connection, so setup and cleanup do not depend on
            // a connection shared with the utility.
            Action<string> Sql = q => { using (var c = new NpgsqlConnection(Base)) { c.Open(); using (var cmd = new NpgsqlCommand(q, c)) cmd.ExecuteNonQuery(); } };
            Sql("CREATE ROLE " + Role + "; CREATE FUNCTION public." + Fonction + "() RETURNS integer AS 'SELECT 1' LANGUAGE sql; ALTER FUNCTION public." + Fonction + "() OWNER TO " + Role + ";");
            try
            {
                // The utility gets the same server, user and database as the test connection. A
                // null password in the connection string becomes "".
                var Config = new RepConfig { SQLServerURL = new VNWURL { Host = Db.Host, Port = (ushort)Db.Port, User = Db.Username, Password = Db.Password ?? "", Path = Db.Database } };
                var pt = new ProgressTraitment(null, "util");
                new CheckBaseOwner().Execute(pt, Config, null);
                using (var c = new NpgsqlConnection(Base))
                {
                    c.Open();
                    using (var cmd = new NpgsqlCommand("SELECT pg_get_userbyid(proowner) FROM pg_proc WHERE proname = '" + Fonction + "'", c))
                        Assert.Equal(Db.Username, cmd.ExecuteScalar());
                }
            }
            finally
            {
                Sql("DROP FUNCTION public." + Fonction + "(); DROP ROLE " + Role + ";");
            }
        }

        [Fact]
        public void Changement_de_superviseur_autorise_le_certificat_du_nouveau_service()
        {
            string Dossier = Path.Combine(Path.GetTempPath(), "superviseur-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dossier);
            using (var s = new SessionDeVente())
            {
                // The master address is the loopback address plus the port bound by the session's
                // service. LicencePath points at the temporary folder where server-keys.xml is
                // read afterwards.
                var Config = new RepConfig { IsMasterRep = false, MasterAddresses = "127.0.0.1:" + s.Service.LocalPort, LicencePath = Dossier };
                var Util = new ChangementSuperviseur { Configuration = Config };
                // The interface window is created, passed to OnUserInterfaceLaunched, and disposed
                // before Execute runs.
                using (var Fenetre = Util.OnUserInterfaceLaunch())
                    Util.OnUserInterfaceLaunched(Fenetre);
                Util.Execute(new ProgressTraitment(null, "util"), Config, null);
                RepServerCerts Autorises = RepServerCerts.LoadFromXML(File.ReadAllText(Path.Combine(Dossier, "server-keys.xml")));
                Assert.True(Autorises.Contains(s.Service.Certificate));
            }
            Directory.Delete(Dossier, true);
        }
    }
}
