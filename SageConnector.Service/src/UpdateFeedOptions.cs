using SageConnector.Common.Config;

namespace SageConnector.Service;

/// <summary>
/// Options for rendering the update release feed: the connector settings, the
/// per-connector status files and the connector ids.
/// </summary>
public sealed record UpdateFeedOptions(
    ConnectorConfig Settings,
    IReadOnlyList<string> StatusFiles,
    IReadOnlyList<string> ConnectorIds);
