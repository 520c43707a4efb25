/*
 * Client of the PayMe receipts API: JSON-RPC 2.0 POSTs to the configured server with the header
 * X-Auth: {cash register id}:{password}.
 */
namespace Clients.PayMe.Clients
{
    using Common;
    using Interfaces;
    using LazyCache;
    using Models;
    using Newtonsoft.Json;
    using RestSharp;
    using Serilog;
    using System;
    using System.Threading;

    /// <summary>
    /// Each public call is a thin wrapper over Call, with a JSON-RPC method name and its params
    /// object. Callers read the outcome from the returned response instead of catching exceptions.
    /// </summary>
    public class ReceiptClient : IReceiptClient
    {
        /// <summary>
        /// Static, so all instances share one counter. Interlocked.Increment keeps ids unique
        /// within the process across threads, starting at 1.
        /// </summary>
        private static long _requestId;
        private readonly IPayMeConfig _config;
        private readonly ILogger _logger;

        public ReceiptClient(IPayMeConfig config, ILogger logger, IAppCache appCache)
        {
            _config = config;
            _logger = logger;
        }

        public IRestResponse<PayMeResponse<ReceiptResult>> CreateReceipt(string orderId, decimal sum, ReceiptDetail detail)
        {
            // Sums become tiyin by multiplying by 100 and rounding half away from zero. For
            // example, 10.005 gives 1000.5 and is sent as 1001, while 10.004 gives 1000.
            var amount = (long)Math.Round(sum * 100, MidpointRounding.AwayFromZero);
            return Call<ReceiptResult>("receipts.create", new { amount, account = new { order_id = orderId }, detail });
        }

        public IRestResponse<PayMeResponse<SendResult>> SendSmsInvoice(string receiptId, string phone) =>
            Call<SendResult>("receipts.send", new { id = receiptId, phone });

        public IRestResponse<PayMeResponse<CheckResult>> CheckReceipt(string receiptId) =>
            Call<CheckResult>("receipts.check", new { id = receiptId });

        public IRestResponse<PayMeResponse<ReceiptResult>> CancelReceipt(string receiptId) =>
            Call<ReceiptResult>("receipts.cancel", new { id = receiptId });

        private IRestResponse<PayMeResponse<T>> Call<T>(string method, object parameters)
        {
            // Built by hand so that a response object comes back even when the request never
            // reached the server.
            var result = new RestResponse<PayMeResponse<T>>();
            try
            {
                var body = new { jsonrpc = "2.0", id = Interlocked.Increment(ref _requestId), method, @params = parameters };
                var response = JsonHttp.Send(_config.Server, Method.POST, body, ("X-Auth", $"{_config.CashRegisterId}:{_config.CashRegisterPassword}"));
                // The transport fields are copied before parsing, so a caller still sees the
                // status and content when deserialization yields no data.
                result.StatusCode = response.StatusCode;
                result.Content = response.Content;
                result.ResponseStatus = response.ResponseStatus;
                result.ErrorMessage = response.ErrorMessage;
                result.ErrorException = response.ErrorException;
                if (response.ResponseStatus != ResponseStatus.Completed)
                {
                    _logger.Error(response.ErrorException, "PayMe {Method}: {Error}", method, response.ErrorMessage);
                    return result;
                }

                // Empty content deserializes to null and is logged as "no result". Malformed JSON
                // throws and lands in the catch.
                result.Data = JsonConvert.DeserializeObject<PayMeResponse<T>>(response.Content);
                if (result.Data?.Error != null)
                    _logger.Error("PayMe {Method}: error {Code} {Message}", method, result.Data.Error.Code, result.Data.Error.Message?.ToString());
                else if (result.Data == null || result.Data.Result == null)
                    _logger.Error("PayMe {Method}: HTTP {Status}, no result", method, (int)response.StatusCode);
            }
            catch (Exception ex)
            {
                // Data and status are reset because the exception may come after Completed was
                // already copied, e.g. from the JSON parse, and the caller must see a failure.
                _logger.Error(ex, "PayMe {Method}: {Error}", method, ex.Message);
                result.Data = null;
                result.ResponseStatus = ResponseStatus.Error;
                result.ErrorMessage = ex.Message;
                result.ErrorException = ex;
            }

            return result;
        }
    }
}
