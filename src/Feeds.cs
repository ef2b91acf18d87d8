/*
 * Downloads economic calendar and payroll data from several web sources and merges them into one
 * Data snapshot. The sources are a weekly JSON event list, a JSON payroll series, an HTML release
 * schedule and monthly HTML calendar pages. Each static parser turns a response body into a Block,
 * Stats or Dates, and throws InvalidDataException on incomplete content so older data stays in
 * place. Update queues one download per source, subject to refresh intervals and a per-key failure
 * backoff kept in _failedAt across calls. It applies each result as it completes and pushes
 * intermediate snapshots through onData, while a lazily created MarketFeed sharing the same
 * HttpClient refreshes markets in parallel.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LichTin;

internal sealed class Feeds(HttpMessageHandler? handler = null, TimeProvider? clock = null) : IDisposable
{
    HttpMessageHandler? _handler = handler;
    TimeProvider? _clock = clock;
    readonly HttpClient _http = CreateClient(handler);
    /// <summary>
    /// Time of the last failed attempt per source key; it outlives a single Update, drives the
    /// backoff and is cleared when that source's result is applied.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _failedAt = [];
    MarketFeed? _marketFeed;

    internal static HttpClient CreateClient(HttpMessageHandler? handler = null)
    {
        // The 12-second timeout bounds every download made through this client, including the
        // market feed's.
        var c = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("LichTinKinhTe/1.0");
        return c;
    }

    /// <summary>
    /// The 2-second match timeout throws on pathological input; inside Update that exception is
    /// caught and counted as a failure of that source.
    /// </summary>
    static IEnumerable<Match> Matches(string text, string pattern) =>
        Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2));
    /// <summary>
    /// Tags become spaces before entity decoding so adjacent texts stay apart, then whitespace runs
    /// collapse; "&lt;b&gt;Jan&lt;/b&gt;&amp;nbsp; 5" yields "Jan 5".
    /// </summary>
    internal static string Clean(string text) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " ")), @"\s+", " ").Trim();

    internal static List<Block> Weekly(string body, DateTimeOffset now)
    {
        using var doc = JsonDocument.Parse(body);
        var events = new List<Econ>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            string Field(string key) => item.TryGetProperty(key, out var value) ? value.GetString()?.Trim() ?? "" : "";
            string title = Field("title"), country = Field("country"), date = Field("date");
            // An explicit Z or ±hh:mm offset is required so parsing never falls back to the local
            // zone; one bad record rejects the whole body.
            if (title == "" || country == "" || !Regex.IsMatch(date, @"(Z|[+-]\d{2}:\d{2})$") || !DateTimeOffset.TryParse(date, CalendarData.En, DateTimeStyles.None, out var when))
                throw new InvalidDataException("Lịch tuần có bản ghi thiếu giờ hoặc mã tiền.");
            string impact = Field("impact");
            events.Add(new Econ(when, title, country, impact, Field("forecast"), Field("previous"), Field("actual"), impact == "Holiday"));
        }
        if (events.Count == 0) throw new InvalidDataException("Lịch tuần trống.");
        // Each event is grouped under the Sunday that starts its New York week (date minus
        // DayOfWeek, Sunday being 0), so a Wednesday event lands three days back. Each group
        // becomes a block from that Sunday to the next, Eastern time, with repeated events dropped
        // by Distinct.
        return [.. events.GroupBy(e => { var d = TimeZoneInfo.ConvertTime(e.At, CalendarData.NY).Date; return d.AddDays(-(int)d.DayOfWeek); })
            .Select(g => new Block($"ff-{g.Key:yyyyMMdd}", now, CalendarData.Eastern(g.Key), CalendarData.Eastern(g.Key.AddDays(7)), [.. g.Distinct()]))];
    }

    internal static Stats Payroll(string body, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        if (root.GetProperty("status").GetString() != "REQUEST_SUCCEEDED")
            throw new InvalidDataException("BLS chưa trả số liệu.");
        // Single throws unless exactly one series carries this ID.
        var series = root.GetProperty("Results").GetProperty("series").EnumerateArray()
            .Single(s => s.GetProperty("seriesID").GetString() == "CES0000000001");
        var points = new List<Point>();
        foreach (var observation in series.GetProperty("data").EnumerateArray())
        {
            var period = observation.GetProperty("period").GetString();
            // Only periods M01 to M12 with integer values are kept; anything else is skipped
            // silently.
            if (period is not null && Regex.IsMatch(period, "^M(0[1-9]|1[0-2])$")
                && long.TryParse(observation.GetProperty("value").GetString(), NumberStyles.Integer, CalendarData.En, out var value))
                points.Add(new Point(observation.GetProperty("year").GetString() + "-" + period[1..], checked(value * 1000)));
        }
        // Zero-padded "yyyy-MM" strings sort chronologically, so Points[0] is the newest month.
        var result = new Stats(now, [.. points.OrderByDescending(p => p.Period)]);
        if (result.Points.Count < 2 || CalendarData.Change(result, result.Points[0].Period) is null)
            throw new InvalidDataException("Thiếu hai tháng việc làm liên tiếp.");
        return result;
    }

    internal static Dates Schedule(string html, DateTimeOffset now)
    {
        var releases = new List<Release>();
        // Only rows with exactly three cells whose first cell parses as "MMMM yyyy" count as
        // releases; all other rows are ignored.
        foreach (Match row in Matches(html, @"<tr\b[^>]*>(.*?)</tr>"))
        {
            var cells = Matches(row.Groups[1].Value, @"<td\b[^>]*>(.*?)</td>")
                .Select(m => Clean(m.Groups[1].Value).Replace(".", "")).ToArray();
            if (cells.Length == 3 && DateTime.TryParseExact(cells[0], "MMMM yyyy", CalendarData.En, DateTimeStyles.None, out var month))
            {
                // A release row whose date and time do not parse rejects the whole schedule rather
                // than dropping that row.
                if (!DateTime.TryParse($"{cells[1]} {cells[2]}", CalendarData.En, DateTimeStyles.None, out var calendar))
                    throw new InvalidDataException("BLS chưa xác nhận giờ cho một kỳ Nonfarm.");
                releases.Add(new Release(month.ToString("yyyy-MM"), calendar));
            }
        }
        if (releases.Count == 0) throw new InvalidDataException("Chưa đọc được lịch Nonfarm chính thức.");
        return new Dates(now, releases);
    }

    internal static Block Fed(string html, DateTime month, DateTimeOffset now)
    {
        string name = month.ToString("MMMM yyyy", CalendarData.En);
        // The page must show a table heading equal to the requested month name, so a page for
        // another month is refused.
        if (!Matches(html, @"<td[^>]+ts-data-table-head[^>]*>(.*?)</td>").Any(m => Clean(m.Groups[1].Value) == name))
            throw new InvalidDataException("Fed New York chưa đăng tháng này.");
        var events = new List<Econ>();
        foreach (Match day in Matches(html, @"<div[^>]*>\s*(\d{1,2})\s*(?:<br\s*/?>\s*)+<span[^>]+ts-accordion-content[^>]*>(.*?)</span>"))
        {
            var baseDate = month.AddDays(int.Parse(day.Groups[1].Value) - 1);
            // Entries within a day are separated by a double line break.
            foreach (string raw in Regex.Split(day.Groups[2].Value, @"<br\s*/?>\s*<br\s*/?>", RegexOptions.IgnoreCase))
            {
                // An entry must end in "(H:MM)"; "Employment Situation (8:30)" yields that title
                // at 8:30 on the cell's day, and text without a time is skipped.
                var entry = Regex.Match(Clean(raw), @"^(.*?)\s*\((\d{1,2}):(\d{2})\)\s*$");
                if (!entry.Success) continue;
                var at = baseDate.Add(new TimeSpan(int.Parse(entry.Groups[2].Value), int.Parse(entry.Groups[3].Value), 0));
                string title = entry.Groups[1].Value.Trim();
                if (title.Length > 0)
                    events.Add(new Econ(CalendarData.Eastern(at), title, "USD", title == "Employment Situation" ? "High" : "", "", "", "", false));
            }
        }
        if (events.Count == 0) throw new InvalidDataException("Lịch tháng chưa có giờ xác định.");
        // The block spans the whole month, from its first day to the next month's first day in
        // Eastern time.
        return new Block("fed-" + month.ToString("yyyyMM"), now, CalendarData.Eastern(month), CalendarData.Eastern(month.AddMonths(1)), [.. events.Distinct()]);
    }

    internal async Task<(Data Data, string Failed)> Update(Data old, bool manual, CancellationToken ct, Action<Data>? onData = null)
    {
        var now = (_clock ?? TimeProvider.System).GetUtcNow();
        // Blocks that ended more than 180 days ago are dropped.
        var blocks = old.Blocks.Where(b => b.Until > now.AddDays(-180)).ToDictionary(b => b.Key);
        Dates dates = old.Schedule;
        Stats stats = old.Payrolls;
        // Each task only parses; shared state changes when its Apply action runs on the awaiting
        // code.
        var pending = new List<Task<(Action? Apply, string Key)>>();

        void Add(string key, string url, DateTimeOffset? previous, double hours, double minHours,
            Func<string, Action> parse, bool releaseWindow = false, DateTimeOffset? releaseAt = null)
        {
            if (_failedAt.TryGetValue(key, out var failed))
            {
                // After a failure, a key waits 1 minute on manual refresh, 15 minutes in a release
                // window, 4 hours for monthly pages and 1 hour otherwise. In a release window, a
                // failure earlier than the release time does not block. Once allowed, previous is
                // cleared so the fetch is forced.
                var backoff = manual ? TimeSpan.FromMinutes(1)
                    : releaseWindow ? TimeSpan.FromMinutes(15)
                    : TimeSpan.FromHours(key.StartsWith("fed-") ? 4 : 1);
                if (now - failed < backoff && !(releaseWindow && failed < releaseAt)) return;
                previous = null;
            }
            // A recent success skips the fetch; automatic checks skip only if it was also on the
            // same Vietnam calendar day, so a new day forces a refresh.
            if (previous is not null && now - previous.Value < TimeSpan.FromHours(manual ? minHours : hours)
                && (manual || CalendarData.InVN(previous.Value).Date == CalendarData.InVN(now).Date)) return;
            // Any exception, including timeout, parse errors and cancellation, becomes a null
            // action for that key.
            async Task<(Action?, string)> One(string key)
            {
                try
                {
                    string body = await _http.GetStringAsync(url, ct);
                    var value = parse(body);
                    return (() => { value(); _failedAt.Remove(key); }, key);
                }
                catch { return (null, key); }
            }
            pending.Add(One(key));
        }

        var latestWeek = blocks.Values.Where(b => b.Key.StartsWith("ff-")).MaxBy(b => b.Checked);
        Add("Lịch quốc tế", CalendarData.WeeklyUrl, latestWeek?.Checked, 0.25, 1.0 / 12,
            body =>
            {
                var weeks = Weekly(body, now);
                return () => { foreach (var block in weeks) blocks[block.Key] = block; };
            });
        // Null when the weekly fetch was skipped, because pending was still empty before that
        // call.
        var calendarTask = pending.LastOrDefault();

        var release = CalendarData.LatestScheduled(dates, now);
        var releaseTime = release is null ? (DateTimeOffset?)null : CalendarData.Eastern(release.Eastern);
        // Hot means the latest scheduled release's figures are still awaited and under 3 hours
        // have passed; if releaseTime is null the subtraction is null and the comparison is false.
        bool hot = CalendarData.WaitingFor(stats, release)
            && now - releaseTime < TimeSpan.FromHours(3);
        Add("Số liệu BLS", CalendarData.StatsUrl,
            hot && stats?.Checked < releaseTime ? null : stats?.Checked, hot ? 0.25 : 3, hot ? 0.25 : 1, body =>
            { var value = Payroll(body, now); return () => stats = value; }, hot, releaseTime);
        Add("Lịch BLS", CalendarData.BlsUrl, dates?.Checked, 12, 1, body =>
            { var value = Schedule(body, now); return () => dates = value; });

        var ny = TimeZoneInfo.ConvertTime(now, CalendarData.NY);
        DateTime month = new(ny.Year, ny.Month, 1);
        // The current and the next New York month are fetched; only the current one is reported
        // when failing.
        foreach (var m in new[] { month, month.AddMonths(1) })
        {
            string key = $"fed-{m:yyyyMM}";
            Add(key, CalendarData.FedPage(m), blocks.GetValueOrDefault(key)?.Checked, 18, 1, body =>
            {
                var value = Fed(body, m, now);
                return () => blocks[value.Key] = value;
            });
        }

        // With no weekly block covering now, the weekly result is awaited first so the first
        // snapshot includes the current week; a failure is recorded.
        if (calendarTask is not null && !blocks.Values.Any(b => b.Key.StartsWith("ff-") && b.From <= now && b.Until > now))
        {
            var first = await calendarTask;
            if (first.Apply is not null) first.Apply();
            else _failedAt[first.Key] = now;
            pending.Remove(calendarTask);
        }

        var all = new Data([.. blocks.Values], dates, stats, old.Markets, old.Receipts);
        // Without an injected handler, market files come from PayrollReader.Download; with one,
        // they go through the shared client and thus that handler.
        _marketFeed ??= new MarketFeed(_http, _handler is null ? PayrollReader.Download : new Func<string, CancellationToken, Task<byte[]>>(_http.GetByteArrayAsync));
        var live = all;
        var gate = new object();
        // This check also passes for upcoming releases, since a future time gives a negative
        // difference. When no weekly event is flagged Nfp at the release time, a one-tick
        // placeholder event is added. It goes only to the blocks handed to the market feed, not to
        // the returned Data.
        if (release is not null && releaseTime is not null && now - releaseTime.Value < TimeSpan.FromDays(8)
            && !all.Blocks.Where(b => b.Key.StartsWith("ff-")).SelectMany(b => b.Events).Any(e => e.Nfp && e.At == releaseTime.Value))
        {
            var real = all.Blocks;
            var fallback = new List<Block>(1 + real.Count);
            fallback.AddRange(real);
            fallback.Add(new Block("ff-scheduled-payroll", now, releaseTime.Value, releaseTime.Value.AddTicks(1),
                [new(releaseTime.Value, "Non-Farm Employment Change", "USD", "High", "", "", "", false)]));
            all = all with { Blocks = fallback };
        }
        // Markets start before the remaining downloads are awaited; gate serialises changes to
        // live between this callback and the loop below.
        var markets = _marketFeed.Update(old.Markets, all.Blocks, now, manual, ct, snapshot =>
        {
            lock (gate) { live = live with { Markets = snapshot }; onData?.Invoke(live); }
        });
        while (pending.Count > 0)
        {
            // Results are applied in completion order, and each success publishes a snapshot that
            // keeps the newest market data.
            var first = await Task.WhenAny(pending);
            pending.Remove(first);
            var update = await first;
            if (update.Apply is null) _failedAt[update.Key] = now;
            else
            {
                update.Apply();
                lock (gate) { live = new Data([.. blocks.Values], dates, stats, live.Markets, old.Receipts); onData?.Invoke(live); }
            }
        }
        var snapshot = await markets;
        // Failures recorded by earlier calls that have not yet succeeded still appear;
        // monthly-page keys other than the current month are hidden, and the current one is shown
        // as "Lịch Mỹ".
        var fails = _failedAt.Keys.Where(key => !key.StartsWith("fed-") || key == $"fed-{month:yyyyMM}")
            .Select(key => key.StartsWith("fed-") ? "Lịch Mỹ" : key);
        return (new Data([.. blocks.Values], dates, stats, snapshot, old.Receipts), string.Join(", ", fails));
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
