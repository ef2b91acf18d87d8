/*
 * Loads, checks and saves a JSON cache of economic calendar data, then merges it into one
 * time-ordered list of display items. Read hands the cache file to DecodeCache, which drops
 * malformed blocks, schedules and payroll series instead of failing. Write saves through a
 * temporary file. Compose joins weekly-feed blocks (keys starting "ff-"), Fed blocks ("fed-"),
 * market quotes and the payroll release schedule, using the embedded Seed schedule when the cache
 * has none. Times are held as offsets and converted to New York wall-clock time or to Vietnam time
 * (UTC+7) as each step needs.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace LichTin;

static class CalendarData
{
    internal const string WeeklyUrl =
        "https://nfs.faireconomy.media/ff_calendar_thisweek.json";
    internal const string BlsUrl =
        "https://www.bls.gov/schedule/news_release/empsit.htm";
    internal const string StatsUrl =
        "https://api.bls.gov/publicAPI/v2/timeseries/data/CES0000000001";
    internal const string FedUrl =
        "https://www.newyorkfed.org/research/calendars/";

    internal static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
    internal static readonly CultureInfo En = CultureInfo.InvariantCulture;
    /// <summary>
    /// Schedule times are read as New York wall-clock times, so daylight saving is applied through
    /// this zone.
    /// </summary>
    internal static readonly TimeZoneInfo NY =
        TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    internal static readonly TimeSpan Vietnam = TimeSpan.FromHours(7);

    static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LichTinKinhTe", "calendar-v1.json");

    internal static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    internal static DateTimeOffset InVN(this DateTimeOffset utc) =>
        utc.ToOffset(Vietnam);

    /// <summary>
    /// Treats the wall-clock time as New York local whatever its Kind, then returns it in UTC; for
    /// example, 8:30 on a July day (UTC−4) becomes 12:30 UTC.
    /// </summary>
    internal static DateTimeOffset Eastern(DateTime local) =>
        new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), NY), TimeSpan.Zero);

    /// <summary>
    /// For example, March 2025 formats as "Mar25", is lowercased and becomes "i-mar25.html" after
    /// the base URL.
    /// </summary>
    internal static string FedPage(DateTime month) =>
        FedUrl + "i-" + month.ToString("MMMyy", En).ToLowerInvariant() + ".html";

    internal static Data Read()
    {
        // A missing or unreadable file or bad JSON gives an empty Data; any other exception still
        // propagates.
        try { return DecodeCache(File.ReadAllText(CachePath)); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new Data([], null, null, null, null);
    }

    /// <summary>
    /// The period must be "yyyy-MM"; adding "-01" turns "2025-03" into a full date, while "2025-13"
    /// fails.
    /// </summary>
    internal static bool ValidPeriod(string period) =>
        DateTime.TryParseExact(period + "-01", "yyyy-MM-dd", En,
            DateTimeStyles.None, out _);

    internal static Data DecodeCache(string json)
    {
        var value = JsonSerializer.Deserialize<Data>(json, Json);
        // A block is kept only if its key is non-blank, its range is non-empty and every event has
        // a title, a currency and a time inside [From, Until). One bad event discards the whole
        // block. For duplicate keys, the copy with the latest Checked wins.
        var blocks = (value?.Blocks ?? []).Where(b => b is not null
            && !string.IsNullOrWhiteSpace(b.Key) && b.From < b.Until && b.Events is not null
            && b.Events!.All(e => e is not null && !string.IsNullOrWhiteSpace(e.Title)
                && !string.IsNullOrWhiteSpace(e.Currency) && e.At >= b.From && e.At < b.Until))
            .GroupBy(b => b.Key).Select(g => g.MaxBy(b => b.Checked)!).ToList();
        var schedule = value?.Schedule;
        // The schedule is rejected as a whole when it is empty, has a null or badly formatted
        // entry, has year 1 (an unset date) or repeats a period; Compose then falls back to Seed.
        if (schedule is not { Releases.Count: > 0 }
            || !schedule.Releases.All(r => r is not null && ValidPeriod(r.Period) && r.Eastern.Year > 1)
            || schedule.Releases.DistinctBy(r => r.Period).Count() != schedule.Releases.Count)
            schedule = null;
        var payrolls = value?.Payrolls;
        var points = payrolls?.Points;
        // At least two points are needed because Change subtracts consecutive months. They are
        // stored newest first because WaitingFor reads the first point, and the fixed-width
        // "yyyy-MM" form sorts chronologically.
        if (points is not { Count: >= 2 }
            || !points.All(p => p is not null && ValidPeriod(p.Period) && p.Jobs >= 0)
            || points.DistinctBy(p => p.Period).Count() != points.Count)
            payrolls = null;
        else payrolls = payrolls! with
        { Points = points.OrderByDescending(p => p.Period).ToList() };
        return new Data(blocks, schedule, payrolls,
            MarketSnapshot.Valid(value?.Markets), value?.Receipts);
    }

    internal static void Write(Data data)
    {
        // Writing to ".tmp" and then moving it over the target keeps readers from ever seeing a
        // half-written cache.
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        var temp = CachePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(data));
        File.Move(temp, CachePath, true);
    }

    /// <summary>
    /// Single throws unless exactly one embedded resource name ends with "bls-schedule.json".
    /// Because Seed is a static field initializer, such a failure surfaces on the first use of this
    /// class. "verified" holds a date, and midnight UTC is appended to it.
    /// </summary>
    static Dates LoadSeed()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var resource = assembly.GetManifestResourceStream(
            assembly.GetManifestResourceNames().Single(n => n.EndsWith("bls-schedule.json")))!;
        using var document = JsonDocument.Parse(resource);
        var root = document.RootElement;
        return new(
            DateTimeOffset.Parse(root.GetProperty("verified").GetString() + "T00:00:00Z", En),
            root.GetProperty("releases").EnumerateArray().Select(r => new Release(
                r.GetProperty("period").GetString()!,
                DateTime.Parse(r.GetProperty("eastern").GetString()!, En))).ToList());
    }

    internal static readonly Dates Seed = LoadSeed();

    /// <summary>
    /// Gives the month-over-month difference, for example "2025-03" at 159,500 minus "2025-02" at
    /// 159,300 gives 200. AddMonths takes January back to the previous December. The result is null
    /// when stats is null, the period is invalid or either month is missing.
    /// </summary>
    internal static long? Change(Stats stats, string period)
    {
        if (stats is null || !DateTime.TryParseExact(period + "-01",
                "yyyy-MM-dd", En, DateTimeStyles.None, out var month)) return null;
        var current = stats.Points.Find(x => x.Period == period);
        var previous = stats.Points.Find(x => x.Period == month.AddMonths(-1).ToString("yyyy-MM", En));
        return current is null || previous is null ? null : current.Jobs - previous.Jobs;
    }

    /// <summary>
    /// The three sections are positive;negative;zero, so a gain gets an explicit plus sign; vi-VN
    /// groups with dots, so 228000 gives "+228.000".
    /// </summary>
    internal static string Number(long? jobs) => jobs is null ? "—" :
        jobs.Value.ToString("+#,##0;-#,##0;0", Vi);

    /// <summary>
    /// Turns "2025-03" into "03/2025"; an unparsable period shows a dash.
    /// </summary>
    internal static string Month(string period) => DateTime.TryParseExact(period + "-01",
        "yyyy-MM-dd", En, DateTimeStyles.None, out var month) ? month.ToString("MM/yyyy", En) : "—";

    /// <summary>
    /// Picks the latest release whose New York time is at or before now, using Seed when no
    /// schedule is given.
    /// </summary>
    internal static Release LatestScheduled(Dates schedule, DateTimeOffset now) =>
        (schedule ?? Seed).Releases.Where(r => Eastern(r.Eastern) <= now).MaxBy(r => r.Eastern)!;

    /// <summary>
    /// Waiting means there are no points, or the newest point is for an earlier period; for
    /// example, newest "2025-02" against release "2025-03" gives true.
    /// </summary>
    internal static bool WaitingFor(Stats stats, Release release) =>
        release is not null && (stats?.Points.FirstOrDefault() is not { } point
            || string.CompareOrdinal(point.Period, release.Period) < 0);

    internal static List<Item> Compose(Data data)
    {
        var weeks = data.Blocks.Where(b => b.Key.StartsWith("ff-")).ToList();
        var fed = data.Blocks.Where(b => b.Key.StartsWith("fed-")).ToList();
        var forex = weeks.SelectMany(b => b.Events).ToList();
        // The lookup needs an exact match on time, currency and title; a missing key yields an
        // empty group.
        var quotes = (data.Markets?.Values ?? []).ToLookup(q => (q.At, q.Currency, q.Title));
        var items = forex.Where(e => !e.Nfp).Select(e =>
            MarketFeed.WithResult(e, quotes[(e.At, e.Currency, e.Title)])).ToList();
        // Fed events are added only when they fall outside every weekly block's range, so the
        // weekly feed wins wherever both sources cover a time.
        foreach (var block in fed)
            items.AddRange(block.Events.Where(e => !e.Nfp && !weeks.Any(w =>
                e.At >= w.From && e.At < w.Until)).Select(e => new Item(e, "Fed New York",
                FedPage(TimeZoneInfo.ConvertTime(e.At, NY).Date), "", "", "", null, null)));

        var schedule = data.Schedule ?? Seed;
        // Months that already have a scheduled release, taken in New York wall-clock terms, so the
        // loop further down skips them.
        var covered = schedule.Releases.Select(r =>
            (r.Eastern.Year, r.Eastern.Month)).ToHashSet();
        var releases = new List<Item>();
        foreach (var release in schedule.Releases)
        {
            var at = Eastern(release.Eastern);
            // The weekly NFP event is matched on the same Vietnam calendar date. When none
            // matches, a placeholder event is built so the quote lookup still runs.
            var calendar = forex.FirstOrDefault(e => e.Nfp && e.At.InVN().Date == at.InVN().Date);
            var jobs = Change(data.Payrolls, release.Period);
            calendar ??= new Econ(at, "Non-Farm Employment Change", "USD", "High", "", "", "", false);
            var quote = quotes[(calendar.At, calendar.Currency, calendar.Title)];
            var parsed = MarketFeed.WithResult(calendar, quote);
            // A change computed from the payroll series wins over the market-feed actual; source
            // and URL point to BLS unless the actual came from the feed.
            var actual = jobs is not null ? Number(jobs) : parsed?.Event.Actual ?? "";
            releases.Add(new Item(new(at, "Nonfarm Payrolls (Mỹ)", "USD", "High",
                parsed?.Event.Forecast ?? "", parsed?.Event.Previous ?? "", actual, false),
                jobs is null && !string.IsNullOrEmpty(actual) ? parsed!.Source : "BLS",
                jobs is null && !string.IsNullOrEmpty(actual) ? parsed!.Url : BlsUrl, release.Period,
                parsed?.ForecastSource ?? "", parsed?.PreviousSource ?? "",
                jobs is null ? parsed?.ActualSourceUpdated : null, null));
        }
        // NFP events in months with no scheduled release are added once per New York date, labeled
        // by whether they came from the weekly feed.
        var added = new HashSet<DateTime>();
        foreach (var e in forex.Concat(fed.SelectMany(b => b.Events)).Where(e => e.Nfp).OrderBy(e => e.At))
        {
            var eastern = TimeZoneInfo.ConvertTime(e.At, NY);
            var month = (eastern.Year, eastern.Month);
            if (covered.Contains(month) || !added.Add(eastern.Date)) continue;
            var hasForecast = forex.Contains(e);
            releases.Add(new(e with { Title = "Nonfarm Payrolls (Mỹ)" },
                hasForecast ? "Forex Factory" : "Fed New York",
                hasForecast ? "https://www.forexfactory.com/calendar" : FedPage(eastern.Date),
                "", "", "", null, null));
        }

        items.AddRange(releases);
        // At equal times, NFP items sort first, then items are ordered by title.
        return items.OrderBy(i => i.Event.At)
            .ThenByDescending(i => i.Event.Nfp).ThenBy(i => i.Event.Title).ToList();
    }
}
