using NetworkLayer.Utilitaires;
using Xunit;

namespace Magasin.Tests.NetworkLayer
{
    public class VNWURLTests
    {
        [Fact]
        public void FromString_LitChaquePartie_EtToStringLaRestitue()
        {
            VNWURL U = VNWURL.FromString("pftps://proxy12:p%40ss:w@ftp.example:2121/depot/fichier.zip");
            Assert.Equal("pftps", U.Protocol);
            Assert.Equal("proxy12", U.User);
            Assert.Equal("p@ss:w", U.Password);
            Assert.Equal("ftp.example", U.Host);
            Assert.Equal(2121, U.Port);
            Assert.Equal("depot/fichier.zip", U.Path);
            Assert.Equal(U.ToString(), VNWURL.FromString(U.ToString()).ToString());
            Assert.Equal("pftps://proxy12:p%40ss%3Aw@ftp.example:2121/depot/fichier.zip", U.ToString());
        }

        [Theory]
        [InlineData("file:///var/import/a b", "file", "", 0, "/var/import/a b")]
        [InlineData("pgsql://[::1]:5432/magasin", "pgsql", "::1", 5432, "magasin")]
        [InlineData("serveur:3001", "", "serveur", 3001, "")]
        public void FromString_FormesParticulieres(string Url, string Protocol, string Host, int Port, string Path)
        {
            VNWURL U = VNWURL.FromString(Url);
            Assert.Equal(Protocol, U.Protocol);
            Assert.Equal(Host, U.Host);
            Assert.Equal(Port, U.Port);
            Assert.Equal(Path, U.Path);
        }

        [Fact]
        public void FromString_PortInvalide_Refuse()
        {
            Assert.Throws<System.FormatException>(() => VNWURL.FromString("ftp://h:99999/x"));
        }
    }
}
