// STAND-IN for the Lakala payment gateway client, which can't be reached here. It keeps the
// merchant settings and makes order numbers for real; every payment call answers unpaid with a
// message saying the Lakala channel is not reachable. No setting makes it answer paid.
namespace NordaNex.Services
{
    public static class LakalaPaymentService
    {
        private const string ErrorCode = "LAKALA_UNREACHABLE";
        private const string Unreachable = "拉卡拉支付通道不可用：无法连接拉卡拉支付网关";

        private static string _merchantNo = "";
        private static string _termNo = "";

        public static void Configure(string merchantNo, string termNo)
        {
            _merchantNo = (merchantNo ?? "").Trim();
            _termNo = (termNo ?? "").Trim();
        }

        /// <summary>Both the merchant number and the terminal number are set.</summary>
        public static bool IsConfigured()
        {
            return _merchantNo.Length > 0 && _termNo.Length > 0;
        }

        /// <summary>The same form as Yeepay's order numbers.</summary>
        public static string GenerateOrderNo(string prefix)
        {
            return PaymentService.GenerateOrderNo(prefix);
        }

        public static PayResult Precreate(decimal amount, string orderId, string goodsName) { return Unpaid(orderId, amount); }
        public static PayResult CounterPrecreate(decimal amount, string orderId, string goodsName, string channel) { return Unpaid(orderId, amount); }
        public static PayResult Micropay(string authCode, decimal amount, string orderId, string goodsName) { return Unpaid(orderId, amount); }
        public static PayResult QueryPayment(string orderId) { return Unpaid(orderId, 0); }
        public static PayResult Refund(string orderId, decimal refundAmount, string refundRequestId, string uniqueOrderNo) { return Unpaid(orderId, refundAmount); }

        /// <summary>A definite failure: not paying, so polling stops, with an error code.</summary>
        private static PayResult Unpaid(string orderId, decimal amount)
        {
            return new PayResult
            {
                Success = false,
                Paying = false,
                OrderNo = orderId,
                Amount = amount,
                ErrorCode = ErrorCode,
                ErrorMsg = Unreachable,
                Message = IsConfigured() ? Unreachable : "拉卡拉支付未配置"
            };
        }
    }
}
