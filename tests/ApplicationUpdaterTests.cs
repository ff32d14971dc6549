/*
 * Integration tests that drive Program.Main end to end against a local HTTPS update server started
 * from the stubs folder. Each test builds zip packages and a manifest.json in the served X3MT
 * folder, runs Main with console output captured, and checks the exit code, the printed text, the
 * recorded version and the installed files. One UpdateServer is shared by the whole class, while
 * the test constructor wipes the install folder before each test. A successful run must also
 * produce started.txt, which is how the tests see that the game was launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelfUpdater.Tests
{
    // Starts the stand-in update server and puts stubs/ first on PATH for the stand-in file opener.
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Resolved four directory levels above AppContext.BaseDirectory.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"../../../../stubs"));

        private readonly Process _server;

        public UpdateServer()
        {
            Environment.SetEnvironmentVariable(@"PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable(@"PATH"));

            _server = Process.Start(Path.Combine(Stubs, @"update-server"));

            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient(@"127.0.0.1", 443))
                    {
                        return;
                    }
                }
                catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one UpdateServer for every test in this class and dispose it
    /// after the last one.
    /// </summary>
    public class ApplicationUpdaterTests : IClassFixture<UpdateServer>
    {
        private static readonly string Served = Path.Combine(UpdateServer.Stubs, @"www", @"X3MT");
        private static readonly string Installed = Path.Combine(AppContext.BaseDirectory, @"FR[I\I[ZR]RvV@ZCSA::dl");
        private static readonly string VersionFile = Path.Combine(Installed, @"FR[I\I[ZR]RvP5vA\[O]Ql");
        /// <summary>
        /// Expected to be written by the launched game; Run waits for it after each successful run.
        /// </summary>
        private static readonly string Started = Path.Combine(Installed, @"started.txt");

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with no installed copy.
        /// </summary>
        public ApplicationUpdaterTests()
        {
            if (Directory.Exists(Installed))
            {
                Directory.Delete(Installed, true);
            }
        }

        [Fact]
        public async Task FirstStartInstallsRecordsAndLaunches()
        {
            string output = await Install(@"1.0");

            Assert.Contains(@"Update installed.", output);
            Assert.Equal(@"1.0", File.ReadAllText(VersionFile));
            Assert.True(File.Exists(Path.Combine(Installed, @"data-1.0.txt")));
        }

        [Fact]
        public async Task SameVersionDownloadsNothingAndLaunches()
        {
            await Install(@"1.0");
            // The URL names a package that was never built and the hash is not a digest, so a pass
            // shows that the updater compared versions and skipped the download.
            Publish(@"1.0", Url(@"missing.zip"), @"none");

            string output = await Run(0);

            Assert.Contains(@"X3 Multi-Threaded is already up to date.", output);
        }

        [Fact]
        public async Task NewerVersionReplacesTheInstall()
        {
            await Install(@"1.0");
            await Install(@"1.1");

            Assert.False(File.Exists(Path.Combine(Installed, @"data-1.0.txt")));
            Assert.True(File.Exists(Path.Combine(Installed, @"data-1.1.txt")));
            Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, @"BackupX3MultiThreadedTemp")));
            Assert.Contains(@"Installed version: 1.1", await Run(0));
        }

        [Fact]
        public async Task RefusesBadUpdatesAndKeepsTheInstall()
        {
            await Install(@"1.0");
            string sha256 = Package(@"game-2.0.zip", @"game.sh", @"data-2.0.txt");
            string url = Url(@"game-2.0.zip");

            // Each refusal runs against the same 1.0 install, so the later cases also show that
            // earlier failures left it intact.
            await Refused(@"Downloaded update failed SHA256 verification.", @"2.0", url, new string('0', 64));
            await Refused(@"Only HTTPS downloads are allowed.", @"2.0", @"http://updates.example/X3MT/game-2.0.zip", sha256);
            await Refused(@"Zip contains unsafe path: ../escaped.txt", @"2.0", Url(@"escape.zip"), Package(@"escape.zip", @"game.sh", @"../escaped.txt"));
            await Refused(@"game.sh missing from extracted update.", @"2.0", Url(@"no-game.zip"), Package(@"no-game.zip", @"data-2.0.txt"));
            // Null properties are written as JSON nulls, so each of these manifests lacks one
            // required value.
            await Refused(@"Manifest missing version.", null, url, sha256);
            await Refused(@"Manifest missing download URL.", @"2.0", null, sha256);
            await Refused(@"Manifest missing SHA256.", @"2.0", url, null);
            await Refused(@"Invalid version format: two", @"two", url, sha256);

            // A leftover file that cannot be deleted, as a locked one would be.
            string leftover = Path.Combine(AppContext.BaseDirectory, @"X3MultiThreadedBootstrapper", @"stale.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(leftover));
            File.WriteAllText(leftover, @"stale");
            // chattr +i sets the Linux immutable attribute, so deleting this file fails.
            Process.Start(@"chattr", new[] { @"+i", leftover }).WaitForExit();
            try
            {
                await Refused(@"Failed to remove leftover update files.", @"2.0", url, sha256);
            }
            finally
            {
                // Cleared in finally so the file can be removed later even when the assertion
                // throws.
                Process.Start(@"chattr", new[] { @"-i", leftover }).WaitForExit();
            }
        }

        /// <summary>
        /// A refused update must exit with code 1, print the given message last, and leave version
        /// 1.0 and its data file in place.
        /// </summary>
        private static async Task Refused(string message, string version, string url, string sha256)
        {
            Publish(version, url, sha256);

            string output = await Run(1);

            Assert.EndsWith(message + Environment.NewLine, output);
            Assert.Equal(@"1.0", File.ReadAllText(VersionFile));
            Assert.True(File.Exists(Path.Combine(Installed, @"data-1.0.txt")));
        }

        private static Task<string> Install(string version)
        {
            string package = @"game-" + version + @".zip";

            // The package holds the game script and a data file named after the version, so a
            // later install can be told apart from an earlier one.
            Publish(version, Url(package), Package(package, @"game.sh", @"data-" + version + @".txt"));

            return Run(0);
        }

        private static async Task<string> Run(int exitCode)
        {
            // Removed first so that a launch from an earlier run cannot satisfy the wait below.
            if (File.Exists(Started))
            {
                File.Delete(Started);
            }

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Main writes to Console, so Console.Out is swapped to capture its output and restored
            // before any assertion.
            Console.SetOut(output);

            int code = await Program.Main();

            Console.SetOut(console);
            Assert.True(code == exitCode, output.ToString());

            if (exitCode == 0)
            {
                // The file appears only after the launched game runs, so the test polls for it for
                // up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Started), TimeSpan.FromSeconds(10)), @"The game did not start.");
            }

            return output.ToString();
        }

        private static string Url(string package)
        {
            return @"https://updates.example/X3MT/" + package;
        }

        /// <summary>
        /// game.sh gets the script from stubs/game, and every other entry holds its own name as
        /// text. The method returns the upper-case hex SHA-256 of the whole zip file, which is the
        /// form Publish writes into the manifest.
        /// </summary>
        private static string Package(string name, params string[] entries)
        {
            string path = Path.Combine(Served, name);

            using (ZipArchive archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    {
                        writer.Write(entry == @"game.sh" ? File.ReadAllText(Path.Combine(UpdateServer.Stubs, @"game", @"game.sh")) : entry);
                    }
                }
            }

            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        }

        private static void Publish(string version, string url, string sha256)
        {
            UpdateManifest manifest = new UpdateManifest();

            manifest.Version = version;
            manifest.DownloadUrl = url;
            manifest.Sha256 = sha256;
            manifest.Executable = @"game.sh";

            // Overwrites the single manifest.json that the server serves; Executable is always
            // game.sh.
            File.WriteAllText(Path.Combine(Served, @"manifest.json"), JsonSerializer.Serialize(manifest));
        }
    }
}
