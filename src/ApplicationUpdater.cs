/*
 * Checks a remote JSON manifest, decides whether the local game folder needs replacing, and then
 * starts the game. CheckForUpdateAsync drives the whole flow: FetchManifestAsync reads and
 * validates the manifest, GetCurrentVersion reads the installed version from a state file, and
 * DownloadAndInstallAsync runs when the folder is absent or older. Installing downloads a zip,
 * checks its SHA-256 against the manifest, extracts it into a temporary folder and swaps that
 * folder in for the game folder. The old folder is kept as a backup until the swap succeeds.
 * LaunchGame runs last on both paths, using the executable name from the manifest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SelfUpdater
{
    public class ApplicationUpdater
    {
        /// <summary>
        /// The manifest is downloaded again on every run, and the client sends a no-cache header
        /// with each request.
        /// </summary>
        private const string ManifestUrl = "https://updates.example/X3MT/manifest.json";

        /// <summary>
        /// The folder the process was started from; the temporary and backup folders are created
        /// beside the game folder under it.
        /// </summary>
        private readonly string _installRoot;
        private readonly string _gamePath;
        private readonly string _statePath;

        public ApplicationUpdater()
        {
            // The |= adds TLS 1.2 to the protocols already enabled rather than replacing them, so
            // HTTPS requests can negotiate it.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            _installRoot = AppDomain.CurrentDomain.BaseDirectory;
            // The game folder sits under the install root, and IsInstalled tests for it.
            _gamePath = Path.Combine(_installRoot, @"FR[I\I[ZR]RvV@ZCSA::dl");
            // The state file lives inside the game folder, so each folder swap replaces it, and
            // DownloadAndInstallAsync rewrites it after the move.
            _statePath = Path.Combine(_gamePath, @"FR[I\I[ZR]RvP5vA\[O]Ql");
        }

        /// <summary>
        /// Any exception from fetching, parsing or installing propagates out before LaunchGame, so
        /// the game is started only when those steps complete.
        /// </summary>
        public async Task CheckForUpdateAsync()
        {
            Console.WriteLine(@"===============================================================");
            Console.WriteLine(@"... X3 MULTI-THREADED BOOTSTRAPPER ...::");
            Console.WriteLine();

            Console.WriteLine(@"Checking latest release...");

            UpdateManifest manifest = await FetchManifestAsync();

            // ParseVersion throws if the manifest version is not a valid System.Version string,
            // which stops the run here.
            Version latestVersion = ParseVersion(manifest.Version);
            Version currentVersion = GetCurrentVersion();

            Console.WriteLine(@"Installed version: " + currentVersion);
            Console.WriteLine(@"Latest version:    " + latestVersion);
            Console.WriteLine();

            // Version compares parts numerically, so 1.10.0 counts as newer than 1.2.0. A missing
            // game folder forces an install even when the versions are equal.
            if (!IsInstalled() || latestVersion > currentVersion)
            {
                Console.WriteLine(@"X3 Multi-Threaded needs an update.");
                Console.WriteLine();

                await DownloadAndInstallAsync(manifest);

                Console.WriteLine();
                Console.WriteLine(@"Update installed.");
            }
            else
            {
                Console.WriteLine(@"X3 Multi-Threaded is already up to date.");
            }

            Console.WriteLine();
            Console.WriteLine(@"Launching X3 Multi-Threaded...");
            // The same manifest supplies the executable name, so it is launched on both the
            // updated and the up-to-date paths.
            LaunchGame(manifest);
        }

        private async Task<UpdateManifest> FetchManifestAsync()
        {
            using (WebClient webClient = CreateWebClient())
            {
                string json = await webClient.DownloadStringTaskAsync(new Uri(ManifestUrl));

                // A null result comes from empty or whitespace JSON or a deserialized object of
                // another type; each required field is then checked so later steps can use it
                // without null checks.
                UpdateManifest manifest = DeserializeManifest(json);
                if (manifest == null)
                {
                    throw new Exception(@"Failed to parse update manifest.");
                }

                if (string.IsNullOrWhiteSpace(manifest.Version))
                {
                    throw new Exception(@"Manifest missing version.");
                }

                if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                {
                    throw new Exception(@"Manifest missing download URL.");
                }

                return manifest;
            }
        }

        /// <summary>
        /// Each call returns a new client that the caller must dispose; both calls wrap it in
        /// using.
        /// </summary>
        private WebClient CreateWebClient()
        {
            WebClient webClient = new WebClient();

            webClient.Headers[HttpRequestHeader.UserAgent] = @"X3MultiThreadedBootstrapper";
            webClient.Headers[HttpRequestHeader.CacheControl] = @"no-cache";

            return webClient;
        }

        /// <summary>
        /// A missing or unreadable state file, or one holding an unparsable version, yields 0.0.0.
        /// Any valid manifest version above 0.0.0 then triggers an update.
        /// </summary>
        private Version GetCurrentVersion()
        {
            try
            {
                if (!File.Exists(_statePath))
                {
                    return new Version(0, 0, 0);
                }

                string raw = File.ReadAllText(_statePath).Trim();

                return ParseVersion(raw);
            }
            catch
            {
                return new Version(0, 0, 0);
            }
        }

        /// <summary>
        /// Unlike GetCurrentVersion, this throws on bad input, so a malformed manifest version
        /// aborts the run instead of being treated as old.
        /// </summary>
        private Version ParseVersion(string raw)
        {
            Version version;
            if (Version.TryParse(raw, out version))
            {
                return version;
            }

            throw new Exception(@"Invalid version format: " + raw);
        }

        private bool IsInstalled()
        {
            return Directory.Exists(_gamePath);
        }

        private async Task DownloadAndInstallAsync(UpdateManifest manifest)
        {
            string tempRoot = Path.Combine(_installRoot, @"X3MultiThreadedBootstrapper");
            string zipPath = Path.Combine(tempRoot, @"payload.zip");
            string extractPath = Path.Combine(tempRoot, @"extract");
            string backupPath = Path.Combine(_installRoot, @"BackupX3MultiThreadedTemp");

            // DeleteDirectoryIfExists swallows errors, so the check below is the only signal that
            // leftovers from an earlier attempt are still present.
            DeleteDirectoryIfExists(tempRoot);
            DeleteDirectoryIfExists(backupPath);

            if (Directory.Exists(tempRoot) || Directory.Exists(backupPath))
            {
                throw new Exception(@"Failed to remove leftover update files.");
            }

            Directory.CreateDirectory(tempRoot);

            Console.WriteLine(@"Downloading update...");

            await DownloadFileAsync(manifest.DownloadUrl, zipPath);

            Console.WriteLine();
            Console.WriteLine(@"Verifying update...");

            // The hash is checked before anything is extracted, so a zip that does not match never
            // reaches the game folder.
            if (!VerifyZipSha256(zipPath, manifest.Sha256))
            {
                throw new Exception(@"Downloaded update failed SHA256 verification.");
            }

            Console.WriteLine(@"Update verified.");
            Console.WriteLine(@"Installing update...");

            Directory.CreateDirectory(extractPath);
            ExtractZipSafe(zipPath, extractPath);

            // The executable is required inside the extracted tree before the old folder is
            // touched. LaunchGame later looks for the same relative path under the game folder.
            string extractedExe = Path.Combine(extractPath, manifest.Executable);

            if (!File.Exists(extractedExe))
            {
                throw new Exception(manifest.Executable + @" missing from extracted update.");
            }

            try
            {
                if (Directory.Exists(_gamePath))
                {
                    // The old folder is renamed rather than deleted, so the catch block can
                    // restore it if the swap fails.
                    Directory.Move(_gamePath, backupPath);
                }

                Directory.Move(extractPath, _gamePath);
                // Written after the move so the state file lands inside the new folder. If this
                // write throws, the new folder stays in place, and the backup is not restored
                // because the game folder already exists.
                File.WriteAllText(_statePath, manifest.Version);

                DeleteDirectoryIfExists(backupPath);
            }
            catch
            {
                // Restores the backup only when the new folder did not arrive, so a completed move
                // is never overwritten.
                if (!Directory.Exists(_gamePath) && Directory.Exists(backupPath))
                {
                    Directory.Move(backupPath, _gamePath);
                }

                throw;
            }
            finally
            {
                // On success the extract folder has already been moved out, so this removes only
                // the zip and the temporary root.
                DeleteDirectoryIfExists(tempRoot);
            }
        }

        private async Task DownloadFileAsync(string url, string destination)
        {
            Uri uri;
            // Relative URLs and any scheme other than https are rejected before a connection is
            // made.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(@"Only HTTPS downloads are allowed.");
            }

            Console.WriteLine(@"Download URL: " + url);

            int lastPercent = -1;

            using (WebClient webClient = CreateWebClient())
            {
                // The closure shares lastPercent with the code after the download. Repeated
                // percentages are skipped, and Write without a newline keeps the progress on one
                // line.
                webClient.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs args)
                {
                    if (args.ProgressPercentage == lastPercent)
                    {
                        return;
                    }

                    lastPercent = args.ProgressPercentage;

                    Console.Write(@"Download progress: " + lastPercent + @"%   ");
                };

                await webClient.DownloadFileTaskAsync(uri, destination);
            }

            // Ends the progress line only if at least one progress event was printed.
            if (lastPercent >= 0)
            {
                Console.WriteLine();
            }
        }

        private bool VerifyZipSha256(string zipPath, string expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                throw new Exception(@"Manifest missing SHA256.");
            }

            string actualSha256;

            using (SHA256 sha256 = SHA256.Create())
            using (FileStream fileStream = File.OpenRead(zipPath))
            {
                byte[] hash = sha256.ComputeHash(fileStream);

                // BitConverter gives uppercase pairs joined by hyphens, such as "AB-CD-…".
                // Removing the hyphens leaves 64 hex characters, and the comparison below ignores
                // case, so a lowercase manifest hash matches.
                actualSha256 = BitConverter.ToString(hash).Replace(@"-", string.Empty);
            }

            return actualSha256.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void ExtractZipSafe(string zipPath, string destinationPath)
        {
            string fullDestination = Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The trailing separator stops a sibling folder from passing the prefix test. For
            // example, "…\extract2\a.txt" starts with "…\extract" but not with "…\extract\".
            string destinationPrefix = fullDestination + Path.DirectorySeparatorChar;

            using (FileStream zipStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string combinedPath = Path.Combine(destinationPath, relativePath);
                    // GetFullPath resolves ".." segments and rooted names, so an entry such as
                    // "../x.dll" resolves outside the destination and fails the test below.
                    string fullEntryPath = Path.GetFullPath(combinedPath);

                    if (!fullEntryPath.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception(@"Zip contains unsafe path: " + entry.FullName);
                    }

                    // An empty Name means the entry's full name ends in a separator, so it is
                    // treated as a directory and only created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(fullEntryPath);
                        continue;
                    }

                    string parent = Path.GetDirectoryName(fullEntryPath);
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // FileMode.Create overwrites a file that an earlier entry with the same path
                    // already wrote.
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(fullEntryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Throws if the executable is absent, for example when the manifest names a file that was
        /// not installed.
        /// </summary>
        private void LaunchGame(UpdateManifest manifest)
        {
            string exePath = Path.Combine(_gamePath, manifest.Executable);

            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException(@"Game executable not found.", exePath);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.FileName = exePath;
            startInfo.WorkingDirectory = _gamePath;
            // Shell execution starts the executable as a separate process, with the game folder as
            // its working directory, and does not wait for it.
            startInfo.UseShellExecute = true;

            Process.Start(startInfo);
        }

        private void DeleteDirectoryIfExists(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                // Failures are ignored here; callers that depend on removal check Directory.Exists
                // themselves.
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        private UpdateManifest DeserializeManifest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateManifest));

            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // ReadObject returns null through the as cast if the result is not an
                // UpdateManifest, which FetchManifestAsync reports as a parse failure.
                return serializer.ReadObject(stream) as UpdateManifest;
            }
        }
    }
}
