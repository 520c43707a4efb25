/*
 * JSON payload pairing a phone number with a receipt id, under the keys phone and receipt_id.
 */
namespace Plugin.Ixtano.App.Models
{
    using Newtonsoft.Json;

    public sealed class PayMePaymentCustomData
    {
        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("receipt_id")]
        public string ReceiptId { get; set; }
    }
}
