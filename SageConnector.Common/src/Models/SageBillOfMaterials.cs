/*
 * Describes a bill of materials as JSON: one assembly with its code and level, and a list of
 * component lines, each with position fields and a quantity. Every property carries both a
 * Newtonsoft.Json and a System.Text.Json attribute with the same snake_case key, so either
 * serializer reads and writes the same shape.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageBillOfMaterials
    {
        [JsonPropertyAttribute("assembly_code")]
        [JsonPropertyName("assembly_code")]
        public string AssemblyCode { get; set; } = "";

        [JsonPropertyAttribute("assembly_level")]
        [JsonPropertyName("assembly_level")]
        public int AssemblyLevel { get; set; }

        /// <summary>
        /// Starts as an empty list, so a payload with no components key still gives an empty
        /// collection rather than null.
        /// </summary>
        [JsonPropertyAttribute("components")]
        [JsonPropertyName("components")]
        public List<SageBomComponent> Components { get; set; } = new List<SageBomComponent>();
    }

    public class SageBomComponent
    {
        [JsonPropertyAttribute("level")]
        [JsonPropertyName("level")]
        public int Level { get; set; }

        [JsonPropertyAttribute("indent")]
        [JsonPropertyName("indent")]
        public int Indent { get; set; }

        [JsonPropertyAttribute("sort_order")]
        [JsonPropertyName("sort_order")]
        public int SortOrder { get; set; }

        [JsonPropertyAttribute("component_code")]
        [JsonPropertyName("component_code")]
        public string ComponentCode { get; set; } = "";

        /// <summary>
        /// Defaults to 1 rather than 0, so a component line whose JSON leaves out quantity counts
        /// as one unit.
        /// </summary>
        [JsonPropertyAttribute("quantity")]
        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; } = decimal.One;
    }
}
