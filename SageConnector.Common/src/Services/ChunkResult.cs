using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services
{
    /// <summary>
    /// Per-chunk counts exactly as the server reports them; nothing here checks that Inserted plus
    /// Updated agrees with Received.
    /// </summary>
    public class ChunkResult
    {
        [JsonProperty("received")] public int Received { get; set; }
        [JsonProperty("inserted")] public int Inserted { get; set; }
        [JsonProperty("updated")] public int Updated { get; set; }
        /// <summary>
        /// Starts empty, so a response without an errors key gives an empty list rather than null.
        /// </summary>
        [JsonProperty("errors")] public List<string> Errors { get; set; } = new();
        // Server's proof that this chunk landed. null only against a
        // pre-batch server (skipped, not failed).
        [JsonProperty("batch_id")] public string BatchId { get; set; }
        // Not from the wire: the POST itself exhausted its retries — the lane
        // aborts rather than skipping a chunk the server never received.
        [JsonIgnore] public bool Failed { get; set; }
    }
}
