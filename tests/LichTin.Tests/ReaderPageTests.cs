/*
 * Checks the local reader page: each test builds a ReaderPage from a fixed period, a fetch
 * delegate returning a canned release body and a language flag, opens it, and reads the served
 * HTML over HTTP. The cases are a current period, a period later than the release in the body, and
 * a body that cannot be read.
 */
using System.Text;

namespace LichTin.Tests;

public class ReaderPageTests
{
    static readonly string Release = $"<html><body><p>Embargoed until 8:30 a.m. (ET) Friday, December 4, 2026</p><h2>THE EMPLOYMENT SITUATION -- NOVEMBER 2026</h2><p>{Make.Lead()}</p></body></html>";

    static async Task<string> Read(string? period, bool english, string? release = null)
    {
        // The fetch delegate ignores the URL it is given, so every request gets the same bytes.
        using var page = new ReaderPage(() => period, (url, _) => Task.FromResult(Encoding.UTF8.GetBytes(release ?? Release)), () => english);
        var address = page.Open();
        // A second Open must give back the same address.
        Assert.Equal(address, page.Open());
        using var client = new HttpClient();
        return await client.GetStringAsync(address);
    }

    [Fact]
    public async Task TheLocalPageServesTheReportsLead()
    {
        var answer = await Read("2026-11", true);
        Assert.Contains(Make.Lead(), answer);
        Assert.Contains("BLS release", answer);
        Assert.DoesNotContain("not out yet", answer);
    }

    [Fact]
    public async Task AReportBeforeTheScheduledPeriodSaysItsReportIsNotOutYet()
    {
        var answer = await Read("2026-12", false);
        Assert.Contains("Báo cáo tháng 12/2026 chưa được công bố", answer);
        Assert.Contains(Make.Lead(), answer);
    }

    [Fact]
    public async Task AnUnreadableReleaseAnswersAPageThatSaysSoWithTheLink()
    {
        var answer = await Read("2026-11", true, "<html>Service unavailable</html>");
        Assert.Contains("Could not read the latest payrolls report", answer);
        Assert.Contains("href=\"https://www.bls.gov/news.release/empsit.nr0.htm\"", answer);
    }
}
