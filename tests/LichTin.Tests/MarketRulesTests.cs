/*
 * Checks the parsers that turn outside pages into quotes for calendar events: an RSS feed, Fed
 * statements, oil inventory tables, the CPI and labor reports, a JSON feed of rows, Treasury
 * auction results, an actuals snapshot and Bank of Canada pages. Each must match its page to the
 * right event and refuse a page that belongs to another date or lacks what it needs.
 */
using System.IO;

namespace LichTin.Tests;

public class MarketRulesTests
{
    /// <summary>
    /// 2026-12-08 13:30 UTC.
    /// </summary>
    static readonly DateTimeOffset Released = Make.Utc(12, 8, 13, 30);

    [Fact]
    public void TheRssMapsRegionsAndNamesAndSkipsWhatIsAmbiguousOrAhead()
    {
        var trade = new Econ(Released, "German Trade Balance", "EUR", "Low");
        var rss = ResultsTests.Rss("Germany Balance of Trade", "Tue, 08 Dec 2026 13:30:00 GMT", "<td>15.2B</td><td>14.0B</td><td>13.1 B</td>");
        // The RSS title "Germany Balance of Trade" matches the EUR event "German Trade Balance".
        // The cells give actual, forecast and previous, and the space in "13.1 B" is dropped.
        Assert.Equal(("15.2B", "14.0B", "13.1B"), MarketFeed.FromRss(rss, [trade], Released).Select(q => (q.Actual, q.Forecast, q.Previous)).Single());
        // Before its time the actual is held back, and two matching events are not told apart.
        Assert.Equal(("", "14.0B"), MarketFeed.FromRss(rss, [trade], Released.AddSeconds(-1)).Select(q => (q.Actual, q.Forecast)).Single());
        Assert.Empty(MarketFeed.FromRss(rss, [trade, trade with { Impact = "High" }], Released));
        // A channel with no items is refused outright.
        Assert.Throws<InvalidDataException>(() => MarketFeed.FromRss("<rss><channel></channel></rss>", [trade], Released));
    }

    [Fact]
    public void AFedStatementGivesItsUpperBoundAndAReversedRangeIsRefused()
    {
        var url = "https://www.federalreserve.gov/newsevents/pressreleases/monetary20261209a.htm";
        var index = $"<rss><channel><item><title>Minutes</title><link>{url.Replace("a.htm", "b.htm")}</link><pubDate>Wed, 09 Dec 2026 19:00:00 GMT</pubDate></item>" +
            $"<item><title>Federal Reserve issues FOMC statement</title><link>{url}</link><pubDate>Wed, 09 Dec 2026 19:00:00 GMT</pubDate></item></channel></rss>";
        // Both items share a time, but only the one titled as an FOMC statement yields a link; the
        // minutes item is skipped.
        var (at, link) = MarketFeed.StatementLinks(index).Single();
        // "3&#8209;1/2" holds a non-breaking hyphen entity, yet still reads as 3.50. The range is
        // 3.50 to 3.75, the upper bound is 3.75%, and the day comes from the item's date.
        var cut = MarketFeed.Decision("<p>In support of its goals, the Committee decided to lower the target range for the federal funds rate by 1/4 percentage point to 3&#8209;1/2 to 3-3/4 percent.</p>", at, link);
        Assert.Equal((new DateOnly(2026, 12, 9), "3.75%", "3.50–3.75%"), (cut.Day, cut.Upper, cut.Range));
        // A range whose low end is above its high end is refused, and so is an index with no
        // statement item.
        Assert.Throws<InvalidDataException>(() => MarketFeed.Decision("the Committee decided to maintain the target range for the federal funds rate at 4 to 3.75 percent", at, link));
        Assert.Throws<InvalidDataException>(() => MarketFeed.StatementLinks(index.Replace("issues FOMC statement", "issues minutes")));
    }

    [Fact]
    public void OilInventoriesAreTheLatestWeeklyChangeOfTheReleasesWeek()
    {
        // The latest week, 12/04 at 421,000, follows 11/27 at 423,500 in the previous month's row,
        // so the actual is 421,000 − 423,500 = −2,500, shown as "-2.500M". The week before gives
        // 423,500 − 421,000 = 2,500 as the previous value.
        var page = "<b>Release Date: 12/9/2026</b><table><tr><td>2026-Nov</td><td>11/13</td><td>420,000</td><td>11/20</td><td>421,000</td><td>11/27</td><td>423,500</td></tr>" +
            "<tr><td>2026-Dec</td><td>12/04</td><td>421,000</td><td></td><td></td></tr></table>";
        var oil = new Econ(Make.Utc(12, 9, 15, 30), "Crude Oil Inventories", "USD", "Medium");
        Assert.Equal(("-2.500M", "2.500M"), MarketFeed.Oil(page, [oil], oil.At).Select(q => (q.Actual, q.Previous)).Single());
        // A release date other than the event's day is refused.
        Assert.Throws<InvalidDataException>(() => MarketFeed.Oil(page.Replace("12/9/2026", "12/16/2026"), [oil], oil.At));
    }

