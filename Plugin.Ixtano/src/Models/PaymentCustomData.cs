/*
 * Sealed generic JSON wrapper that stores its payload under a data key.
 */
namespace Plugin.Ixtano.App.Models
{
    using Newtonsoft.Json;

    public sealed class PaymentCustomData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
