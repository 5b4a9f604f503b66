/*
 * Routes each payment call to one of two backends from the PayProvider setting:
 * LakalaPaymentService when the setting reads "lakala", PaymentService for any other value. The
 * setting is read again on every call, so a change takes effect on the next call without a
 * restart. Before each Lakala call except order-number generation, the current merchant and
 * terminal numbers are copied from settings into LakalaPaymentService. Callers get a PayResult
 * from either backend.
 */
using Lornetia.Shared.Services;

namespace NordaNex.Services
{
    public static class PaymentRouter
    {
        public static bool IsLakala()
        {
            // The comparison is exact and case-sensitive, so "Lakala" or " lakala" selects
            // PaymentService.
            return SystemSettingService.GetSetting("PayProvider", "") == "lakala";
        }

        static void SyncLakala()
        {
            // The ?? "" on each setting keeps a null value from reaching Configure.
            LakalaPaymentService.Configure(
                SystemSettingService.GetSetting("LakalaMerchantNo", "") ?? "",
                SystemSettingService.GetSetting("LakalaTermNo", "") ?? "");
        }

        public static bool IsConfigured()
        {
            // The sync runs before IsConfigured, so the check sees the values stored in settings
            // now, not ones left from an earlier call.
            if (IsLakala()) { SyncLakala(); return LakalaPaymentService.IsConfigured(); }
            return PaymentService.IsYeepayConfigured();
        }

        public static string GenerateOrderNo(string prefix = "")
        {
            // Order numbers come from the backend that will receive them, so the format follows
            // the current provider.
            return IsLakala() ? LakalaPaymentService.GenerateOrderNo(prefix) : PaymentService.GenerateOrderNo(prefix);
        }

        public static PayResult Precreate(decimal amount, string orderId, string goodsName = "")
        {
            if (IsLakala()) { SyncLakala(); return LakalaPaymentService.Precreate(amount, orderId, goodsName); }
            return PaymentService.Precreate(amount, orderId, goodsName);
        }

        public static PayResult WechatPrecreate(decimal amount, string orderId, string goodsName = "")
        {
            // The Lakala side uses the counter precreate with channel "WECHAT". The PaymentService
            // side is the same call as Precreate, which already sends channel "WECHAT".
            if (IsLakala()) { SyncLakala(); return LakalaPaymentService.CounterPrecreate(amount, orderId, goodsName, "WECHAT"); }
            return PaymentService.Precreate(amount, orderId, goodsName);
        }

        public static PayResult AggregatePrecreate(decimal amount, string orderId, string goodsName = "")
        {
            // The empty channel string is passed through to CounterPrecreate. PaymentService has
            // no separate aggregate call, so it gets plain Precreate.
            if (IsLakala()) { SyncLakala(); return LakalaPaymentService.CounterPrecreate(amount, orderId, goodsName, ""); }
            return PaymentService.Precreate(amount, orderId, goodsName);
        }

        public static PayResult Micropay(string authCode, decimal amount, string orderId, string goodsName = "")
        {
            if (IsLakala()) { SyncLakala(); return LakalaPaymentService.Micropay(authCode, amount, orderId, goodsName); }
            return PaymentService.Micropay(authCode, amount, orderId, goodsName);
        }

        public static PayResult QueryPayment(string orderId)
        {
            if (IsLakala()) { SyncLakala(); return LakalaPaymentService.QueryPayment(orderId); }
            return PaymentService.QueryPayment(orderId);
        }

        public static PayResult Refund(string orderId, decimal refundAmount, string refundRequestId = null, string uniqueOrderNo = null)
        {
            // refundRequestId and uniqueOrderNo pass through unchanged, and PaymentService builds
            // its own request id when none is given.
            if (IsLakala()) { SyncLakala(); return LakalaPaymentService.Refund(orderId, refundAmount, refundRequestId, uniqueOrderNo); }
            return PaymentService.Refund(orderId, refundAmount, refundRequestId, uniqueOrderNo);
        }
    }
}
