/*
 * Client of the Click Merchant API (/v2/merchant/...). Each request carries the header
 * Auth: {merchant_user_id}:{sha1(timestamp + secret_key)}:{timestamp}; error_code 0 is success.
 */
namespace Clients.Click.Clients
{
    using Common;
    using Enums;
    using Interfaces;
    using LazyCache;
    using Models;
    using Newtonsoft.Json.Linq;
    using RestSharp;
    using Serilog;
    using Serilog.Events;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Each public call goes through Send, which signs every request anew and turns any failure
    /// into null, so the public methods only test for null or read fields of the returned JSON.
    /// </summary>
    public class MerchantClient : IMerchantClient
    {
        private readonly IClickConfig _config;
        private readonly ILogger _logger;

        public MerchantClient(IClickConfig config, ILogger logger, IAppCache appCache)
        {
            _config = config;
            _logger = logger;
        }

        public bool CreateInvoice(string phone, decimal amount, string merchantTransId)
        {
            // The amount goes out as a JSON number in sums, as given. The merchant transaction id
            // sent here is the same key GetPaymentStatus is later asked for.
            var body = new { service_id = _config.ServiceId, amount, phone_number = phone, merchant_trans_id = merchantTransId };
            return Send(Method.POST, "invoice/create", body) != null;
        }

        public PaymentStatusResponse GetPaymentStatus(string merchantTransId)
        {
            // The lookup path carries the current local date as yyyy-MM-dd. The invariant culture
            // keeps its digits and separators independent of the machine's settings.
            var date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var byMti = Send(Method.GET, $"payment/status_by_mti/{_config.ServiceId}/{Escape(merchantTransId)}/{date}", null);
            // Two calls are needed: the first maps the merchant transaction id to Click's
            // payment_id, and the second reads that payment's status. A missing or empty
            // payment_id ends the method here with null.
            var paymentId = (string)byMti?["payment_id"];
            if (string.IsNullOrEmpty(paymentId))
                return null;

            // A failed second call or a missing payment_status gives null, not a response with a
            // default status. Any integer is cast to PaymentStatus, including one the enum does
            // not name, such as a negative value.
            var status = (int?)Send(Method.GET, $"payment/status/{_config.ServiceId}/{Escape(paymentId)}", null)?["payment_status"];
            return status == null ? null : new PaymentStatusResponse { PaymentId = paymentId, PaymentStatus = (PaymentStatus)status.Value };
        }

        public bool PaymentReversal(string paymentId)
        {
            return Send(Method.DELETE, $"payment/reversal/{_config.ServiceId}/{Escape(paymentId)}", null) != null;
        }

        public bool PaymentFiscalization(FiscalRequest request)
        {
            // A numeric PaymentId is sent as a JSON number and anything else as a string. Of the
            // three received sums, only received_ecash carries a value, the request's Cash.
            var body = new
            {
                service_id = _config.ServiceId,
                payment_id = long.TryParse(request.PaymentId, out var id) ? (object)id : request.PaymentId,
                items = request.Items,
                received_ecash = request.Cash,
                received_cash = 0,
                received_card = 0
            };
            return Send(Method.POST, "payment/ofd_data/submit_items", body) != null;
        }

        public string GetPayLink(decimal amount, string transactionParam)
        {
            // The amount always gets two decimals and a dot, e.g. 15000 becomes 15000.00 and 99.5
            // becomes 99.50. Only transaction_param is escaped, because the ids are integers.
            return $"https://my.click.uz/services/pay?service_id={_config.ServiceId}&merchant_id={_config.MerchantId}" +
                $"&amount={amount.ToString("0.00", CultureInfo.InvariantCulture)}&transaction_param={Escape(transactionParam)}";
        }

        /// <summary>
        /// Uri.EscapeDataString throws on null. A null id or param therefore fails here, outside
        /// Send's catch, and the exception leaves the public method.
        /// </summary>
        private static string Escape(string value) => Uri.EscapeDataString(value);

        /// <summary>One call; its answer when error_code is 0, else null (logged).</summary>
        private JObject Send(Method method, string path, object body)
        {
            try
            {
                var response = JsonHttp.Send($"{_config.Server?.TrimEnd('/')}/v2/merchant/{path}", method, body, ("Auth", AuthHeader()));
                if (response.ResponseStatus != ResponseStatus.Completed)
                {
                    _logger.Error(response.ErrorException, "Click {Method} {Path}: {Error}", method, path, response.ErrorMessage);
                    return null;
                }

                // An empty body yields null json, which then fails the error_code test. A body
                // that is not a JSON object makes Parse throw, and the catch below logs it.
                var json = string.IsNullOrWhiteSpace(response.Content) ? null : JObject.Parse(response.Content);
                var code = (int?)json?["error_code"];
                // Both conditions must hold: a 2xx answer without error_code counts as a failure,
                // as does any non-zero code.
                if (response.IsSuccessful && code == 0)
                    return json;

                // A refused request (bad credentials, HTTP error) is an error; an error_code such as
                // "payment not found" while polling is a warning.
                _logger.Write(response.IsSuccessful ? LogEventLevel.Warning : LogEventLevel.Error,
                    "Click {Method} {Path}: HTTP {Status}, error_code {Code}, {Note}", method, path, (int)response.StatusCode, code, (string)json?["error_note"]);
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Click {Method} {Path}: {Error}", method, path, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The timestamp is the current Unix time in seconds. The digest is the lowercase hex SHA-1
        /// of that timestamp string followed by the secret key, and the same timestamp closes the
        /// header.
        /// </summary>
        private string AuthHeader()
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            using var sha1 = SHA1.Create();
            var digest = string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(timestamp + _config.SecretKey)).Select(b => b.ToString("x2")));
            return $"{_config.MerchantUserId}:{digest}:{timestamp}";
        }
    }
}
