using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;

namespace BriraVex.Services
{
    /// <summary>
    /// Progress snapshot of a download. Percent is expected within 0–100.
    /// </summary>
    public class DownloadProgress
    {
        public int Percent { get; set; }
        public double DownloadedMB { get; set; }
        public double TotalMB { get; set; }
        public double SpeedKB { get; set; }
    }
}
