using Microsoft.Extensions.Hosting;
using SageConnector.Common.Config;

namespace SageConnector.Service;

/// <summary>
/// Runs one child process per company (<c>--company &lt;key&gt; --child</c>) and restarts each as
/// SupervisorExitPolicy decides.
/// </summary>
public sealed class CompanySupervisor : BackgroundService
{
    /// <summary>How long a child is given to stop on its own before it is ended.</summary>
    public static TimeSpan ChildStopGrace { get; } = TimeSpan.FromSeconds(60);

    private readonly IReadOnlyList<CompanyEntry> _companies;

    public CompanySupervisor(IEnumerable<CompanyEntry> companies)
    {
        _companies = companies.ToList();
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => throw new NotImplementedException("CompanySupervisor");
}