    [Fact]
    public void TheCpiReportGivesSignedFiguresForItsOwnDateOnly()
    {
        var at = Make.Utc(12, 10, 13, 30);
        var page = "Transmission of material in this release is embargoed until 8:30 a.m. (ET) Thursday, December 10, 2026 CONSUMER PRICE INDEX – NOVEMBER 2026 " +
            "The Consumer Price Index for All Urban Consumers (CPI-U) fell 0.2 percent on a seasonally adjusted basis in November, after rising 0.3 percent in October. " +
            "Over the last 12 months, the all items index rose 2.7 percent before seasonal adjustment. The index for all items less food and energy was unchanged in November.";
        List<Econ> events = [new(at, "CPI m/m", "USD", "High"), new(at, "CPI y/y", "USD", "High"), new(at, "Core CPI m/m", "USD", "High"), new(at, "Core CPI y/y", "USD", "High")];
        // "fell 0.2 percent" gives −0.2%, the 12-month "rose 2.7 percent" gives 2.7%, and
        // "unchanged" gives 0.0%. Core y/y is not in the text and gets no quote.
        Assert.Equal([("CPI m/m", "-0.2%"), ("CPI y/y", "2.7%"), ("Core CPI m/m", "0.0%")],
            MarketFeed.Cpi(page, at, events, "u").Select(q => (q.Title, q.Actual)));
        // The embargo line names December 10, so events a day later make the page invalid.
        Assert.Throws<InvalidDataException>(() => MarketFeed.Cpi(page, at.AddDays(1), events.Select(e => e with { At = at.AddDays(1) }).ToList(), "u"));
    }

    [Fact]
    public void ANasdaqPageCountsOnlyWhenTwoSeriesMatchOneDay()
    {
        static string Row(string name, string actual) => $$"""{"country":"United States","eventName":"{{name}}","gmt":"08:30","actual":"{{actual}}","consensus":"","previous":""}""";
        var day = new DateOnly(2026, 12, 8);
        List<Econ> events = [new(Released, "Trade Balance", "USD", "Medium"), new(Released, "Unemployment Claims", "USD", "High")];
        var both = $$$"""{"data":{"rows":[{{{Row("Trade Balance", "-70.1B")}}},{{{Row("Initial Jobless Claims", "220K")}}}]}}""";
        // Trade Balance and Initial Jobless Claims are both present, the second matched to
        // Unemployment Claims, so two quotes come back. Asking with the next day's date returns
        // the same two.
        Assert.Equal(["-70.1B", "220K"], MarketFeed.FromNasdaq(both, day, events, Released).Select(q => q.Actual));
        Assert.Equal(["-70.1B", "220K"], MarketFeed.FromNasdaq(both, day.AddDays(1), events, Released).Select(q => q.Actual));
        // With only one of the two series, or with no rows, nothing is taken from the page.
        Assert.Empty(MarketFeed.FromNasdaq($$$"""{"data":{"rows":[{{{Row("Trade Balance", "-70.1B")}}}]}}""", day, events, Released));
        Assert.Empty(MarketFeed.FromNasdaq("""{"data":{"rows":null}}""", day, events, Released));
    }

    [Fact]
    public void ATreasuryAuctionGivesYieldAndBidToCoverForTheEventAtItsClose()
    {
        // The event is at 18:01 UTC, a minute after the 1:00 PM New York close.
        var auction = new Econ(Make.Utc(12, 9, 18, 1), "10-y Note Auction", "USD", "Medium");
        var body = """[{"securityType":"Note","originalSecurityTerm":"10-Year","highYield":"4.125","bidToCoverRatio":"2.5","competitiveAuctionCloseDate":"2026-12-09T00:00:00","competitiveAuctionCloseTime":"01:00 PM","treasuryAuctionResultsPressReleaseFileName":"R_20261209_2.pdf","floatingRate":"No","inflationIndexed":"No"}]""";
        var quote = ReleaseSources.Treasury(body, [auction], auction.At).Single();
        // The actual joins the high yield and the bid-to-cover ratio with "|", the ratio given to
        // two places. The address is built from the year and the file name.
        Assert.Equal(("4.125|2.50", "https://www.treasurydirect.gov/instit/annceresult/press/preanre/2026/R_20261209_2.pdf"), (quote.Actual, quote.Url));
        // A results file dated the day before does not belong to this auction.
        Assert.Empty(ReleaseSources.Treasury(body.Replace("R_20261209", "R_20261208"), [auction], auction.At));
    }

