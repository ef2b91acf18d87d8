/*
 * Checks which address a row's reading link opens, depending on the source, the event time and
 * whether an actual has arrived.
 */
namespace LichTin.Tests;

public class LinkTests
{
    /// <summary>
    /// 2026-12-09 19:00 UTC.
    /// </summary>
    static readonly DateTimeOffset At = Make.Utc(12, 9, 19);

    static (string, string) Link(Econ e, string source, DateTimeOffset now, string period = "") =>
        new EventRow(new Item(e, source, "https://www.forexfactory.com/calendar", period), false).ReadingLink(now);

    [Fact]
    public void AnFomcStatementLinksTheCalendarBeforeAndTheStatementAfter()
    {
        var fomc = new Econ(At, "FOMC Statement", "USD", "High");
        // A minute before the statement, the link goes to the meeting calendar. From its time on,
        // it goes to the press release built from the day, 20261209.
        Assert.Equal("https://www.federalreserve.gov/monetarypolicy/fomccalendars.htm", Link(fomc, "Forex Factory", At.AddMinutes(-1)).Item2);
        Assert.Equal("https://www.federalreserve.gov/newsevents/pressreleases/monetary20261209a.htm", Link(fomc, "Forex Factory", At).Item2);
    }

    [Fact]
    public void ABlsPayrollRowLinksTheScheduleThenTheIndexThenItsReport()
    {
        var nfp = new Econ(Make.Utc(12, 4, 13, 30), "Nonfarm Payrolls (Mỹ)", "USD", "High");
        // One second before release the link is the release schedule; at release time with no
        // actual yet it is the news release index.
        Assert.Equal(("Lịch công bố BLS ↗", "https://www.bls.gov/schedule/news_release/empsit.htm"),
            Link(nfp, "BLS", nfp.At.AddSeconds(-1), "2026-11"));
        Assert.Equal("https://www.bls.gov/bls/news-release/empsit.htm", Link(nfp, "BLS", nfp.At, "2026-11").Item2);
        // Once an actual is present, the link is the archived report named by the release day,
        // 12042026, and labelled with the reference month, 11/2026.
        Assert.Equal(("Báo cáo 11/2026 ↗", "https://www.bls.gov/news.release/archives/empsit_12042026.htm"),
            Link(nfp with { Actual = "+150.000" }, "BLS", nfp.At, "2026-11"));
        // Any other row opens its own source.
        Assert.Equal(("Mở Myfxbook ↗", "https://www.forexfactory.com/calendar"), Link(nfp with { Actual = "+1" }, "Myfxbook", nfp.At));
    }
}
