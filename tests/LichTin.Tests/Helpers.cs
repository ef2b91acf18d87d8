/*
 * Test doubles and builders: Pages stands in for HTTP and Clock for the current time, while Make
 * writes sample feeds, pages and a PDF in the shapes the parsers read.
 */
using System.Net;
using System.Text;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LichTin.Tests;

/// <summary>
/// Serves the pages it is given by address and answers 404 to any other; records what was asked.
/// </summary>
sealed class Pages : HttpMessageHandler
{
    /// <summary>
    /// Keyed by the exact address string; adding the same address again replaces its body.
    /// </summary>
    readonly Dictionary<string, byte[]> _pages = [];
    /// <summary>
    /// Every requested address in order, including ones answered with 404; it is locked because
    /// requests can arrive at the same time.
    /// </summary>
    internal readonly List<string> Asked = [];

    internal Pages Add(string url, string body) => Add(url, Encoding.UTF8.GetBytes(body));
    internal Pages Add(string url, byte[] body) { _pages[url] = body; return this; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // OriginalString is used so the lookup matches the address exactly as it was registered.
        var url = request.RequestUri!.OriginalString;
        lock (Asked) Asked.Add(url);
        return Task.FromResult(_pages.TryGetValue(url, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

/// <summary>
/// Now can be moved forward between calls to simulate time passing.
/// </summary>
sealed class Clock(DateTimeOffset now) : TimeProvider
{
    internal DateTimeOffset Now = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

static class Make
{
    /// <summary>
    /// Always in 2026 and in UTC; the minute defaults to zero.
    /// </summary>
    internal static DateTimeOffset Utc(int month, int day, int hour, int minute = 0) =>
        new(2026, month, day, hour, minute, 0, TimeSpan.Zero);

    /// <summary>The weekly feed's records: title, currency, date with offset, impact.</summary>
    internal static string Weekly(params (string Title, string Country, string Date, string Impact)[] events) =>
        "[" + string.Join(",", events.Select(e =>
            $$"""{"title":"{{e.Title}}","country":"{{e.Country}}","date":"{{e.Date}}","impact":"{{e.Impact}}","forecast":"","previous":""}""")) + "]";

    /// <summary>
    /// A period "2026-11" becomes year "2026" and period "M11". Values are in thousands, and the
    /// status is always success.
    /// </summary>
    internal static string Series(params (string Period, long Thousands)[] points) =>
        """{"status":"REQUEST_SUCCEEDED","Results":{"series":[{"seriesID":"CES0000000001","data":[""" +
        string.Join(",", points.Select(p =>
            $$"""{"year":"{{p.Period[..4]}}","period":"M{{p.Period[5..]}}","value":"{{p.Thousands}}"}""")) + "]}]}}";

    /// <summary>
    /// Every row gets the same 08:30 AM time cell.
    /// </summary>
    internal static string Schedule(params (string Month, string Date)[] rows) =>
        "<table>" + string.Join("", rows.Select(r => $"<tr><td>{r.Month}</td><td>{r.Date}</td><td>08:30 AM</td></tr>")) + "</table>";

    /// <summary>
    /// One table cell names the month. Each day is a div holding its number and its entries in an
    /// accordion span.
    /// </summary>
    internal static string FedPage(string month, params (int Day, string Entries)[] days) =>
        $"<table><tr><td class=\"ts-data-table-head\">{month}</td></tr></table>" + string.Join("", days.Select(d =>
            $"<div>{d.Day}<br><span class=\"ts-accordion-content\">{d.Entries}</span></div>"));

    /// <summary>
    /// The default figure is a rise of 150,000.
    /// </summary>
    internal static string Lead(string figure = "rose by 150,000") =>
        $"Total nonfarm payroll employment {figure} in November, and the unemployment rate changed little at 4.4 percent, the U.S. Bureau of Labor Statistics reported today.";

    /// <summary>A one-page PDF with one line of text per entry.</summary>
    internal static byte[] Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A 612 by 792 point page. Lines are in 8-point Helvetica, the first at y 760 and each
        // next one 14 points lower.
        var page = builder.AddPage(612, 792);
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 8, new UglyToad.PdfPig.Core.PdfPoint(20, 760 - 14 * i), font);
        return builder.Build();
    }
}
