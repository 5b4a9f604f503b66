/*
 * Builds ESC/POS byte streams for receipts and sends them as raw data to a Windows printer chosen
 * by name. PrinterConfig holds the settings, LoadConfig fills one from SystemSettingService, and
 * each ReceiptPrinterService instance keeps the config it was given. The Build methods append
 * command and text byte arrays to a list in printing order and join them with Combine; the bytes
 * are then passed to Print, which sends nothing unless the config is enabled. Text is encoded as
 * GBK once the static constructor has registered the code-page provider, and printing failures
 * come back as false rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace NordaNex.Services
{
    /// <summary>
    /// Plain settings holder; its defaults apply when it is built directly or when LoadConfig
    /// cannot read settings.
    /// </summary>
    public class PrinterConfig
    {
        public bool Enabled { get; set; }
        public PrinterBrand Brand { get; set; }
        public PrinterConnection Connection { get; set; }
        public string PrinterName { get; set; } = "";
        /// <summary>
        /// Used as the character count of separator lines.
        /// </summary>
        public int PaperWidth { get; set; } = 32; // 80mm=48, 58mm=32
        /// <summary>
        /// Number of lines fed before the cut; LoadConfig does not set it, so it stays at this
        /// default.
        /// </summary>
        public int CutLines { get; set; } = 3;
        public bool AutoCut { get; set; } = true;
    }

    public class ReceiptPrinterService
    {
        /// <summary>
        /// Never null: the constructor substitutes a default config, whose Enabled is false.
        /// </summary>
        private readonly PrinterConfig _config;

        /// <summary>判断打印功能是否启用</summary>
        public static bool IsPrinterEnabled()
        {
            // A non-empty PrinterEnabled decides alone, and only "true" in any letter case enables
            // printing; when it is empty, the EnablePrinter key counts as enabled for any value
            // except exactly "false", including empty.
            var enabledStr = NordaNex.Services.SystemSettingService.GetSetting("PrinterEnabled", "");
            if (!string.IsNullOrEmpty(enabledStr))
                return enabledStr.ToLower() == "true";

            // 兼容旧配置字段
            var compat = NordaNex.Services.SystemSettingService.GetSetting("EnablePrinter", "");
            return compat != "false";
        }

        /// <summary>GBK (PrintText) is a code-page encoding, which .NET provides once registered.</summary>
        static ReceiptPrinterService()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public ReceiptPrinterService(PrinterConfig config)
        {
            // A null config becomes a default one, so every method can read _config without null
            // checks; with defaults Print returns false.
            _config = config ?? new PrinterConfig();
        }

        public static PrinterConfig LoadConfig()
        {
            var config = new PrinterConfig();
            // If a settings read throws, the fields not yet set keep their defaults and the partly
            // filled config is still returned.
            try
            {
                var brand = NordaNex.Services.SystemSettingService.GetSetting("PrinterBrand", "");
                // Any value other than the one matching key, including empty, selects the other
                // brand.
                config.Brand = brand == "Xinye" ? PrinterBrand.Xinye : PrinterBrand.Zhrobo;

                // 只支持Windows驱动模式
                config.Connection = PrinterConnection.WindowsDriver;

                config.PrinterName = NordaNex.Services.SystemSettingService.GetSetting("PrinterName", "") ?? "";
                var paperWidth = NordaNex.Services.SystemSettingService.GetSetting("PrinterPaperWidth", "");
                // Only the exact text "80" selects 48 characters; anything else, including empty,
                // gives 32.
                config.PaperWidth = paperWidth == "80" ? 48 : 32; // 80mm=48字符, 58mm=32字符

                var autoCut = NordaNex.Services.SystemSettingService.GetSetting("PrinterAutoCut", "");
                // Only exactly "false" turns cutting off; an empty setting leaves it on.
                config.AutoCut = autoCut != "false"; // 默认启用自动切纸

                var enabled = NordaNex.Services.SystemSettingService.GetSetting("PrinterEnabled", "");
                // Case-sensitive, unlike IsPrinterEnabled, and EnablePrinter is not consulted
                // here.
                config.Enabled = enabled == "true";
            }
            catch { }
            return config;
        }

        // ESC/POS 指令
        private static readonly byte ESC = 0x1B;
        private static readonly byte GS = 0x1D;
        private static readonly byte LF = 0x0A;
        private static readonly byte FS = 0x1C;

        private byte[] InitPrinter()
        {
            // ESC @ 初始化 (最通用命令)
            return new byte[] { ESC, 0x40 };
        }

        private byte[] AlignCenter()
        {
            // ESC a 1
            return new byte[] { ESC, 0x61, 1 };
        }

        private byte[] AlignLeft()
        {
            // ESC a 0
            return new byte[] { ESC, 0x61, 0 };
        }

        private byte[] AlignRight()
        {
            // ESC a 2
            return new byte[] { ESC, 0x61, 2 };
        }

        private byte[] BoldOn()
        {
            // ESC E 1
            return new byte[] { ESC, 0x45, 1 };
        }

        private byte[] BoldOff()
        {
            // ESC E 0
            return new byte[] { ESC, 0x45, 0 };
        }

        private byte[] SetFontSize(int size)
        {
            // GS ! n: 0=normal, 1=double width, 2=double height, 3=double both
            byte n = 0;
            // Sizes other than 1, 2 or 3 leave n at 0.
            if (size == 1) n = 0x10;
            else if (size == 2) n = 0x01;
            else if (size == 3) n = 0x11;
            return new byte[] { GS, 0x21, n };
        }

        private byte[] CutPaper()
        {
            // GS V 0 (full cut)
            return new byte[] { GS, 0x56, 0 };
        }

        private byte[] PartialCut()
        {
            // GS V 1 (partial cut)
            return new byte[] { GS, 0x56, 1 };
        }

        private byte[] FeedLines(int n)
        {
            // ESC d n
            return new byte[] { ESC, 0x64, (byte)n };
        }

        private byte[] PrintText(string text)
        {
            // GBK编码
            try
            {
                // Falls back to Encoding.Default when the GBK lookup throws.
                return Encoding.GetEncoding("GBK").GetBytes(text);
            }
            catch
            {
                return Encoding.Default.GetBytes(text);
            }
        }

        private byte[] PrintLine(string text)
        {
            // Each text line ends with one LF byte so the printer advances one line.
            return Combine(PrintText(text), new byte[] { LF });
        }

        private byte[] PrintSeparator(char ch = '-')
        {
            // Width is in characters, so a 32-wide config prints 32 copies of ch.
            var line = new string(ch, _config.PaperWidth);
            return PrintLine(line);
        }

        private byte[] BrandInit()
        {
            switch (_config.Brand)
            {
                case PrinterBrand.Zhrobo:
                    // 佳博专用: ESC t n + FS *
                    return new byte[] { ESC, 0x74, 0x00, FS, 0x2A };
                case PrinterBrand.Xinye:
                    // 芯烨专用: ESC t n + FS &
                    return new byte[] { ESC, 0x74, 0x00, FS, 0x26 };
                default:
                    // Other brand values add no bytes, so callers can always add this to the parts
                    // list.
                    return new byte[0];
            }
        }

        private byte[] Combine(params byte[][] arrays)
        {
            // Two passes: lengths are summed to size the result once, then arrays are copied in
            // argument order, e.g. arrays of 2, 3 and 1 bytes give 6 bytes with the second
            // starting at offset 2.
            int totalLength = 0;
            foreach (var arr in arrays) totalLength += arr.Length;
            var result = new byte[totalLength];
            int pos = 0;
            foreach (var arr in arrays)
            {
                Buffer.BlockCopy(arr, 0, result, pos, arr.Length);
                pos += arr.Length;
            }
            return result;
        }

        public byte[] BuildCheckoutReceipt(string shopName, string roomNumber, string startTime, string endTime, string duration,
            decimal roomFee, List<ReceiptItem> items, decimal totalAmount, decimal deposit, decimal depositExtra, int depositExtraCount,
            decimal paidAmount, string paymentType, string operatorName)
        {
            // List order is print order; bold and size settings stay in effect until reset, so
            // each is switched back before the next section.
            var parts = new List<byte[]>();

            parts.Add(InitPrinter());
            parts.Add(BrandInit());
            parts.Add(AlignCenter());
            parts.Add(SetFontSize(3));
            parts.Add(BoldOn());
            parts.Add(PrintLine(shopName));
            parts.Add(BoldOff());
            parts.Add(SetFontSize(0));
            parts.Add(PrintLine("结 账 单"));
            parts.Add(AlignLeft());
            parts.Add(PrintSeparator('='));

            parts.Add(PrintLine("包间号: " + roomNumber));
            parts.Add(PrintLine("开始: " + startTime));
            parts.Add(PrintLine("结束: " + endTime));
            parts.Add(PrintLine("时长: " + duration));
            parts.Add(PrintSeparator('-'));

            // F2 prints two decimals, e.g. 12.5 becomes 12.50.
            parts.Add(PrintLine(string.Format("包间费:          ¥{0:F2}", roomFee)));

            // A null or empty item list omits the whole item section, including its separator.
            if (items != null && items.Count > 0)
            {
                parts.Add(PrintSeparator('-'));
                parts.Add(PrintLine("商品明细:"));
                foreach (var item in items)
                {
                    // Marks are appended to the name, so a returned gift shows both.
                    var giftMark = item.IsGift ? "(赠)" : "";
                    var returnMark = item.IsReturned ? "(退)" : "";
                    var nameLine = " " + item.Name + giftMark + returnMark;
                    parts.Add(PrintLine(nameLine));
                    // Quantity, unit price and line total are printed as given; nothing here
                    // recomputes TotalPrice from the other two.
                    var detailLine = string.Format("  x{0}  ¥{1:F2}  ¥{2:F2}", item.Quantity, item.UnitPrice, item.TotalPrice);
                    parts.Add(PrintLine(detailLine));
                }
            }

            parts.Add(PrintSeparator('='));
            parts.Add(BoldOn());
            parts.Add(PrintLine(string.Format("消费合计:        ¥{0:F2}", totalAmount)));
            parts.Add(BoldOff());
            parts.Add(PrintLine(string.Format("押金:            ¥{0:F2}", deposit)));
            // Extra deposit lines and the deposit total appear only when depositExtraCount is
            // positive, even if depositExtra is nonzero.
            if (depositExtraCount > 0)
            {
                parts.Add(PrintLine(string.Format("续押金({0}次):    ¥{1:F2}", depositExtraCount, depositExtra)));
                // E.g. deposit 100 with depositExtra 50 prints 150.00.
                parts.Add(PrintLine(string.Format("押金合计:        ¥{0:F2}", deposit + depositExtra)));
            }
            parts.Add(PrintLine(string.Format("实收:            ¥{0:F2}", paidAmount)));
            parts.Add(PrintLine("支付方式:        " + paymentType));
            parts.Add(PrintSeparator('='));

            parts.Add(AlignCenter());
            parts.Add(PrintLine("操作员: " + operatorName));
            parts.Add(PrintLine(string.Format("打印时间: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now)));
            parts.Add(PrintLine(""));
            // Footer text comes from the shared brand config.
            parts.Add(PrintLine(Lornetia.Shared.Services.BrandService.Config.ReceiptFooter));
            parts.Add(AlignLeft());

            // The feed is sent whether or not AutoCut is set.
            parts.Add(FeedLines(_config.CutLines));
            if (_config.AutoCut)
                parts.Add(CutPaper());

            return Combine(parts.ToArray());
        }

        public byte[] BuildRetailReceipt(string shopName, List<ReceiptItem> items, decimal totalAmount,
            decimal paidAmount, string paymentType, string operatorName)
        {
            var parts = new List<byte[]>();

            parts.Add(InitPrinter());
            parts.Add(BrandInit());
            parts.Add(AlignCenter());
            parts.Add(SetFontSize(3));
            parts.Add(BoldOn());
            parts.Add(PrintLine(shopName));
            parts.Add(BoldOff());
            parts.Add(SetFontSize(0));
            parts.Add(PrintLine("零 售 单"));
            parts.Add(AlignLeft());
            parts.Add(PrintSeparator('='));

            // Same frame as the checkout receipt without room, time and deposit lines; item names
            // carry no gift or return marks.
            if (items != null && items.Count > 0)
            {
                parts.Add(PrintLine("商品明细:"));
                foreach (var item in items)
                {
                    var nameLine = " " + item.Name;
                    parts.Add(PrintLine(nameLine));
                    var detailLine = string.Format("  x{0}  ¥{1:F2}  ¥{2:F2}", item.Quantity, item.UnitPrice, item.TotalPrice);
                    parts.Add(PrintLine(detailLine));
                }
            }

            parts.Add(PrintSeparator('='));
            parts.Add(BoldOn());
            parts.Add(PrintLine(string.Format("合计:            ¥{0:F2}", totalAmount)));
            parts.Add(BoldOff());
            parts.Add(PrintLine(string.Format("实收:            ¥{0:F2}", paidAmount)));
            parts.Add(PrintLine("支付方式:        " + paymentType));
            parts.Add(PrintSeparator('='));

            parts.Add(AlignCenter());
            parts.Add(PrintLine("操作员: " + operatorName));
            parts.Add(PrintLine(string.Format("打印时间: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now)));
            parts.Add(PrintLine(""));
            parts.Add(PrintLine(Lornetia.Shared.Services.BrandService.Config.ReceiptFooter));
            parts.Add(AlignLeft());

            parts.Add(FeedLines(_config.CutLines));
            if (_config.AutoCut)
                parts.Add(CutPaper());

            return Combine(parts.ToArray());
        }

        public byte[] BuildOpenTableReceipt(string shopName, string roomNumber, string startTime,
            decimal deposit, string depositPaymentMethod, string operatorName)
        {
            var parts = new List<byte[]>();

            parts.Add(InitPrinter());
            parts.Add(BrandInit());
            parts.Add(AlignCenter());
            parts.Add(SetFontSize(3));
            parts.Add(BoldOn());
            parts.Add(PrintLine(shopName));
            parts.Add(BoldOff());
            parts.Add(SetFontSize(0));
            parts.Add(PrintLine("开 台 单"));
            parts.Add(AlignLeft());
            parts.Add(PrintSeparator('='));

            parts.Add(PrintLine("包间号: " + roomNumber));
            parts.Add(PrintLine("开始时间: " + startTime));
            // Deposit lines print only for a positive deposit; zero leaves them out.
            if (deposit > 0)
            {
                parts.Add(PrintLine(string.Format("押金: ¥{0:F2}", deposit)));
                parts.Add(PrintLine("押金支付: " + depositPaymentMethod));
            }
            parts.Add(PrintSeparator('='));

            parts.Add(AlignCenter());
            parts.Add(PrintLine("操作员: " + operatorName));
            parts.Add(PrintLine(string.Format("打印时间: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now)));
            parts.Add(PrintLine(""));
            // Fixed closing line here instead of the brand footer.
            parts.Add(PrintLine("祝您愉快！"));
            parts.Add(AlignLeft());

            parts.Add(FeedLines(_config.CutLines));
            if (_config.AutoCut)
                parts.Add(CutPaper());

            return Combine(parts.ToArray());
        }

        /// <summary>
        /// 打印纯文本行
        /// </summary>
        public bool PrintTextLines(List<string> lines)
        {
            // Checked before any bytes are built; Print checks the same flag again.
            if (!_config.Enabled) return false;
            try
            {
                var parts = new List<byte[]>();
                // A null list throws here and is caught, giving false.
                foreach (var line in lines)
                {
                    parts.Add(PrintLine(line));
                }
                // No InitPrinter, BrandInit or alignment is sent, so lines print in whatever mode
                // the printer is already in; the cut uses the partial-cut bytes.
                parts.Add(FeedLines(_config.CutLines));
                if (_config.AutoCut)
                    parts.Add(new byte[] { 0x1D, 0x56, 0x01 }); // GS V 1 切纸

                var data = Combine(parts.ToArray());
                return Print(data);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Print(byte[] receiptData)
        {
            // A disabled config returns false before any output.
            if (!_config.Enabled) return false;
            
            try
            {
                return PrintViaWindowsDriver(receiptData);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool PrintViaWindowsDriver(byte[] data)
        {
            try
            {
                // Without a printer name nothing is sent and the result is false.
                if (string.IsNullOrEmpty(_config.PrinterName))
                    return false;
                // The bytes go to the named Windows printer unchanged, and the helper's result is
                // returned.
                return RawPrinterHelper.SendBytesToPrinter(_config.PrinterName, data);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TestPrint(string printerName)
        {
            try
            {
                // Output goes through Print, so it needs an enabled config with a printer name.
                var parts = new List<byte[]>();
                parts.Add(InitPrinter());
                parts.Add(BrandInit());
                parts.Add(AlignCenter());
                parts.Add(SetFontSize(3));
                parts.Add(BoldOn());
                parts.Add(PrintLine("打印测试"));
                parts.Add(BoldOff());
                parts.Add(SetFontSize(0));
                parts.Add(PrintLine(""));
                parts.Add(PrintLine("小票打印机连接正常！"));
                parts.Add(AlignLeft());
                parts.Add(PrintSeparator('-'));
                parts.Add(AlignCenter());
                // Any brand other than the first enum value gets the second label.
                parts.Add(PrintLine("品牌: " + (_config.Brand == PrinterBrand.Zhrobo ? "佳博" : "芯烨")));
                parts.Add(PrintLine(string.Format("时间: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now)));
                parts.Add(AlignLeft());
                parts.Add(FeedLines(_config.CutLines));
                if (_config.AutoCut) parts.Add(CutPaper());

                var data = Combine(parts.ToArray());
                return Print(data);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Waits at most 3 seconds. On timeout a copy of what was found so far is returned while
        /// the background loop may still be adding, so the result can be partial.
        /// </summary>
        public static List<string> GetInstalledPrinters()
        {
            var printers = new List<string>();
            try
            {
                // Enumeration runs on a pool thread so the caller waits at most the timeout; every
                // add and the final copy take the same lock.
                var task = System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                        lock (printers) printers.Add(printer);
                });
                task.Wait(TimeSpan.FromSeconds(3));
            }
            catch { }
            // Copying under the lock gives the caller a list that later background adds cannot
            // change.
            lock (printers) return new List<string>(printers);
        }

        public byte[] BuildTestReceipt()
        {
            var items = new List<ReceiptItem>
            {
                new ReceiptItem { Name = "测试商品A", Quantity = 2, UnitPrice = 5.00m, TotalPrice = 10.00m },
                new ReceiptItem { Name = "测试商品B", Quantity = 1, UnitPrice = 8.00m, TotalPrice = 8.00m }
            };

            // Fixed sample values: item totals sum to 18.00, passed as both total and paid, with
            // zero room fee and deposit so the extra deposit lines are skipped.
            return BuildCheckoutReceipt(
                Lornetia.Shared.Services.BrandService.Config.BrandName, "测试包间", DateTime.Now.ToString("yyyy/MM/dd HH:mm"),
                DateTime.Now.ToString("yyyy/MM/dd HH:mm"), "0小时0分",
                0m, items, 18.00m, 0m, 0m, 0, 18.00m, "现金", "测试员");
        }
    }

    /// <summary>
    /// Line data for receipts; values print as given, and IsGift and IsReturned add marks only on
    /// checkout receipts.
    /// </summary>
    public class ReceiptItem
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public bool IsGift { get; set; }
        public bool IsReturned { get; set; }
    }
}
