/*
 * Composes a weekly feed and a Fed calendar page into display rows, with times shown in Vietnam
 * time.
 */
namespace LichTin.Tests;

public class CalendarTests
{
    static readonly DateTimeOffset Now = Make.Utc(12, 9, 0);

    [Fact]
    public void WeeklyAndFedBlocksComposeIntoVietnameseRows()
    {
        var weeks = Feeds.Weekly(Make.Weekly(
            ("CPI m/m", "USD", "2026-12-08T08:30:00-05:00", "High"),
            ("German Prelim CPI m/m", "EUR", "2099-01-07T08:00:00+01:00", "Medium")), Now);
        var fed = Feeds.Fed(Make.FedPage("December 2026",
            (8, "Consumer Price Index (8:30)<br><br>Retail Sales (10:00)"), (1, "Construction Spending (10:00)")),
            new DateTime(2026, 12, 1), Now);
        var rows = CalendarData.Compose(new Data([.. weeks, fed], null!, null!))
            .Where(i => !i.Event.Nfp).Select(i => new EventRow(i, true)).ToList();
        // 08:30 at −05:00 is 20:30 in Vietnam, 10:00 in New York is 22:00, and 08:00 at +01:00 is
        // 14:00. Rows are in time order. The far-off EUR event reads as not yet due and the others
        // as awaiting a figure, and the entry that only the Fed page lists has no impact.
        Assert.Equal([
            ("01/12   22:00", "USD", "Chi tiêu xây dựng", "—", "Chưa có số"),
            ("08/12   20:30", "USD", "Chỉ số giá tiêu dùng (CPI) (tháng)", "Cao", "Chưa có số"),
            ("07/01   14:00", "EUR", "Chỉ số giá tiêu dùng (CPI) Đức (sơ bộ) (tháng)", "Trung bình", "Chưa đến giờ")],
            rows.Select(r => (r.Time, r.Code, r.Name, r.Risk, r.Actual)));
        Assert.Equal("Fed New York", rows[0].Item.Source);
    }
}
