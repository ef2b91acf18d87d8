/*
 * Turns three outside payloads into MarketQuote rows for calendar events that have already
 * happened. The sources are a JSON actuals snapshot keyed by event time, currency and simplified
 * title, a JSON list of note and bond auction results, and one HTML labour-market press release. A
 * quote is made only when exactly one event matches a source record and the source value passes
 * format checks. Otherwise the record is skipped, or the whole call throws InvalidDataException.
 * ItalyUrl and Italy work out the same reference quarter from the event's New York time.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
namespace LichTin;

internal static class ReleaseSources
{
    internal const string AtlasUrl = "https://pipatlas.com/api/actuals", AtlasName = "Forex Factory · qua PipAtlas",
                          TreasuryUrl = "https://www.treasurydirect.gov/TA_WS/securities/auctioned?format=json",
                          TreasuryName = "U.S. Treasury", ItalyName = "Istat";
    /// <summary>
    /// Gives the trimmed string, or "" when the key is missing or not a string. An empty value
    /// never matches the numeric patterns, so missing fields are simply skipped.
    /// </summary>
    static string Text(JsonElement row, string key) => row.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
    /// <summary>
    /// Matches an optional sign with an integer, a decimal or a leading-dot decimal, such as
    /// "-0.5", "3" or ".25". Exponents and thousands separators are not accepted.
    /// </summary>
    const string Number = @"[+\-]?(?:\d+(?:\.\d+)?|\.\d+)";
    internal static List<MarketQuote> Atlas(
        string body, List<Econ> events, DateTimeOffset now)
    {
        // Builds the snapshot's property name. For an event at Unix 1700000000 in "usd" titled
        // "CPI m/m (Oct)", the title becomes "cpi mm oct" and the key is "1700000000|USD|cpi mm
        // oct".
        string EventKey(Econ e)
        {
            var title = Regex.Replace(e.Title.ToLowerInvariant(), @"[^a-z0-9\s]", "");
            return $"{e.At.ToUnixTimeSeconds()}|{e.Currency.ToUpperInvariant()}|" +
                   Regex.Replace(title, @"\s+", " ").Trim();
        }
        using var doc = JsonDocument.Parse(body);
        // The snapshot needs a parseable update time no more than 5 minutes ahead and no more than
        // 8 days old, and no true stale flag. If any check fails, the whole call throws instead of
        // returning partial data.
        if (!doc.RootElement.TryGetProperty("updated", out var raw) ||
            !raw.TryGetDateTimeOffset(out var updated) || updated > now.AddMinutes(5) ||
            updated < now.AddDays(-8) || doc.RootElement.TryGetProperty("stale", out var stale) &&
            stale.ValueKind == JsonValueKind.True)
            throw new InvalidDataException("PipAtlas snapshot date unavailable or stale");
        var rows = doc.RootElement.GetProperty("actualsV2");
        if (rows.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("No currency-qualified actuals");
        var result = new List<MarketQuote>();
        // Keeps only events that are already past both now and the snapshot time, and drops those
        // MarketFeed.Document accepts.
        var scheduled = events.Where(e => !MarketFeed.Document(e) && e.At <= now &&
            e.At <= updated).ToList();
        foreach (var group in scheduled.GroupBy(EventKey))
        {
            // Two events sharing one key cannot be told apart, so both are dropped.
            if (group.Count() != 1) continue;
            var e = group.First();
            // Changes the Unicode minus sign to an ASCII one so Number's sign can match it.
            var value = Text(rows, group.Key).Replace('−', '-');
            string singleFigure = @$"^{Number}[%KMBT]?$";
            bool auction = e.Title.Contains("Auction", StringComparison.OrdinalIgnoreCase);
            // Auction titles need two numbers joined by a pipe, such as "4.250|2.50". Other titles
            // need one number with an optional %, K, M, B or T suffix.
            if (!Regex.IsMatch(value, auction ? @$"^{Number}\|{Number}$" : singleFigure)) continue;
            // A percentage Previous or Forecast needs a percentage value, so "0.3" is rejected
            // when Forecast is "0.2%".
            if (!auction && ((e.Previous.EndsWith('%') || e.Forecast.EndsWith('%')) &&
                !value.EndsWith('%'))) continue;
            var et = TimeZoneInfo.ConvertTime(e.At, CalendarData.NY);
            // Builds the day parameter from the New York date as month abbreviation, unpadded day,
            // a dot and the year, all lowercased.
            var day = et.ToString("MMMd.yyyy", CalendarData.En).ToLowerInvariant();
            result.Add(new MarketQuote(e.At, e.Currency, e.Title, value, "", "", AtlasName,
                "https://www.forexfactory.com/calendar?day=" + day, updated));
        }
        return result;
    }
    /// <summary>
    /// Matches titles such as "10-y Note Auction" or "30-y Bond Auction".
    /// </summary>
    internal static bool IsTreasuryAuction(Econ e) => e.Currency == "USD" &&
        Regex.IsMatch(e.Title, @"^\d{1,2}-y (?:Bond|Note) Auction$");
    internal static List<MarketQuote> Treasury(
        string body, List<Econ> events, DateTimeOffset now)
    {
        using var doc = JsonDocument.Parse(body);
        var rows = new List<MarketQuote>();
        foreach (var a in doc.RootElement.EnumerateArray())
        {
            var type = Text(a, "securityType");
            // Keeps only fixed-rate, nominal notes and bonds.
            if ((type != "Note" && type != "Bond") || Text(a, "floatingRate") == "Yes" ||
                Text(a, "inflationIndexed") == "Yes" || Text(a, "inflationIndexedSecurity") == "Yes")
                continue;
            var term = Regex.Match(Text(a, "originalSecurityTerm"), @"^(\d+)-Year$");
            // Skips the record if the term is not whole years, or if yield, bid-to-cover, close
            // date or close time cannot be parsed. A bid-to-cover of zero or below is skipped too.
            if (!term.Success || !decimal.TryParse(Text(a, "highYield"), NumberStyles.Number,
                CalendarData.En, out var yield) || !decimal.TryParse(Text(a, "bidToCoverRatio"),
                NumberStyles.Number, CalendarData.En, out var bid) || bid <= 0 ||
                !DateTime.TryParseExact(Text(a, "competitiveAuctionCloseDate"),
                "yyyy-MM-dd'T'HH:mm:ss", CalendarData.En, DateTimeStyles.None, out var date) ||
                !TimeOnly.TryParseExact(Text(a, "competitiveAuctionCloseTime"), "hh:mm tt",
                CalendarData.En, DateTimeStyles.None, out var time)) continue;
            // The close date and time are read as Eastern time.
            var close = CalendarData.Eastern(date.Date + time.ToTimeSpan());
            var pdf = Text(a, "treasuryAuctionResultsPressReleaseFileName");
            // Skips auctions that have not closed yet. Also skips those whose results file is not
            // "R_" + close date as yyyyMMdd + "_digits.pdf".
            if (close > now || !Regex.IsMatch(pdf, "^R_" + date.ToString("yyyyMMdd", CalendarData.En) + @"_\d+\.pdf$"))
                continue;
            // The event must have the same term, already be past, and fall from 0 to 15 minutes
            // after the close. A 13:00 close matches events from 13:00 to 13:15.
            var matches = events.Where(e => IsTreasuryAuction(e) &&
                e.Title.StartsWith(term.Groups[1].Value + "-y ", StringComparison.Ordinal) &&
                e.At <= now && e.At >= close && e.At <= close.AddMinutes(15)).ToList();
            if (matches.Count != 1) continue;
            var e = matches[0];
            rows.Add(new MarketQuote(e.At, e.Currency, e.Title,
                yield.ToString("0.000", CalendarData.En) + "|" + bid.ToString("0.00", CalendarData.En),
                "", "", TreasuryName,
                $"https://www.treasurydirect.gov/instit/annceresult/press/preanre/{date.Year}/{pdf}"));
        }
        // When two auction records land on the same event time and title, both are discarded.
        return rows.GroupBy(q => (q.At, q.Title)).Where(g => g.Count() == 1).Select(g => g.Single()).ToList();
    }
    internal static bool IsItalyJobs(Econ e) => e.Currency == "EUR" &&
        e.Title == "Italian Quarterly Unemployment Rate";
    static (int Year, int Quarter) ItalyPeriod(Econ e)
    {
        // The reported quarter is the one three months before the New York release time. A June
        // release gives Q1 of the same year, and a January release gives Q4 of the year before.
        var q = TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).AddMonths(-3);
        return (q.Year, (q.Month - 1) / 3 + 1);
    }
    internal static string ItalyUrl(Econ e)
    {
        var (y, q) = ItalyPeriod(e);
        return $"https://www.istat.it/en/press-release/labour-market-q{q}-{y}/";
    }
    internal static MarketQuote Italy(string html, Econ e)
    {
        var (year, quarter) = ItalyPeriod(e);
        var date = TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).ToString("yyyy-MM-dd", CalendarData.En);
        // The page's datePublished must equal the event's New York date, and its h1 must name the
        // same quarter and year.
        if (!IsItalyJobs(e) ||
            !Regex.IsMatch(html,
                @"<meta\s+property=""datePublished""\s+content=""" + date + @"""") ||
            !Regex.IsMatch(html,
                @"<h1\b[^>]*>\s*Labour market\s*[-–—]\s*Q" + quarter + " " + year + @"\s*</h1>",
                RegexOptions.IgnoreCase))
            throw new InvalidDataException("Istat publication date or quarter mismatch");
        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        foreach (Match p in Regex.Matches(html,
            @"<p\b[^>]*>(.*?)</p>", options))
        {
            // Replaces tags with spaces, decodes entities and collapses whitespace.
            var text = Regex.Replace(WebUtility.HtmlDecode(
                Regex.Replace(p.Groups[1].Value, @"<[^>]+>", " ")), @"\s+", " ");
            // The paragraph must say it is seasonally adjusted and must not say it is not or non
            // seasonally adjusted.
            if (!Regex.IsMatch(text,
                    @"\b(?:seasonally adjusted|adjusted for seasonal effects)\b",
                    RegexOptions.IgnoreCase) ||
                Regex.IsMatch(text,
                    @"\b(?:not|non)[ -]seasonally adjusted\b", RegexOptions.IgnoreCase)) continue;
            // Keeps only the text before the first mention of provisional data, so monthly figures
            // given later in the paragraph are not taken.
            var provisional = Regex.Split(text,
                @"\b(?:according to (?:the )?provisional|in the provisional|provisional (?:monthly )?data)\b",
                RegexOptions.IgnoreCase)[0];
            var values = Regex.Matches(provisional,
                @"\bthe unemployment rate (?:increases to|rises to|reaches|decreases to|falls to|drops to|remains (?:stable )?at|stands at)\s+(\d{1,2}(?:\.\d+)?)%",
                RegexOptions.IgnoreCase);
            // The first paragraph with exactly one rate phrase wins. Zero or several matches move
            // on to the next paragraph.
            if (values.Count == 1)
                return new MarketQuote(e.At, e.Currency, e.Title, values[0].Groups[1].Value + "%",
                    "", "", ItalyName, ItalyUrl(e));
        }
        throw new InvalidDataException("Seasonally adjusted quarterly unemployment figure unavailable");
    }
}
