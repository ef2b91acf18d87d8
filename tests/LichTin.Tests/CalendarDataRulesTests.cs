/*
 * Checks rules in CalendarData: which parts of a cached Data survive decoding, how the monthly
 * payroll change and its displayed number are worked out, and how the payroll schedule replaces
 * the weekly feed's payroll event.
 */
using System.Text.Json;

namespace LichTin.Tests;

public class CalendarDataRulesTests
{
    /// <summary>
    /// 2026-12-09 00:00 UTC, shared by every case below.
    /// </summary>
    static readonly DateTimeOffset Now = Make.Utc(12, 9, 0);

    [Fact]
    public void TheCacheDropsWhatIsInvalidAndKeepsTheNewestOfTwinBlocks()
    {
        var week = Feeds.Weekly(Make.Weekly(("CPI m/m", "USD", "2026-12-08T08:30:00-05:00", "High")), Now)[0];
        var release = new Release("2026-11", new DateTime(2026, 12, 4, 8, 30, 0));
        // Two blocks with the same key, the later one checked an hour later and empty; a schedule
        // listing the same release twice; a payroll series of one month; and one market value.
        var data = new Data([week, week with { Checked = Now.AddHours(1), Events = [] }],
            new Dates(Now, [release, release]), new Stats(Now, [new("2026-11", 2)]),
            new MarketSnapshot([new(week.From, "USD", "X", "1", "", "", "Myfxbook", "https://example.com/")], [], []));
        // After a JSON round trip, the newer empty twin block is kept. The repeated schedule and
        // the one-month series are dropped, and the market value is removed while the snapshot
        // itself remains.
        var read = CalendarData.DecodeCache(JsonSerializer.Serialize(data));
        Assert.Empty(read.Blocks.Single().Events);
        Assert.Null(read.Schedule);
        Assert.Null(read.Payrolls);
        Assert.Empty(read.Markets!.Values);
        // A month of 13 is enough to drop the whole schedule.
        Assert.Null(CalendarData.DecodeCache(JsonSerializer.Serialize(data with { Schedule = new(Now, [release with { Period = "2026-13" }]) })).Schedule);
    }

    [Fact]
    public void ChangeNeedsBothMonthsAndNumbersShowTheirSign()
    {
        var stats = new Stats(Now, [new("2026-11", 1_000), new("2026-10", 1_200), new("2026-08", 900)]);
        // The change is a month minus the month before it: 1,000 − 1,200 = −200. October has no
        // September point, and August does not count, so it gets null; a malformed period also
        // gets null.
        Assert.Equal(-200, CalendarData.Change(stats, "2026-11"));
        Assert.Null(CalendarData.Change(stats, "2026-10"));
        Assert.Null(CalendarData.Change(stats, "2026-1"));
        // Numbers put a dot between thousands and a plus on gains. Zero has no sign, and a missing
        // value shows a dash.
        Assert.Equal(("-200", "0", "+1.234.000", "—"),
            (CalendarData.Number(-200), CalendarData.Number(0), CalendarData.Number(1_234_000), CalendarData.Number(null)));
    }

    [Fact]
    public void TheScheduleReplacesTheFeedsPayrollEventButKeepsItsForecast()
    {
        var weeks = Feeds.Weekly(Make.Weekly(
            ("Non-Farm Employment Change", "USD", "2026-12-04T08:30:00-05:00", "High"),
            ("Non-Farm Employment Change", "USD", "2027-01-08T08:30:00-05:00", "High")), Now)
            .Select(b => b with { Events = [.. b.Events.Select(e => e with { Forecast = "60K", Actual = "64K" })] }).ToList();
        var schedule = new Dates(Now, [new("2026-11", new DateTime(2026, 12, 4, 8, 30, 0))]);
        // The 2026-11 release on Dec 4 takes its actual from the series, 150 − 100 = +50, and its
        // source becomes BLS, but the feed's 60K forecast stays. The January event is not in the
        // schedule, so it keeps the feed's figures and has no period.
        var items = CalendarData.Compose(new Data(weeks, schedule, new Stats(Now, [new("2026-11", 150), new("2026-10", 100)])));
        Assert.Equal([("2026-11", "+50", "60K", "BLS"), ("", "64K", "60K", "Forex Factory")],
            items.Select(i => (i.Period, i.Event.Actual, i.Event.Forecast, i.Source)));
        Assert.All(items, i => Assert.Equal("Nonfarm Payrolls (Mỹ)", i.Event.Title));
        // Without the BLS series, the feed's actual stands for the scheduled release.
        var feed = CalendarData.Compose(new Data(weeks, schedule, null!))[0];
        Assert.Equal(("64K", "Forex Factory"), (feed.Event.Actual, feed.Source));
    }
}
