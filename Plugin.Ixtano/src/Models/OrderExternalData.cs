/*
 * Generic JSON wrapper that puts any payload under a single data key.
 */
namespace Plugin.Ixtano.App.Models
{
    using Newtonsoft.Json;

    public class OrderExternalData<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }
    }
}
