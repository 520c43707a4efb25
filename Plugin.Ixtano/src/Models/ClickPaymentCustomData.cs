/*
 * JSON payload with phone and payment_id keys, read from order external data to detect removed
 * payments.
 */
namespace Plugin.Ixtano.App.Models
{
    using Newtonsoft.Json;

    public sealed class ClickPaymentCustomData
    {
        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }
    }
}
