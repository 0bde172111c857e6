/*
 * These tests cover the update path end to end: reading and checking the manifest, refusing a
 * signature that can't be read, downloading the installer and keeping it only on a matching size
 * and SHA-256, reading the result file the updater leaves, quoting its arguments, and the
 * UpdateService's state after a check. No network is used. Serving answers every request with the
 * bytes it was given, or with 404 when given null, and KeptSettings keeps settings in memory only.
 * Tests that touch disk work in a fresh temp folder named with a Guid and delete it in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyreNia.Services;
using CyreNia.Updates;
using Xunit;

namespace CyreNia.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// 64 hex digits in mixed case; the parsed manifest holds them in lower case.
        /// </summary>
        private const string Hash = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

        private static string Manifest(string product = "Contours", string version = "2.1.0.7", string url = "https://example.org/Contours.msi", long size = 1024, string sha = Hash)
        {
            // Each field goes into the JSON just as passed, so a test can change one of them from
            // a good default.
            return "{\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"notes\":\"http://example.org/notes\","
                + "\"installer\":{\"url\":\"" + url + "\",\"size\":" + size + ",\"sha256\":\"" + sha + "\"}}";
        }

        [Fact]
        public void AGoodManifestReadsWithItsVersionAndHash()
        {
            string problem;
            // Bytes gives Parse the manifest's bytes; a null problem means it was accepted.
            var manifest = UpdateManifest.Parse(UpdateSignature.Bytes(Manifest()), out problem);
            Assert.Null(problem);
            Assert.Equal(new System.Version(2, 1, 0, 7), manifest.Version);
            Assert.Equal(Hash.ToLowerInvariant(), manifest.Installer.Sha256);
            // The notes link is plain http and comes back null, while the manifest itself is still
            // accepted.
            Assert.Null(manifest.Notes);
        }

        /// <summary>
        /// Each row breaks one field of an otherwise good manifest: another product, a two-part
        /// version, an http installer link, a zero size, or a hash that isn't 64 hex digits.
        /// </summary>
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
            // Truncated JSON gives null and a problem text instead of throwing.
            Assert.Null(UpdateManifest.Parse(UpdateSignature.Bytes("{\"product\":"), out problem));
            Assert.StartsWith("the update information couldn't be read", problem);
        }

        [Fact]
        public void AMissingOrUnreadableSignatureNeverVerifies()
        {
            var bytes = UpdateSignature.Bytes(Manifest());
            // An empty signature, a signature that isn't base64 and null bytes each return false
            // rather than throwing.
            Assert.False(UpdateSignature.Verify(bytes, "", "<RSAKeyValue/>"));
            Assert.False(UpdateSignature.Verify(bytes, "not base64 !", "<RSAKeyValue/>"));
            Assert.False(UpdateSignature.Verify(null, "AAAA", "<RSAKeyValue/>"));
        }

        [Fact]
        public async Task TheInstallerIsKeptOnlyWhenItsSizeAndHashMatch()
        {
            // The seeded Random gives the same bytes on every run, and the expected hash is taken
            // from them.
            var installer = new byte[3000];
            new Random(7).NextBytes(installer);
            string hash = UpdateManifest.Hex(SHA256.HashData(installer));
            string folder = Path.Combine(Path.GetTempPath(), "contours-update-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var client = new HttpClient(new Serving(installer)))
                {
                    var good = ManifestFor(installer.Length, hash);
                    // GetAsync returns the path of the kept file, whose bytes must equal what was
                    // served.
                    string kept = await UpdateDownload.GetAsync(client, good, folder, null, CancellationToken.None);
                    Assert.Equal(installer, File.ReadAllBytes(kept));

                    // Each bad manifest has its own version, so each would have its own file. The
                    // globs below check that neither 2.2 nor 2.3 was kept and that no .part file
                    // is left behind.
                    var otherHash = ManifestFor(installer.Length, new string('0', 64), "2.2.0.0");
                    var wrongSize = ManifestFor(installer.Length - 1, hash, "2.3.0.0");
                    await Assert.ThrowsAsync<UpdateHttpException>(() => UpdateDownload.GetAsync(client, otherHash, folder, null, CancellationToken.None));
                    await Assert.ThrowsAsync<UpdateHttpException>(() => UpdateDownload.GetAsync(client, wrongSize, folder, null, CancellationToken.None));
                    Assert.Empty(Directory.GetFiles(folder, "Contours-Setup-2.[23]*"));
                    Assert.Empty(Directory.GetFiles(folder, "*.part"));
                }
            }
            finally
            {
                // Recursive, because the downloads left files inside the folder.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheUpdatersResultFileReadsBack()
        {
            string file = Path.GetTempFileName();
            try
            {
                // The result file is key=value lines; an empty note is allowed and the code reads
                // as an int.
                File.WriteAllLines(file, new[] { "version=2.1.0.7", "code=1603", "installed=false", "note=", "log=C:\\Temp\\install.log" });
                var result = UpdaterProtocol.ReadResult(file);
                Assert.Equal("2.1.0.7", result.Version);
                Assert.Equal(1603, result.Code);
                Assert.False(result.Installed);
                Assert.Equal("C:\\Temp\\install.log", result.InstallerLog);
            }
            finally
            {
                File.Delete(file);
            }
            // Once the file is gone, ReadResult returns null rather than throwing.
            Assert.Null(UpdaterProtocol.ReadResult(file));
        }

        /// <summary>
        /// Windows argument quoting: a backslash before the closing quote is doubled, so
        /// "C:\Updates\" ends in two backslashes inside the quotes, and each embedded quote gets a
        /// backslash.
        /// </summary>
        [Theory]
        [InlineData("C:\\Program Files\\Contours", "\"C:\\Program Files\\Contours\"")]
        [InlineData("C:\\Updates\\", "\"C:\\Updates\\\\\"")]
        [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
        public void ArgumentsAreQuotedSoWindowsReadsThemWhole(string value, string quoted)
        {
            Assert.Equal(quoted, UpdaterProtocol.Quote(value));
        }

        [Fact]
        public async Task AFailedCheckAtStartIsAFailureAndNoCheck()
        {
            // Serving(null) answers 404, so the start check fails. The state shows the failure,
            // and LastCheckUtc stays null because a failed check doesn't count as a check.
            var settings = new KeptSettings();
            var service = new UpdateService(settings, null,
                () => new UpdateChecker(new Serving(null), "<RSAKeyValue/>", "https://updates.example/latest.json"),
                Path.GetTempPath(), () => DateTime.UtcNow, new Version(2, 1, 0, 0), "<RSAKeyValue/>");
            await service.CheckAtStartAsync();
            Assert.Equal(UpdateState.Failed, service.State);
            Assert.StartsWith("there is no update information", service.Problem);
            Assert.Null(settings.LastCheckUtc);
        }

        [Fact]
        public void WhatTheUpdaterDidIsReportedOnceAndKeptSkipsSurviveARestart()
        {
            string folder = Path.Combine(Path.GetTempPath(), "contours-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // ReportLastUpdate reads and deletes this file, so a restart reports it only once.
                // Code 1602 is Windows Installer's cancel, and 3010 with installed set asks for a
                // restart.
                string note = Path.Combine(folder, "last-update.txt");
                File.WriteAllLines(note, new[] { "version=2.2.0.0", "code=1602", "installed=false" });
                var running = new Version(2, 1, 0, 0);
                var service = new UpdateService(new KeptSettings(), null, null, folder, null, running, null);
                service.ReportLastUpdate();
                Assert.False(File.Exists(note));
                Assert.Contains("was cancelled", UpdateService.ResultText(new UpdaterResult { Version = "2.2.0.0", Code = 1602 }, running));
                Assert.Contains("restart", UpdateService.ResultText(new UpdaterResult { Version = "2.1.0.0", Code = 3010, Installed = true }, running));

                var checkedAt = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
                // Saved to the folder, the skipped version and the check time read back in a new
                // UpdateSettings.
                var state = new UpdateSettings(folder) { Skipped = "2.2.0.0", LastCheckUtc = checkedAt };
                state.Save();
                var restarted = new UpdateSettings(folder);
                Assert.Equal("2.2.0.0", restarted.Skipped);
                Assert.Equal(checkedAt, restarted.LastCheckUtc);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheInstalledCopyIsComparedWithTheRunningProcesssOwnFileNotItsDll()
        {
            // Windows Installer names the executable it installed: here, the one this process runs from.
            var installed = new InstalledCopy();
            // Exe is set through reflection to the path of this process's own executable. The
            // entry assembly's file is a different path, so it doesn't match.
            typeof(InstalledCopy).GetProperty(nameof(InstalledCopy.Exe)).SetValue(installed, Process.GetCurrentProcess().MainModule.FileName);
            Assert.True(installed.IsRunningFrom(InstalledCopy.RunningExe));
            Assert.False(installed.IsRunningFrom(Assembly.GetEntryAssembly().Location));
        }

        [Fact]
        public async Task TheCheckOnDemandAsksEvenRightAfterACheckAndSaysWhatCameOfIt()
        {
            // Having just checked, the start check doesn't ask and the state stays NotChecked.
            // CheckNowAsync asks anyway, gets a 404 and reports the failure.
            var settings = new KeptSettings { LastCheckUtc = DateTime.UtcNow };
            var service = new UpdateService(settings, null,
                () => new UpdateChecker(new Serving(null), "<RSAKeyValue/>", "https://updates.example/latest.json"),
                Path.Combine(Path.GetTempPath(), "contours-update-" + Guid.NewGuid().ToString("N")), () => DateTime.UtcNow,
                new Version(2, 1, 0, 0), "<RSAKeyValue/>");
            await service.CheckAtStartAsync();
            Assert.Equal(UpdateState.NotChecked, service.State);
            await service.CheckNowAsync();
            Assert.Equal(UpdateState.Failed, service.State);
            Assert.StartsWith("Couldn't check for updates: there is no update information", service.StatusText);
            Assert.False(service.HasUpdate);
        }

        private sealed class KeptSettings : IUpdateSettings
        {
            /// <summary>
            /// Always true, so a start check depends only on LastCheckUtc; Save does nothing, so
            /// values last only as long as the object.
            /// </summary>
            public bool CheckAtStart { get { return true; } }
            public DateTime? LastCheckUtc { get; set; }
            public string Skipped { get; set; }
            public string Announced { get; set; }
            public void Save() { }
        }

        private static UpdateManifest ManifestFor(long size, string sha, string version = "2.1.0.7")
        {
            string problem;
            // Only the size, hash and version change; the rest comes from Manifest's defaults.
            return UpdateManifest.Parse(UpdateSignature.Bytes(Manifest(version: version, size: size, sha: sha)), out problem);
        }

        private sealed class Serving : HttpMessageHandler
        {
            private readonly byte[] body;

            public Serving(byte[] body)
            {
                this.body = body;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Every request gets the same answer whatever its URL: 404 for a null body,
                // otherwise 200 with those bytes.
                return Task.FromResult(body == null ? new HttpResponseMessage(HttpStatusCode.NotFound)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
            }
        }
    }
}
