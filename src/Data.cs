/*
 * Holds the records for calendar events, release dates, payroll counts and cached blocks. It also
 * has a reader that takes a payroll report page and returns the report's month and opening
 * paragraph. Parse works on the page as text, and Download fetches bytes through one shared HTTP
 * client.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using PdfPoint = UglyToad.PdfPig.Core.PdfPoint;
using PdfRectangle = UglyToad.PdfPig.Core.PdfRectangle;

namespace LichTin {
internal record Econ(
    DateTimeOffset At, string Title, string Currency,
    string Impact, string Forecast = "", string Previous = "", string Actual = "",
    bool Holiday = false) {
    /// <summary>
    /// True only for USD events with one of these four exact titles, so any other currency or
    /// wording is false.
    /// </summary>
    internal bool Nfp => Currency == "USD" && Title is "Non-Farm Employment Change"
        or "Nonfarm Payrolls" or "Nonfarm Payrolls (Mỹ)" or "Employment Situation";
}

internal record Release(string Period, DateTime Eastern);

internal record Point(string Period, long Jobs);

internal record Block(string Key, DateTimeOffset Checked, DateTimeOffset From, DateTimeOffset Until,
    List<Econ> Events);

internal record Dates(DateTimeOffset Checked, List<Release> Releases);

internal record Stats(DateTimeOffset Checked, List<Point> Points);

internal record PayrollReport(DateTime Month, string Lead, string Url, string Source);

internal static class PayrollReader {
    static readonly HttpClient Client = Feeds.CreateClient();

    /// <summary>
    /// Month is the first day of the month named in the heading, "THE EMPLOYMENT SITUATION --
    /// NOVEMBER 2026". Lead runs from the heading up to and including the first "reported today.",
    /// and must speak of payroll employment. Either one missing throws InvalidDataException.
    /// </summary>
    internal static PayrollReport Parse(string page, string url, string source) {
        // Turning every whitespace run into one space lets the heading and "reported today." match
        // even when the page splits them across lines.
        var text = Regex.Replace(page, @"\s+", " ");
        var heading = Regex.Match(text, @"THE EMPLOYMENT SITUATION\s*(?:--|[-–—])\s*([A-Za-z]+ \d{4})");
        if (!heading.Success || !DateTime.TryParseExact(heading.Groups[1].Value, "MMMM yyyy",
                CalendarData.En, DateTimeStyles.None, out var month))
            throw new InvalidDataException("Missing payroll report heading");
        var rest = text[(heading.Index + heading.Length)..];
        var end = rest.IndexOf("reported today.", StringComparison.Ordinal);
        // Without "reported today." the lead is empty, so the next check throws instead of
        // returning a report with no lead.
        var lead = end < 0 ? "" : rest[..(end + "reported today.".Length)].Trim();
        if (!lead.Contains("payroll employment", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Missing payroll report lead");
        return new(month, lead, url, source);
    }

    /// <summary>
    /// Reads the whole response body into memory, and a failed status or a cancellation comes back
    /// as an exception from the task.
    /// </summary>
    internal static Task<byte[]> Download(string url, CancellationToken ct) => Client.GetByteArrayAsync(url, ct);
}

}
