using CyreNia.Updates;
using Xunit;

namespace CyreNia.Tests
{
    public class UpdateManifestTests
    {
        private const string Hash = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

        private static string Manifest(string product = "Contours", string version = "2.1.0.7", string url = "https://example.org/Contours.msi", long size = 1024, string sha = Hash)
        {
            return "{\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"notes\":\"http://example.org/notes\","
                + "\"installer\":{\"url\":\"" + url + "\",\"size\":" + size + ",\"sha256\":\"" + sha + "\"}}";
        }

        [Fact]
        public void AGoodManifestReadsWithItsVersionAndHash()
        {
            string problem;
            var manifest = UpdateManifest.Parse(UpdateSignature.Bytes(Manifest()), out problem);
            Assert.Null(problem);
            Assert.Equal(new System.Version(2, 1, 0, 7), manifest.Version);
            Assert.Equal(Hash.ToLowerInvariant(), manifest.Installer.Sha256);
            Assert.Null(manifest.Notes);
        }

        [Theory]
        [InlineData("Other", "2.1.0.7", "https://example.org/a.msi", 1024, Hash)]
        [InlineData("Contours", "2.1", "https://example.org/a.msi", 1024, Hash)]
        [InlineData("Contours", "2.1.0.7", "http://example.org/a.msi", 1024, Hash)]
        [InlineData("Contours", "2.1.0.7", "https://example.org/a.msi", 0, Hash)]
        [InlineData("Contours", "2.1.0.7", "https://example.org/a.msi", 1024, "abc")]
        public void AManifestThatCannotBeTrustedIsRefused(string product, string version, string url, long size, string sha)
        {
            string problem;
            Assert.Null(UpdateManifest.Parse(UpdateSignature.Bytes(Manifest(product, version, url, size, sha)), out problem));
            Assert.NotNull(problem);
        }

        [Fact]
        public void BrokenJsonIsAProblemNotAnException()
        {
            string problem;
            Assert.Null(UpdateManifest.Parse(UpdateSignature.Bytes("{\"product\":"), out problem));
            Assert.StartsWith("the update information couldn't be read", problem);
        }

        [Fact]
        public void AMissingOrUnreadableSignatureNeverVerifies()
        {
            var bytes = UpdateSignature.Bytes(Manifest());
            Assert.False(UpdateSignature.Verify(bytes, "", "<RSAKeyValue/>"));
            Assert.False(UpdateSignature.Verify(bytes, "not base64 !", "<RSAKeyValue/>"));
            Assert.False(UpdateSignature.Verify(null, "AAAA", "<RSAKeyValue/>"));
        }
    }
}
