/*
 * Stand-in for the outside PayMe receipts server (checkout.paycom.uz): JSON-RPC 2.0 on POST /api
 * with the X-Auth header checked; it keeps the receipts with their state (0 created, 4 paid,
 * 50 cancelled), the SMS and the cancels. A receipt is paid only by a guest's GET /{receipt id}.
 */
namespace Stubs.Servers
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;

    public class PayMeReceipt
    {
        public const int Created = 0, Paid = 4, Cancelled = 50;

        public string Id { get; internal set; }
        public string OrderId { get; internal set; }
        /// <summary>In tiyin.</summary>
        public long Amount { get; internal set; }
        public int State { get; internal set; }
        /// <summary>As sent: receipt_type, items[title, price, count, code, units, vat_percent, package_code].</summary>
        public JObject Detail => (JObject)DetailSent?.DeepClone();
        internal JObject DetailSent { get; set; }
    }

    public class PayMeSms
    {
        public string ReceiptId { get; internal set; }
        public string Phone { get; internal set; }
    }

    public class PayMeServer : StandInServer
    {
        public const int BadAuthCode = -32504;

        private readonly List<PayMeReceipt> _receipts = new List<PayMeReceipt>();
        private readonly List<PayMeSms> _sms = new List<PayMeSms>();
        private readonly List<string> _cancels = new List<string>();

        public PayMeServer(string cashRegisterId = "payme-cash-register", string password = "payme-password")
        {
            CashRegisterId = cashRegisterId;
            Password = password;
        }

        public string CashRegisterId { get; }
        public string Password { get; }

        /// <summary>The JSON-RPC endpoint: the value of PayMe's Server setting.</summary>
        public string Url => BaseUrl + "/api";

        public IReadOnlyList<PayMeReceipt> Receipts => Snapshot(_receipts);
        public IReadOnlyList<PayMeSms> Sms => Snapshot(_sms);
        public IReadOnlyList<string> Cancels => Snapshot(_cancels);

        /// <summary>The pay link of a receipt on this server: what a guest's GET opens.</summary>
        public string PayUrl(string receiptId) => $"{BaseUrl}/{Uri.EscapeDataString(receiptId)}";

        protected override (int Status, string Text, string ContentType) Handle(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.Trim('/');
            if (request.HttpMethod == "GET")
                return Pay(Uri.UnescapeDataString(path));
            if (request.HttpMethod != "POST" || path != "api")
                return Text(404, "Not found");

            var call = Parse(body);
            var id = call?["id"];
            if (call == null)
                return Error(null, -32700, "Parse error");
            if (request.Headers["X-Auth"] != CashRegisterId + ":" + Password)
                return Error(id, BadAuthCode, "Insufficient privilege to perform this method");

            var parameters = call["params"] as JObject ?? new JObject();
            var method = (string)call["method"];
            if (method == "receipts.create")
                return Create(id, parameters);

            var receipt = _receipts.FirstOrDefault(r => r.Id == (string)parameters["id"]);
            if (receipt == null && (method == "receipts.send" || method == "receipts.check" || method == "receipts.cancel"))
                return Error(id, -31602, "Receipt not found");

            switch (method)
            {
                case "receipts.send":
                    var phone = (string)parameters["phone"];
                    if (string.IsNullOrWhiteSpace(phone))
                        return Error(id, -32602, "Invalid phone");
                    // Only records the SMS; no message is sent, unlike PayMe, whose receipts.send
                    // texts the receipt to that phone.
                    _sms.Add(new PayMeSms { ReceiptId = receipt.Id, Phone = phone });
                    return Result(id, new { success = true });
                case "receipts.check":
                    return Result(id, new { state = receipt.State });
                case "receipts.cancel":
                    if (receipt.State != PayMeReceipt.Cancelled)
                    {
                        receipt.State = PayMeReceipt.Cancelled;
                        _cancels.Add(receipt.Id);
                    }

                    return Result(id, new { receipt = ToJson(receipt) });
                default:
                    return Error(id, -32601, "Method not found");
            }
        }

        private (int, string, string) Create(JToken id, JObject parameters)
        {
            var amount = parameters["amount"]?.Type == JTokenType.Integer ? (long)parameters["amount"] : 0;
            var orderId = (string)parameters["account"]?["order_id"];
            if (amount <= 0 || string.IsNullOrWhiteSpace(orderId))
                return Error(id, -32602, "Invalid amount or account");

            var receipt = new PayMeReceipt
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 24),
                OrderId = orderId,
                Amount = amount,
                State = PayMeReceipt.Created,
                DetailSent = parameters["detail"]?.DeepClone() as JObject
            };
            _receipts.Add(receipt);
            return Result(id, new { receipt = ToJson(receipt) });
        }

        /// <summary>The guest pays: the only way a receipt becomes paid.</summary>
        private (int, string, string) Pay(string receiptId)
        {
            var receipt = _receipts.FirstOrDefault(r => r.Id == receiptId);
            if (receipt == null)
                return Text(404, "Receipt not found");
            if (receipt.State != PayMeReceipt.Created)
                return Text(409, $"Receipt {receipt.Id} cannot be paid");

            // A plain GET marks the receipt paid at once; PayMe's page at this path only lets the
            // guest pay, and opening it alone changes no state.
            receipt.State = PayMeReceipt.Paid;
            return Text(200, $"Receipt {receipt.Id} paid");
        }

        private static object ToJson(PayMeReceipt receipt) =>
            new { _id = receipt.Id, state = receipt.State, amount = receipt.Amount, account = new { order_id = receipt.OrderId }, detail = receipt.DetailSent };

        private static (int, string, string) Result(JToken id, object result) => Json(200, new { jsonrpc = "2.0", id, result });

        private static (int, string, string) Error(JToken id, int code, string message) => Json(200, new { jsonrpc = "2.0", id, error = new { code, message } });
    }
}
