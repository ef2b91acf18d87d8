/*
 * Turns fetched official publications into MarketQuote figures for calendar events: ONS JSON time
 * series for UK GDP and CPI, Bank of Canada press-release HTML for the overnight rate, and US
 * Department of Labor report text for initial claims and payrolls. Each parser first checks that
 * the document belongs to the event. For ONS and the US reports, a release date that does not
 * match the event throws ReleasePendingException. Any other mismatch, or a figure that cannot be
 * found, throws InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LichTin;

internal static class FastReleases
{
    internal const string Ons = "ONS";
    internal const string Claims = "U.S. Department of Labor";
    internal const string Payroll = "BLS · báo cáo";
    internal const string Canada = "Bank of Canada";
    internal const string ClaimsUrl = "https://www.dol.gov/ui/data.pdf";
    /// <summary>
    /// LagMonths is how many months the reference period trails the release month.
    /// </summary>
    internal record Series(string Id, string Dataset, string Topic, int LagMonths)
    { internal string Url => $"https://www.ons.gov.uk/economy/{Topic}/timeseries/{Id.ToLowerInvariant()}/{Dataset.ToLowerInvariant()}"; }
    /// <summary>
    /// Keys are event titles, and UkFigure looks the event up by e.Title.
    /// </summary>
    internal static readonly Dictionary<string, Series> Uk = new() { ["GDP m/m"] = new Series("ECYX", "MGDP", "grossdomesticproductgdp", 2), ["CPI y/y"] = new Series("D7G7", "MM23", "inflationandpriceindices", 1), ["CPI m/m"] = new Series("D7OE", "MM23", "inflationandpriceindices", 1), ["Core CPI y/y"] = new Series("DKO8", "MM23", "inflationandpriceindices", 1) };
    internal static MarketQuote UkFigure(string json, Econ e, Series series)
    {
        using var d = JsonDocument.Parse(json); var root = d.RootElement; var desc = root.GetProperty("description");
        // Record equality compares all four Series fields, so the caller's series must be exactly
        // the entry for this title.
        if (e.Currency != "GBP" || Uk.GetValueOrDefault(e.Title) != series || desc.GetProperty("cdid").GetString() != series.Id || desc.GetProperty("datasetId").GetString() != series.Dataset) throw new InvalidDataException("ONS series mismatch");
        // Only the UTC calendar dates are compared, so a response still carrying the previous
        // release date counts as pending.
        var release = e.At.UtcDateTime.Date; if (desc.GetProperty("releaseDate").GetDateTimeOffset().UtcDateTime.Date != release) throw new ReleasePendingException("ONS has not returned the requested publication");
        // For example, a release on 13 March with LagMonths 2 targets January. The label is
        // uppercased before it is compared with each row's date.
        var period = release.AddMonths(-series.LagMonths).ToString("yyyy MMM", CalendarData.En).ToUpperInvariant();
        // Exactly one row must match. Parsing allows only a sign and a decimal point, so thousands
        // separators or exponents fail.
        var months = root.GetProperty("months").EnumerateArray().Where(row => row.GetProperty("date").GetString() == period).ToList(); if (months.Count != 1 || !decimal.TryParse(months[0].GetProperty("value").GetString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CalendarData.En, out var value)) throw new InvalidDataException("ONS reference month unavailable");
        // "0.0##" keeps one to three decimals: 0.2 becomes "0.2%".
        return new(e.At, e.Currency, e.Title, value.ToString("0.0##", CalendarData.En) + "%", "", "", Ons, series.Url, null);
    }
    internal static bool IsClaims(Econ e) => e.Currency == "USD" && e.Title == "Unemployment Claims"; internal static bool IsCanada(Econ e) => e.Currency == "CAD" && e.Title == "Overnight Rate";
    /// <summary>
    /// The date comes from the event time converted to the CalendarData.NY zone. Quoted parts are
    /// literal.
    /// </summary>
    internal static string CanadianUrl(Econ e) => TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).ToString("'https://www.bankofcanada.ca/'yyyy/MM'/fad-press-release-'yyyy-MM-dd'/'", CalendarData.En);
    internal static MarketQuote CanadianDecision(string html, Econ e)
    {
        var expected = CanadianUrl(e);
        // The canonical link must equal the expected URL, so a different press release served at
        // that address is rejected.
        if (!IsCanada(e) || !Regex.IsMatch(html, "<link\\b[^>]*rel=[\"']canonical[\"'][^>]*href=[\"']" + Regex.Escape(expected) + "[\"']", RegexOptions.IgnoreCase)) throw new InvalidDataException("Different Bank of Canada publication");
        // Tags become spaces and the text is decoded and collapsed. The pattern then allows up to
        // 80 non-punctuation characters between "today" and the target wording. For example,
        // "lowered its target for the overnight rate by 25 basis points to 4.5%" captures 4.5,
        // which is output as "4.50%".
        var text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")); text = Regex.Replace(text, "\\s+", " "); var m = Regex.Match(text, "\\bThe Bank of Canada today [^.!?]{0,80}?target for the overnight rate (?:by [\\d.]+ basis points? )?(?:at|to) (\\d+(?:\\.\\d+)?)\\s*%", RegexOptions.IgnoreCase);
        if (!m.Success) throw new InvalidDataException("Missing announced overnight target");
        return new(e.At, e.Currency, e.Title, decimal.Parse(m.Groups[1].Value, CalendarData.En).ToString("0.00", CalendarData.En) + "%", "", "", Canada, expected, null);
    }
    internal static string PayrollUrl(Econ e) => "https://www.dol.gov/newsroom/economicdata/empsit_" + TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).ToString("MMddyyyy", CalendarData.En) + ".pdf";
    internal static MarketQuote UsFigure(string page, Econ e)
    {
        // Unicode minus signs become ASCII so signs parse, and collapsing whitespace lets the
        // patterns rely on single spaces.
        var eastern = TimeZoneInfo.ConvertTime(e.At, CalendarData.NY); page = Regex.Replace(page.Replace('−', '-'), "\\s+", " ");
        // The long-form release date must appear in the page, or the report is treated as not yet
        // published.
        if (!page.Contains(eastern.ToString("dddd, MMMM d, yyyy", CalendarData.En), StringComparison.OrdinalIgnoreCase)) throw new ReleasePendingException("US report has a different release date");
        // A claims figure of "224,000" becomes 224, which is output as "224K".
        if (IsClaims(e)) { var m = Regex.Match(page, "UNEMPLOYMENT INSURANCE WEEKLY CLAIMS\\s+SEASONALLY ADJUSTED DATA\\s+In the week ending [A-Za-z]+ \\d{1,2}, the advance figure for seasonally adjusted initial claims was ([\\d,]+)\\b", RegexOptions.IgnoreCase); if (!m.Success) throw new InvalidDataException("Initial claims missing"); var v = decimal.Parse(m.Groups[1].Value, NumberStyles.AllowThousands, CalendarData.En) / 1000; return new(e.At, e.Currency, e.Title, v.ToString("0.###", CalendarData.En) + "K", "", "", Claims, ClaimsUrl, null); }
        var report = PayrollReader.Parse(page, PayrollUrl(e), Payroll);
        // Payrolls must describe the month before the release month.
        if (!e.Nfp || report.Month.ToString("yyyy-MM", CalendarData.En) != eastern.AddMonths(-1).ToString("yyyy-MM", CalendarData.En)) throw new InvalidDataException("Different payroll reference period");
        // Only the text before the unemployment-rate clause is kept, so its numbers are never read
        // as the payroll change.
        var payrollSentence = Regex.Split(report.Lead, ",?\\s+(?:and|while) (?:the )?unemployment rate", RegexOptions.IgnoreCase)[0];
        var parenthetical = Regex.Match(payrollSentence, "\\(([+-]\\d[\\d,]*)\\)");
        // Numbers followed by decimals or by million or thousand are rejected.
        var direct = Regex.Match(payrollSentence, "payroll employment\\s+(increased|rose|grew|declined|fell|decreased|edged up|edged down)\\s+(?:by\\s+)?(\\d{1,3}(?:,\\d{3})+|\\d+)\\b(?![.,]\\d|\\s*(?:million|thousand))", RegexOptions.IgnoreCase);
        if (!parenthetical.Success && !direct.Success) throw new InvalidDataException("Unrecognized payroll change");
        // A parenthesised value carries its own sign, while the direct form is unsigned.
        long actual = long.Parse(parenthetical.Success ? parenthetical.Groups[1].Value : direct.Groups[2].Value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CalendarData.En);
        // "declined by 33,000" gives -33000, and "down" also covers "edged down".
        if (!parenthetical.Success && Regex.IsMatch(direct.Groups[1].Value, "declined|fell|decreased|down", RegexOptions.IgnoreCase)) actual = -actual;
        return new(e.At, e.Currency, e.Title, CalendarData.Number(actual), "", "", Payroll, PayrollUrl(e), null);
    }
}
