using Newtonsoft.Json;

namespace Lornetia.Shared.Models
{
    /// <summary>version.json: the newest version, where its package lies and its SHA-256.</summary>
    public class RemoteVersionInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("fileSize")]
        public long FileSize { get; set; }
    }
}
