/*
 * Plain settable strings that describe one update; the tests serialize them into manifest.json.
 */
namespace SelfUpdater
{
    public class UpdateManifest
    {
        public string Version { get; set; }

        public string DownloadUrl { get; set; }

        public string Sha256 { get; set; }

        public string Executable { get; set; }
    }
}
