/*
 * Tests how calendar events get their figures. It covers market quotes merged into events, the
 * ranking between official, market and calendar sources, and figures kept from a stored snapshot
 * when a fresh read lacks them. It also covers parsers that refuse publications whose date or
 * period does not match the event. Rss builds a one-item feed whose description holds an HTML
 * table of figure columns.
 */
using System.IO;

namespace LichTin.Tests;

public class ResultsTests
{
    /// <summary>
    /// headers defaults to three columns; passing only an Actual header models a feed that reports
    /// just the actual figure.
    /// </summary>
    internal static string Rss(string title, string pubDate, string cells,
        string headers = "<th>Actual</th><th>Consensus</th><th>Previous</th>") => $"""
        <rss><channel><item><title>{title}</title>
        <link>https://www.myfxbook.com/forex-economic-calendar/united-states/inflation-rate-mom</link>
        <pubDate>{pubDate}</pubDate>
        <description><![CDATA[<table><tr>{headers}</tr><tr>{cells}</tr></table>]]></description>
        </item></channel></rss>
        """;

    [Fact]
    public async Task AMarketSourcesActualIsMergedIntoItsEvent()
    {
        var pages = new Pages()
            .Add(CalendarData.WeeklyUrl, Make.Weekly(("CPI m/m", "USD", "2026-12-08T08:30:00-05:00", "High")))
            .Add(MarketFeed.Rss, Rss("United States Inflation Rate MoM", "Tue, 08 Dec 2026 13:30:00 GMT",
                "<td>0.4%</td><td>0.3%</td><td>0.2%</td>"));
        // The event is at 08:30 at offset -05:00, which is 13:30 UTC, the same as the feed's
        // pubDate; the clock sits ten minutes later.
        using var feeds = new Feeds(pages, new Clock(Make.Utc(12, 8, 13, 40)));
        var (data, _) = await feeds.Update(new Data([], null!, null!, null, null), false, CancellationToken.None);
        var cpi = CalendarData.Compose(data).Single(i => i.Event.Title == "CPI m/m");
        // All three figures come from the market row, and the item names Myfxbook as its source.
        Assert.Equal(("0.4%", "0.3%", "0.2%", "Myfxbook"), (cpi.Event.Actual, cpi.Event.Forecast, cpi.Event.Previous, cpi.Source));
    }

    [Fact]
    public void AnOfficialActualOutranksAMarketOneButAMarketOneLeavesTheFeedsOwn()
    {
        var e = new Econ(Make.Utc(12, 8, 13, 30), "CPI m/m", "USD", "High");
        MarketQuote Quote(string actual, string source) => new(e.At, "USD", e.Title, actual, "", "", source, "u");
        // The BLS quote wins over the Myfxbook one even though it comes second in the list.
        var item = MarketFeed.WithResult(e, [Quote("0.5%", "Myfxbook"), Quote("0.4%", "BLS")]);
        Assert.Equal(("0.4%", "BLS"), (item.Event.Actual, item.Source));
        // An event that already carries its own actual keeps it against an Atlas quote, and its
        // source reads Forex Factory.
        item = MarketFeed.WithResult(e with { Actual = "0.3%" }, [Quote("0.5%", ReleaseSources.AtlasName)]);
        Assert.Equal(("0.3%", "Forex Factory"), (item.Event.Actual, item.Source));
    }

    [Fact]
    public async Task StoredFiguresStayWhenAnUpdateLacksThemAndStoredFedDecisionsFillTheRate()
    {
        var cpi = new Econ(Make.Utc(12, 8, 13, 30), "CPI m/m", "USD", "High");
        var rate = new Econ(Make.Utc(12, 9, 19), "Federal Funds Rate", "USD", "High");
        var statement = "https://www.federalreserve.gov/newsevents/pressreleases/monetary20261209a.htm";
        var saved = new MarketSnapshot([new(cpi.At, "USD", cpi.Title, "", "0.3%", "0.2%", "Myfxbook", "u")],
            [new(new DateOnly(2026, 12, 9), "3.75%", "3.50–3.75%", statement)], []);
        var pages = new Pages().Add(MarketFeed.Rss, Rss("United States Inflation Rate MoM", "Tue, 08 Dec 2026 13:30:00 GMT", "<td>0.4%</td>", "<th>Actual</th>"));
        // The second delegate always throws, so the rate can only be filled from the saved
        // decision.
        var feed = new MarketFeed(new HttpClient(pages), (_, _) => throw new HttpRequestException());
        var now = rate.At.AddMinutes(5);
        var snapshot = await feed.Update(saved, [new("ff-20261206", now, cpi.At, now, [cpi, rate])], now, false, CancellationToken.None);
        // CPI takes the new actual but keeps the saved forecast and previous; the rate takes 3.75%
        // from the stored decision and leaves the other two empty.
        Assert.Equal([("CPI m/m", "0.4%", "0.3%", "0.2%"), ("Federal Funds Rate", "3.75%", "", "")],
            snapshot.Values.OrderBy(q => q.At).Select(q => (q.Title, q.Actual, q.Forecast, q.Previous)));
        Assert.Equal(statement, snapshot.Values[1].Url);
        // The failed checks are named by their first word.
        Assert.Contains("Fed", snapshot.Notice.Split(", "));
        Assert.Contains("CPI", snapshot.Notice.Split(", "));
    }

    [Fact]
    public void ParsersRefuseStaleOrMismatchedPublications()
    {
        var now = Make.Utc(12, 8, 14);
        // Stale Atlas data throws, while the same data marked not stale parses to nothing because
        // actualsV2 is empty.
        var atlas = """{"updated":"2026-12-08T13:55:00Z","stale":true,"actualsV2":{}}""";
        Assert.Throws<InvalidDataException>(() => ReleaseSources.Atlas(atlas, [], now));
        Assert.Empty(ReleaseSources.Atlas(atlas.Replace("true", "false"), [], now));

        var italy = new Econ(Make.Utc(12, 1, 9), "Italian Quarterly Unemployment Rate", "EUR", "Low");
        var istat = """
            <meta property="datePublished" content="2026-12-01"><h1>Labour market - Q2 2026</h1>
            <p>In seasonally adjusted terms, the unemployment rate stands at 6.1%.</p>
            """;
        // The quarter in the heading must match the event: Q2 throws, and Q3 gives 6.1%.
        Assert.Throws<InvalidDataException>(() => ReleaseSources.Italy(istat, italy));
        Assert.Equal("6.1%", ReleaseSources.Italy(istat.Replace("Q2", "Q3"), italy).Actual);

        var gdp = new Econ(Make.Utc(12, 11, 7), "GDP m/m", "GBP", "Medium");
        var ons = """
            {"description":{"cdid":"ECYX","datasetId":"MGDP","releaseDate":"2026-11-13T07:00:00.000Z"},"months":[{"date":"2026 OCT","value":"0.1"}]}
            """;
        // A release date earlier than the event counts as pending, not invalid; once it matches,
        // 0.1 comes back as 0.1%.
        Assert.Throws<ReleasePendingException>(() => FastReleases.UkFigure(ons, gdp, FastReleases.Uk["GDP m/m"]));
        Assert.Equal("0.1%", FastReleases.UkFigure(ons.Replace("11-13", "12-11"), gdp, FastReleases.Uk["GDP m/m"]).Actual);
    }
}
