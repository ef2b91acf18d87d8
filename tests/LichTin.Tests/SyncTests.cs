/*
 * Runs Feeds.Update against canned pages for the weekly calendar, payroll series, BLS schedule and
 * Fed calendar. It then checks the stored blocks, the schedule, the payroll change and the cache
 * round trip, and that a record without a currency is refused.
 */
using System.Text.Json;

namespace LichTin.Tests;

public class SyncTests
{
    static readonly DateTimeOffset Now = Make.Utc(12, 9, 0);
    static readonly Data Empty = new([], null!, null!, null, null);

    static Pages Sources(string weekly) => new Pages()
        .Add(CalendarData.WeeklyUrl, weekly)
        .Add(CalendarData.StatsUrl, Make.Series(("2026-11", 159_300), ("2026-10", 159_150)))
        .Add(CalendarData.BlsUrl, Make.Schedule(("November 2026", "Dec. 04, 2026"), ("December 2026", "Jan. 08, 2027")))
        .Add(CalendarData.FedPage(new DateTime(2026, 12, 1)), Make.FedPage("December 2026", (16, "Retail Sales (8:30)")));

    [Fact]
    public async Task UpdateFetchesEachSourceAndTheCacheGivesItBack()
    {
        using var feeds = new Feeds(Sources(Make.Weekly(("CPI m/m", "USD", "2026-12-08T08:30:00-05:00", "High"))), new Clock(Now));
        var (data, failed) = await feeds.Update(Empty, false, CancellationToken.None);
        Assert.Equal("", failed);
        // Keys are sorted so the check does not depend on fetch order.
        Assert.Equal(["fed-202612", "ff-20261206"], data.Blocks.Select(b => b.Key).Order());
        Assert.Equal([("2026-11", new DateTime(2026, 12, 4, 8, 30, 0)), ("2026-12", new DateTime(2027, 1, 8, 8, 30, 0))],
            data.Schedule.Releases.Select(r => (r.Period, r.Eastern)));
        // 159,300 minus 159,150 is 150; the expected 150,000 shows the series is counted in
        // thousands.
        Assert.Equal(150_000, CalendarData.Change(data.Payrolls, "2026-11"));

        var json = JsonSerializer.Serialize(data);
        Assert.Equal(json, JsonSerializer.Serialize(CalendarData.DecodeCache(json)));
        var week = data.Blocks.Single(b => b.Key.StartsWith("ff-"));
        // Moving an event to the block's Until time places it outside the block, so decoding drops
        // the whole block.
        var outside = data with { Blocks = [week with { Events = [week.Events[0] with { At = week.Until }] }] };
        Assert.Empty(CalendarData.DecodeCache(JsonSerializer.Serialize(outside)).Blocks);
    }

    [Fact]
    public async Task AFeedRecordWithoutCurrencyIsRefusedAndNamed()
    {
        using var feeds = new Feeds(Sources(Make.Weekly(("CPI m/m", "", "2026-12-08T08:30:00-05:00", "High"))), new Clock(Now));
        var (data, failed) = await feeds.Update(Empty, false, CancellationToken.None);
        // The failure is reported by the source's display name, and no weekly block is kept.
        Assert.Equal("Lịch quốc tế", failed);
        Assert.DoesNotContain(data.Blocks, b => b.Key.StartsWith("ff-"));
    }
}
