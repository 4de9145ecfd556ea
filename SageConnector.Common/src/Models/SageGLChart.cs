/*
 * Describes a general-ledger chart of accounts as three flat JSON shapes: a list of charts, titles
 * per chart and category, and categories with a sort order, an asset/liability flag and low and
 * high values. Rows refer to each other only through matching int chart and category values, and
 * every key is mapped for both Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageChartList
    {
        [JsonPropertyAttribute("chart")]
        [JsonPropertyName("chart")]
        public int Chart { get; set; }

        [JsonPropertyAttribute("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }

    public class SageChartTitle
    {
        [JsonPropertyAttribute("chart")]
        [JsonPropertyName("chart")]
        public int Chart { get; set; }

        [JsonPropertyAttribute("category")]
        [JsonPropertyName("category")]
        public int Category { get; set; }

        [JsonPropertyAttribute("title")]
        [JsonPropertyName("title")]
        public string Title { get; set; } = "";
    }

    public class SageChartCategory
    {
        [JsonPropertyAttribute("chart")]
        [JsonPropertyName("chart")]
        public int Chart { get; set; }

        [JsonPropertyAttribute("category")]
        [JsonPropertyName("category")]
        public int Category { get; set; }

        [JsonPropertyAttribute("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyAttribute("sort_order")]
        [JsonPropertyName("sort_order")]
        public int SortOrder { get; set; }

        [JsonPropertyAttribute("flag_asset_liability")]
        [JsonPropertyName("flag_asset_liability")]
        public bool FlagAssetLiability { get; set; }

        /// <summary>
        /// Held as a string, as is High, so any comparison against them is a text comparison unless
        /// the caller parses them first.
        /// </summary>
        [JsonPropertyAttribute("low")]
        [JsonPropertyName("low")]
        public string Low { get; set; } = "";

        [JsonPropertyAttribute("high")]
        [JsonPropertyName("high")]
        public string High { get; set; } = "";
    }
}
