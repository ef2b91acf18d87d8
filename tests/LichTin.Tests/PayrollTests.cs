/*
 * Checks how the stored payroll series and the release schedule decide what a release shows and
 * whether it is still waiting.
 */
namespace LichTin.Tests;

public class PayrollTests
{
    /// <summary>
    /// 14:00 UTC on Dec 4, after the November release is due.
    /// </summary>
    static readonly DateTimeOffset Now = Make.Utc(12, 4, 14);

    static Data Stored(params (string Period, long Thousands)[] points) => new([],
        Feeds.Schedule(Make.Schedule(("October 2026", "Nov. 06, 2026"), ("November 2026", "Dec. 04, 2026")), Now),
        Feeds.Payroll(Make.Series(points), Now));

    [Fact]
    public void TheStoredSeriesGivesTheReleasesChangeAndADueReleaseWaitsForItsMonth()
    {
        // The series ends at October, so the November release is waiting. October shows 159,150 −
        // 159,000 = +150.000, and November has no actual yet.
        var data = Stored(("2026-10", 159_150), ("2026-09", 159_000));
        var release = CalendarData.LatestScheduled(data.Schedule, Now);
        Assert.Equal("2026-11", release.Period);
        Assert.True(CalendarData.WaitingFor(data.Payrolls, release));
        var items = CalendarData.Compose(data).Where(i => i.Event.Nfp).ToList();
        Assert.Equal([("2026-10", "+150.000", "BLS"), ("2026-11", "", "BLS")],
            items.Select(i => (i.Period, i.Event.Actual, i.Source)));
        Assert.False(CalendarData.WaitingFor(Stored(("2026-11", 159_100), ("2026-10", 159_150)).Payrolls, release));
        // At 13:00 UTC the latest release is October's, which the series already holds.
        Assert.False(CalendarData.WaitingFor(data.Payrolls, CalendarData.LatestScheduled(data.Schedule, Make.Utc(12, 4, 13))));
    }
}
