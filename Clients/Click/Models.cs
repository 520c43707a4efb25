/*
 * Holds the Click settings and the shapes MerchantClient exchanges with the API.
 * ClickConfig.Default builds a new instance on each read, filling in Server and an empty
 * SecretKey; ServiceId, MerchantId and MerchantUserId stay 0 until set. PaymentStatusResponse
 * pairs the payment_id found by GetPaymentStatus with its status. FiscalRequest and FiscalItem are
 * written by JsonHttp through Newtonsoft.Json: SPIC, VAT, VATPercent and TIN take their
 * JsonProperty names, other properties keep their C# names, and a null CommissionInfo or string is
 * left out.
 */
namespace Clients.Click.Models
{
    using Enums;
    using Interfaces;
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class ClickConfig : IClickConfig
    {
        public static ClickConfig Default => new ClickConfig { Server = "https://api.click.uz", SecretKey = string.Empty };

        public string Server { get; set; }
        public int ServiceId { get; set; }
        public int MerchantId { get; set; }
        public string SecretKey { get; set; }
        public int MerchantUserId { get; set; }
    }

    public class PaymentStatusResponse
    {
        public string PaymentId { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
    }

    /// <summary>Fiscal data of a paid payment (ofd_data/submit_items); sums in tiyin.</summary>
    public class FiscalRequest
    {
        public string PaymentId { get; set; }

        /// <summary>The sum paid through Click, sent as received_ecash.</summary>
        public int Cash { get; set; }

        public List<FiscalItem> Items { get; set; } = new List<FiscalItem>();
    }

    public class FiscalItem
    {
        public string Name { get; set; }
        [JsonProperty("SPIC")] public string Spic { get; set; }
        public ulong Units { get; set; }
        public string PackageCode { get; set; }
        public ulong Price { get; set; }
        public ulong Amount { get; set; }
        [JsonProperty("VAT")] public ulong Vat { get; set; }
        [JsonProperty("VATPercent")] public int VatPercent { get; set; }
        public CommissionInfo CommissionInfo { get; set; }
    }

    public class CommissionInfo
    {
        [JsonProperty("TIN")] public string Tin { get; set; }
    }
}
