/*
 * Checks that the payroll PDF reaches a composed item, and what PayrollReader.Parse accepts and
 * refuses.
 */
using System.IO;

namespace LichTin.Tests;

public class PayrollReportTests
{
    const string Heading = "THE EMPLOYMENT SITUATION -- NOVEMBER 2026";

    [Fact]
    public async Task TheReportsFigureReachesTheComposedPayrollItem()
    {
        // One hour after the 13:30 UTC release.
        var now = Make.Utc(12, 4, 14, 30);
        var released = new Econ(Make.Utc(12, 4, 13, 30), "Non-Farm Employment Change", "USD", "High");
        var lead = Make.Lead();
        // The PDF holds the embargo line, the heading and the lead split across two lines at
        // character 90, so the sentence has to be joined again.
        var pages = new Pages()
            .Add(CalendarData.WeeklyUrl, Make.Weekly(("Non-Farm Employment Change", "USD", "2026-12-04T08:30:00-05:00", "High")))
            .Add(FastReleases.PayrollUrl(released), Make.Pdf(
                "Transmission of material in this release is embargoed until 8:30 a.m. (ET) Friday, December 4, 2026",
                Heading, lead[..90], lead[90..]));
        using var feeds = new Feeds(pages, new Clock(now));
        var (data, _) = await feeds.Update(new Data([], null!, null!, null, null), false, CancellationToken.None);
        // The item for 2026-11 takes "+150.000" from the report, and its source is
        // FastReleases.Payroll.
        var item = CalendarData.Compose(data).Single(i => i.Period == "2026-11");
        Assert.Equal(("+150.000", FastReleases.Payroll), (item.Event.Actual, item.Source));
    }

    [Fact]
    public void ParseReadsTheHeadingMonthAndLeadAndRefusesAPageWithoutHeading()
    {
        var lead = "The unemployment rate fell by 0.4 percentage point to 6.3 percent in January, while nonfarm payroll employment changed little (+49,000), the U.S. Bureau of Labor Statistics reported today.";
        // This heading uses an em dash. The lead is the text up to the first "reported today.",
        // and the month is January 2010.
        var report = PayrollReader.Parse("Embargoed\nTHE EMPLOYMENT SITUATION — JANUARY 2010\n" + lead + " More text reported today.", "u", "s");
        Assert.Equal(new DateTime(2010, 1, 1), report.Month);
        Assert.Equal(lead, report.Lead);
        var figure = FastReleases.UsFigure("Friday, February 5, 2010 " + Heading.Replace("NOVEMBER 2026", "JANUARY 2010") + " " + lead,
            new Econ(new DateTimeOffset(2010, 2, 5, 13, 30, 0, TimeSpan.Zero), "Non-Farm Employment Change", "USD", "High"));
        // "changed little (+49,000)" gives "+49.000".
        Assert.Equal("+49.000", figure.Actual);
        // A lead without a heading, or a heading without a lead, is refused.
        Assert.Throws<InvalidDataException>(() => PayrollReader.Parse(Make.Lead(), "u", "s"));
        Assert.Throws<InvalidDataException>(() => PayrollReader.Parse(Heading + " The report is delayed.", "u", "s"));
    }
}
