/*
 * Talks to the update server in stages that callers chain. AuthenticateAsync posts the identity
 * and key A and returns a verified key B. GetVersionsAsync sends keys B and C as headers and maps
 * the JSON list into ReleaseModel objects. DownloadAndApplyUpdateAsync streams the chosen version
 * to a temp file, decrypts it with a key derived from A, B and C, and extracts it over the target
 * directory. Every request goes through one static HttpClient, and failures surface as exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ixmeVex.Updater.Models;

namespace ixmeVex.Updater.Services
{
    /// <summary>
    /// Snapshot handed to IProgress. Percentage runs from 0 to 100, and TotalBytes is 0 when the
    /// server sends no Content-Length.
    /// </summary>
    public class DownloadProgressReport
    {
        public long BytesReceived { get; set; }
        public long TotalBytes { get; set; }
        public double Percentage { get; set; }
        public double SpeedBytesPerSecond { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
    }

    public class UpdateService
    {
        private static readonly HttpClient HttpClient;

        public static string PinnedThumbprint { get; set; } = string.Empty;

        static UpdateService()
        {
            // Tls13 is OR-ed with Tls12 so both protocols are offered.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // One client is shared for the process lifetime; the 15 minute timeout covers each
            // request up to its response headers, so a streamed download body is read past it.
            HttpClient = new HttpClient();
            HttpClient.Timeout = TimeSpan.FromMinutes(15);
        }

        /// <summary>
        /// JavaScriptSerializer maps JSON objects to Dictionary&lt;string, object&gt; and arrays to
        /// ArrayList, which the parsing below relies on.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Returns key B only after an HTTP success, a keyB field in the body and a passing
        /// structure check; every other path throws. All three arguments must be non-null because
        /// each is trimmed.
        /// </summary>
        public async Task<string> AuthenticateAsync(string serverUrl, string email, string keyA)
        {
            var url = $"{serverUrl.TrimEnd('/')}/api/update/auth";
            // The single email argument is sent under both discordId and email.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("discordId", email.Trim()),
                new KeyValuePair<string, string>("email", email.Trim()),
                new KeyValuePair<string, string>("keyA", keyA.Trim())
            });

            var response = await HttpClient.PostAsync(url, content).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // HTTP 429 gets its own message, in the selected language, before the body is
                // inspected, so a rate-limit reply never shows the server's text.
                if (response.StatusCode == (HttpStatusCode)429)
                {
                    throw new InvalidOperationException(LocalizationService.Get("ErrorRateLimit"));
                }

                // The default text keeps the status code. For a 401 reply with body
                // {"message":"Bad key"}, the thrown message becomes "Bad key" instead.
                var errorMsg = $"Authentication failed (HTTP {(int)response.StatusCode})";
                try
                {
                    // A non-JSON body, or a null message whose ToString throws inside this try, is
                    // swallowed and leaves the default status text.
                    var errObj = _serializer.Deserialize<Dictionary<string, object>>(responseBody);
                    if (errObj != null && errObj.ContainsKey("message"))
                    {
                        errorMsg = errObj["message"].ToString();
                    }
                }
                catch { }
                throw new InvalidOperationException(errorMsg);
            }

            var json = _serializer.Deserialize<Dictionary<string, object>>(responseBody);
            if (json == null || !json.ContainsKey("keyB"))
            {
                throw new InvalidOperationException("Server response did not contain validation Key [B].");
            }

            var keyB = json["keyB"].ToString();

            // The check receives the untrimmed email, while the form above sent the trimmed value.
            if (!CryptoService.ValidateKeyBStructure(keyB, email))
            {
                throw new InvalidOperationException("Validation Key [B] failed client-side verification.");
            }

            return keyB;
        }

        /// <summary>
        /// Needs key B from AuthenticateAsync plus key C. Returns an empty list when the body has
        /// no versions array, and throws on any non-success status without reading a server
        /// message.
        /// </summary>
        public async Task<List<ReleaseModel>> GetVersionsAsync(string serverUrl, string email, string keyB, string keyC)
        {
            var url = $"{serverUrl.TrimEnd('/')}/api/update/versions";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The same trimmed email goes into both identity headers, matching the two form fields
            // AuthenticateAsync sends.
            request.Headers.Add("X-Auth-DiscordId", email.Trim());
            request.Headers.Add("X-Auth-Email", email.Trim());
            request.Headers.Add("X-Auth-KeyB", keyB.Trim());
            request.Headers.Add("X-Auth-KeyC", keyC.Trim());

            var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Failed to fetch versions list (HTTP {(int)response.StatusCode})");
            }

            var json = _serializer.Deserialize<Dictionary<string, object>>(responseBody);
            var releases = new List<ReleaseModel>();

            if (json != null && json.ContainsKey("versions"))
            {
                var versionsList = json["versions"] as ArrayList;
                if (versionsList != null)
                {
                    // Each array element must be a JSON object; any other element type makes this
                    // cast throw InvalidCastException and fails the whole call.
                    foreach (Dictionary<string, object> item in versionsList)
                    {
                        var release = new ReleaseModel();
                        if (item.ContainsKey("version")) release.Version = item["version"]?.ToString() ?? "";
                        // Missing keys keep the ReleaseModel defaults, and a null value falls back
                        // to the same default, so a null channel stays "main".
                        if (item.ContainsKey("channel")) release.Channel = item["channel"]?.ToString() ?? "main";
                        
                        if (item.ContainsKey("isRc"))
                        {
                            var isRcVal = item["isRc"];
                            // Accepts a JSON boolean or a string such as "True"; anything else,
                            // such as 1, leaves IsRc false.
                            if (isRcVal is bool isRcBool)
                            {
                                release.IsRc = isRcBool;
                            }
                            else if (bool.TryParse(item["isRc"]?.ToString(), out var isRc))
                            {
                                release.IsRc = isRc;
                            }
                        }

                        if (item.ContainsKey("releaseDate")) release.ReleaseDate = item["releaseDate"]?.ToString() ?? "";
                        if (item.ContainsKey("changelog")) release.Changelog = item["changelog"]?.ToString() ?? "";
                        
                        if (item.ContainsKey("fileSize"))
                        {
                            // The value is parsed from its text, so 52428800 and "52428800" both
                            // work. A fractional number such as 1.5 leaves FileSize at 0, which
                            // hides the size in DisplayTitle.
                            if (long.TryParse(item["fileSize"]?.ToString(), out var fileSize))
                            {
                                release.FileSize = fileSize;
                            }
                        }

                        releases.Add(release);
                    }
                }
            }

            return releases;
        }

        /// <summary>
        /// Runs in a fixed order: check the folder and the editor process, stream the encrypted
        /// archive to a temp file, decrypt it into a second temp file, then extract every file
        /// entry over targetDir and return how many were written. keyA is never sent in this
        /// request and only feeds the decryption key. Cancellation is observed only while
        /// connecting and downloading.
        /// </summary>
        public async Task<int> DownloadAndApplyUpdateAsync(string serverUrl, string email, string keyA, string keyB, string keyC, string version, string targetDir, IProgress<DownloadProgressReport> progress, CancellationToken cancellationToken)
        {
            // Checked before any network traffic, so a wrong path fails without spending a
            // download.
            if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
            {
                throw new DirectoryNotFoundException($"Target installation directory does not exist: {targetDir}");
            }

            // Extraction overwrites files in place, so it refuses to start while any process named
            // "nEditor" is running.
            var editorProcesses = Process.GetProcessesByName("nEditor");
            if (editorProcesses.Length > 0)
            {
                throw new InvalidOperationException("nEditor is currently running! Please close it before applying the update.");
            }

            // EscapeDataString keeps the version as a single path segment: "1.2 rc/1" is sent as
            // "1.2%20rc%2F1".
            var url = $"{serverUrl.TrimEnd('/')}/api/update/download/{Uri.EscapeDataString(version)}";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Auth-DiscordId", email.Trim());
            request.Headers.Add("X-Auth-Email", email.Trim());
            request.Headers.Add("X-Auth-KeyB", keyB.Trim());
            request.Headers.Add("X-Auth-KeyC", keyC.Trim());

            // Each name gets a fresh GUID so separate runs do not share temp files; the finally
            // block deletes whichever exist.
            var tempEncryptedFile = Path.Combine(Path.GetTempPath(), $"ixmeVex_update_{Guid.NewGuid():N}.enc");
            var tempZipFile = Path.Combine(Path.GetTempPath(), $"ixmeVex_update_{Guid.NewGuid():N}.zip");

            try
            {
                progress?.Report(new DownloadProgressReport { StatusMessage = "Connecting to download server..." });

                // 1. Download the encrypted archive
                using (var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == (HttpStatusCode)429)
                        {
                            throw new InvalidOperationException(LocalizationService.Get("ErrorRateLimit"));
                        }
                        throw new InvalidOperationException("Download failed with status HTTP " + (int)response.StatusCode);
                    }

                    // This is null when the server omits Content-Length. The percentage then stays
                    // 0, and the status line shows the bytes read so far as the total.
                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var downloadStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var fileStream = new FileStream(tempEncryptedFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        var buffer = new byte[65536];
                        long totalRead = 0;
                        int bytesRead;
                        var stopwatch = Stopwatch.StartNew();
                        long lastReportTime = 0;
                        long lastReportBytes = 0;
                        double currentSpeed = 0;

                        while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                            totalRead += bytesRead;

                            var elapsed = stopwatch.ElapsedMilliseconds;
                            // Reports are throttled to one per 250 ms or more, and the speed
                            // covers only that window. For example, 2,097,152 bytes over 500 ms
                            // gives 4,194,304 B/s, shown as 4.0 MB/s. Bytes read after the last
                            // report are never shown as download progress.
                            if (elapsed - lastReportTime >= 250)
                            {
                                var timeDiff = (elapsed - lastReportTime) / 1000.0;
                                if (timeDiff > 0)
                                {
                                    currentSpeed = (totalRead - lastReportBytes) / timeDiff;
                                }

                                // Example: 3,145,728 of 12,582,912 bytes gives 25.0.
                                var percentage = totalBytes.HasValue && totalBytes.Value > 0
                                    ? ((double)totalRead / totalBytes.Value) * 100.0
                                    : 0;

                                progress?.Report(new DownloadProgressReport
                                {
                                    BytesReceived = totalRead,
                                    TotalBytes = totalBytes ?? 0,
                                    Percentage = percentage,
                                    SpeedBytesPerSecond = currentSpeed,
                                    StatusMessage = $"Downloading: {totalRead / 1048576.0:0.0} MB / {(totalBytes ?? totalRead) / 1048576.0:0.0} MB ({currentSpeed / 1048576.0:0.0} MB/s)"
                                });

                                lastReportTime = elapsed;
                                lastReportBytes = totalRead;
                            }
                        }
                    }
                }

                // 2. Decrypt the downloaded archive
                progress?.Report(new DownloadProgressReport { StatusMessage = "Decrypting release archive with derived keys (A + B + C)...", Percentage = 100 });

                // Derived from keys A, B and C together. DecryptStream then runs synchronously
                // over the whole temp file, without the cancellation token.
                var decryptKey = CryptoService.DeriveZipKey(keyA, keyB, keyC);

                using (var encryptedIn = File.OpenRead(tempEncryptedFile))
                using (var zipOut = File.Create(tempZipFile))
                {
                    CryptoService.DecryptStream(encryptedIn, zipOut, decryptKey);
                }

                // 3. Extract and overwrite nEditor files
                progress?.Report(new DownloadProgressReport { StatusMessage = "Extracting and updating files in-place...", Percentage = 100 });

                // The trailing separator makes the prefix test exact: with root C:\App\, the path
                // C:\AppOld\x.dll no longer passes as starting with C:\App.
                var targetRoot = Path.GetFullPath(targetDir);
                if (!targetRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    targetRoot += Path.DirectorySeparatorChar;
                }

                int filesUpdated = 0;
                using (var archive = ZipFile.OpenRead(tempZipFile))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Entries with an empty Name and a trailing slash are folders and are
                        // skipped. Folders are created on demand from file paths instead, so a
                        // folder that holds no files is never created.
                        if (string.IsNullOrEmpty(entry.Name) && (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")))
                        {
                            continue; // Directory entry
                        }

                        // If FullName is rooted, Path.Combine returns it unchanged and the prefix
                        // test below rejects it. Any ".." segments are resolved by GetFullPath
                        // before that test.
                        var destinationPath = Path.Combine(targetDir, entry.FullName);
                        var destinationFullPath = Path.GetFullPath(destinationPath);

                        // Prevent path traversal security vulnerabilities
                        if (!destinationFullPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // Throwing here stops the loop, but entries extracted before this one
                            // stay written in targetDir.
                            throw new InvalidOperationException($"Security exception: Entry tries to extract outside target directory: {entry.FullName}");
                        }

                        // Create directory if it doesn't exist
                        var parentDir = Path.GetDirectoryName(destinationFullPath);
                        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                        {
                            Directory.CreateDirectory(parentDir);
                        }

                        // Existing files are replaced. A file locked by another process makes
                        // ExtractToFile throw, which ends the update partway through.
                        entry.ExtractToFile(destinationFullPath, overwrite: true);
                        filesUpdated++;
                    }
                }

                progress?.Report(new DownloadProgressReport { StatusMessage = $"Update completed successfully! ({filesUpdated} files updated).", Percentage = 100 });

                return filesUpdated;
            }
            finally
            {
                // Clean up temp files
                try
                {
                    // Deletion errors are swallowed so they cannot replace the method's exception
                    // or its return value.
                    if (File.Exists(tempEncryptedFile)) File.Delete(tempEncryptedFile);
                    if (File.Exists(tempZipFile)) File.Delete(tempZipFile);
                }
                catch { }
            }
        }
    }
}
