using System.Drawing.Imaging;
using System.Net.Http;
using Newtonsoft.Json;
using QRCoder;

namespace NordaNex.Services
{
    /// <summary>热敏打印机品牌。</summary>
    public enum PrinterBrand
    {
        /// <summary>默认。</summary>
        Zhrobo,
        /// <summary>芯烨。</summary>
        Xinye,
    }

    /// <summary>连接方式。</summary>
    public enum PrinterConnection
    {
        /// <summary>Windows 打印机驱动。</summary>
        WindowsDriver,
    }
}
