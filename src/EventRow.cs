/*
 * Stores a Vietnamese-or-English choice in a small text file and turns calendar items into display
 * strings in that language. LanguageSettings reads and saves the choice, translates known
 * Vietnamese source labels, and fills a WPF resource dictionary with UI labels. EventRow wraps one
 * Item and exposes the strings a table row shows: time, currency, impact, values and tooltip
 * notes. Each string is Vietnamese unless the english flag is set. ReadingLink picks a link for
 * the row: Federal Reserve pages for FOMC items, BLS pages for BLS payroll items, and the item's
 * own URL otherwise.
 */
using System.Globalization;
using System.IO;
using System.Windows;

namespace LichTin;

internal static class LanguageSettings
{
    internal static readonly string DefaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LichTinKinhTe", "language.txt");

    /// <summary>
    /// Only the exact text "en", after trimming, means English. A missing or unreadable file or
    /// denied access falls back to false, so Vietnamese is the default. Other exception types are
    /// not caught.
    /// </summary>
    internal static bool ReadEnglish(string path)
    {
        try { return File.ReadAllText(path).Trim() == "en"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    internal static void Save(string path, bool english)
    {
        // The directory is created first because the write below fails if the folder does not yet
        // exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The value is written to a side file and then moved over the target with overwrite, so
        // the real file is replaced in one step rather than rewritten in place.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, english ? "en" : "vi");
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Each known Vietnamese phrase is replaced wherever it appears inside the name. Text that
    /// matches none of them passes through unchanged, and in Vietnamese mode the name is returned
    /// as is.
    /// </summary>
    internal static string Source(string name, bool english)
        => !english ? name
            : name.Replace("Forex Factory · qua PipAtlas", "Forex Factory via PipAtlas")
                  .Replace("BLS · bản đăng trên Bộ Lao động Mỹ", "BLS via the US Department of Labor")
                  .Replace("BLS · báo cáo", "BLS release")
                  .Replace("Fed New York", "New York Fed")
                  .Replace("Lịch Mỹ", "US calendar")
                  .Replace("Lịch quốc tế", "International calendar")
                  .Replace("Lịch BLS", "BLS schedule")
                  .Replace("Số liệu BLS", "BLS data")
                  .Replace("Chưa lưu được bộ nhớ đệm", "Could not save the cache")
                  .Replace("Chưa tải được dữ liệu mới", "Could not retrieve updated data");

    /// <summary>
    /// Each label is written under a fixed key, replacing any earlier value. Calling this again
    /// with the other flag switches every label.
    /// </summary>
    internal static void SetLabels(ResourceDictionary resources, bool english)
    {
        resources["UiWindowTitle"] = english ? "Economic Calendar" : "Lịch Tin Kinh Tế";
        resources["UiAppHeading"] = english ? "Economic calendar" : "Lịch tin kinh tế";
        resources["UiNextPayroll"] = english ? "US nonfarm payrolls  /  Next release" : "Nonfarm Payrolls Mỹ  /  Kỳ công bố tới";
        resources["UiReadPayroll"] = english ? "Latest payrolls report ↗" : "Đọc Nonfarm mới nhất ↗";
        resources["UiReadPayrollTip"] = english ? "Read the opening paragraph. Press F5 to check for an update." : "Mở đoạn đầu báo cáo. Nhấn F5 để kiểm tra lại nguồn.";
        resources["UiDay"] = english ? "Day" : "Theo ngày";
        resources["UiWeek"] = english ? "Week" : "Trong tuần";
        resources["UiPayrolls"] = english ? "Payrolls calendar" : "Lịch Nonfarm";
        resources["UiCurrency"] = english ? "Currency" : "Tiền tệ";
        resources["UiImpact"] = english ? "Impact" : "Tác động";
        resources["UiNews"] = english ? "News" : "Đọc tin";
        resources["UiBloomberg"] = english ? "Bloomberg live · YouTube ↗" : "Bloomberg trực tiếp · YouTube ↗";
        resources["UiVnEconomy"] = english ? "VnEconomy · World economy ↗" : "VnEconomy · Kinh tế thế giới ↗";
        resources["UiYahoo"] = english ? "Yahoo Finance · US economy ↗" : "Yahoo Finance · Kinh tế Mỹ ↗";
        resources["UiLabor"] = english ? "US Department of Labor · Reports ↗" : "Bộ Lao động Mỹ · Báo cáo ↗";
        resources["UiPreviousDate"] = english ? "Previous" : "Trước";
        resources["UiNextDate"] = english ? "Next" : "Sau";
        resources["UiToday"] = english ? "Today" : "Hôm nay";
        resources["UiEvent"] = english ? "Event" : "Sự kiện";
        resources["UiForecast"] = english ? "Forecast" : "Dự báo";
        resources["UiPrevious"] = english ? "Previous" : "Kỳ trước";
        resources["UiActual"] = english ? "Actual" : "Thực tế";
        resources["UiLanguage"] = english ? "Language" : "Ngôn ngữ";
    }
}

internal sealed class EventRow(Item item, bool showDate, bool year = false, bool english = false)
{
    internal Item Item => item;

    /// <summary>
    /// Holidays take their date in the CalendarData.NY zone. All other events take their date
    /// through CalendarData.InVN, so both kinds of date can differ for the same instant.
    /// </summary>
    internal static DateTime Day(Econ e)
        => e.Holiday ? TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).Date : CalendarData.InVN(e.At).Date;

    private string L(string vi, string en) => english ? en : vi;

    internal static string Value(Item item, bool english)
    {
        var raw = item.Event.Actual;
        // Reformatting happens only in English, for payroll rows from either BLS source label. The
        // number is parsed with CalendarData.Vi rules and printed with CalendarData.En, with an
        // explicit sign: 150000 becomes "+150,000" under English grouping and zero becomes "0". If
        // parsing fails, the raw text is kept.
        if (english && item.Event.Nfp && item.Source is "BLS" or "BLS · báo cáo"
            && long.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CalendarData.Vi, out var jobs))
            return jobs.ToString("+#,##0;-#,##0;0", CalendarData.En);
        return raw;
    }

    /// <summary>
    /// With showDate the result is a day and month (plus year if requested), three spaces, then the
    /// time; holidays show an all-day label instead of a clock time.
    /// </summary>
    public string Time => (showDate ? Day(item.Event).ToString(year ? "dd/MM/yyyy" : "dd/MM", CalendarData.En) + "   " : "") +
        (item.Event.Holiday ? L("Cả ngày", "All day") : CalendarData.InVN(item.Event.At).ToString("HH:mm"));
    public string Code => item.Event.Currency == "All" ? L("Toàn cầu", "Global") : item.Event.Currency;
    /// <summary>
    /// Payroll rows always use the fixed English name here, whatever the display language, followed
    /// by the translated source.
    /// </summary>
    public string Original => (item.Event.Nfp ? "US nonfarm payrolls" : item.Event.Title) + " · " + LanguageSettings.Source(item.Source, english);
    public string Name => item.Event.Nfp
        ? L("Việc làm phi nông nghiệp Mỹ", "US nonfarm payrolls") + (item.Period.Length > 0 ? " · " + CalendarData.Month(item.Period) : "")
        : (english ? item.Event.Title : EventNames.Vietnamese(item.Event.Title));
    /// <summary>
    /// Any impact other than the four listed shows a dash, and Tint gives those and holidays the
    /// same neutral colour.
    /// </summary>
    public string Risk => item.Event.Impact switch { "High" => L("Cao", "High"), "Medium" => L("Trung bình", "Medium"), "Low" => L("Thấp", "Low"), "Holiday" => L("Nghỉ lễ", "Holiday"), _ => "—" };
    public string Tint => item.Event.Impact switch { "High" => "#FFD8D2", "Medium" => "#F8E8BC", "Low" => "#DDEBE1", _ => "#ECF0ED" };
    private static string Show(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
    /// <summary>
    /// The checks run in order: a reported value wins, then holiday, then text-only events, then a
    /// comparison with the current UTC time. The status can therefore move from Upcoming to Pending
    /// only when the property is read again.
    /// </summary>
    public string Actual => item.Event.Actual.Length > 0 ? Value(item, english)
        : item.Event.Holiday ? L("Nghỉ lễ", "Holiday")
        : MarketFeed.Document(item.Event) ? L("Văn bản", "Statement / remarks")
        : item.Event.At > DateTimeOffset.UtcNow ? L("Chưa đến giờ", "Upcoming") : L("Chưa có số", "Pending");
    /// <summary>
    /// The first-receipt delay is rounded up to whole seconds. For example, a result first seen 4.2
    /// seconds after the scheduled time shows as +5. The auction note is added only when the actual
    /// text holds a '|' separating yield and bid-to-cover.
    /// </summary>
    public string ActualInfo => item.Event.Actual.Length > 0
        ? L("Nguồn kết quả · ", "Actual source · ") + LanguageSettings.Source(item.Source, english)
            + (item.ActualSourceUpdated is { } actualUpdated ? L(" · Bản nguồn ", " · Source updated ") + CalendarData.InVN(actualUpdated).ToString("dd/MM HH:mm", CalendarData.En) + L(" giờ VN", " Vietnam time") : "")
            + (item.FirstResult is { } first
                ? L($" · App nhận lần đầu {CalendarData.InVN(first.Seen):HH:mm:ss} giờ VN (+{Math.Ceiling((first.Seen - first.At).TotalSeconds):0} giây sau giờ lịch), {first.Source}, {first.Actual}",
                    $" · First received {CalendarData.InVN(first.Seen):HH:mm:ss} Vietnam time (+{Math.Ceiling((first.Seen - first.At).TotalSeconds):0}s after scheduled release), {LanguageSettings.Source(first.Source, true)}, {first.Actual}")
                : "")
            + (item.Event.Title.Contains("Auction") && item.Event.Actual.Contains('|') ? L(" · Lợi suất (%) | Tỷ lệ đặt thầu/trúng thầu", " · Yield (%) | Bid-to-cover ratio") : "")
            + (item.Event.Title == "Federal Funds Rate" ? L(" · Cận trên của vùng lãi suất mục tiêu", " · Upper bound of the target rate range") : "")
        : item.Event.Holiday ? L("Ngày nghỉ của thị trường", "Market holiday")
        : MarketFeed.Document(item.Event) ? L("Sự kiện này không có một con số kết quả chung.", "This event has no single numerical result.")
        : item.Event.At > DateTimeOffset.UtcNow ? L("Chưa tới giờ công bố theo lịch.", "The scheduled release is still ahead.")
        : L("Nguồn đã kiểm tra chưa cung cấp số đối chiếu được cho sự kiện này.", "A matching result is still pending from the sources checked.");
    public string ForecastInfo => item.ForecastSource.Length > 0 ? L("Dự báo theo ", "Forecast from ") + LanguageSettings.Source(item.ForecastSource, english) : L("Chưa có dự báo từ nguồn lịch.", "No forecast available from the calendar.");
    /// <summary>
    /// A note about revision is appended whenever a previous-value source exists.
    /// </summary>
    public string PreviousInfo => item.PreviousSource.Length > 0 ? L("Kỳ trước theo ", "Previous value from ") + LanguageSettings.Source(item.PreviousSource, english) + L(" · Có thể được điều chỉnh.", " · Subject to revision.") : L("Chưa có số kỳ trước từ nguồn lịch.", "No previous value available from the calendar.");
    public string Previous => Show(item.Event.Previous);
    public string Forecast => Show(item.Event.Forecast);

    /// <summary>
    /// FOMC titles are checked first. Any other row then needs the exact source "BLS", the payroll
    /// flag and a valid period to get a BLS report link.
    /// </summary>
    internal (string Label, string Url) ReadingLink(DateTimeOffset now)
    {
        if (item.Event.Currency == "USD" && item.Event.Title is "FOMC Press Conference" or "FOMC Economic Projections" or "FOMC Statement" or "Federal Funds Rate")
        {
            // The meeting stamp uses the New York calendar date, because the Fed page names are
            // built from that yyyyMMdd date.
            var fed = TimeZoneInfo.ConvertTime(item.Event.At, CalendarData.NY);
            var meeting = fed.ToString("yyyyMMdd", CalendarData.En);
            // Before the scheduled time only the general FOMC calendar is offered. After it, the
            // page depends on the title, and both the statement and the rate decision map to the
            // same press-release page.
            if (item.Event.At > now)
                return (L("Lịch họp FOMC ↗", "FOMC calendar ↗"), MarketFeed.Fomc);
            return item.Event.Title switch
            {
                "FOMC Press Conference" => (L("Họp báo Fed ↗", "Fed press conference ↗"),
                    "https://www.federalreserve.gov/monetarypolicy/fomcpresconf" + meeting + ".htm"),
                "FOMC Economic Projections" => (L("Dự báo FOMC ↗", "FOMC projections ↗"),
                    "https://www.federalreserve.gov/monetarypolicy/fomcprojtabl" + meeting + ".htm"),
                _ => (L("Thông cáo lãi suất Fed ↗", "Fed rate statement ↗"),
                    "https://www.federalreserve.gov/newsevents/pressreleases/monetary" + meeting + "a.htm")
            };
        }
        // This check requires Source to be exactly "BLS", unlike Value, which also accepts the
        // "BLS · báo cáo" label.
        if (item.Source != "BLS" || !item.Event.Nfp || !CalendarData.ValidPeriod(item.Period))
            return (L("Mở ", "Open ") + LanguageSettings.Source(item.Source, english) + " ↗", item.Url);
        if (item.Event.At > now) return (L("Lịch công bố BLS ↗", "BLS release calendar ↗"), CalendarData.BlsUrl);
        // Once the release time has passed but no number has arrived yet, the link points to the
        // general index of payroll reports.
        if (string.IsNullOrWhiteSpace(item.Event.Actual))
            return (L("Các báo cáo Nonfarm ↗", "Payrolls reports ↗"), "https://www.bls.gov/bls/news-release/empsit.htm");
        // The archive page name is built from the release date in New York time, in MMddyyyy form.
        var released = TimeZoneInfo.ConvertTime(item.Event.At, CalendarData.NY);
        var stamp = released.ToString("MMddyyyy", CalendarData.En);
        return (L("Báo cáo ", "Report ") + CalendarData.Month(item.Period) + " ↗",
            $"https://www.bls.gov/news.release/archives/empsit_{stamp}.htm");
    }
}
