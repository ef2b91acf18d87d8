/*
 * Checks Vietnamese title translation and how holidays, statements and first receipts are shown in
 * rows.
 */
namespace LichTin.Tests;

public class NamesAndRowsTests
{
    [Fact]
    public void TitlesAreTranslatedPartByPart()
    {
        // Known parts are translated into Vietnamese word order, for example the bank name moving
        // after the rate; a title with no known parts comes back unchanged.
        Assert.Equal("Thống đốc BOE Bailey phát biểu", EventNames.Vietnamese("BOE Gov Bailey Speaks"));
        Assert.Equal("Lãi suất tiền mặt RBA", EventNames.Vietnamese("RBA Cash Rate"));
        Assert.Equal("Lãi suất chính sách SNB", EventNames.Vietnamese("SNB Policy Rate"));
        Assert.Equal("GDP Pháp (điều chỉnh) (quý)", EventNames.Vietnamese("French Revised GDP q/q"));
        Assert.Equal("Mystery Index m/m", EventNames.Vietnamese("Mystery Index m/m"));
    }

    [Fact]
    public void HolidaysAndStatementsShowNoFigure()
    {
        // A holiday keeps its New York day, which is already the next day in Vietnam.
        var holiday = new EventRow(new Item(new Econ(Make.Utc(12, 25, 17), "Bank Holiday", "All", "Holiday", Holiday: true), "Forex Factory", "u"), true);
        // 17:00 UTC on Dec 25 is midnight on Dec 26 in Vietnam, yet the row shows 25/12 all day,
        // and the currency "All" is shown as global.
        Assert.Equal(("25/12   Cả ngày", "Toàn cầu", "Nghỉ lễ", "Nghỉ lễ"), (holiday.Time, holiday.Code, holiday.Risk, holiday.Actual));
        var statement = new EventRow(new Item(new Econ(Make.Utc(12, 9, 19), "FOMC Statement", "USD", "High"), "Forex Factory", "u"), false, false, true);
        // A statement shows a label in place of a number.
        Assert.Equal(("Statement / remarks", "This event has no single numerical result."), (statement.Actual, statement.ActualInfo));
    }

    [Fact]
    public void TheFirstReceivedActualIsToldWithItsDelay()
    {
        var at = Make.Utc(12, 8, 13, 30);
        var receipt = new Receipt(at, "USD", "CPI m/m", at.AddSeconds(41.2), "Myfxbook", "0.4%");
        var row = new EventRow(new Item(new Econ(at, "CPI m/m", "USD", "High", Actual: "0.4%"), "BLS", "u", FirstResult: receipt), false);
        // A receipt 41.2 seconds after the scheduled 20:30 shows as 20:30:41, with the delay
        // rounded up to "+42 giây".
        Assert.Equal("Nguồn kết quả · BLS · App nhận lần đầu 20:30:41 giờ VN (+42 giây sau giờ lịch), Myfxbook, 0.4%", row.ActualInfo);
    }
}
