/*
 * Checks that UpdateParams survives its encodings: the argument text built by CreateParams and
 * read by GetFrom, the arguments file, and text that is not Base64.
 */
using System;
using System.IO;
using RepClient.Utilitaires;
using Xunit;

namespace Magasin.Tests.Core
{
    public class UpdateParamsTests
    {
        private static UpdateParams Exemple()
        {
            // These values are hard to carry: a trailing backslash, quotes in the service name,
            // and accented and XML-special characters in the password.
            UpdateParams p = new UpdateParams { ExeMode = UpdateParams.ExecutingMethod.Service, WorkingDir = "C:\\Appli\\", ServiceName = "rep \"x\"", Port = 3100, Password = "é<&>" };
            p.Patches.Add("p1.zip");
            p.Patches.Add("p2.zip");
            return p;
        }

        [Fact]
        public void EncodageDecodage()
        {
            string args = Exemple().CreateParams();
            // With no line break and no quote in it, the encoded text can be passed as a single
            // command-line argument.
            Assert.DoesNotContain("\n", args);
            Assert.DoesNotContain("\"", args);

            UpdateParams lu = UpdateParams.GetFrom(args);

            Assert.Equal(UpdateParams.ExecutingMethod.Service, lu.ExeMode);
            Assert.Equal("C:\\Appli\\", lu.WorkingDir);
            Assert.Equal("rep \"x\"", lu.ServiceName);
            Assert.Equal(3100, lu.Port);
            Assert.Equal("é<&>", lu.Password);
            Assert.Equal(new[] { "p1.zip", "p2.zip" }, lu.Patches.ToArray());
        }

        [Fact]
        public void FichierArguments()
        {
            string f = Exemple().SaveIntoArgsFile();
            try
            {
                // The object read back from the file lists the patches in Patcher, in the order
                // they were added.
                Assert.Equal(new[] { "p1.zip", "p2.zip" }, UpdateParams.ReadFromArgsFile(f).Patcher);
            }
            finally { File.Delete(f); }
        }

        [Fact]
        public void TexteNonBase64()
        {
            // Text that is not Base64 throws FormatException and does not produce an empty object.
            Assert.Throws<FormatException>(() => UpdateParams.GetFrom("pas du base64!"));
        }
    }
}
