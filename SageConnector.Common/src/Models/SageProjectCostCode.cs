/*
 * Holds one project cost code as JSON: an id, reference, description and cost type id, mapped
 * under the same keys for Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageProjectCostCode
    {
        [JsonPropertyAttribute("cost_code_id")]
        [JsonPropertyName("cost_code_id")]
        public int CostCodeId { get; set; }

        [JsonPropertyAttribute("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonPropertyAttribute("description")]
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// The cost type is only an int; a missing key reads as 0.
        /// </summary>
        [JsonPropertyAttribute("cost_type_id")]
        [JsonPropertyName("cost_type_id")]
        public int CostTypeId { get; set; }

    }
}