    [Fact]
    public void PipAtlasSkipsAnActualInAnotherUnit()
    {
        var cpi = new Econ(Released, "CPI m/m", "USD", "High", Previous: "0.2%");
        // Keys join the event's Unix time, its currency and a lower-case name.
        string Body(string value) => $$$"""{"updated":"2026-12-08T13:31:00Z","actualsV2":{"{{{Released.ToUnixTimeSeconds()}}}|USD|cpi mm":"{{{value}}}"}}""";
        // The "%" in "0.3%" matches the unit of the previous value; a bare "0.3" does not and is
        // skipped.
        Assert.Equal("0.3%", ReleaseSources.Atlas(Body("0.3%"), [cpi], Released.AddMinutes(2)).Single().Actual);
        Assert.Empty(ReleaseSources.Atlas(Body("0.3"), [cpi], Released.AddMinutes(2)));
        // A snapshot taken before the event cannot hold its actual.
        Assert.Empty(ReleaseSources.Atlas(Body("0.3%").Replace("13:31", "13:29"), [cpi], Released.AddMinutes(2)));
    }

    [Fact]
    public void TheBankOfCanadaPageMustBeTheDecisionsOwn()
    {
        var rate = new Econ(Make.Utc(12, 9, 14, 45), "Overnight Rate", "CAD", "High");
        // The canonical address carries the decision date, 2026-12-09, and a page whose canonical
        // address has another date is refused.
        var page = $"<link rel=\"canonical\" href=\"{FastReleases.CanadianUrl(rate)}\"><p>The Bank of Canada today held its target for the overnight rate at 2¼%.</p>" +
            "<p>The Bank of Canada today held its target for the overnight rate at 2.25%, with the Bank Rate at 2.5%.</p>";
        Assert.Equal("2.25%", FastReleases.CanadianDecision(page, rate).Actual);
        Assert.Throws<InvalidDataException>(() => FastReleases.CanadianDecision(page.Replace("2026-12-09", "2026-10-29"), rate));
    }

    [Fact]
    public void LaborReportsGiveClaimsInThousandsAndSignedPayrollChanges()
    {
        var claims = new Econ(Make.Utc(12, 10, 13, 30), "Unemployment Claims", "USD", "High");
        var page = "Thursday, December 10, 2026 UNEMPLOYMENT INSURANCE WEEKLY CLAIMS SEASONALLY ADJUSTED DATA In the week ending December 5, the advance figure for seasonally adjusted initial claims was 218,000, a decrease of 4,000.";
        // "218,000" becomes "218K", and the quote links the claims release.
        Assert.Equal(("218K", FastReleases.ClaimsUrl), (FastReleases.UsFigure(page, claims).Actual, FastReleases.UsFigure(page, claims).Url));
        // An event a week after the page's date gets ReleasePendingException, a separate case from
        // invalid data, since the page is still the previous week's.
        Assert.Throws<ReleasePendingException>(() => FastReleases.UsFigure(page, claims with { At = claims.At.AddDays(7) }));

        var nfp = new Econ(Make.Utc(12, 4, 13, 30), "Non-Farm Employment Change", "USD", "High");
        string Report(string figure) => "Friday, December 4, 2026 THE EMPLOYMENT SITUATION -- NOVEMBER 2026 " + Make.Lead(figure);
        // "edged down by 12,000" gives "-12.000". A change stated in millions is refused, and so
        // is a heading for a month other than the release's.
        Assert.Equal("-12.000", FastReleases.UsFigure(Report("edged down by 12,000"), nfp).Actual);
        Assert.Throws<InvalidDataException>(() => FastReleases.UsFigure(Report("declined by 1.2 million"), nfp));
        Assert.Throws<InvalidDataException>(() => FastReleases.UsFigure(Report("rose by 150,000").Replace("NOVEMBER", "OCTOBER"), nfp));
    }
}
