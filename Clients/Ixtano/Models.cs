/*
 * Holds the Ixtano service settings and the JSON shapes its lists are read into.
 * IxtanoConfig.Default gives a new instance per read, with preset URLs and empty tokens. The DTOs
 * map snake_case JSON names through JsonProperty; a missing id leaves Guid.Empty. TerminalIds
 * starts as an empty list, but an explicit JSON null replaces it with null, a case GetOrganization
 * tolerates.
 */
namespace Clients.Ixtano.Models
{
    using Interfaces;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    public class IxtanoConfig : IIxtanoConfig
    {
        public static IxtanoConfig Default => new IxtanoConfig
        {
            MenuUrl = "https://ixtano.example/api/menu",
            MenuToken = string.Empty,
            OrganizationUrl = "https://ixtano.example/api/organizations",
            OrganizationToken = string.Empty
        };

        public string MenuUrl { get; set; }
        public string MenuToken { get; set; }
        public string OrganizationUrl { get; set; }
        public string OrganizationToken { get; set; }
    }

    /// <summary>A menu product with its fiscal codes.</summary>
    public class ProductDto
    {
        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("ikpu")] public string Ikpu { get; set; }
        [JsonProperty("units")] public long Units { get; set; }
        [JsonProperty("package_code")] public string PackageCode { get; set; }
    }

    /// <summary>An organization: its INN and the host terminals it serves.</summary>
    public class OrganizationDto
    {
        [JsonProperty("inn")] public string Inn { get; set; }
        [JsonProperty("terminal_ids")] public List<string> TerminalIds { get; set; } = new List<string>();
    }
}
