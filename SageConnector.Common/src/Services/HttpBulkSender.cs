/*
 * Splits a record list into chunks sized per entity type, serialises each chunk to JSON, gzips it
 * and POSTs it to a bulk-sync URL built from the connector's WebSocket address. SendBulkAsync and
 * SendBandAsync both send through SendChunkWithRetryAsync, which calls SendCompressedPostAsync up
 * to three times and folds each response into a chunk result. The callers then add those results
 * into one BulkSyncResult. Every chunk of one call shares a run id and run timestamp, and all
 * requests go through a single HttpClient. GetServerBandsAsync reads the server's per-band row
 * counts, which SendBandAsync's band headers refer to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;

namespace SageConnector.Common.Services
{
    /// <summary>
    /// HTTP bulk sync client.
    /// Sends entity batches to the server's bulk-sync endpoints.
    /// </summary>
    public class HttpBulkSender
    {
        private readonly ILogger? _logger;
        private readonly ConnectorConfig _config;
        /// <summary>
        /// One client serves every request this sender makes, and its 5-minute timeout applies to
        /// each request separately.
        /// </summary>
        private readonly HttpClient _httpClient;

        // Chunk size per entity type (balance memory vs roundtrips)
        private static readonly Dictionary<string, int> ChunkSizes = new()
        {
            { "products", 500 },
            { "bill_of_materials", 200 },
            { "customers", 500 },
            { "suppliers", 500 },
            { "invoices", 300 },
            { "purchase_orders", 300 },
            { "sales_orders", 300 },
            { "transactions", 300 },
            { "invoice_allocations", 500 },
            { "departments", 500 },
            { "country_codes", 500 },
            { "chart_lists", 200 },
            { "chart_titles", 500 },
            { "chart_categories", 500 },
            { "projects", 300 },
            { "project_cost_codes", 500 },
            { "fixed_assets", 300 },
            { "fixed_asset_cats", 200 },
            { "vat_returns", 200 },
            { "vat_details", 300 },
            { "vat_summaries", 200 },
            { "audit_vat", 300 },
            { "stock_trans", 500 },
            { "intrastat", 300 },
            { "cis_subcontractor_returns", 200 },
            { "audit_history_headers", 300 },
            { "supplier_payment_infos", 500 },
            { "contact_histories", 300 },
            { "contact_history_outcomes", 200 },
            { "contact_history_types", 200 },
            { "contact_history_major_types", 200 },
            { "ecsales_fills", 300 },
            { "ecsales_splits", 300 },
            { "vat_return_receipts", 200 },
            { "rtd_summaries", 200 },
            { "sage_companies", 10 },
            { "sage_prices", 500 },
            { "bank_statements", 200 },
            { "bank_statement_lines", 500 },
            { "company_del_addrs", 200 },
            { "update_ledgers", 300 },
            { "audit_journals", 300 },
            { "vat_rev_charge_headers", 100 },
            { "vat_rev_charge_details", 300 },
            { "vat_rev_charge_returns", 200 },
            { "direct_debit_payment_requests", 200 },
            { "clear_audit_trail_events", 200 },
            { "cleared_tran_ranges", 200 },
            { "funds", 200 },
            { "sofa_categories", 200 },
            { "protx_payments", 300 },
            { "vat_audit", 300 },
            { "vat_ledger_records", 200 },
            { "control_accounts", 10 },
            { "financial_periods", 200 }
        };

        // Max retries per chunk
        private const int MaxRetries = 3;
        /// <summary>
        /// With three attempts, the worst case for one chunk is three requests, each allowed up to
        /// the client timeout, plus 6 seconds of waiting between them.
        /// </summary>
        private const int BaseRetryDelaySec = 2;

        /// <summary>
        /// Nothing is sent and no URL is checked here; GetBaseUrl reads the WebSocket URL from the
        /// config again on every send.
        /// </summary>
        public HttpBulkSender(ConnectorConfig config, ILogger? logger = null)
        {
            _config = config;
            _logger = logger;

            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
        }

        /// <summary>
        /// Derive the HTTP base URL from the WebSocket URL.
        /// wss://server/ws/connector/{id} → https://server
        /// </summary>
        private string GetBaseUrl()
        {
            var wsUrl = _config.WebSocketUrl;
            var httpUrl = wsUrl
                .Replace("wss://", "https://")
                .Replace("ws://", "http://");

            // Strip /ws/connector/{id} path
            var idx = httpUrl.IndexOf("/ws/", StringComparison.OrdinalIgnoreCase);
            if (idx > 0) httpUrl = httpUrl.Substring(0, idx);

            return httpUrl;
        }

        /// <summary>
        /// Send a list of records via the bulk-sync API.
        /// Automatically chunks large datasets.
        /// </summary>
        public async Task<BulkSyncResult> SendBulkAsync<T>(string entityType, List<T> records, CancellationToken ct = default)
        {
            var result = new BulkSyncResult { EntityType = entityType };

            // An empty list sends nothing and returns zero counts with no failed chunks, so
            // Success is true.
            if (records.Count == 0)
            {
                _logger?.LogDebug("No {Type} records to bulk sync", entityType);
                return result;
            }

            // Types missing from the table use 500. The count rounds up: 1201 records at 500 give
            // (1201 + 499) / 500 = 3 chunks of 500, 500 and 201.
            var chunkSize = ChunkSizes.GetValueOrDefault(entityType, 500);
            var totalChunks = (records.Count + chunkSize - 1) / chunkSize;
            var baseUrl = GetBaseUrl();
            var url = $"{baseUrl}/quality/api/bulk-sync/{entityType}";
            // The run id and run timestamp are fixed once per call, so all chunks carry the same
            // X-Sync-Run-Id and X-Sync-Run-At. The batch id below, by contrast, takes a fresh
            // timestamp for each chunk.
            var runId = Guid.NewGuid().ToString("N");
            var runAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

            _logger?.LogInformation(
                "Bulk sync {Type}: {Count} records in {Chunks} chunk(s) to {Url}",
                entityType, records.Count, totalChunks, url);

            int consecutiveFailures = 0;

            for (int i = 0; i < records.Count; i += chunkSize)
            {
                ct.ThrowIfCancellationRequested();

                var chunk = records.Skip(i).Take(chunkSize).ToList();
                // Example: at i = 1000 with a chunk size of 500 this is chunk 3.
                var chunkNumber = (i / chunkSize) + 1;
                var batchId = $"{entityType}-{DateTime.UtcNow:yyyyMMddHHmmss}-{chunkNumber}of{totalChunks}";

                _logger?.LogDebug(
                    "Sending {Type} chunk {Chunk}/{Total}: {Count} records (batch={BatchId})",
                    entityType, chunkNumber, totalChunks, chunk.Count, batchId);

                var chunkResult = await SendChunkWithRetryAsync(
                    url, entityType, chunk, batchId, runId, runAt, chunkNumber, totalChunks, ct);

                // A failed chunk still counts here. Its Received is the chunk size, set by
                // SendChunkWithRetryAsync, and ChunksSent rises whether or not it succeeded.
                result.TotalReceived += chunkResult.Received;
                result.TotalInserted += chunkResult.Inserted;
                result.TotalUpdated += chunkResult.Updated;
                result.ChunksSent++;

                if (chunkResult.Errors.Count > 0)
                {
                    result.Errors.AddRange(chunkResult.Errors);
                    _logger?.LogWarning(
                        "Chunk {Chunk}/{Total} for {Type} had {ErrorCount} error(s)",
                        chunkNumber, totalChunks, entityType, chunkResult.Errors.Count);
                }

                if (chunkResult.Failed)
                {
                    result.ChunksFailed++;
                    // Only unbroken failures count toward the abort, because any successful chunk
                    // resets the counter. Fail, fail, success, fail keeps going, but three
                    // failures in a row stop the loop.
                    consecutiveFailures++;
                    _logger?.LogError(
                        "Chunk {Chunk}/{Total} for {Type} FAILED after {MaxRetries} retries",
                        chunkNumber, totalChunks, entityType, MaxRetries);

                    if (consecutiveFailures >= 3)
                    {
                        // Example: when chunks 3, 4 and 5 of 10 fail in a row, the log reports 5
                        // remaining and chunks 6 to 10 are not sent by this call.
                        _logger?.LogWarning(
                            "Aborting bulk sync for {Type}: {Failures} consecutive chunk failures — server may be unavailable. Remaining {Remaining} chunks will be sent on next sync cycle.",
                            entityType, consecutiveFailures, totalChunks - chunkNumber);
                        break;
                    }
                }
                else
                {
                    consecutiveFailures = 0;
                }
            }

            _logger?.LogInformation(
                "Bulk sync {Type} complete: sent={Sent} inserted={Inserted} updated={Updated} chunks={ChunksSent}/{TotalChunks} failed={Failed} errors={Errors}",
                entityType,
                result.TotalReceived, result.TotalInserted, result.TotalUpdated,
                result.ChunksSent, totalChunks, result.ChunksFailed, result.Errors.Count);

            return result;
        }

        /// <summary>
        /// GET a type's row-fingerprint bands used for the server side of a
        /// set diff. Returns null on failure.
        /// </summary>
        public async Task<ServerBands?> GetServerBandsAsync(string entityType, int bandSize,
            CancellationToken ct = default)
        {
            // A non-2xx status, a network error, a timeout or a JSON error all return null, and so
            // does caller cancellation, because the catch takes every exception.
            var url = $"{GetBaseUrl()}/quality/api/bulk-sync/{entityType}/bands?band_size={bandSize}";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-Connector-Id", _config.ConnectorId);
                var response = await _httpClient.SendAsync(request, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogWarning(
                        "Band fingerprint for {Type} returned {Status}: {Body}",
                        entityType, response.StatusCode, body);
                    return null;
                }

                return JsonConvert.DeserializeObject<ServerBands>(body);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not fetch band fingerprint for {Type}", entityType);
                return null;
            }
        }

        /// <summary>
        /// PUSH exactly one band's rows: chunk 1 carries the band-clear header
        /// for the range [lo,hi], the remaining chunks are sent without it.
        /// </summary>
        public async Task<BulkSyncResult> SendBandAsync<T>(string entityType,
            int lo, int hi, List<T> records, CancellationToken ct = default)
        {
            var result = new BulkSyncResult { EntityType = entityType };

            var chunkSize = ChunkSizes.GetValueOrDefault(entityType, 500);
            var baseUrl = GetBaseUrl();
            var url = $"{baseUrl}/quality/api/bulk-sync/{entityType}";
            var runId = Guid.NewGuid().ToString("N");
            var runAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

            // Each chunk's list is built up front so the total chunk count is known before the
            // first send.
            var chunks = new List<List<T>>();
            for (int i = 0; i < records.Count; i += chunkSize)
                chunks.Add(records.Skip(i).Take(chunkSize).ToList());
            if (chunks.Count == 0)
                chunks.Add(new List<T>()); // clear-only band: empty chunk 1 carries the header

            for (int ci = 0; ci < chunks.Count; ci++)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = chunks[ci];
                // The band batch id has no timestamp, so the same band split into the same number
                // of chunks gets the same id on every run.
                var batchId = $"{entityType}-band{lo}-{hi}-{ci + 1}of{chunks.Count}";

                var chunkResult = await SendChunkWithRetryAsync(
                    url, entityType, chunk, batchId, runId, runAt,
                    ci + 1, chunks.Count, ct,
                    bandLo: lo, bandHi: hi, bandClear: ci == 0);

                result.TotalReceived += chunkResult.Received;
                result.TotalInserted += chunkResult.Inserted;
                result.ChunksSent++;
                if (chunkResult.Errors.Count > 0) result.Errors.AddRange(chunkResult.Errors);

                // A band stops at its first failed chunk, with no three-failure allowance. Later
                // chunks of that band are not sent, and ChunksSent includes the failed chunk.
                if (chunkResult.Failed)
                {
                    result.ChunksFailed++;
                    _logger?.LogError(
                        "Band {Lo}..{Hi} of {Type}: chunk {N}/{Total} FAILED",
                        lo, hi, entityType, ci + 1, chunks.Count);
                    break;
                }
            }

            return result;
        }

        private async Task<ChunkResult> SendChunkWithRetryAsync<T>(
            string url, string entityType, List<T> chunk,
            string batchId, string runId, string runAt,
            int chunkNumber, int totalChunks,
            CancellationToken ct,
            int? bandLo = null, int? bandHi = null, bool bandClear = false)
        {
            // Each attempt serialises, compresses and builds a new request, since an
            // HttpRequestMessage cannot be sent twice.
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    var response = await SendCompressedPostAsync(
                        url, chunk, batchId, runId, runAt,
                        chunkNumber, totalChunks, ct,
                        bandLo, bandHi, bandClear);

                    var body = await response.Content.ReadAsStringAsync(ct);

                    if (response.IsSuccessStatusCode)
                    {
                        // The server's counts and errors are taken from the body, but Failed is
                        // forced to false whatever the body says. A 2xx body that is not valid
                        // JSON throws, is caught below and makes the chunk go out again.
                        var chunkResult = JsonConvert.DeserializeObject<ChunkResult>(body);
                        if (chunkResult != null)
                        {
                            chunkResult.Failed = false;
                            return chunkResult;
                        }
                        // Empty 2xx body — treat as success with what we know
                        return new ChunkResult { Failed = false };
                    }

                    // Non-retryable client errors (4xx)
                    if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                    {
                        // A 4xx returns after this one attempt with no backoff, and the status
                        // code and body go into Errors. Any other non-success status, such as 5xx,
                        // falls through to the retry path.
                        _logger?.LogError(
                            "Bulk sync {Type} chunk failed with {Status}: {Body}",
                            entityType, response.StatusCode, body);
                        return new ChunkResult
                        {
                            Failed = true,
                            Received = chunk.Count,
                            Errors = { $"HTTP {(int)response.StatusCode}: {body}" }
                        };
                    }

                    // Other errors — retry with backoff
                    _logger?.LogWarning(
                        "Bulk sync {Type} chunk attempt {Attempt}/{Max} got {Status}, retrying...",
                        entityType, attempt, MaxRetries, response.StatusCode);
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested)
                {
                    // This applies only when the caller's token is cancelled. A client timeout
                    // also raises TaskCanceledException, but with the token untouched it goes to
                    // the catch below and is retried.
                    throw; // Don't retry if explicitly cancelled
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex,
                        "Bulk sync {Type} chunk attempt {Attempt}/{Max} failed",
                        entityType, attempt, MaxRetries);
                }

                // Exponential backoff: 2s, 4s
                if (attempt < MaxRetries)
                {
                    // The delay doubles with each attempt number: 2 times 2 to the power of
                    // attempt minus 1 seconds. If cancellation comes during the wait, Task.Delay
                    // throws outside the try, so the exception reaches the caller.
                    var delay = TimeSpan.FromSeconds(BaseRetryDelaySec * Math.Pow(2, attempt - 1));
                    _logger?.LogDebug("Waiting {Delay}s before retry", delay.TotalSeconds);
                    await Task.Delay(delay, ct);
                }
            }

            // Received is the chunk size, so the caller's totals include records that were never
            // accepted.
            return new ChunkResult
            {
                Failed = true,
                Received = chunk.Count,
                Errors = { $"Failed after {MaxRetries} attempts" }
            };
        }

        /// <summary>
        /// Compress chunk with gzip and POST it.
        /// </summary>
        private async Task<HttpResponseMessage> SendCompressedPostAsync<T>(
            string url, List<T> records,
            string batchId, string runId, string runAt,
            int chunkNumber, int totalChunks,
            CancellationToken ct,
            int? bandLo = null, int? bandHi = null, bool bandClear = false)
        {
            // Null properties are left out, and dates are written with no fractional seconds and
            // no zone marker.
            var json = JsonConvert.SerializeObject(records, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatString = "yyyy-MM-ddTHH:mm:ss"
            });

            var jsonBytes = Encoding.UTF8.GetBytes(json);

            // Compress with gzip
            using var compressedStream = new MemoryStream();
            // The gzip stream must be disposed before ToArray so its footer is written. leaveOpen
            // keeps the memory stream readable after that.
            using (var gzipStream = new GZipStream(compressedStream, CompressionLevel.Fastest, leaveOpen: true))
            {
                await gzipStream.WriteAsync(jsonBytes, ct);
            }
            var compressedBytes = compressedStream.ToArray();

            _logger?.LogDebug(
                "Compressed {OriginalSize:N0} bytes -> {CompressedSize:N0} bytes ({Ratio:P0})",
                jsonBytes.Length, compressedBytes.Length,
                (double)compressedBytes.Length / Math.Max(jsonBytes.Length, 1));

            var content = new ByteArrayContent(compressedBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // The Content-Encoding header tells the server that the body is gzip-compressed JSON
            // and not plain JSON.
            content.Headers.ContentEncoding.Add("gzip");

            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            request.Headers.Add("X-Connector-Id", _config.ConnectorId);
            request.Headers.Add("X-Batch-Id", batchId);
            request.Headers.Add("X-Sync-Run-Id", runId);
            request.Headers.Add("X-Sync-Run-At", runAt);
            request.Headers.Add("X-Chunk-Index", chunkNumber.ToString());
            request.Headers.Add("X-Chunk-Total", totalChunks.ToString());
            // Band headers are added only when both bounds are given, so SendBulkAsync requests
            // never carry them.
            if (bandLo.HasValue && bandHi.HasValue)
            {
                request.Headers.Add("X-Band-Lo", bandLo.Value.ToString());
                request.Headers.Add("X-Band-Hi", bandHi.Value.ToString());
                request.Headers.Add("X-Band-Clear", bandClear ? "1" : "0");
            }

            return await _httpClient.SendAsync(request, ct);
        }

        public void Dispose()
        {
            // This disposes the shared client, so no further sends work on this instance.
            _httpClient.Dispose();
        }
    }

    /// <summary>A type's live row fingerprint. Bands are ranges of entityid,
    /// each summarised by its row count.</summary>
    public class ServerBands
    {
        /// <summary>
        /// The JsonProperty names map the server's snake_case fields. MaxModified is kept as a raw
        /// string and not parsed.
        /// </summary>
        [JsonProperty("entity")] public string Entity { get; set; } = "";
        [JsonProperty("rows")] public int Rows { get; set; }
        [JsonProperty("max_key")] public int MaxKey { get; set; }
        [JsonProperty("max_modified")] public string? MaxModified { get; set; }
        [JsonProperty("band_size")] public int BandSize { get; set; }
        [JsonProperty("bands")] public List<ServerBand> Bands { get; set; } = new();
    }

    public class ServerBand
    {
        [JsonProperty("lo")] public int Lo { get; set; }
        [JsonProperty("hi")] public int Hi { get; set; }
        [JsonProperty("rows")] public int Rows { get; set; }
        [JsonProperty("max_modified")] public string? MaxModified { get; set; }
    }

    /// <summary>
    /// Result of a bulk sync operation across all chunks.
    /// </summary>
    public class BulkSyncResult
    {
        public string EntityType { get; set; } = "";
        public int TotalReceived { get; set; }
        public int TotalInserted { get; set; }
        public int TotalUpdated { get; set; }
        public int ChunksSent { get; set; }
        public int ChunksFailed { get; set; }
        public List<string> Errors { get; set; } = new();
        /// <summary>
        /// Success depends only on ChunksFailed, so Errors can hold entries, such as errors
        /// returned in a 2xx body, while Success is still true.
        /// </summary>
        public bool Success => ChunksFailed == 0;
    }
}
