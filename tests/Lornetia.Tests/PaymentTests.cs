/*
 * Payment routing and receipt tests. With no provider settings the router answers Yeepay-style
 * "not configured". With Lakala chosen and its merchant and terminal numbers stored, every call
 * answers a plain failure that is neither paying nor uncertain. The checkout receipt is built from
 * fixed lines, and each expected piece of text is encoded in GBK and searched for as hex inside
 * the receipt bytes.
 */
using System.Collections.Generic;
using System.Text;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>Payments through PaymentRouter, and the checkout receipt, as CheckoutWindow and MainDeskControl use them.</summary>
    public class PaymentTests : NordaNexTest
    {
        [Fact]
        public void YeepayWithoutAMerchantAnswersNotConfigured()
        {
            // A new database has no provider setting, so the router is on the Yeepay route and not
            // configured. Micropay then returns a failure message instead of paying.
            Assert.False(PaymentRouter.IsLakala());
            Assert.False(PaymentRouter.IsConfigured());
            var result = PaymentRouter.Micropay("134567890123456789", 10m, PaymentRouter.GenerateOrderNo("XS"), "测试");

            Assert.False(result.Success);
            Assert.Equal("易宝支付未配置", result.Message);
        }

        [Fact]
        public void LakalaRouteAnswersUnpaidSoPollingStops()
        {
            SystemSettingService.SetSetting("PayProvider", "lakala", "");
            // Choosing the provider alone is not enough; IsConfigured turns true only after both
            // the merchant number and the terminal number are stored.
            Assert.False(PaymentRouter.IsConfigured());
            SystemSettingService.SetSetting("LakalaMerchantNo", "M001", "");
            SystemSettingService.SetSetting("LakalaTermNo", "T001", "");

            Assert.True(PaymentRouter.IsConfigured());
            var orderNo = PaymentRouter.GenerateOrderNo("DEP");
            // Micropay, query and refund must each fail with Paying and Uncertain false and an
            // error code set, so a caller that polls while those flags are true stops at once.
            foreach (var result in new[] { PaymentRouter.Micropay("1345", 10m, orderNo), PaymentRouter.QueryPayment(orderNo), PaymentRouter.Refund(orderNo, 10m, "R1", "") })
            {
                Assert.False(result.Success);
                Assert.False(result.Paying);
                Assert.False(result.Uncertain);
                Assert.NotEmpty(result.ErrorCode);
            }
            // GenerateOrderNo puts the given prefix at the front of the number.
            Assert.StartsWith("DEP", orderNo);
        }

        [Fact]
        public void CheckoutReceiptCarriesItsLinesInGbkAndIsNotPrintedWhenDisabled()
        {
            var printer = new ReceiptPrinterService(ReceiptPrinterService.LoadConfig());
            var items = new List<ReceiptItem> { new ReceiptItem { Name = "可口可乐", Quantity = 2, UnitPrice = 5m, TotalPrice = 10m } };

            // 60 for the room plus 10 for two items at 5 makes the 70 total that the receipt line
            // must show.
            var bytes = printer.BuildCheckoutReceipt("测试店", "101", "2026/12/14 10:00", "2026/12/14 11:00", "1.0小时",
                60m, items, 70m, 100m, 0m, 0, 0m, "现金", "管理员");

            var gbk = Encoding.GetEncoding("GBK");
            // Comparing hex strings finds the GBK byte run anywhere inside the receipt. The total
            // line is matched with its exact padding spaces.
            foreach (var text in new[] { "测试店", "包间号: 101", "可口可乐", "消费合计:        ¥70.00" })
                Assert.Contains(Hex(gbk.GetBytes(text)), Hex(bytes));
            // With the loaded default configuration, Print returns false and prints nothing.
            Assert.False(printer.Print(bytes));
        }

        private static string Hex(byte[] bytes) => System.Convert.ToHexString(bytes);
    }
}
