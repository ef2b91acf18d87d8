/*
 * Collects release figures for scheduled economic events from public sources and turns them into
 * MarketQuote records tied to calendar events. The sources include Federal Reserve statements, the
 * Myfxbook RSS feed, the EIA crude table, a CPI PDF, Nasdaq JSON and the FastReleases and
 * ReleaseSources helpers. Update throttles one job per source key and runs the jobs concurrently.
 * Each job fetches and parses off to the side and returns an Action; the awaiting loop runs these
 * one at a time, merging into shared dictionaries. WithResult then picks, for each event, which
 * stored quote supplies the actual, forecast and previous values.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace LichTin;

/// <summary>
/// The http client fetches text pages and feeds, and downloadReport fetches binary reports such as
/// PDFs. The instance keeps _failed between Update calls, so retry backoff only carries over
/// between calls made on the same MarketFeed.
/// </summary>
internal sealed class MarketFeed(HttpClient http, Func<string, CancellationToken, Task<byte[]>> downloadReport)
{
    /// <summary>
    /// Singleline lets the lazy (.*?) cell patterns span line breaks inside HTML tables, and
    /// IgnoreCase lets report wording match whatever its capitalisation.
    /// </summary>
    static readonly RegexOptions Rx = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
    internal const string Fomc = "https://www.federalreserve.gov/monetarypolicy/fomccalendars.htm";
    /// <summary>
    /// The Update "Fed" job reads this feed, and StatementLinks picks FOMC statement items out of
    /// it.
    /// </summary>
    internal const string Monetary = "https://www.federalreserve.gov/feeds/press_monetary.xml";
    /// <summary>
    /// The Update "Myfxbook" job fetches this feed, and FromRss parses it.
    /// </summary>
    internal const string Rss = "https://www.myfxbook.com/rss/forex-economic-calendar-events";
    /// <summary>
    /// Oil parses this EIA weekly table, and the same address becomes the Url of every EIA quote.
    /// </summary>
    internal const string Energy = "https://www.eia.gov/dnav/pet/hist/LeafHandler.ashx?n=PET&s=WCESTUS1&f=W";
    /// <summary>
    /// Nasdaq quotes carry this page as their Url; the data itself comes from the api.nasdaq.com
    /// endpoint built in Update.
    /// </summary>
    internal const string Nasdaq = "https://www.nasdaq.com/market-activity/economic-calendar";
    /// <summary>
    /// WithResult falls back to this link when no quote's actual is copied.
    /// </summary>
    const string Factory = "https://www.forexfactory.com/calendar";
    /// <summary>
    /// Region names become currencies with a case-insensitive lookup. Several euro members share
    /// EUR, so RegionTitle has to tell their titles apart. FromRss also matches these keys as title
    /// prefixes, and FromNasdaq matches them against the country field.
    /// </summary>
    static readonly Dictionary<string, string> Countries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["United States"] = "USD", ["United Kingdom"] = "GBP", ["Euro Area"] = "EUR", ["European Union"] = "EUR",
        ["Germany"] = "EUR", ["France"] = "EUR", ["Italy"] = "EUR", ["Spain"] = "EUR", ["Euro Zone"] = "EUR",
        ["Japan"] = "JPY", ["Canada"] = "CAD", ["New Zealand"] = "NZD", ["Australia"] = "AUD",
        ["China"] = "CNY", ["Switzerland"] = "CHF"
    };
    /// <summary>
    /// Translates a Nasdaq (country, event name) pair into the calendar's title. FromNasdaq drops
    /// any row without an entry here, and the tuple key is compared with the default case-sensitive
    /// comparer.
    /// </summary>
    static readonly Dictionary<(string, string), string> NasdaqTitles = new()
    {
        [("United States", "Fed Interest Rate Decision")] = "Federal Funds Rate",
        [("United States", "Initial Jobless Claims")] = "Unemployment Claims",
        [("United States", "Nonfarm Payrolls")] = "Non-Farm Employment Change",
        [("United States", "NFIB Small Business Optimism")] = "NFIB Small Business Index",
        [("United States", "ADP Employment Change Weekly")] = "ADP Weekly Employment Change",
        [("United States", "Consumer Credit")] = "Consumer Credit m/m",
        [("United States", "Wholesale Inventories")] = "Final Wholesale Inventories m/m",
        [("United States", "Unit Labor Costs")] = "Revised Unit Labor Costs q/q",
        [("United States", "Nonfarm Productivity")] = "Revised Nonfarm Productivity q/q",
        [("New Zealand", "Visitor Arrivals")] = "Visitor Arrivals m/m",
        [("New Zealand", "Business NZ PMI")] = "BusinessNZ Manufacturing Index",
        [("New Zealand", "RBNZ Interest Rate Decision")] = "Official Cash Rate",
        [("Canada", "BoC Interest Rate Decision")] = "Overnight Rate",
        [("Australia", "RBA Interest Rate Decision")] = "Cash Rate",
        [("Switzerland", "SNB Interest Rate Decision")] = "SNB Policy Rate",
        [("France", "French Trade Balance")] = "French Trade Balance",
        [("Germany", "German Factory Orders")] = "German Factory Orders m/m",
        [("United Kingdom", "RICS House Price Balance")] = "RICS House Price Balance",
        [("Euro Zone", "Sentix Investor Confidence")] = "Sentix Investor Confidence",
        [("Australia", "NAB Business Confidence")] = "NAB Business Confidence",
        [("United States", "Trade Balance")] = "Trade Balance",
        [("Canada", "Trade Balance")] = "Trade Balance",
        [("Germany", "German Trade Balance")] = "German Trade Balance",
        [("United States", "Natural Gas Storage")] = "Natural Gas Storage",
        [("United States", "Crude Oil Inventories")] = "Crude Oil Inventories",
        [("United States", "Federal Budget Balance")] = "Federal Budget Balance"
    };
    /// <summary>
    /// Maps a job key to the time of its last failure. Start uses it to delay retries, the loop in
    /// Update removes an entry on success, and Snapshot lists recent failures from it.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _failed = [];

    /// <summary>
    /// Tags are replaced with spaces before entity decoding, so a decoded &amp;lt; is never
    /// stripped as a tag. The whitespace collapse also catches the no-break space from &amp;nbsp;,
    /// so "&lt;b&gt;1.2&lt;/b&gt;&amp;nbsp;%" becomes "1.2 %".
    /// </summary>
    static string Plain(string value) => Regex.Replace(WebUtility.HtmlDecode(
        Regex.Replace(value, @"<[^>]*>", " ")), @"\s+", " ").Trim();
    /// <summary>
    /// Accepts only a full https statement address: a monetary path with eight digits followed by
    /// "a.htm". \A and \z anchor the match to the whole string, and null returns false.
    /// </summary>
    internal static bool IsStatement(string url) =>
        url is not null && Regex.IsMatch(url,
            @"\Ahttps://www\.federalreserve\.gov/newsevents/pressreleases/monetary\d{8}a\.htm\z");
    /// <summary>
    /// Requires an absolute https URI whose host is exactly one of the listed names.
    /// </summary>
    internal static bool KnownLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && u.Scheme == "https" && u.Host is
            "www.federalreserve.gov" or "www.treasurydirect.gov" or "www.eia.gov" or "www.dol.gov" or
            "www.nasdaq.com" or "www.ons.gov.uk" or "www.myfxbook.com" or "www.istat.it" or
            "www.forexfactory.com" or "www.bankofcanada.ca";
    /// <summary>
    /// Holidays, speeches, meetings, minutes, testimony and similar events carry no figure.
    /// FromRss, FromNasdaq and the awaiting checks in Update leave them out of matching.
    /// </summary>
    internal static bool Document(Econ e) => e.Holiday || Regex.IsMatch(e.Title,
        @"\b(speaks?|speech|press conference|statements?|minutes|economic projections|meetings?|hearings?|testifies|testimony|monetary policy assessment|statistical bulletin|economic and fiscal outlook)\b",
        Rx);
    /// <summary>
    /// Ranks candidates: official publishers 0, Myfxbook 1, unlisted sources 2 and the
    /// PipAtlas-relayed Forex Factory label 3. OrderBy is stable, so equal ranks keep their input
    /// order.
    /// </summary>
    internal static Item WithResult(Econ e, IEnumerable<MarketQuote> candidates) {
        List<MarketQuote> found = candidates.OrderBy(q => IsOfficial(q.Source) ? 0 : q.Source switch {
            "Myfxbook" => 1, "Forex Factory · qua PipAtlas" => 3, _ => 2
        }).ToList();
        // Each field takes the best-ranked quote that has that field filled, so the actual,
        // forecast and previous can come from different sources.
        MarketQuote? verified = found.FirstOrDefault(q => q.Actual.Length > 0);
        MarketQuote? forecast = found.FirstOrDefault(q => q.Forecast.Length > 0);
        MarketQuote? previous = found.FirstOrDefault(q => q.Previous.Length > 0);
        // A forecast or previous value already on the event wins over any quote. The provenance
        // arguments below then say "Forex Factory" for those fields.
        string forecastValue = e.Forecast.Length > 0 ? e.Forecast
            : forecast?.Forecast ?? "";
        string previousValue = e.Previous.Length > 0 ? e.Previous
            : previous?.Previous ?? "";
        bool official = IsOfficial(verified?.Source);
        // The quote's actual replaces the event's only when it is official or the event has none.
        // For example, with an event actual of 0.3%, a Myfxbook 0.4% is ignored, but a BLS 0.4%
        // replaces it.
        bool copy = verified is not null && (official || e.Actual.Length == 0);
        Econ result = e with { Actual = copy ? verified!.Actual : e.Actual,
            Forecast = forecastValue, Previous = previousValue };
        string source = copy ? verified!.Source : "Forex Factory";
        string url = copy ? verified!.Url : Factory;
        // The last argument carries the publisher's update time only when the actual was copied
        // from that quote.
        return new Item(result, source, url, "",
            e.Forecast.Length > 0 ? "Forex Factory" : forecast?.Source ?? "",
            e.Previous.Length > 0 ? "Forex Factory" : previous?.Source ?? "",
            copy ? verified!.SourceUpdated : null);
    }
    /// <summary>
    /// Exact string match against the publisher labels set by the parsers; null returns false.
    /// </summary>
    internal static bool IsOfficial(string? source) => source is "Federal Reserve" or "EIA" or "BLS" or "ONS" or
        "U.S. Treasury" or "BLS · báo cáo" or "Istat" or "Bank of Canada" or "U.S. Department of Labor";
    /// <summary>
    /// Normalises titles for comparison: it lowercases, spells m/m, y/y and q/q as mom, yoy and
    /// qoq, then drops every non-alphanumeric character. "Core CPI m/m" becomes "corecpimom", which
    /// is why RssTitle renames "Core Inflation Rate MoM" before comparing.
    /// </summary>
    static string Key(string s) => Regex.Replace(s.ToLowerInvariant().Replace("m/m", "mom")
        .Replace("y/y", "yoy").Replace("q/q", "qoq"), "[^a-z0-9]", "");
    /// <summary>
    /// Returns the cleaned figure, or "" when the text is not a plain number with an optional sign,
    /// thousands commas, decimals and one unit suffix. The Unicode minus becomes ASCII and spaces
    /// are dropped, so "−1,234.5 K" gives "-1,234.5K" and "n/a" gives "".
    /// </summary>
    static string Numeric(string text) {
        string value = Plain(text).Replace("−", "-");
        return Regex.IsMatch(value, @"^[+\-]?(?:\d+(?:,\d{3})*)(?:\.\d+)?\s*(?:[%KMBT])?$", Rx)
            ? value.Replace(" ", "") : "";
    }
    /// <summary>
    /// Euro members share EUR, so the national adjective keeps their titles distinct; the country
    /// name itself is not part of the title.
    /// </summary>
    static string RegionTitle(string region, string name) => region switch {
        "Germany" => "German " + name,
        "France" => "French " + name,
        "Italy" => "Italian " + name,
        "Spain" => "Spanish " + name,
        _ => name
    };
    /// <summary>
    /// Renames Myfxbook event names to the calendar's wording and then adds the national prefix.
    /// "Germany Balance of Trade" goes to "Trade Balance" and then to "German Trade Balance".
    /// </summary>
    static string RssTitle(string region, string name) {
        string title = name switch {
            "Inflation Rate MoM" => "CPI m/m",
            "Inflation Rate YoY" => "CPI y/y",
            "Core Inflation Rate MoM" => "Core CPI m/m",
            "Core Inflation Rate YoY" => "Core CPI y/y",
            "Non Farm Payrolls" => "Non-Farm Employment Change",
            "Initial Jobless Claims" => "Unemployment Claims",
            "EIA Crude Oil Stocks Change" => "Crude Oil Inventories",
            "EIA Natural Gas Stocks Change" => "Natural Gas Storage",
            "Balance of Trade" => "Trade Balance",
            "Interest Rate Decision" when region == "Canada" => "Overnight Rate",
            "Fed Interest Rate Decision" => "Federal Funds Rate",
            "Tourist Arrivals MoM" when region == "New Zealand" => "Visitor Arrivals m/m",
            _ => name
        };
        return RegionTitle(region, title);
    }
    /// <summary>
    /// Throws on an item-less feed, so the job is recorded as a failure and not as a successful
    /// empty check.
    /// </summary>
    internal static List<MarketQuote> FromRss(string xml, List<Econ> events, DateTimeOffset now) {
        List<XElement> items = XDocument.Parse(xml).Descendants("item").ToList();
        if (items.Count == 0) throw new InvalidDataException("Empty market calendar");
        List<MarketQuote> quotes = [];
        foreach (XElement item in items) {
            string title = (string?)item.Element("title") ?? "";
            // The region is a Countries key followed by a space at the start of the title. The
            // remaining text after that space is the event name.
            string? region = Countries.Keys.FirstOrDefault(c => title.StartsWith(c + " ",
                StringComparison.OrdinalIgnoreCase));
            string link = (string?)item.Element("link") ?? "";
            // Skips items with no known region, with a link outside the Myfxbook calendar path, or
            // with an unparsable pubDate. A pubDate with no offset is read as UTC.
            if (region is null || !link.StartsWith("https://www.myfxbook.com/forex-economic-calendar/",
                StringComparison.Ordinal) || !DateTimeOffset.TryParse((string?)item.Element("pubDate"),
                CalendarData.En, DateTimeStyles.AssumeUniversal, out DateTimeOffset at)) continue;
            string name = RssTitle(region, title[(region.Length + 1)..]);
            // The event must share the currency and exact instant and have an equal Key. The
            // event's " Final CPI" is also tried as " CPI", so "German Final CPI m/m" matches
            // "German CPI m/m".
            List<Econ> matching = [.. events.Where(e => e.Currency == Countries[region] && e.At == at &&
                !Document(e) && (Key(e.Title) == Key(name) || Key(e.Title.Replace(" Final CPI", " CPI")) == Key(name)))];
            // Zero or several candidate events make the item ambiguous, so nothing is attributed.
            if (matching.Count != 1) continue;
            string html = (string?)item.Element("description") ?? "";
            List<string> headers = [.. Regex.Matches(html, @"<th\b[^>]*>(.*?)</th>", Rx).Select(m => Plain(m.Groups[1].Value))];
            List<string> cells = [.. Regex.Matches(html, @"<td\b[^>]*>(.*?)</td>", Rx).Select(m => Numeric(m.Groups[1].Value))];
            // Headers and cells are paired by position, so any count mismatch or a missing Actual
            // column discards the item.
            if (headers.Count != cells.Count || !headers.Contains("Actual")) continue;
            // Returns the cell under a named header. Cells already went through Numeric, so
            // non-numeric text comes back as "".
            string value(string field) => headers.IndexOf(field) is var i && i >= 0 ? cells[i] : "";
            Econ e = matching[0];
            // The actual is withheld until the item's time has passed. The Consensus column fills
            // the forecast.
            quotes.Add(new(e.At, e.Currency, e.Title, at <= now ? value("Actual") : "",
                value("Consensus"), value("Previous"), "Myfxbook", link));
        }
        return quotes;
    }
    /// <summary>
    /// Keeps items titled exactly as an FOMC statement whose pubDate parses and whose link passes
    /// IsStatement, sorted newest first. An unparsable date becomes default and is filtered out.
    /// </summary>
    internal static List<(DateTimeOffset At, string Url)> StatementLinks(string xml) {
        List<(DateTimeOffset At, string Url)> links =
            [.. XDocument.Parse(xml).Descendants("item").Where(i =>
                ((string?)i.Element("title"))?.Trim() == "Federal Reserve issues FOMC statement")
                .Select(i => (At: DateTimeOffset.TryParse((string?)i.Element("pubDate"), CalendarData.En,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset at) ? at : default,
                    Url: ((string?)i.Element("link"))?.Trim() ?? ""))
                .Where(r => r.At != default && IsStatement(r.Url)).OrderByDescending(r => r.At)];
        // A feed with no usable statement counts as a failure for the "Fed" job.
        if (links.Count == 0) throw new InvalidDataException("Missing Fed statement index");
        return links;
    }
    /// <summary>
    /// Hyphen-like dashes are normalised first so the pattern only needs '-' or a space in mixed
    /// fractions such as "5-1/4".
    /// </summary>
    internal static FedDecision Decision(string html, DateTimeOffset at, string url) {
        string text = Plain(html).Replace('‑', '-').Replace('–', '-');
        // The lazy [^.]{0,110}? keeps the match inside the decision sentence. The optional "by N
        // percentage points" skips the size of the move, and groups 1 and 2 capture the lower and
        // upper bounds as integers, decimals, bare fractions or mixed fractions.
        const string rangePattern = @"the Committee (?:decided|voted) to [^.]{0,110}?" +
            @"target range for the federal funds rate\s+(?:by\s+\d+(?:(?:-| )\d+/\d+|/\d+|\.\d+)?" +
            @"\s+percentage points?\s+)?(?:at|to|of)\s+(\d+(?:(?:-| )\d+/\d+|/\d+|\.\d+)?)" +
            @"\s+to\s+(\d+(?:(?:-| )\d+/\d+|/\d+|\.\d+)?)\s+percent";
        Match match = Regex.Match(text, rangePattern, Rx);
        if (!match.Success) throw new InvalidDataException("Missing announced target range");
        // "5-1/4" splits into "5" and "1/4", giving 5 + 1/4 = 5.25. "1/4" alone gives 0 + 0.25. A
        // value without '/' such as "4.5" is parsed directly.
        static decimal Rate(string value) {
            string[] parts = value.Replace('-', ' ').Split(' ');
            string[] fraction = parts[^1].Split('/');
            if (fraction.Length == 1) return decimal.Parse(value, CalendarData.En);
            return (parts.Length == 2 ? decimal.Parse(parts[0], CalendarData.En) : 0) +
                decimal.Parse(fraction[0], CalendarData.En) / decimal.Parse(fraction[1], CalendarData.En);
        }
        decimal lower = Rate(match.Groups[1].Value), upper = Rate(match.Groups[2].Value);
        // Rejects an inverted range or an upper bound above 30.
        if (upper < lower || upper > 30) throw new InvalidDataException("Unexpected target range");
        // Decisions are keyed by the New York calendar date of the statement's pubDate.
        DateOnly day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, CalendarData.NY).Date);
        // Bounds 5.25 and 5.5 produce an Upper of "5.50%" and a range of "5.25–5.50%".
        return new(day, upper.ToString("0.00", CalendarData.En) + "%",
            lower.ToString("0.00", CalendarData.En) + "–" + upper.ToString("0.00", CalendarData.En) + "%", url);
    }
    /// <summary>
    /// Reads the EIA release date, then rows that start with a year-month label followed by
    /// alternating week-ending "MM/dd" and value cells.
    /// </summary>
    internal static List<MarketQuote> Oil(string html, List<Econ> events, DateTimeOffset now) {
        Match release = Regex.Match(html, @">\s*Release Date:\s*(\d+/\d+/\d{4})", Rx);
        if (!DateTime.TryParseExact(release.Groups[1].Value, "M/d/yyyy", CalendarData.En,
            DateTimeStyles.None, out DateTime releaseDate)) throw new InvalidDataException("Missing EIA release date");
        SortedDictionary<DateTime, decimal> points = [];
        foreach (Match matchRow in Regex.Matches(html, @"<tr\b[^>]*>(.*?)</tr>", Rx)) {
            List<string> cells = [.. Regex.Matches(matchRow.Groups[1].Value, @"<td\b[^>]*>(.*?)</td>", Rx)
                .Select(m => Plain(m.Groups[1].Value))];
            if (cells.Count < 3 || !DateTime.TryParseExact(cells[0], "yyyy-MMM", CalendarData.En,
                DateTimeStyles.None, out DateTime monthStart)) continue;
            // Pairs run over cells 1/2, 3/4 and so on. A week-ending date outside the row's month
            // is dropped, and later rows overwrite equal dates.
            for (int i = 1; i + 1 < cells.Count; i += 2) {
                if (DateTime.TryParseExact($"{monthStart.Year}-{cells[i]}", "yyyy-MM/dd",
                    CalendarData.En, DateTimeStyles.None, out DateTime date) && date.Month == monthStart.Month &&
                    decimal.TryParse(cells[i + 1], NumberStyles.Number, CalendarData.En, out decimal value))
                    points[date] = value;
            }
        }
        // SortedDictionary makes Last() the most recent week. At least three weeks are needed to
        // yield a change and a previous change.
        if (points.Count < 3) throw new InvalidDataException("Missing EIA inventory history");
        KeyValuePair<DateTime, decimal> latest = points.Last();
        int gap = (releaseDate - latest.Key).Days;
        // The latest week must end 1 to 9 days before the release, and the week exactly 7 days
        // earlier must exist. A week ending five days before release passes, while a stale table
        // fails the job.
        if (gap is < 1 or > 9 || !points.TryGetValue(latest.Key.AddDays(-7), out decimal prev))
            throw new InvalidDataException("EIA observations do not match the release");
        // Only USD "Crude Oil Inventories" events already past, whose New York date equals the
        // release date, get a quote. The actual is latest minus prior week. The previous is prior
        // minus the week before, when that week exists, and there is no forecast.
        return [.. events.Where(e => e.Currency == "USD" && e.Title == "Crude Oil Inventories" &&
            e.At <= now && TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).Date == releaseDate)
            .Select(e => new MarketQuote(e.At, e.Currency, e.Title,
                MillionBarrels(latest.Value - prev),
                "", points.TryGetValue(latest.Key.AddDays(-14), out decimal older) ? MillionBarrels(prev - older) : "",
                "EIA", Energy))];
    }
    /// <summary>
    /// The is-pattern with or binds tighter than &amp;&amp;, so the currency check covers all four
    /// titles.
    /// </summary>
    static bool IsUsCpi(Econ e) => e.Currency == "USD" && e.Title is "CPI m/m" or "CPI y/y" or
        "Core CPI m/m" or "Core CPI y/y";
    /// <summary>
    /// Whitespace is collapsed first so phrases split across PDF text lines still match.
    /// </summary>
    internal static List<MarketQuote> Cpi(string firstPage, DateTimeOffset at, List<Econ> events, string url) {
        DateTimeOffset date = TimeZoneInfo.ConvertTime(at, CalendarData.NY);
        string text = Regex.Replace(firstPage, @"\s+", " ");
        // The "(ET) weekday, month day, year" release line must equal the event's New York date,
        // and the "CONSUMER PRICE INDEX – month year" heading supplies the reference month.
        Match m = Regex.Match(text, @"\(ET\)\s+\w+,\s+([A-Z]+\s+\d{1,2},\s+\d{4})", Rx);
        Match tableMonth = Regex.Match(
            text, @"CONSUMER PRICE INDEX\s*[-–—]\s*([A-Z]+\s+\d{4})", Rx);
        if (!DateTime.TryParseExact(m.Groups[1].Value, "MMMM d, yyyy", CalendarData.En,
                DateTimeStyles.None, out DateTime reportDate) || reportDate.Date != date.Date ||
            !DateTime.TryParseExact(tableMonth.Groups[1].Value, "MMMM yyyy", CalendarData.En,
                DateTimeStyles.None, out DateTime referenceMonth)) throw new InvalidDataException("CPI report date does not match the event");
        string monthName = referenceMonth.ToString("MMMM", CalendarData.En);
        // Only text after the heading is searched. The month-over-month patterns must name the
        // reference month, so a sentence about another month does not match.
        string body = text[(tableMonth.Index + tableMonth.Length)..];
        // Group 1 is the verb, group 2 the number and group 3 "unchanged". "rose 0.3 percent"
        // gives 0.3%, "declined 0.1 percent" gives -0.1% and "was unchanged" gives 0.0%.
        Dictionary<string, string> patterns = new() {
            ["CPI m/m"] = @"\(CPI-U\)\s+(?:(rose|increased|advanced|fell|decreased|declined|dropped)\s+" +
                @"(\d+(?:\.\d+)?)\s+percent|(?:was|remained)\s+(unchanged))\s+on a seasonally adjusted " +
                @"basis in " + monthName,
            ["CPI y/y"] = @"Over the (?:last|past) 12 months, the all items index\s+" +
                @"(?:(rose|increased|advanced|fell|decreased|declined|dropped)\s+" +
                @"(\d+(?:\.\d+)?)\s+percent|(?:was|remained)\s+(unchanged))",
            ["Core CPI m/m"] = @"(?:The index for all items less food and energy|The all items less food " +
                @"and energy index)\s+(?:(rose|increased|advanced|fell|decreased|declined|dropped)\s+" +
                @"(\d+(?:\.\d+)?)\s+percent|(?:was|remained)\s+(unchanged))\s+in " + monthName,
            ["Core CPI y/y"] = @"(?:The index for all items less food and energy|The all items less food " +
                @"and energy index)\s+(?:(rose|increased|advanced|fell|decreased|declined|dropped)\s+" +
                @"(\d+(?:\.\d+)?)\s+percent|(?:was|remained)\s+(unchanged))\s+(?:over " +
                @"(?:the (?:last |past )?12 months|the year)|for the 12 months)"
        };
        List<MarketQuote> quotes = [];
        // Only US CPI events at exactly the report's instant are filled. A title whose sentence is
        // absent is skipped and the other titles still return.
        foreach (Econ e in events.Where(e => IsUsCpi(e) && e.At == at)) {
            Match value = Regex.Match(body, patterns[e.Title], Rx);
            if (!value.Success) continue;
            bool fell = Regex.IsMatch(value.Groups[1].Value, @"^(fell|decreased|declined|dropped)$", Rx);
            string figure = value.Groups[3].Success ? "0.0" : (fell ? "-" : "") + value.Groups[2].Value;
            quotes.Add(new(e.At, e.Currency, e.Title, figure + "%", "", "", "BLS", url));
        }
        // A report in which no sentence matches fails the job.
        if (quotes.Count == 0) throw new InvalidDataException("No unambiguous CPI figures in the release");
        return quotes;
    }
    /// <summary>
    /// Divides by 1,000 and keeps three decimals, so a delta of -2345 becomes "-2.345M".
    /// </summary>
    internal static string MillionBarrels(decimal delta) => (delta / 1_000).ToString("0.000", CalendarData.En) + "M";
    /// <summary>
    /// One filtered Nasdaq row, with the title already translated and the figures cleaned by
    /// Numeric.
    /// </summary>
    record NasdaqRow(TimeOnly Time, string Currency, string Title,
        string Actual, string Forecast, string Previous);
    /// <summary>
    /// A row survives only if its country is known, its gmt field parses as HH:mm and NasdaqTitles
    /// maps its event. Null rows mean no data and return an empty list rather than throwing.
    /// </summary>
    internal static List<MarketQuote> FromNasdaq(string json, DateOnly requested,
        List<Econ> events, DateTimeOffset now)
    {
        // Counts distinct (currency, title) pairs, so one event repeated does not count as two.
        bool Corroborated(List<MarketQuote> rows) =>
            rows.Select(q => (q.Currency, q.Title)).Distinct().Count() >= 2;
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement rows = doc.RootElement.GetProperty("data").GetProperty("rows");
        if (rows.ValueKind == JsonValueKind.Null) return [];
        List<NasdaqRow> snapshot = [];
        foreach (JsonElement r in rows.EnumerateArray()) {
            string S(string k) => r.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!.Trim() : "";
            string country = S("country"), eventName = Plain(S("eventName"));
            if (Countries.TryGetValue(country, out string? currency) &&
                TimeOnly.TryParseExact(S("gmt"), "HH:mm", CalendarData.En,
                    DateTimeStyles.None, out TimeOnly gmt) &&
                NasdaqTitles.TryGetValue((country, eventName), out string? title))
            {
                snapshot.Add(new(gmt, currency, title, Numeric(S("actual")),
                    Numeric(S("consensus")), Numeric(S("previous"))));
            }
        }
        // For one New York date, an event needs exactly one snapshot row with equal time, currency
        // and Key. It must also be unique on that day by instant, currency and title.
        List<MarketQuote> Match(DateOnly day) {
            List<MarketQuote> quotes = [];
            List<Econ> rows = [.. events.Where(e => DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).Date) == day && !Document(e))];
            foreach (Econ e in rows) {
                TimeOnly time = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).DateTime);
                List<NasdaqRow> exact = [.. snapshot.Where(r => r.Time == time && r.Currency == e.Currency &&
                    Key(r.Title) == Key(e.Title))];
                if (exact.Count != 1 || rows.Count(x => x.At == e.At && x.Currency == e.Currency &&
                    x.Title == e.Title) != 1) continue;
                NasdaqRow row = exact[0];
                // Rows with all three figures blank add nothing, and the actual is blanked until
                // the event time has passed.
                if (row.Actual != "" || row.Forecast != "" || row.Previous != "") quotes.Add(new(e.At, e.Currency,
                    e.Title, e.At <= now ? row.Actual : "", row.Forecast, row.Previous, "Nasdaq", Nasdaq));
            }
            return quotes;
        }
        // The response is tried against the requested date and the day before. It is accepted only
        // when one side has at least two distinct matched events and the other has none; otherwise
        // nothing is returned.
        List<MarketQuote> today = Match(requested);
        List<MarketQuote> yesterday = Match(requested.AddDays(-1));
        if (Corroborated(today) && yesterday.Count == 0) return today;
        if (Corroborated(yesterday) && today.Count == 0) return yesterday;
        return [];
    }
    /// <summary>
    /// Starts throttled fetch jobs, applies their results in completion order and returns the
    /// merged snapshot. When onResults is given, it gets an interim snapshot after each job that
    /// changed something.
    /// </summary>
    internal async Task<MarketSnapshot> Update(MarketSnapshot saved, List<Block> blocks, DateTimeOffset now,
        bool manual, CancellationToken ct, Action<MarketSnapshot>? onResults = null) {
        saved ??= MarketSnapshot.Empty();
        // Check times and quotes older than 180 days are dropped before anything else uses them.
        Dictionary<string, DateTimeOffset> dates = saved.Checked.Where(p => p.Value > now.AddDays(-180))
            .ToDictionary();
        Dictionary<DateOnly, FedDecision> decisions = saved.Decisions.ToDictionary(d => d.Day);
        // Only blocks whose key starts with "ff-" supply the events to match.
        List<Econ> ev = blocks.Where(b => b.Key.StartsWith("ff-")).SelectMany(b => b.Events).ToList();
        // Keyed per source, so different publishers keep separate quotes for the same event.
        Dictionary<(DateTimeOffset, string, string, string), MarketQuote> values = saved.Values
            .Where(q => q.At > now.AddDays(-180)).ToDictionary(q => (q.At, q.Currency, q.Title, q.Source));
        int changes = 0;
        // Only the result loop runs this. A lifted comparison with null is false, so a quote is
        // skipped only when both update times exist and the new one is older. Blank incoming
        // fields keep the stored value, and an unchanged record does not increment changes.
        void Apply(IEnumerable<MarketQuote> updates) {
            foreach (MarketQuote s in updates) {
                (DateTimeOffset, string, string, string) key = (s.At, s.Currency, s.Title, s.Source);
                values.TryGetValue(key, out MarketQuote? old);
                if (s.SourceUpdated < old?.SourceUpdated) continue;
                MarketQuote merged = s with { Actual = s.Actual.Length > 0 ? s.Actual : old?.Actual ?? "",
                    Forecast = s.Forecast.Length > 0 ? s.Forecast : old?.Forecast ?? "",
                    Previous = s.Previous.Length > 0 ? s.Previous : old?.Previous ?? "" };
                if (merged == old) continue;
                values[key] = merged;
                changes++;
            }
        }
        List<Task<(string Key, Action? Result)>> pending = [];
        // A failure blocks a retry for 0.5 minute when the interval is below 1, for 1 minute when
        // manual or the interval is 1, and for 4 minutes otherwise. A failure earlier than the
        // release time does not block. A success blocks the job for the given minutes unless it
        // predates the release.
        void Start(string key, double minutes, Func<Task<Action?>> job, DateTimeOffset? release = null) {
            if (_failed.TryGetValue(key, out DateTimeOffset failed) &&
                now - failed < TimeSpan.FromMinutes(minutes < 1 ? .5 : manual || minutes == 1 ? 1 : 4) &&
                (release is null || failed >= release.Value)) return;
            if (!_failed.ContainsKey(key) && dates.TryGetValue(key, out DateTimeOffset done) &&
                now - done < TimeSpan.FromMinutes(minutes) && (release is null || done >= release.Value)) return;
            pending.Add(Run(key, job));
        }
        // Any exception becomes a null result, so one failing source does not stop the other jobs.
        async Task<(string, Action?)> Run(string key, Func<Task<Action?>> job) {
            try { return (key, await job()); } catch (Exception) {
                return (key, null);
            }
        }
        DateOnly today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, CalendarData.NY).Date);
        // The latest figure-bearing event of the last 15 minutes. It shortens several intervals
        // and serves as the release time for Myfxbook and Nasdaq.
        Econ? recent = ev.Where(e => !Document(e) && e.At <= now && e.At >= now.AddMinutes(-15)).MaxBy(e => e.At);
        HashSet<(DateTimeOffset, string, string)> known = [.. values.Values
            .Where(q => q.Actual.Length > 0).Select(q => (q.At, q.Currency, q.Title))];
        // True while an event from the last 10 minutes has no actual on the calendar or in any
        // stored quote.
        bool awaiting = ev.Any(e => e.At <= now && now - e.At < TimeSpan.FromMinutes(10) && !Document(e) &&
            e.Actual.Length == 0 && !known.Contains((e.At, e.Currency, e.Title)));
        bool StillAwaited(Econ e, string publisher) => now - e.At < TimeSpan.FromMinutes(10) &&
            !values.ContainsKey((e.At, e.Currency, e.Title, publisher));
        // A 15-second interval while a publisher's quote is still missing within 10 minutes, 1
        // minute during the first hour and 6 hours after that.
        double Frequency(Econ e, string publisher) => StillAwaited(e, publisher) ? 0.25 :
            now - e.At < TimeSpan.FromHours(1) ? 1 : 360;
        // Takes only the latest occurrence of each currency and title from the past 8 days, then
        // hands it to the fast-release source for UK, Canadian, payroll or claims figures.
        foreach (Econ e in ev.Where(e => e.At <= now && now - e.At < TimeSpan.FromDays(8))
            .GroupBy(e => (e.Currency, e.Title)).Select(g => g.MaxBy(x => x.At)!)) {
            (string currency, string title) = (e.Currency, e.Title);
            if (currency == "GBP" && FastReleases.Uk.TryGetValue(title, out FastReleases.Series series))
                Start("ONS " + series.Id, Frequency(e, FastReleases.Ons), async () => {
                    string data = await http.GetStringAsync(series.Url + "/data", ct);
                    MarketQuote quote = FastReleases.UkFigure(data, e, series);
                    return () => Apply([quote]);
                }, e.At);
            else if (FastReleases.IsCanada(e)) Start("Bank of Canada", Frequency(e, FastReleases.Canada),
                async () => {
                    byte[] raw = await downloadReport(FastReleases.CanadianUrl(e), ct);
                    MarketQuote quote = FastReleases.CanadianDecision(Encoding.UTF8.GetString(raw), e);
                    return () => Apply([quote]);
                }, e.At);
            else if (e.Nfp || FastReleases.IsClaims(e)) Start(e.Nfp ? "US payroll report" : "US initial claims",
                Frequency(e, e.Nfp ? FastReleases.Payroll : FastReleases.Claims), async () => {
                    MarketQuote quote;
                    byte[] raw = await downloadReport(e.Nfp ? FastReleases.PayrollUrl(e)
                        : FastReleases.ClaimsUrl, ct);
                    // Bytes that are not a PDF, such as an HTML page, fail the job before PdfPig
                    // opens them.
                    if (!raw.AsSpan().StartsWith("%PDF-"u8)) throw new InvalidDataException("Missing labor report");
                    using PdfDocument document = PdfDocument.Open(raw);
                    quote = FastReleases.UsFigure(ContentOrderTextExtractor.GetText(document.GetPage(1)), e);
                    return () => Apply([quote]);
                }, e.At);
        }
        // PipAtlas is refreshed every 15 minutes after a recent release, otherwise every 30, and
        // only when there are events.
        if (ev.Count > 0) Start("PipAtlas", recent is not null ? 15 : 30, async () => {
            string json = await http.GetStringAsync(ReleaseSources.AtlasUrl, ct);
            List<MarketQuote> q = ReleaseSources.Atlas(json, ev, now);
            return () => Apply(q);
        });
        Econ? treasury = ev.Where(e => ReleaseSources.IsTreasuryAuction(e) && e.At <= now &&
            e.At > now.AddDays(-8)).MaxBy(e => e.At);
        if (treasury is not null) Start("Treasury", Frequency(treasury, ReleaseSources.TreasuryName), async () => {
            string json = await http.GetStringAsync(ReleaseSources.TreasuryUrl, ct);
            List<MarketQuote> q = ReleaseSources.Treasury(json, ev, now);
            return () => Apply(q);
        }, treasury.At);
        Econ? italy = ev.Where(e => ReleaseSources.IsItalyJobs(e) && e.At <= now &&
            e.At > now.AddDays(-8)).MaxBy(e => e.At);
        if (italy is not null) Start("Istat", Frequency(italy, ReleaseSources.ItalyName), async () => {
            string html = await http.GetStringAsync(ReleaseSources.ItalyUrl(italy), ct);
            MarketQuote q = ReleaseSources.Italy(html, italy);
            return () => Apply([q]);
        }, italy.At);
        // A Fed rate event counts when it is at most 90 minutes old.
        Econ? decision = ev.Where(e => e.Currency == "USD" && e.Title == "Federal Funds Rate" &&
            e.At <= now && (now - e.At).TotalMinutes is >= 0 and <= 90).MaxBy(e => e.At);
        // With no recent decision the statement feed is checked every minute when manual and every
        // 15 minutes otherwise. Near a decision the interval is at most 1 minute.
        Start("Fed", decision is null ? manual ? 1 : 15 : Math.Min(1, Frequency(decision, "Federal Reserve")),
            async () => {
                string rss = await http.GetStringAsync(Monetary, ct);
                // Only the newest statement already posted is considered.
                var posted = StatementLinks(rss).Where(x => x.At <= now).Take(1);
                List<FedDecision> found = [];
                foreach ((DateTimeOffset at, string url) in posted) {
                    DateOnly day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, CalendarData.NY).Date);
                    // A statement whose day is already stored and is over 3 hours old is not
                    // fetched again, unless the update is manual.
                    if (decisions.ContainsKey(day) && !manual && now - at > TimeSpan.FromHours(3)) continue;
                    found.Add(Decision(await http.GetStringAsync(url, ct), at, url));
                }
                // The closure runs later in the result loop, and only a different decision
                // replaces the stored one and counts as a change.
                return () => {
                    foreach (FedDecision d in found)
                        if (decisions.GetValueOrDefault(d.Day) != d) { decisions[d.Day] = d; changes++; }
                };
            }, decision?.At);
        // Myfxbook is polled every 30 seconds while a figure is awaited, every minute when manual
        // or after a recent release, and every 2 minutes otherwise.
        Start("Myfxbook", awaiting ? .5 : manual || recent is not null ? 1 : 2,
            async () => {
                List<MarketQuote> q = FromRss(await http.GetStringAsync(Rss, ct), ev, now);
                return () => Apply(q);
            }, recent?.At);
        Econ? cpi = ev.Where(e => IsUsCpi(e) && e.At <= now && now - e.At < TimeSpan.FromDays(8)).MaxBy(e => e.At);
        if (cpi is not null) {
            DateTimeOffset date = TimeZoneInfo.ConvertTime(cpi.At, CalendarData.NY);
            // The key includes the release date, so each CPI release has its own throttle and
            // failure entry.
            string key = "CPI " + date.ToString("yyyy-MM-dd", CalendarData.En);
            string url = "https://www.dol.gov/newsroom/economicdata/cpi_" +
                date.ToString("MMddyyyy", CalendarData.En) + ".pdf";
            Start(key, Frequency(cpi, "BLS"), async () => {
                byte[] raw = await downloadReport(url, ct);
                // Short or non-PDF responses fail the job instead of reaching the parser.
                if (raw.Length < 5 || !raw.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
                    throw new InvalidDataException("Missing CPI PDF");
                using PdfDocument document = PdfDocument.Open(raw);
                List<MarketQuote> q = Cpi(ContentOrderTextExtractor.GetText(document.GetPage(1)), cpi.At, ev, url);
                return () => Apply(q);
            }, cpi.At);
        }
        // EIA is fetched only with a crude event in the last 10 days. The interval is 2 minutes
        // when manual or within 90 minutes of release, otherwise hourly.
        if (ev.Any(e => e.Title == "Crude Oil Inventories" && e.At <= now && now - e.At < TimeSpan.FromDays(10))) {
            bool freshness = ev.Any(e => e.Title == "Crude Oil Inventories" && e.At <= now &&
                (now - e.At).TotalMinutes is >= 0 and <= 90);
            Start("EIA", manual || freshness ? 2 : 60, async () => {
                List<MarketQuote> q = Oil(await http.GetStringAsync(Energy, ct), ev, now);
                return () => Apply(q);
            });
        }
        // Each event date from the past week and the day after it are fetched, so FromNasdaq's
        // previous-day comparison can cover the event date. At most three Nasdaq requests run at
        // once.
        List<DateOnly> nasdaqDays = [.. ev.Where(e => e.At <= now && e.At >= now.AddDays(-7))
            .Select(e => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).Date))
            .SelectMany(d => new[] { d, d.AddDays(1) }).Distinct().Order()];
        using SemaphoreSlim slots = new(3);
        foreach (DateOnly day in nasdaqDays) {
            string key = "Nasdaq " + day.ToString("yyyy-MM-dd", CalendarData.En);
            // Today and tomorrow are polled quickly and tied to the recent release, while older
            // dates refresh every 12 hours.
            bool relevant = day == today || day == today.AddDays(1);
            Start(key, relevant ? awaiting ? .5 : manual || recent is not null ? 1 : 5 : 720,
                async () => {
                    await slots.WaitAsync(ct);
                    try {
                        string url = "https://api.nasdaq.com/api/calendar/economicevents?date=" +
                            day.ToString("yyyy-MM-dd", CalendarData.En);
                        string json = await http.GetStringAsync(url, ct);
                        List<MarketQuote> q = FromNasdaq(json, day, ev, now);
                        return () => Apply(q);
                    } finally { slots.Release(); }
                }, relevant ? recent?.At : null);
        }
        // Turns stored decisions into Federal Reserve quotes whose actual is the upper bound. It
        // runs once up front so saved decisions appear even when the Fed job is skipped, and again
        // after each Fed result.
        void ApplyStoredDecisions() {
            foreach (Econ d in ev.Where(e => e.Title == "Federal Funds Rate" && e.Currency == "USD" && e.At <= now)) {
                DateOnly day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(d.At, CalendarData.NY).Date);
                if (decisions.TryGetValue(day, out FedDecision decision)) Apply([new MarketQuote(
                    d.At, d.Currency, d.Title, decision.Upper, "", "", "Federal Reserve", decision.Url)]);
            }
        }
        ApplyStoredDecisions();
        // Results are handled one at a time as jobs finish, so the dictionaries and counters are
        // only changed here.
        while (pending.Count > 0) {
            Task<(string Key, Action? Result)> done = await Task.WhenAny(pending);
            pending.Remove(done);
            (string key, Action? result) = await done;
            // A null result marks the key as failed at this update's time, which Start reads on
            // the next call.
            if (result is null) _failed[key] = now;
            else {
                int before = changes;
                result();
                // A successful check is recorded even when it changed nothing, which resets that
                // key's interval.
                dates[key] = now;
                _failed.Remove(key);
                if (key == "Fed") ApplyStoredDecisions();
                if (changes != before) onResults?.Invoke(Snapshot());
            }
        }
        return Snapshot();
        // The failure summary lists keys that failed within the last day by their first word, so
        // "CPI" or "Nasdaq" appears once however many dated keys failed.
        MarketSnapshot Snapshot() => new([.. values.Values],
            [.. decisions.Values.OrderBy(d => d.Day)], new(dates),
            string.Join(", ", _failed.Where(p => now - p.Value < TimeSpan.FromDays(1))
                .Select(p => p.Key.Split(' ')[0]).Distinct().Order()));
    }
}
