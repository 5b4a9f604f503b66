/*
 * Sends card-code payments, QR precreates, order queries, refunds and refund queries to the
 * gateway at ServerRoot, and turns each JSON reply into a PayResult. Each request method reads the
 * merchant number from settings, fills a fresh YopRequest from CreateRequest and hands it to
 * SendRequestBypassSdk. That method reuses the SDK's non-public URL-building and signing methods
 * by reflection but serialises and sends the body itself. The matching Parse method then maps the
 * reply's code and status to success, pending or failure. Each request method catches its own
 * exceptions and returns them as failed results, and most steps are appended to a debug log under
 * Data.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDK.yop.client;
using Lornetia.Shared.Services;

namespace NordaNex.Services
{
    /// <summary>
    /// 支付结果
    /// </summary>
    public class PayResult
    {
        /// <summary>
        /// Success and Paying are independent. An accepted precreate sets both, while a pending
        /// payment, query or refund sets only Paying.
        /// </summary>
        public bool Success { get; set; }
        public bool Paying { get; set; }           // 支付中（扫码支付需轮询）
        public string Message { get; set; }        // 提示信息
        public string OrderNo { get; set; }        // 商户订单号
        public string YeepayOrderNo { get; set; }  // 易宝订单号
        public string TransactionId { get; set; }  // 微信/支付宝交易号
        public string RefundNo { get; set; }       // 退款流水号
        public string ErrorCode { get; set; }      // 错误码
        public string ErrorMsg { get; set; }       // 错误详细信息
        public decimal Amount { get; set; }        // 支付金额/退款金额
        public string CodeUrl { get; set; }        // 扫码支付二维码URL（预下单返回）
        public bool Uncertain { get; set; }        // 退款请求结果未知（POST超时/断开，前置机可能已入队但响应丢失，禁止盲目重试）
    }

    /// <summary>
    /// 易宝聚合支付服务（基于易宝官方YopRequest SDK）
    /// 商户编号通过 SystemSettings 表配置(AppKey固定)
    /// </summary>
    public static class PaymentService
    {
        // 易宝商户密钥（固定配置）
        // AppKey格式: app_xxxxxxxxxx
        // PrivateKey格式: PKCS#8 Base64无PEM头 / YopPublicKey格式: X.509 Base64无PEM头
        private static readonly string AppKey = "YOUR_YEEPAY_APP_KEY";
        private static readonly string PrivateKey = "YOUR_YEEPAY_PRIVATE_KEY";
        private static readonly string YopPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA6p0XWjscY+gsyqKRhw9MeLsEmhFdBRhT2emOck/F1Omw38ZWhJxh9kDfs5HzFJMrVozgU+SJFDONxs8UB0wMILKRmqfLcfClG9MyCNuJkkfm0HFQv1hRGdOvZPXj3Bckuwa7FrEXBRYUhK7vJ40afumspthmse6bs6mZxNn/mALZ2X07uznOrrc2rk41Y2HftduxZw6T4EmtWuN2x4CZ8gwSyPAW5ZzZJLQ6tZDojBK4GZTAGhnn3bg5bBsBlw2+FLkCQBuDsJVsFPiGh/b6K/+zGTvWyUcu+LUj2MejYQELDO3i2vQXVDk7lVi2/TcUYefvIcssnzsfCfjaorxsuwIDAQAB";

        /// <summary>
        /// Passed to every YopRequest built by CreateRequest.
        /// </summary>
        private static readonly string ServerRoot = "https://openapi.yeepay.com/yop-center";

        /// <summary>
        /// 从SystemSettings动态读取易宝商户编号
        /// </summary>
        private static string GetMerchantNo()
        {
            // Trim drops surrounding spaces from the stored value, so a setting made only of
            // spaces counts as unconfigured in IsYeepayConfigured.
            return (SystemSettingService.GetSetting("YeepayMerchantNo", "") ?? "").Trim();
        }

        /// <summary>
        /// 易宝支付是否已配置（商户编号已设置）
        /// </summary>
        public static bool IsYeepayConfigured()
        {
            return !string.IsNullOrEmpty(GetMerchantNo());
        }

        /// <summary>
        /// 生成商户订单号（年月日时分秒毫秒+4位随机数）
        /// </summary>
        public static string GenerateOrderNo(string prefix = "")
        {
            // The result is the prefix, then 17 timestamp digits, then a number from 1000 to 9998
            // (Next excludes its upper bound). For example, prefix "A" gives 1 + 17 + 4 = 22
            // characters.
            return string.Format("{0}{1:yyyyMMddHHmmssfff}{2}", prefix, DateTime.Now, new Random().Next(1000, 9999));
        }

        /// <summary>
        /// 创建易宝支付请求（基于官方YopRequest SDK）
        /// </summary>
        private static YopRequest CreateRequest()
        {
            // 启用TLS 1.2，确保可与易宝网关协商
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // A new request is built for every call, so parameters from one call never carry into
            // the next.
            return new YopRequest(AppKey, PrivateKey, ServerRoot, YopPublicKey);
        }

        /// <summary>
        /// V1.0 付款接口
        /// POST /rest/v1.0/aggpay/pay
        /// 用于到店扫码付款（商家主扫 MERCHANT_SCAN）
        /// </summary>
        public static PayResult Micropay(string authCode, decimal amount, string orderId, string goodsName = "")
        {
            try
            {
                string customerNo = GetMerchantNo();
                // Returns before any network call when no merchant number is set, so Paying stays
                // false and nothing reaches the gateway.
                if (string.IsNullOrEmpty(customerNo))
                {
                    return new PayResult { Success = false, Message = "易宝支付未配置" };
                }

                // 使用 SDK 的 YopRequest 构建请求
                YopRequest request = CreateRequest();
                request.setCustomerNo(customerNo);

                // 设置请求参数
                request.addParam("payWay", "MERCHANT_SCAN");   // 商家主扫
                request.addParam("merchantNo", customerNo);
                request.addParam("authCode", authCode);
                // userIp is fixed to the loopback address, and terminalId is this machine's name.
                request.addParam("userIp", "127.0.0.1");
                request.addParam("terminalId", System.Environment.MachineName);
                request.addParam("orderId", orderId);
                // F2 gives two decimals. For example, 12.5 is sent as "12.50" and 3 as "3.00".
                request.addParam("orderAmount", amount.ToString("F2"));
                request.addParam("scene", "OFFLINE");

                // goodsName is added only when given, so an empty name sends no field at all.
                if (!string.IsNullOrEmpty(goodsName))
                {
                    request.addParam("goodsName", goodsName);
                }

                LogDebug(string.Format("[SDK] POST /rest/v1.0/aggpay/pay merchantNo={0}, orderId={1}, amount={2}", customerNo, orderId, amount));

                // 使用raw HTTP POST绕过SDK的encode()方法
                // SDK的encode()会对body JSON中的中文字段（goodsName等）做again URL编码
                // 导致易宝返回PAY0010"授权码格式不正确" 或 C1034"订单不存在"
                string responseJson = SendRequestBypassSdk("POST", "/rest/v1.0/aggpay/pay", request);

                LogDebug(string.Format("[SDK响应] result={0}", responseJson ?? "(null)"));

                // ParsePayResponse chooses success, pending or failure from the reply's code and
                // status.
                return ParsePayResponse(responseJson);
            }
            catch (Exception ex)
            {
                LogDebug(string.Format("[支付异常] {0}", ex));
                // A request that may have reached the gateway with no response back (timeout,
                // dropped connection) may have been paid, so it is reported as paying and the
                // caller queries.
                return new PayResult { Success = false, Paying = MayHaveReachedGateway(ex), OrderNo = orderId, Message = "扫码支付异常:" + ex.Message };
            }
        }

        /// <summary>
        /// V1.0 预下单接口
        /// POST /rest/v1.0/aggpay/pre-pay
        /// 返回预支付交易链接，可转换成二维码图片供客户微信扫码支付。
        /// </summary>
        public static PayResult Precreate(decimal amount, string orderId, string goodsName = "")
        {
            try
            {
                string customerNo = GetMerchantNo();
                if (string.IsNullOrEmpty(customerNo))
                    return new PayResult { Success = false, Message = "易宝支付未配置" };

                YopRequest request = CreateRequest();
                request.setCustomerNo(customerNo);

                // USER_SCAN, unlike Micropay's MERCHANT_SCAN, asks for a code to show the
                // customer, which is why a code URL is read from the reply below.
                request.addParam("payWay", "USER_SCAN");
                request.addParam("channel", "WECHAT");
                request.addParam("merchantNo", customerNo);
                request.addParam("orderId", orderId);
                request.addParam("orderAmount", amount.ToString("F2"));
                request.addParam("scene", "OFFLINE");
                request.addParam("userIp", "127.0.0.1");

                if (!string.IsNullOrEmpty(goodsName))
                    request.addParam("goodsName", goodsName);

                LogDebug(string.Format("[SDK] POST /rest/v1.0/aggpay/pre-pay merchantNo={0}, orderId={1}, amount={2}",
                    customerNo, orderId, amount));

                // 使用raw HTTP POST绕过SDK的encode()，避免中文参数被again URL编码
                string responseJson = SendRequestBypassSdk("POST", "/rest/v1.0/aggpay/pre-pay", request);

                LogDebug(string.Format("[预下单响应] result={0}", responseJson ?? "(null)"));

                // An empty reply is a failure with Paying left false.
                if (string.IsNullOrEmpty(responseJson))
                    return new PayResult { Success = false, Message = "预下单响应为空" };

                var jo = JObject.Parse(responseJson);
                // Fields come from a nested "result" object when one is present, else from the top
                // level. The three Parse methods use the same fallback.
                var r = jo["result"] as JObject ?? jo;
                string code = r["code"]?.ToString() ?? "";
                string message = r["message"]?.ToString() ?? "";
                string status = r["status"]?.ToString() ?? "";
                // subCode and subMessage may sit directly in result or inside an "error" object.
                // The first non-null value is used, else an empty string.
                string subCode = r["subCode"]?.ToString() ?? r["error"]?["subCode"]?.ToString() ?? "";
                string subMessage = r["subMessage"]?.ToString() ?? r["error"]?["subMessage"]?.ToString() ?? "";

                LogDebug(string.Format("[预下单解析] code={0}, status={1}, subCode={2}, subMessage={3}, message={4}",
                    code, status, subCode, subMessage, message));

                // Precreate accepts "00000", the same code ParsePayResponse treats as success. The
                // query and refund parsers expect "OPR00000".
                if (code == "00000")
                {
                    // 官方返回字段: 微信公众号支付返回prePayTn(预支付交易链接)，扫码支付通常返回codeUrl/qrCode
                    string codeUrl = r["prePayTn"]?.ToString() ?? "";
                    // The code URL is the first non-empty value among prePayTn, codeUrl and
                    // qrCode. If none is present, CodeUrl is empty while Success is still true.
                    if (string.IsNullOrEmpty(codeUrl))
                        codeUrl = r["codeUrl"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(codeUrl))
                        codeUrl = r["qrCode"]?.ToString() ?? "";

                    // OrderNo takes orderId from the reply and falls back to the caller's orderId
                    // when the reply has none.
                    return new PayResult
                    {
                        Success = true,
                        Paying = true,          // code=00000仅表示"请求已受理"，必须轮询查询确认真实成交状态
                        OrderNo = r["orderId"]?.ToString() ?? orderId,
                        YeepayOrderNo = r["uniqueOrderNo"]?.ToString() ?? "",
                        CodeUrl = codeUrl,
                        Message = message
                    };
                }
                else
                {
                    // With a subCode the message ends " subCode:subMessage". Without one it ends
                    // ":" followed by message, which may itself be empty.
                    string err = "预下单失败[" + code + "]";
                    if (!string.IsNullOrEmpty(subCode))
                        err += " " + subCode + ":" + subMessage;
                    else
                        err += ":" + message;
                    return new PayResult { Success = false, ErrorCode = code, Message = err };
                }
            }
            catch (Exception ex)
            {
                LogDebug(string.Format("[预下单异常] {0}", ex));
                // Unlike Micropay and Refund, an exception here sets neither Paying nor Uncertain,
                // whatever its cause.
                return new PayResult { Success = false, Message = "预下单异常:" + ex.Message };
            }
        }

        /// <summary>
        /// V1.0 订单查询接口
        /// GET /rest/v1.0/trade/order/query
        /// 用于查询易宝订单支付状态
        /// </summary>
        public static PayResult QueryPayment(string orderId)
        {
            try
            {
                string customerNo = GetMerchantNo();

                YopRequest request = CreateRequest();
                // The merchant number goes both on the request and into the merchantNo parameter,
                // as in Micropay and Precreate.
                request.setCustomerNo(customerNo);
                request.addParam("merchantNo", customerNo);
                request.addParam("orderId", orderId);

                LogDebug("[SDK] GET /rest/v1.0/trade/order/query merchantNo=" + customerNo + ", orderId=" + orderId);

                // 使用raw HTTP GET绕过SDK（与POST保持一致，避免encode()导致中文参数URL编码问题）
                string responseJson = SendRequestBypassSdk("GET", "/rest/v1.0/trade/order/query", request);

                LogDebug("[SDK查询响应] result=" + (responseJson ?? "(null)"));

                // PendingPaymentMonitor reaches this method through PaymentRouter and acts only
                // when Success is true.
                return ParseQueryResponse(responseJson);
            }
            catch (Exception ex)
            {
                LogDebug(string.Format("[查询异常] {0}", ex));
                // An exception returns neither success nor pending, so a poller just tries again
                // on its next round.
                return new PayResult { Success = false, Message = "订单查询异常:" + ex.Message };
            }
        }

        /// <summary>
        /// V1.0 退款接口
        /// POST /rest/v1.0/trade/refund
        /// 用于退款
        /// </summary>
        public static PayResult Refund(string orderId, decimal refundAmount, string refundRequestId = null, string uniqueOrderNo = null)
        {
            try
            {
                // The id is generated before the request, so the catch block below can hand it
                // back in RefundNo. For example, with no id given the refund gets "RF" followed by
                // 17 timestamp digits.
                if (string.IsNullOrEmpty(refundRequestId))
                {
                    refundRequestId = string.Format("RF{0:yyyyMMddHHmmssfff}", DateTime.Now);
                }

                string customerNo = GetMerchantNo();

                YopRequest request = CreateRequest();
                request.setCustomerNo(customerNo);
                request.addParam("merchantNo", customerNo);
                request.addParam("orderId", orderId);
                request.addParam("refundRequestId", refundRequestId);
                // Formatted with two decimals like the payment amount, so 10 is sent as "10.00".
                request.addParam("refundAmount", refundAmount.ToString("F2"));

                // uniqueOrderNo is optional and sent only when given.
                if (!string.IsNullOrEmpty(uniqueOrderNo))
                    request.addParam("uniqueOrderNo", uniqueOrderNo);

                LogDebug("[SDK] POST /rest/v1.0/trade/refund orderId=" + orderId);

                // 使用raw HTTP POST，避免SDK对body参数url encode
                string responseJson = SendRequestBypassSdk("POST", "/rest/v1.0/trade/refund", request);

                LogDebug("[SDK退款响应] result=" + (responseJson ?? "(null)"));

                // ParseRefundResponse reports a refund in progress as Success, and reports an
                // accepted refund with no status as pending.
                return ParseRefundResponse(responseJson);
            }
            catch (Exception ex)
            {
                LogDebug(string.Format("[退款异常] {0}", ex));
                // A request that may have reached the gateway with no response back may have been
                // refunded: the result is uncertain and a retry must reuse RefundNo.
                return new PayResult { Success = false, Uncertain = MayHaveReachedGateway(ex), RefundNo = refundRequestId, Message = "退款异常:" + ex.Message };
            }
        }

        /// <summary>
        /// V1.0 退款订单查询接口
        /// GET /rest/v1.0/trade/refund
        /// </summary>
        public static PayResult QueryRefund(string orderId, string refundRequestId)
        {
            try
            {
                string customerNo = GetMerchantNo();

                YopRequest request = CreateRequest();
                request.setCustomerNo(customerNo);
                request.addParam("orderId", orderId);
                request.addParam("refundRequestId", refundRequestId);

                // Reuses ParseRefundResponse, so a query result follows the same Success, Paying
                // and failure rules as the refund call.
                return ParseRefundResponse(SendRequestBypassSdk("GET", "/rest/v1.0/trade/refund", request));
            }
            catch (Exception ex)
            {
                // This path writes no debug log and never sets Uncertain, whatever the exception.
                return new PayResult { Success = false, Message = "退款查询异常:" + ex.Message };
            }
        }

        /// <summary>
        /// 解析V1.0付款响应
        /// code="00000" 且 status="SUCCESS" 表示支付成功
        /// code="00105" 或 status="PROCESSING"/"WAITPAY" 表示支付中
        /// </summary>
        private static PayResult ParsePayResponse(string resultJson)
        {
            // A null or empty reply gives a plain failure with Paying false.
            if (string.IsNullOrEmpty(resultJson))
            {
                return new PayResult { Success = false, Message = "响应为空" };
            }

            try
            {
                JObject jObj = JObject.Parse(resultJson);

                // 返回的结构是 { "result": { "code":"00000", ... } }
                var resultObj = jObj["result"] as JObject;
                if (resultObj == null)
                {
                    // 尝试直接解析
                    resultObj = jObj;
                }

                string code = resultObj["code"]?.ToString() ?? "";
                string message = resultObj["message"]?.ToString() ?? "";
                string status = resultObj["status"]?.ToString() ?? "";

                LogDebug("[响应解析] code=" + code + ", status=" + status + ", message=" + message);

                // Both code and status must match. Code "00000" with any other status falls
                // through to the next checks.
                if (code == "00000" && status == "SUCCESS")
                {
                    return new PayResult
                    {
                        Success = true,
                        OrderNo = resultObj["orderId"]?.ToString() ?? "",
                        YeepayOrderNo = resultObj["uniqueOrderNo"]?.ToString() ?? "",
                        TransactionId = resultObj["transactionId"]?.ToString() ?? "",
                        Message = message
                    };
                }
                else if (code == "00105" || status == "PROCESSING" || status == "WAITPAY")
                {
                    // Pending when code is "00105" or status is PROCESSING or WAITPAY, whatever
                    // the other field holds. For example, code "00000" with status "PROCESSING"
                    // lands here.
                    return new PayResult
                    {
                        Success = false,
                        Paying = true,
                        OrderNo = resultObj["orderId"]?.ToString() ?? "",
                        YeepayOrderNo = resultObj["uniqueOrderNo"]?.ToString() ?? "",
                        Message = "支付处理中,请等待"
                    };
                }
                else
                {
                    // Everything else, including "00000" with an unknown status, is a failure that
                    // carries the code.
                    return new PayResult
                    {
                        Success = false,
                        ErrorCode = code,
                        Message = "支付失败[" + code + "]:" + message
                    };
                }
            }
            catch (Exception ex)
            {
                // A reply that is not JSON ends here, with the raw text appended to Message for
                // the log or the user.
                return new PayResult { Success = false, Message = "响应解析失败:" + ex.Message + "|响应:" + resultJson };
            }
        }

        /// <summary>
        /// 解析查询响应
        /// code="OPR00000" 且 status="SUCCESS" 表示支付成功
        /// status="PROCESSING"/"WAITPAY" 表示支付处理中
        /// 其他情况视为查询失败
        /// </summary>
        private static PayResult ParseQueryResponse(string resultJson)
        {
            if (string.IsNullOrEmpty(resultJson))
            {
                return new PayResult { Success = false, Message = "查询响应为空" };
            }

            try
            {
                JObject jObj = JObject.Parse(resultJson);
                var resultObj = jObj["result"] as JObject;
                if (resultObj == null) resultObj = jObj;

                string code = resultObj["code"]?.ToString() ?? "";
                string message = resultObj["message"]?.ToString() ?? "";
                string status = resultObj["status"]?.ToString() ?? "";

                LogDebug("[查询解析] code=" + code + ", status=" + status + ", message=" + message);

                // In a query, status PROCESSING or WAITPAY (not paid yet) is treated as pending.
                // Every other status ends up in the failure branch.
                if (code == "OPR00000" && status == "SUCCESS")
                {
                    // TransactionId is taken from channelOrderId here, but from transactionId in
                    // ParsePayResponse.
                    return new PayResult
                    {
                        Success = true,
                        OrderNo = resultObj["orderId"]?.ToString() ?? "",
                        YeepayOrderNo = resultObj["uniqueOrderNo"]?.ToString() ?? "",
                        TransactionId = resultObj["channelOrderId"]?.ToString() ?? "",
                        Message = message
                    };
                }
                else if (status == "PROCESSING" || status == "WAITPAY")
                {
                    // Unlike ParsePayResponse, the pending case ignores code and is decided by
                    // status alone.
                    return new PayResult
                    {
                        Success = false,
                        Paying = true,
                        OrderNo = resultObj["orderId"]?.ToString() ?? "",
                        YeepayOrderNo = resultObj["uniqueOrderNo"]?.ToString() ?? "",
                        Message = "支付处理中"
                    };
                }
                else
                {
                    // Includes OPR00000 with a status other than SUCCESS, PROCESSING or WAITPAY.
                    return new PayResult
                    {
                        Success = false,
                        ErrorCode = code,
                        Message = "查询失败[" + code + "]:" + message
                    };
                }
            }
            catch (Exception ex)
            {
                return new PayResult { Success = false, Message = "查询解析失败:" + ex.Message + "|响应:" + resultJson };
            }
        }

        /// <summary>
        /// 解析V1.0退款响应
        /// code="OPR00000" 表示请求成功
        /// status="SUCCESS" 表示退款成功
        /// status="PROCESSING" 表示退款处理中
        /// status="" 空表示退款订单已接收，处理中
        /// </summary>
        private static PayResult ParseRefundResponse(string resultJson)
        {
            if (string.IsNullOrEmpty(resultJson))
            {
                return new PayResult { Success = false, Message = "退款响应为空" };
            }

            try
            {
                JObject jObj = JObject.Parse(resultJson);
                var resultObj = jObj["result"] as JObject;
                if (resultObj == null) resultObj = jObj;

                string code = resultObj["code"]?.ToString() ?? "";
                string message = resultObj["message"]?.ToString() ?? "";
                string status = resultObj["status"]?.ToString() ?? "";

                LogDebug("[退款解析] code=" + code + ", status=" + status + ", message=" + message);

                if (code == "OPR00000")
                {
                    // SUCCESS and PROCESSING both give Success true with the same fields, so the
                    // result alone does not separate a finished refund from one still running.
                    if (status == "SUCCESS" || status == "PROCESSING")
                    {
                        // YeepayOrderNo carries uniqueRefundNo for refunds, not the payment's
                        // order number.
                        return new PayResult
                        {
                            Success = true,
                            RefundNo = resultObj["refundRequestId"]?.ToString() ?? "",
                            OrderNo = resultObj["orderId"]?.ToString() ?? "",
                            YeepayOrderNo = resultObj["uniqueRefundNo"]?.ToString() ?? "",
                            Message = message
                        };
                    }
                }
                // Only an empty status reaches here. Any other OPR00000 status falls to the
                // failure below.
                if (code == "OPR00000" && status == "")
                {
                    // 退款订单发起成功，状态处理中
                    return new PayResult
                    {
                        Success = false,
                        Paying = true,
                        RefundNo = resultObj["refundRequestId"]?.ToString() ?? "",
                        Message = "退款处理中"
                    };
                }

                return new PayResult
                {
                    Success = false,
                    ErrorCode = code,
                    Message = "退款失败[" + code + "]:" + message
                };
            }
            catch (Exception ex)
            {
                return new PayResult { Success = false, Message = "退款响应解析失败:" + ex.Message + "|响应:" + resultJson };
            }
        }

        /// <summary>
        /// 绕过SDK的 encode 直接发送 HTTP POST/GET
        /// 原因：SDK YopRequest.encode() 会对 body JSON 中的中文字段做 URL 编码
        /// 导致易宝返回 PAY0010/C1034/参数未找到等错误
        /// POST body直接写JSON字符串，不传SDK做任何转换
        /// </summary>
        private static string SendRequestBypassSdk(string method, string uri, YopRequest request)
        {
            try
            {
                // 1. SDK richRequest 构建 absoluteURL
                MethodInfo richMethod = typeof(YopRsaClient).GetMethod("richRequest", BindingFlags.NonPublic | BindingFlags.Static);
                // richRequest and SignRsaParameter are non-public static members of YopRsaClient,
                // looked up by name. If either is absent, GetMethod returns null and Invoke throws
                // a non-WebException, so the caller's catch treats the request as never sent.
                string absUrl = (string)richMethod.Invoke(null, new object[] { uri, request });
                // The absolute URL is stored on the request before the request is handed to
                // SignRsaParameter.
                request.setAbsoluteURL(absUrl);

                // 2. 签名
                MethodInfo signMethod = typeof(YopRsaClient).GetMethod("SignRsaParameter", BindingFlags.NonPublic | BindingFlags.Static);
                // The signer's headers are kept and added to the HTTP request in step 5.
                Hashtable signHeaders = (Hashtable)signMethod.Invoke(null, new object[] { uri, request, method });

                // 3. 序列化请求参数
                //    设置 .encoding("") 阻止 encode() 对 body 做任何 URL 编码
                //    (如果不设置，中文字段会被URL编码，导致易宝返回PAY0010等错误)
                request.encoding("");
                // Serialised after signing and after encoding(""). For GET this text becomes the
                // query string, and for POST it is the form body.
                string body = request.toQueryString();  // 调用YopRequest.toQueryString()公开方法

                // 4. 构建 HttpWebRequest
                string fullUrl = absUrl;
                // The body bytes below are built for every method but written only for POST.
                if (method.ToUpper() == "GET" && !string.IsNullOrEmpty(body))
                    fullUrl = absUrl + "?" + body;

                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);

                LogDebug("[HTTP] " + method + " " + fullUrl);
                // Only the presence of Authorization is logged, not its value. The body on the
                // next line is logged in full.
                if (signHeaders.ContainsKey("Authorization"))
                    LogDebug("[HTTP] Authorization=(已设置)");
                LogDebug("[HTTP] Body=" + body);

                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(fullUrl);
                httpReq.Method = method;
                httpReq.ContentType = "application/x-www-form-urlencoded";
                httpReq.Accept = "*/*";
                httpReq.UserAgent = "YOP.NET/3.5.1";
                // The 60 000 ms applies to waiting for the response and separately to each stream
                // read or write.
                httpReq.Timeout = 60000;
                httpReq.ReadWriteTimeout = 60000;

                // 5. 设置签名头
                if (signHeaders != null)
                {
                    foreach (DictionaryEntry entry in signHeaders)
                    {
                        string k = entry.Key.ToString();
                        // Null header values are sent as empty strings.
                        string v = entry.Value == null ? "" : entry.Value.ToString();
                        if (k == "Authorization")
                            httpReq.Headers.Add("Authorization", v);
                        else
                            httpReq.Headers.Add(k, v);
                    }
                }

                // 6. POST写body
                if (method == "POST")
                {
                    // ContentLength is set before the stream is opened, and the stream is closed
                    // before GetResponse reads the reply.
                    httpReq.ContentLength = bodyBytes.Length;
                    using (Stream s = httpReq.GetRequestStream())
                        s.Write(bodyBytes, 0, bodyBytes.Length);
                }

                // 7. 读取响应
                using (HttpWebResponse resp = (HttpWebResponse)httpReq.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string result = sr.ReadToEnd();
                    LogDebug(string.Format("[HTTP响应] StatusCode={0}, Length={1}", resp.StatusCode, result.Length));
                    return result;
                }
            }
            catch (WebException wex)
            {
                // An HTTP error status throws a WebException that carries a response. Its body is
                // returned like a normal reply, so the Parse methods can read the gateway's error
                // code from it.
                if (wex.Response != null)
                {
                    using (HttpWebResponse resp = (HttpWebResponse)wex.Response)
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string err = sr.ReadToEnd();
                        LogDebug(string.Format("[HTTP错误] StatusCode={0}, Body={1}", resp.StatusCode, err));
                        return err;
                    }
                }
                LogDebug("[HTTP异常] " + wex.Message);
                // With no response (timeout, refused or dropped connection, name lookup failure),
                // the exception goes up to the public method, whose catch decides through
                // MayHaveReachedGateway.
                throw;
            }
        }

        /// <summary>
        /// A WebException that reaches a caller came with no response (SendRequestBypassSdk returns
        /// any error body). Only a failed name lookup or connection shows the request never left.
        /// </summary>
        private static bool MayHaveReachedGateway(Exception ex)
        {
            // For example, Timeout or ConnectionClosed gives true, while NameResolutionFailure,
            // ConnectFailure or any exception that is not a WebException gives false.
            return ex is WebException wex && wex.Status != WebExceptionStatus.NameResolutionFailure
                && wex.Status != WebExceptionStatus.ConnectFailure;
        }

        /// <summary>
        /// 调试日志写入 Data/yeepay_debug.log
        /// </summary>
        private static void LogDebug(string message)
        {
            try
            {
                // The log is kept in a Data folder under the application base directory, created
                // on first use. Any I/O error is swallowed, so logging cannot fail a payment call.
                string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                Directory.CreateDirectory(dataDir);
                string logPath = Path.Combine(dataDir, "yeepay_debug.log");
                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, message);
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
