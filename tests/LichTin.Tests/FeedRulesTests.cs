/*
 * Checks what the Feeds parsers accept and refuse, and how Update paces its sources after success
 * and failure.
 */
using System.IO;

namespace LichTin.Tests;

public class FeedRulesTests
{
    static readonly DateTimeOffset Now = Make.Utc(12, 9, 0);

    [Fact]
    public void TheWeeklyFeedGroupsIntoNewYorkWeeksAndRefusesAnUnzonedOrEmptyFeed()
    {
        // Saturday 23:00 in New York is already Sunday in UTC, but stays in the week before.
        var blocks = Feeds.Weekly(Make.Weekly(
            ("A", "USD", "2026-12-12T23:00:00-05:00", "Low"), ("B", "USD", "2026-12-13T00:00:00-05:00", "Low")), Now);
        // Block keys name the Sunday that starts the New York week, 2026-12-06 and 2026-12-13.
        Assert.Equal([("ff-20261206", "A"), ("ff-20261213", "B")], blocks.Select(b => (b.Key, b.Events.Single().Title)));
        // A week ends at midnight New York time as the next Sunday begins.
        Assert.Equal(CalendarData.Eastern(new DateTime(2026, 12, 13)), blocks[0].Until);
        // A date without an offset, or an empty list, makes the whole feed invalid.
        Assert.Throws<InvalidDataException>(() => Feeds.Weekly(Make.Weekly(("A", "USD", "2026-12-08T08:30:00", "Low")), Now));
        Assert.Throws<InvalidDataException>(() => Feeds.Weekly("[]", Now));
    }

    [Fact]
    public void ThePayrollSeriesNeedsTwoConsecutiveMonths()
    {
        // November and September alone are not consecutive. A status other than success is refused
        // even when the data is good.
        Assert.Throws<InvalidDataException>(() => Feeds.Payroll(Make.Series(("2026-11", 2), ("2026-09", 1)), Now));
        Assert.Throws<InvalidDataException>(() => Feeds.Payroll(Make.Series(("2026-11", 2), ("2026-10", 1))
            .Replace("REQUEST_SUCCEEDED", "REQUEST_NOT_PROCESSED"), Now));
        // Points come back newest first, whatever order the source gives them in.
        Assert.Equal(["2026-11", "2026-10", "2026-09"],
            Feeds.Payroll(Make.Series(("2026-09", 1), ("2026-11", 2), ("2026-10", 1)), Now).Points.Select(p => p.Period));
    }

    [Fact]
    public void TheSchedulePageRefusesAReleaseWithoutTimeAndAPageWithoutReleases()
    {
        // A date cell holding only "(p)" gives no release time, and a page with only the header
        // has no releases at all.
        Assert.Throws<InvalidDataException>(() => Feeds.Schedule(Make.Schedule(("November 2026", "(p)")), Now));
        Assert.Throws<InvalidDataException>(() => Feeds.Schedule("<table><tr><td>Reference month</td></tr></table>", Now));
    }

    [Fact]
    public void AFedPageOfAnotherMonthOrWithoutTimesIsRefused()
    {
        // The page's heading month must be the month asked for, and an entry without a clock time
        // is refused.
        var page = Make.FedPage("November 2026", (16, "Retail Sales (8:30)"));
        Assert.Throws<InvalidDataException>(() => Feeds.Fed(page, new DateTime(2026, 12, 1), Now));
        Assert.Throws<InvalidDataException>(() => Feeds.Fed(page.Replace("(8:30)", "(tentative)"), new DateTime(2026, 11, 1), Now));
        var employment = Feeds.Fed(Make.FedPage("November 2026", (6, "Employment Situation (8:30)")), new DateTime(2026, 11, 1), Now);
        // The employment report is marked high impact and flagged as the payroll release.
        Assert.Equal(("High", true), (employment.Events[0].Impact, employment.Events[0].Nfp));
    }

    [Fact]
    public async Task SourcesArePacedAndAFailedOneBacksOffUnlessCheckedByHand()
    {
        // Only the weekly feed is served; every other address answers 404.
        var pages = new Pages().Add(CalendarData.WeeklyUrl, Make.Weekly(("CPI m/m", "USD", "2026-12-08T08:30:00-05:00", "High")));
        var clock = new Clock(Now);
        using var feeds = new Feeds(pages, clock);
        // The failed names are sorted so the check does not depend on the order they are listed
        // in.
        var (data, failed) = await feeds.Update(new Data([], null!, null!, null, null), false, CancellationToken.None);
        // Next month's Fed page is not posted yet and goes unreported.
        Assert.Equal(["Lịch BLS", "Lịch Mỹ", "Số liệu BLS"], failed.Split(", ").Order());
        // Ten minutes later, neither the weekly feed, which succeeded, nor the failed BLS source
        // is asked again.
        clock.Now = Now.AddMinutes(10);
        pages.Asked.Clear();
        await feeds.Update(data, false, CancellationToken.None);
        Assert.DoesNotContain(CalendarData.WeeklyUrl, pages.Asked);
        Assert.DoesNotContain(CalendarData.BlsUrl, pages.Asked);
        // Passing true, for a check by hand, asks both of them again at once.
        await feeds.Update(data, true, CancellationToken.None);
        Assert.Contains(CalendarData.WeeklyUrl, pages.Asked);
        Assert.Contains(CalendarData.BlsUrl, pages.Asked);
    }
}
