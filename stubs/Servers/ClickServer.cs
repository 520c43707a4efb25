/*
 * Stand-in for the outside Click servers: the Merchant API (api.click.uz, /v2/merchant/...) and the
 * guest's pay page (my.click.uz/services/pay). It keeps invoices, payments, fiscal data and
 * reversals and checks the Auth header against the secret key and merchant user id. A payment is
 * paid only by a guest's GET of the pay link's path and query on this server.
 */
namespace Stubs.Servers
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;

    public class ClickInvoice
    {
        public long InvoiceId { get; internal set; }
        public string PhoneNumber { get; internal set; }
        public decimal Amount { get; internal set; }
        public string MerchantTransId { get; internal set; }
    }

    public class ClickPayment
    {
        public const int Created = 0, Paid = 2, Reversed = -99;

        public long PaymentId { get; internal set; }
        public string MerchantTransId { get; internal set; }
        public decimal Amount { get; internal set; }
        /// <summary>payment_status: Created, Paid or Reversed.</summary>
        public int Status { get; internal set; }
    }

    public class ClickFiscalSubmission
    {
        public long PaymentId { get; internal set; }
        /// <summary>As sent: Name, SPIC, Units, PackageCode, Price, Amount, VAT, VATPercent, CommissionInfo.TIN.</summary>
        public JArray Items => (JArray)ItemsSent.DeepClone();
        internal JArray ItemsSent { get; set; }
        public long ReceivedEcash { get; internal set; }
    }

    public class ClickServer : StandInServer
    {
        private readonly List<ClickInvoice> _invoices = new List<ClickInvoice>();
        private readonly List<ClickPayment> _payments = new List<ClickPayment>();
        private readonly List<ClickFiscalSubmission> _fiscalSubmissions = new List<ClickFiscalSubmission>();
        private readonly List<long> _reversals = new List<long>();
        private long _nextInvoiceId = 7000001, _nextPaymentId = 9000001;

        public ClickServer(int serviceId = 11111, int merchantId = 22222, int merchantUserId = 33333, string secretKey = "click-secret-key")
        {
            ServiceId = serviceId;
            MerchantId = merchantId;
            MerchantUserId = merchantUserId;
            SecretKey = secretKey;
        }

        public int ServiceId { get; }
        public int MerchantId { get; }
        public int MerchantUserId { get; }
        public string SecretKey { get; }

        public IReadOnlyList<ClickInvoice> Invoices => Snapshot(_invoices);
        public IReadOnlyList<ClickPayment> Payments => Snapshot(_payments);
        public IReadOnlyList<ClickFiscalSubmission> FiscalSubmissions => Snapshot(_fiscalSubmissions);
        public IReadOnlyList<long> Reversals => Snapshot(_reversals);

        /// <summary>The pay page on this server for a merchant_trans_id and amount (e.g. for an invoice sent by SMS).</summary>
        public string PayUrl(string merchantTransId, decimal amount) =>
            $"{BaseUrl}/services/pay?service_id={ServiceId}&merchant_id={MerchantId}" +
            $"&amount={amount.ToString("0.00", CultureInfo.InvariantCulture)}&transaction_param={Uri.EscapeDataString(merchantTransId)}";

        protected override (int Status, string Text, string ContentType) Handle(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var method = request.HttpMethod;
            if (method == "GET" && path == "/services/pay")
                return PayByLink(request.QueryString);
            if (!path.StartsWith("/v2/merchant/", StringComparison.Ordinal))
                return Error(404, -404, "Not found");
            if (!Authorized(request.Headers["Auth"]))
                return Error(401, -16, "Authentication failed");

            var route = path.Substring("/v2/merchant/".Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            var call = $"{method} {string.Join("/", route.Take(2))} {route.Length}";
            switch (call)
            {
                case "POST invoice/create 2": return CreateInvoice(Parse(body));
                case "GET payment/status_by_mti 5": return StatusByMti(route[2], route[3], route[4]);
                case "GET payment/status 4" when Find(route[2], route[3]) is ClickPayment payment:
                    return Success(new { payment_id = payment.PaymentId, payment_status = payment.Status });
                case "GET payment/status 4": return Error(200, -5, "Payment not found");
                case "DELETE payment/reversal 4": return Reversal(Find(route[2], route[3]));
                case "POST payment/ofd_data 3" when route[2] == "submit_items": return SubmitItems(Parse(body));
                default: return Error(404, -404, "Unknown method");
            }
        }

        private (int, string, string) CreateInvoice(JObject body)
        {
            var amount = (decimal?)body?["amount"] ?? 0;
            var phone = (string)body?["phone_number"];
            var mti = (string)body?["merchant_trans_id"];
            if ((int?)body?["service_id"] != ServiceId || amount <= 0 || string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(mti))
                return Error(200, -8, "Error in request from click");

            var payment = _payments.FirstOrDefault(p => p.MerchantTransId == mti);
            if (payment != null && payment.Status != ClickPayment.Created)
                return Error(200, -4, "Already paid");
            if (payment == null)
                _payments.Add(payment = new ClickPayment { PaymentId = _nextPaymentId++, MerchantTransId = mti });
            payment.Amount = amount;

            var invoice = new ClickInvoice { InvoiceId = _nextInvoiceId++, PhoneNumber = phone, Amount = amount, MerchantTransId = mti };
            // Only records the invoice; nothing reaches the phone number, unlike Click, whose
            // invoice/create sends the invoice to the payer. Here the guest gets the link from
            // PayUrl.
            _invoices.Add(invoice);
            return Success(new { invoice_id = invoice.InvoiceId });
        }

        private (int, string, string) StatusByMti(string serviceId, string mti, string date)
        {
            if (serviceId != ServiceId.ToString() ||
                !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return Error(200, -8, "Error in request from click");

            var payment = _payments.FirstOrDefault(p => p.MerchantTransId == mti);
            return payment == null ? Error(200, -5, "Payment not found") : Success(new { payment_id = payment.PaymentId, merchant_trans_id = mti });
        }

        private (int, string, string) Reversal(ClickPayment payment)
        {
            if (payment?.Status != ClickPayment.Paid)
                return Error(200, -5, "Paid payment not found");

            payment.Status = ClickPayment.Reversed;
            _reversals.Add(payment.PaymentId);
            return Success(new { payment_id = payment.PaymentId });
        }

        private (int, string, string) SubmitItems(JObject body)
        {
            var payment = Find((string)body?["service_id"], (string)body?["payment_id"]);
            if (payment?.Status != ClickPayment.Paid)
                return Error(200, -5, "Paid payment not found");
            if (!(body["items"] is JArray items) || items.Count == 0 || items.Any(item => !(item is JObject)))
                return Error(200, -8, "Items are missing");

            _fiscalSubmissions.Add(new ClickFiscalSubmission
            {
                PaymentId = payment.PaymentId,
                ItemsSent = (JArray)items.DeepClone(),
                ReceivedEcash = (long?)body["received_ecash"] ?? 0
            });
            return Success(new { payment_id = payment.PaymentId });
        }

        /// <summary>The guest pays: the only way a payment becomes paid.</summary>
        private (int, string, string) PayByLink(NameValueCollection query)
        {
            var mti = query["transaction_param"];
            if (query["service_id"] != ServiceId.ToString() ||
                query["merchant_id"] != MerchantId.ToString() ||
                !decimal.TryParse(query["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ||
                amount <= 0 || string.IsNullOrWhiteSpace(mti))
                return Text(400, "Bad pay link");

            var payment = _payments.FirstOrDefault(p => p.MerchantTransId == mti);
            if (payment == null)
                _payments.Add(payment = new ClickPayment { PaymentId = _nextPaymentId++, MerchantTransId = mti, Amount = amount });
            if (payment.Status != ClickPayment.Created)
                return Text(409, $"Payment {payment.PaymentId} cannot be paid");
            if (payment.Amount != amount)
                return Text(400, $"The amount {amount} differs from the invoice's {payment.Amount}");

            // A plain GET settles the payment at once; on Click's real pay page the guest still
            // has to confirm and pay before the payment counts as paid.
            payment.Status = ClickPayment.Paid;
            return Text(200, $"Payment {payment.PaymentId} paid");
        }

        private ClickPayment Find(string serviceId, string paymentId)
        {
            return serviceId != ServiceId.ToString() ? null
                : _payments.FirstOrDefault(p => p.PaymentId.ToString() == paymentId);
        }

        private bool Authorized(string auth)
        {
            var parts = (auth ?? string.Empty).Split(':');
            if (parts.Length != 3 || parts[0] != MerchantUserId.ToString())
                return false;

            using var sha1 = SHA1.Create();
            var digest = string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(parts[2] + SecretKey)).Select(b => b.ToString("x2")));
            return string.Equals(digest, parts[1], StringComparison.OrdinalIgnoreCase);
        }

        private static (int, string, string) Success(object fields)
        {
            var json = JObject.FromObject(fields);
            json.AddFirst(new JProperty("error_note", "Success"));
            json.AddFirst(new JProperty("error_code", 0));
            return Json(200, json);
        }

        private static (int, string, string) Error(int status, int code, string note) => Json(status, new { error_code = code, error_note = note });
    }
}
