using SdoStandIn;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The ledger postings: journals, bank entries, receipts, purchases, allocations and invoices.</summary>
[Collection("Demo company")]
public class LedgerWriteTests
{
    private readonly DemoCompany _company;

    public LedgerWriteTests(DemoCompany company) => _company = company;

    [Fact]
    public void PostingObject_PostsHeaderAndItemsTogether_AndRefusesAClosedPeriod()
    {
        // A copy of the demo company (ledger closed to 2025-03-31), so the shared one keeps its rows.
        var dir = Path.Combine(Path.GetTempPath(), "sagepost-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        File.Copy(_company.Database, Path.Combine(dir, "company.sqlite"));
        var ws = new SdoEngine34().Workspaces.Add("post");
        ws.Connect(dir, "MANAGER", "manager", "");
        try
        {
            dynamic Journal(string date)
            {
                dynamic post = ws.CreateObject("TransactionPost");
                post.Header.Fields.Item("TYPE").Value = "JD";
                post.Header.Fields.Item("DATE").Value = date;
                foreach (var (type, code) in new[] { ("JD", "7500"), ("JC", "2109") })
                {
                    dynamic item = post.Items.Add();
                    item.Fields.Item("TYPE").Value = type;
                    item.Fields.Item("NOMINAL_CODE").Value = code;
                    item.Fields.Item("NET_AMOUNT").Value = 12.5m;
                }
                return post;
            }

            var open = Journal("2025-04-01");
            Assert.True(open.Update());
            long tran = Convert.ToInt64(open.Header.Fields.Item("TRAN_NUMBER").Value);
            Assert.Equal("2", DemoCompany.Run("sqlite3", Path.Combine(dir, "company.sqlite"),
                $"SELECT COUNT(*) FROM AUDIT_SPLIT WHERE HEADER_NUMBER = {tran};").Trim());

            var closed = Journal("2025-03-31");
            var refused = Assert.Throws<SdoException>(() => closed.Update());
            Assert.Equal("The date is in a closed period", refused.Message);
            Assert.Equal("2", DemoCompany.Run("sqlite3", Path.Combine(dir, "company.sqlite"), "SELECT COUNT(*) FROM AUDIT_SPLIT;").Trim());
        }
        finally
        {
            ws.Disconnect();
            Directory.Delete(dir, true);
        }
    }
}
