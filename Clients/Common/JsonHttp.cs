/*
 * HTTP plumbing shared by the Click, PayMe and Ixtano clients: one JSON request through RestSharp,
 * the body written by Newtonsoft.Json so that its JsonProperty names are kept.
 */
namespace Clients.Common
{
    using Newtonsoft.Json;
    using RestSharp;
    using System;

    internal static class JsonHttp
    {
        public static IRestResponse Send(string url, Method method, object body, params (string Name, string Value)[] headers)
        {
            var request = new RestRequest(method);
            request.AddHeader("Accept", "application/json");
            foreach (var (name, value) in headers)
                request.AddHeader(name, value);
            if (body != null)
            {
                var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                request.AddParameter("application/json", json, ParameterType.RequestBody);
            }

            return new RestClient(url) { Timeout = 30000 }.Execute(request);
        }

        /// <summary>GET of a JSON document with a bearer token; any failure throws (so nothing is cached).</summary>
        public static T GetWithBearer<T>(string url, string token)
            where T : class
        {
            var response = Send(url, Method.GET, null, ("Authorization", "Bearer " + token));
            if (!response.IsSuccessful)
                throw new InvalidOperationException($"GET {url} failed: HTTP {(int)response.StatusCode} {response.ErrorMessage ?? response.Content}");
            return JsonConvert.DeserializeObject<T>(response.Content) ?? throw new InvalidOperationException($"GET {url} gave no data");
        }
    }
}
