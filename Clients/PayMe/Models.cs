/*
 * Holds the PayMe settings and the JSON-RPC shapes ReceiptClient sends and reads. ReceiptDetail
 * and ReceiptItem go out inside the receipts.create params. Enums are written and read as numbers,
 * so Sell is sent as 0 and a state of 4 reads as Success. PayMeResponse<T> receives either branch
 * of an answer, and the absent branch stays null.
 */
namespace Clients.PayMe.Models
{
    using Enums;
    using Interfaces;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;

    public class PayMeConfig : IPayMeConfig
    {
        public static PayMeConfig Default => new PayMeConfig
        {
            Server = "https://checkout.paycom.uz/api",
            CashRegisterId = string.Empty,
            CashRegisterPassword = string.Empty
        };

        public string Server { get; set; }
        public string CashRegisterId { get; set; }
        public string CashRegisterPassword { get; set; }

        public string GetPayLink(string receiptId)
        {
            return $"{new Uri(Server).GetLeftPart(UriPartial.Authority)}/{receiptId}";
        }
    }

    /// <summary>Fiscal detail of a receipt; prices in tiyin.</summary>
    public class ReceiptDetail
    {
        [JsonProperty("receipt_type")] public ReceiptType ReceiptType { get; set; }
        [JsonProperty("items")] public List<ReceiptItem> Items { get; set; } = new List<ReceiptItem>();
    }

    public class ReceiptItem
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("price")] public int Price { get; set; }
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("units")] public ulong Units { get; set; }
        [JsonProperty("vat_percent")] public int VatPercent { get; set; }
        [JsonProperty("package_code")] public string PackageCode { get; set; }
    }

    /// <summary>A JSON-RPC answer: {result: ...} or {error: {code, message}}.</summary>
    public class PayMeResponse<T>
    {
        [JsonProperty("result")] public T Result { get; set; }
        [JsonProperty("error")] public PayMeError Error { get; set; }
    }

    /// <summary>
    /// ReceiptClient logs Message through ToString, which yields the plain text for a string and
    /// the JSON text for an object of texts by language.
    /// </summary>
    public class PayMeError
    {
        /// <summary>The code of a wrong X-Auth (cash register id or password).</summary>
        public const int BadAuthCode = -32504;

        [JsonProperty("code")] public int Code { get; set; }

        /// <summary>A text, or texts by language.</summary>
        [JsonProperty("message")] public JToken Message { get; set; }

        /// <summary>
        /// Only the exact code -32504 counts as bad auth. JsonIgnore keeps this property out of
        /// serialization.
        /// </summary>
        [JsonIgnore] public bool IsBadAuth => Code == BadAuthCode;
    }

    public class ReceiptResult
    {
        [JsonProperty("receipt")] public Receipt Receipt { get; set; }
    }

    public class SendResult
    {
        [JsonProperty("success")] public bool Success { get; set; }
    }

    public class CheckResult
    {
        [JsonProperty("state")] public ReceiptState State { get; set; }
    }

    public class Receipt
    {
        [JsonProperty("_id")] public string Id { get; set; }
        [JsonProperty("state")] public ReceiptState State { get; set; }
    }
}
