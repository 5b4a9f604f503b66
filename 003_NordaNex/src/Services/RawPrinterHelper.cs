/*
 * Prints by handing the bytes to the Windows spooler unchanged: the printer is opened by name, one
 * RAW document with one page is started, all bytes are written, then the page, the document and
 * the printer are closed in that order. The result is true only when every native step succeeds
 * and every byte was written.
 */
using System;
using System.Runtime.InteropServices;

namespace NordaNex.Services
{
    /// <summary>Sends bytes (ESC/POS) to a Windows printer as a RAW spooler job.</summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// The sequential Unicode layout matches the level-1 document info that StartDocPrinterW
        /// reads, so the three fields must stay in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string DocName;
            /// <summary>
            /// Left null, so the job goes to the printer's port and not to a file.
            /// </summary>
            public string OutputFile;
            /// <summary>
            /// "RAW" makes the spooler pass the bytes through without a driver rendering them.
            /// </summary>
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr printer, int level, [In] DocInfo docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        /// <summary>False when the printer can't be opened or any step of the job fails.</summary>
        public static bool SendBytesToPrinter(string printerName, byte[] bytes)
        {
            if (string.IsNullOrEmpty(printerName) || bytes == null || bytes.Length == 0) return false;
            IntPtr printer;
            try
            {
                if (!OpenPrinter(printerName, out printer, IntPtr.Zero)) return false;
            }
            catch (Exception)
            {
                // No spooler (winspool.drv) on this machine.
                return false;
            }
            try
            {
                if (!StartDocPrinter(printer, 1, new DocInfo { DocName = "NordaNex Receipt", DataType = "RAW" })) return false;
                bool ok = false;
                if (StartPagePrinter(printer))
                {
                    // A short write counts as failure: 120 bytes with 100 written gives false.
                    ok = WritePrinter(printer, bytes, bytes.Length, out int written) && written == bytes.Length;
                    // &= still runs the end calls after a failed write, so the page and the
                    // document are closed.
                    ok &= EndPagePrinter(printer);
                }
                ok &= EndDocPrinter(printer);
                return ok;
            }
            finally
            {
                ClosePrinter(printer);
            }
        }
    }
}
