/*
 * Drives UpdateService and CryptoService against the shared test server: the licence check and its
 * error texts, the Key B structure check, Key C as an HMAC, the release list, and download,
 * decryption and extraction. Each test gets a fresh UpdateService and a temporary target folder
 * that Dispose deletes, and sets the server's reply through Reply or Handler. Archives are built
 * in memory and encrypted the way the download expects, so extraction can be checked without real
 * releases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ixmeVex.Updater.Services;
using Xunit;

namespace ixmeVex.Updater.Tests
{
    public class UpdateServiceTests : IDisposable
    {
        // Keys the tests pick themselves: the release list and download begin behind the
        // licence check, which nothing here passes.
        private const string KeyA = "TEST-KEY-A";
        private const string KeyB = "test-key-b";
        /// <summary>
        /// Per the KeyC test below, this is the HMAC-SHA256 of KeyB under KeyA, so the three keys
        /// passed to every call agree.
        /// </summary>
        private static readonly string KeyC = CryptoService.CalculateKeyC(KeyB, KeyA);

        private readonly TestServer _server = TestServer.Shared;
        private readonly UpdateService _service = new UpdateService();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "updater-target-" + Guid.NewGuid().ToString("N"));

        public UpdateServiceTests()
        {
            Directory.CreateDirectory(_dir);
            // English is set so the asserted message texts match.
            LocalizationService.CurrentCode = "en";
        }

        public void Dispose()
        {
            // The recursive delete also removes extracted subfolders such as data/maps.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Keeps only each report's status text so tests can check which stages were announced.
        /// </summary>
        private class ListProgress : IProgress<DownloadProgressReport>
        {
            public readonly List<string> Messages = new List<string>();
            public void Report(DownloadProgressReport value) => Messages.Add(value.StatusMessage);
        }

        private static byte[] Zip(params (string Name, string Text)[] entries)
        {
            var buffer = new MemoryStream();
            // leaveOpen keeps the buffer usable after the archive is disposed; disposing writes
            // the archive's central directory, so ToArray comes after the using block.
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    // A name with slashes, such as data/maps/one.txt, becomes nested folders on
                    // extraction.
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write(text);
                    }
                }
            }
            return buffer.ToArray();
        }

        // As the server does: a 16-byte IV, then AES-256-CBC with PKCS7 under DeriveZipKey(A, B, C).
        private static byte[] Encrypt(byte[] plain, string keyA)
        {
            using (var aes = Aes.Create())
            {
                // KeyB and KeyC stay fixed and only Key A varies, so a test can encrypt under a
                // key the download will not use.
                aes.Key = CryptoService.DeriveZipKey(keyA, KeyB, KeyC);
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    // The random IV goes in front of the ciphertext, the 16-byte prefix
                    // DecryptStream needs.
                    return aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                }
            }
        }

        private Task<int> Download(IProgress<DownloadProgressReport> progress = null, string dir = null)
        {
            // Email, version 2.0.0 and all three keys are fixed; only the progress sink and target
            // folder change between tests.
            return _service.DownloadAndApplyUpdateAsync(_server.Url, "user@example.com", KeyA, KeyB, KeyC, "2.0.0", dir ?? _dir, progress, CancellationToken.None);
        }

        /// <summary>
        /// Builds a Key B candidate as Base64 of the UTF-8 text, the form ValidateKeyBStructure
        /// decodes.
        /// </summary>
        private static string KeyBFrom(string raw) => Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));

        [Fact]
        public async Task VerifyPostsTheTrimmedLicenceAndChecksKeyB()
        {
            _server.Reply(200, "{\"keyB\":\"not-a-valid-key\"}");

            // Spaces around email and key check that both are trimmed before posting.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AuthenticateAsync(_server.Url, " user@example.com ", " KEY-A "));

            Assert.Equal("Validation Key [B] failed client-side verification.", error.Message);
            Assert.Equal("/api/update/auth", _server.LastPath);
            // The form body is URL-encoded, so '@' becomes %40, and the email fills both discordId
            // and email.
            Assert.Equal("discordId=user%40example.com&email=user%40example.com&keyA=KEY-A", _server.LastBody);
        }

        [Theory]
        [InlineData(403, "{\"message\":\"Licence expired\"}", "Licence expired")]
        [InlineData(429, "{\"message\":\"Licence expired\"}", "Too many attempts (limit 2 per minute)")]
        [InlineData(500, "<html>oops</html>", "Authentication failed (HTTP 500)")]
        [InlineData(200, "{\"other\":1}", "did not contain validation Key [B]")]
        public async Task VerifyRefusalsBecomeErrors(int status, string body, string expected)
        {
            // A 403 passes the server's message through; a 429 gets a fixed rate-limit text
            // whatever the body says; a non-JSON 500 names the status; a 200 lacking keyB names
            // the missing key.
            _server.Reply(status, body);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.AuthenticateAsync(_server.Url, "user@example.com", "KEY-A"));

            Assert.Contains(expected, error.Message);
        }

        [Fact]
        public void KeyBStructureIsRefused()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string[] refused =
            {
                "",
                "not base64!",
                KeyBFrom($"user@example|{now}|pro"),
                KeyBFrom($"user@example.com|{now}.signature"),
                KeyBFrom($"other@example.com|{now}|pro.signature"),
                KeyBFrom($"user@example.com|{now - 7200}|pro.signature"),
                KeyBFrom($"user@example.com|{now + 7200}|pro.signature"),
            };

            // Each refused value breaks one part of the shape the others share, which is Base64 of
            // an email, Unix seconds and a third field joined by '|', then ".signature": the
            // Base64 is empty or invalid, the email differs, a field or the suffix is missing, or
            // the time is two hours off either way.
            Assert.All(refused, keyB => Assert.False(CryptoService.ValidateKeyBStructure(keyB, "user@example.com")));
        }

        [Fact]
        public void KeyCIsTheHmacSha256OfKeyBUnderKeyA()
        {
            // RFC 4231, test case 2.
            const string expected = "5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843";
            Assert.Equal(expected, CryptoService.CalculateKeyC("what do ya want for nothing?", "Jefe"));
            // Both inputs are trimmed before hashing, so padding spaces give the same lowercase
            // hex digest.
            Assert.Equal(expected, CryptoService.CalculateKeyC("  what do ya want for nothing? ", " Jefe  "));
        }

        [Fact]
        public async Task ReleaseListSendsTheKeysAndReadsEachField()
        {
            _server.Reply(200, "{\"versions\":[" +
                "{\"version\":\"2.0.0\",\"channel\":\"main\",\"isRc\":true,\"releaseDate\":\"2026-03-05T14:30:00Z\",\"changelog\":\"Fixes\",\"fileSize\":15728640}," +
                "{\"version\":\"2.1.0\",\"isRc\":\"true\",\"fileSize\":\"2048\"}]}");

            // The padded email is trimmed before it fills both the DiscordId and Email headers.
            var releases = await _service.GetVersionsAsync(_server.Url, " user@example.com ", KeyB, KeyC);

            Assert.Equal("/api/update/versions", _server.LastPath);
            Assert.Equal("user@example.com", _server.LastHeaders["X-Auth-DiscordId"]);
            Assert.Equal("user@example.com", _server.LastHeaders["X-Auth-Email"]);
            Assert.Equal(KeyB, _server.LastHeaders["X-Auth-KeyB"]);
            Assert.Equal(KeyC, _server.LastHeaders["X-Auth-KeyC"]);

            Assert.Equal(2, releases.Count);
            var first = releases[0];
            Assert.Equal(("2.0.0", "main", true, "2026-03-05T14:30:00Z", "Fixes", 15728640L),
                (first.Version, first.Channel, first.IsRc, first.ReleaseDate, first.Changelog, first.FileSize));
            // The second release sends isRc and fileSize as JSON strings and omits other fields;
            // both strings still convert to bool and long.
            Assert.True(releases[1].IsRc);
            Assert.Equal(2048L, releases[1].FileSize);
        }

        [Fact]
        public async Task ReleaseListIsEmptyWithoutVersionsAndFailsOnAnErrorStatus()
        {
            _server.Reply(200, "{\"message\":\"nothing\"}");
            // A 200 reply without a versions array gives an empty list rather than an error.
            Assert.Empty(await _service.GetVersionsAsync(_server.Url, "user@example.com", KeyB, KeyC));

            _server.Reply(503, "");
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GetVersionsAsync(_server.Url, "user@example.com", KeyB, KeyC));
            Assert.Contains("HTTP 503", error.Message);
        }

        [Fact]
        public async Task DownloadDecryptsAndExtractsIntoTheFolder()
        {
            // settings.ini is absent from the archive, so it must survive unchanged, while
            // nEditor.exe is overwritten.
            File.WriteAllText(Path.Combine(_dir, "nEditor.exe"), "old");
            File.WriteAllText(Path.Combine(_dir, "settings.ini"), "mine");
            var encrypted = Encrypt(Zip(("nEditor.exe", "new"), ("data/maps/one.txt", "map")), KeyA);
            _server.Handler = () => (200, encrypted);
            // An equal count of ixmeVex_update_* temp files before and after shows none is left
            // behind.
            var tempBefore = Directory.GetFiles(Path.GetTempPath(), "ixmeVex_update_*").Length;
            var progress = new ListProgress();

            int written = await Download(progress);

            // The result counts files written from the archive, two entries here.
            Assert.Equal(2, written);
            Assert.Equal("/api/update/download/2.0.0", _server.LastPath);
            Assert.Equal(KeyC, _server.LastHeaders["X-Auth-KeyC"]);
            Assert.Equal("new", File.ReadAllText(Path.Combine(_dir, "nEditor.exe")));
            Assert.Equal("map", File.ReadAllText(Path.Combine(_dir, "data", "maps", "one.txt")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(_dir, "settings.ini")));
            Assert.Contains(progress.Messages, m => m.StartsWith("Decrypting"));
            Assert.Contains(progress.Messages, m => m.StartsWith("Extracting"));
            Assert.Equal(tempBefore, Directory.GetFiles(Path.GetTempPath(), "ixmeVex_update_*").Length);
        }

        [Fact]
        public async Task DownloadRefusesAnEntryThatLeavesTheFolder()
        {
            // A random name in the parent of the target folder, so the file cannot exist
            // beforehand and only an escaping entry could create it.
            string outside = Path.Combine(Path.GetDirectoryName(_dir), Guid.NewGuid().ToString("N") + ".txt");
            var encrypted = Encrypt(Zip(("../" + Path.GetFileName(outside), "escaped")), KeyA);
            _server.Handler = () => (200, encrypted);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Download());

            Assert.StartsWith("Security exception", error.Message);
            Assert.False(File.Exists(outside));
        }

        [Fact]
        public async Task DownloadFailsOnAWrongKeyOrADownloadLimit()
        {
            var encrypted = Encrypt(Zip(("nEditor.exe", "new")), "OTHER-KEY-A");
            _server.Handler = () => (200, encrypted);
            // Encrypted under another Key A, the archive cannot be decrypted; the exception type
            // is left open, and nothing may be extracted.
            await Assert.ThrowsAnyAsync<Exception>(() => Download());
            Assert.False(File.Exists(Path.Combine(_dir, "nEditor.exe")));

            // A 429 on the download path gets the same rate-limit text as in the licence check.
            _server.Reply(429, "{}");
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Download());
            Assert.StartsWith("Too many attempts (limit 2 per minute)", error.Message);
        }

        [Fact]
        public async Task DownloadWaitsWhileTheEditorRuns()
        {
            string editor = Path.Combine(_dir, "nEditor");
            // A copy of /bin/sleep saved as nEditor in the target folder and run for 30 seconds
            // gives a live process of that name.
            File.Copy("/bin/sleep", editor);
            // With a 404 reply, any path other than the running-editor check would end in a
            // different error.
            _server.Reply(404, "");
            using (var running = System.Diagnostics.Process.Start(editor, "30"))
            {
                try
                {
                    var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Download());
                    Assert.StartsWith("nEditor is currently running", error.Message);
                }
                finally
                {
                    // Killing and waiting in finally keeps the process from outliving the test.
                    running.Kill();
                    running.WaitForExit();
                }
            }
        }

        [Fact]
        public async Task DownloadNeedsAnExistingFolderAndAWholeIv()
        {
            // A target folder that does not exist raises DirectoryNotFoundException from the
            // download call.
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Download(dir: Path.Combine(_dir, "missing")));
            // Fifteen bytes are one short of a whole 16-byte IV, so decryption fails with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() =>
                CryptoService.DecryptStream(new MemoryStream(new byte[15]), new MemoryStream(), new byte[32]));
        }
    }
}
