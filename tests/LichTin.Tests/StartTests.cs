namespace LichTin.Tests;

public class StartTests
{
    [Fact]
    public void WithoutCacheTheSeedGivesPayrollReleasesInVietnamTime()
    {
        // What CalendarData.Read gives when there is no cache.
        var releases = CalendarData.Compose(new Data([], null!, null!, null, null)).Where(i => i.Event.Nfp).ToList();
        Assert.Equal(CalendarData.Seed.Releases.Select(r => r.Period), releases.Select(i => i.Period));
        Assert.Equal(releases.OrderBy(i => i.Event.At), releases);
        // 08:30 in New York is 20:30 in Vietnam in winter and 19:30 in summer time.
        Assert.Equal("09/01   20:30", new EventRow(releases[0], true).Time);
        Assert.Equal("02/07   19:30", new EventRow(releases.Single(i => i.Period == "2026-06"), true).Time);
    }
}
