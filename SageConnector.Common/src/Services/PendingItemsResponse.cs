/*
 * Types that Newtonsoft.Json maps to and from a pending write-queue listing: a wrapper with the
 * items and their count, and for each item its operation, target entity, payload, attempt counters
 * and creation time. The JsonProperty names alone tie each property to its snake_case key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SageConnector.Common.Services;

/// <summary>The list of pending write-queue items and their count.</summary>
internal class PendingItemsResponse
{
    [JsonProperty("items")]
    public List<WriteQueueItem> Items { get; set; }

    /// <summary>
    /// Count is read from its own key, and nothing here checks it against the length of Items.
    /// </summary>
    [JsonProperty("count")]
    public int Count { get; set; }
}

/// <summary>
/// One pending write-queue item.
/// </summary>
public class WriteQueueItem
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("operation")]
    public string Operation { get; set; } = "";

    [JsonProperty("entity_type")]
    public string EntityType { get; set; } = "";

    /// <summary>
    /// Nullable, so a missing or null entity_id comes through as null rather than 0.
    /// </summary>
    [JsonProperty("entity_id")]
    public int? EntityId { get; set; }

    [JsonProperty("entity_code")]
    public string EntityCode { get; set; }

    /// <summary>
    /// Kept as a JObject, so the payload's keys are not bound to a fixed type.
    /// </summary>
    [JsonProperty("payload")]
    public JObject Payload { get; set; }

    [JsonProperty("attempts")]
    public int Attempts { get; set; }

    [JsonProperty("max_attempts")]
    public int MaxAttempts { get; set; }

    [JsonProperty("created_at")]
    public DateTime? CreatedAt { get; set; }
}
