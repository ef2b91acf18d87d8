using System.Net.Http;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using PdfPoint = UglyToad.PdfPig.Core.PdfPoint;
using PdfRectangle = UglyToad.PdfPig.Core.PdfRectangle;

namespace LichTin {
/// <summary>
/// As a record, equality covers every field, so two events differing only in Actual compare
/// unequal.
/// </summary>
internal record Econ(
    DateTimeOffset At, string Title, string Currency,
    string Impact, string Forecast = "", string Previous = "", string Actual = "",
    bool Holiday = false) {
    /// <summary>
    /// Only USD events with one of these exact titles are flagged; other wording is not.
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

}
