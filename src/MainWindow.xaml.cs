/*
 * Runs the main window of a WPF economic-calendar viewer that shows events in Vietnam time, by
 * day, by week or as a list of US nonfarm-payroll releases, in Vietnamese or English. Sync fetches
 * new data through Feeds and stores it in _data. Rebuild then turns _data into _all and fills the
 * currency filter, and Render draws every label, the table and the status text from those two
 * fields. A one-second DispatcherTimer rolls the day over, redraws when a release time passes, and
 * starts Sync every 15 or 60 seconds. While _ready is false, Render and the selection handlers do
 * nothing, which keeps them quiet while combo box sources are replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LichTin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Render gives the selected view button an Active background with white text, and the other
    /// buttons a white background with Ink text.
    /// </summary>
    private static readonly Brush Active = new SolidColorBrush(Color.FromRgb(0x12, 0x3f, 0x35));
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x23, 0x48, 0x3b));

    private bool _english;
    private readonly string? _languagePath;

    /// <summary>
    /// Reads _english on every call, so text switches language at the next Render after the picker
    /// changes.
    /// </summary>
    private string L(string vi, string en) => _english ? en : vi;
    private string AllCurrencies => L("Tất cả", "All currencies");

    /// <summary>
    /// Adds delta to the DateOnly day number and clamps it to the valid range, so stepping past
    /// 0001-01-01 or 9999-12-31 stays at the limit instead of throwing. The result is midnight of
    /// that day; for example, 3 March shifted by -7 gives 24 February 00:00.
    /// </summary>
    internal static DateTime ShiftDay(DateTime day, int delta) =>
        DateOnly.FromDayNumber(Math.Clamp(DateOnly.FromDateTime(day).DayNumber + delta, 0, DateOnly.MaxValue.DayNumber))
            .ToDateTime(TimeOnly.MinValue);

    private enum View { Day, Week, Nfp }

    private List<Item> _all = [];
    private Data _data;
    private View _view = View.Day;
    private readonly Feeds _feeds = new(null, null);
    private readonly CancellationTokenSource _stop = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ReaderPage _readerPage;
    private readonly Action<string> _openLink;
    private readonly DateTimeOffset _opened = DateTimeOffset.UtcNow;
    /// <summary>
    /// Records the first moment a result was seen, keyed by release time, currency and title; it
    /// outlives each sync and is written back into the cache with the data.
    /// </summary>
    private readonly Dictionary<(DateTimeOffset At, string Currency, string Title), Receipt> _receipts = [];
    /// <summary>
    /// Start time of the last Sync; the timer measures the polling interval from it and checks
    /// which release times have passed since.
    /// </summary>
    private DateTimeOffset _lastAttempt;
    /// <summary>
    /// Stops Sync from overlapping when the timer and the Refresh button both start one.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// While false, Render, SelectedRow and LanguageChanged return at once; Rebuild sets it back to
    /// true.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The current date in Vietnam time; the timer moves it forward and the Today button and empty
    /// picker fall back to it.
    /// </summary>
    private DateTime _today = CalendarData.InVN(DateTimeOffset.UtcNow).Date;
    private string _notice = "";
    /// <summary>
    /// The first later event that passes the filters, set by Render and used by JumpClick.
    /// </summary>
    private Item? _jumpTo;

    /// <summary>
    /// Opens with the cached data from disk, the default browser launcher and the standard language
    /// settings path.
    /// </summary>
    public MainWindow() : this(CalendarData.Read(), null, LanguageSettings.DefaultPath) { }

    internal MainWindow(Data initial, Action<string>? openLink = null, string? languagePath = null)
    {
        _languagePath = languagePath;
        // English is used only when a settings path is given and the stored setting reads true;
        // otherwise the window starts in Vietnamese.
        _english = languagePath is not null && LanguageSettings.ReadEnglish(languagePath);
        _data = initial;
        foreach (var receipt in initial.Receipts ?? [])
        {
            // A stored receipt is kept only if it is non-null, has a non-empty result, was seen no
            // earlier than its release, and was released within the 180 days before the window
            // opened; TryAdd keeps the first of any duplicate keys.
            if (receipt is not null && receipt.Seen >= receipt.At && receipt.At > _opened.AddDays(-180)
                && !string.IsNullOrEmpty(receipt.Actual))
                _receipts.TryAdd((receipt.At, receipt.Currency, receipt.Title), receipt);
        }
        _openLink = openLink ?? LaunchBrowser;
        // Lambdas let the reader page read the latest scheduled period and the language when it
        // serves a page, not when it is built.
        _readerPage = new ReaderPage(() => CalendarData.LatestScheduled(_data.Schedule, DateTimeOffset.UtcNow)?.Period, null,
            () => _english);
        // Controls exist only after InitializeComponent. Setting the picker and language index
        // then fires handlers that return early, because _ready is still false.
        InitializeComponent();
        Picker.SelectedDate = _today;
        LanguagePicker.SelectedIndex = _english ? 1 : 0;
        // ApplyLanguage ends in Rebuild and Render, so cached data appears before the first
        // network sync.
        ApplyLanguage();

        Loaded += async (_, _) =>
        {
            _timer.Start();
            await Sync(false);
        };
        // Cancelling _stop makes any running Sync and later DisplayUpdate calls drop their results
        // instead of touching a closed window.
        Closed += (_, _) => { _timer.Stop(); _stop.Cancel(); _feeds.Dispose(); _readerPage.Dispose(); };

        _timer.Tick += async (_, _) =>
        {
            var now = DateTimeOffset.UtcNow;
            var today = CalendarData.InVN(now).Date;
            // When the date rolls over, the picker follows only if it still showed the old today;
            // a date the user picked is left alone.
            var newDay = today != _today;
            if (newDay)
            {
                var old = _today;
                _today = today;
                if (Picker.SelectedDate == old) Picker.SelectedDate = today;
            }
            SetClock();
            var next = CalendarData.LatestScheduled(_data.Schedule, now);
            // Redraws when the latest scheduled release has a time after the last attempt, or when
            // any non-document event time falls between the last attempt and now.
            var passed = (next is not null && CalendarData.Eastern(next.Eastern) > _lastAttempt)
                         || _all.Any(i => i.Event.At > _lastAttempt && i.Event.At <= now
                                          && !MarketFeed.Document(i.Event));
            if (passed) Render();
            // While a non-document event reached its time under 10 minutes ago and has no result
            // yet, polling runs every 15 seconds instead of 60; an event at 19:30 checked at 19:34
            // with an empty result keeps the short interval.
            var waiting = _all.Any(i => i.Event.At <= now && now - i.Event.At < TimeSpan.FromMinutes(10)
                                        && i.Event.Actual.Length == 0 && !MarketFeed.Document(i.Event));
            var due = now - _lastAttempt >= TimeSpan.FromSeconds(waiting ? 15 : 60);
            // A new day, a passed release or an elapsed interval each starts a sync; Sync returns
            // at once if one is already running.
            if (newDay || passed || due) await Sync(false);
        };
    }

    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores index changes made while labels are being rebuilt, and a cleared selection (-1).
        if (!_ready || LanguagePicker.SelectedIndex < 0) return;
        _english = LanguagePicker.SelectedIndex == 1;
        ApplyLanguage();
        // Without a settings path, the choice lasts only for this session.
        if (_languagePath is null) return;
        try { LanguageSettings.Save(_languagePath, _english); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageBox.Show(this, L("Chưa lưu được ngôn ngữ cho lần mở sau.", "Could not save the language for next time."), Title); }
    }

    private void ApplyLanguage()
    {
        // Replacing ItemsSource and SelectedIndex below would otherwise fire Render on a
        // half-relabelled window; Rebuild sets _ready to true again.
        _ready = false;
        LanguageSettings.SetLabels(Resources, _english);
        // Column 0 is the time column, whose header Render sets; columns 1 to 6 take headers from
        // resource keys that SetLabels fills.
        string[] headers = ["UiCurrency", "UiEvent", "UiImpact", "UiForecast", "UiPrevious", "UiActual"];
        for (var i = 0; i < headers.Length; i++)
            Table.Columns[i + 1].Header = Resources[headers[i]];
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(_english ? "en-GB" : "vi-VN");
        // Keeps the impact filter position across the swap, since both lists use the same order;
        // Math.Max turns -1 into the first, unfiltered entry.
        var selected = Math.Max(Impact.SelectedIndex, 0);
        Impact.ItemsSource = _english
            ? new[] { "All impacts", "High", "Medium", "Low", "Holiday" }
            : new[] { "Tất cả", "Cao", "Trung bình", "Thấp", "Nghỉ lễ" };
        Impact.SelectedIndex = selected;
        Refresh.Content = _busy ? L("Đang tải…", "Loading…") : L("Cập nhật", "Refresh");
        Rebuild();
        Render();
    }

    private void SetClock()
    {
        Clock.Text = CalendarData.InVN(DateTimeOffset.UtcNow).ToString("HH:mm")
                     + L("  ·  Giờ Việt Nam (UTC+7)", "  ·  Vietnam time (UTC+7)");
    }

    private async Task Sync(bool manual)
    {
        // A second call while busy returns without moving _lastAttempt.
        if (_busy) return;
        _busy = true;
        // Set before the await, so the timer counts its interval from the start of this attempt.
        _lastAttempt = DateTimeOffset.UtcNow;
        Refresh.IsEnabled = false;
        Refresh.Content = L("Đang tải…", "Loading…");
        try
        {
            // Feeds gets the current data, the manual flag, the cancellation token and
            // DisplayUpdate for intermediate results, and returns the final data with a notice
            // string.
            var (updated, notice) = await _feeds.Update(_data, manual, _stop.Token, DisplayUpdate);
            // The window closed during the await, so the result is discarded and nothing is
            // written to the cache.
            if (_stop.IsCancellationRequested) return;
            _data = updated;
            _notice = notice;
            // The cache is saved with the current receipts; if the write fails, a note is appended
            // to the notice instead of failing the whole sync.
            try { CalendarData.Write(_data with { Receipts = _receipts.Values.ToList() }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _notice += " · Chưa lưu được bộ nhớ đệm"; }
            Rebuild();
            Render();
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception) { _notice = "Chưa tải được dữ liệu mới"; Render(); }
        finally
        {
            // Runs on every exit, including the early return after cancellation, so the Refresh
            // button is always re-enabled.
            _busy = false;
            Refresh.Content = L("Cập nhật", "Refresh");
            Refresh.IsEnabled = true;
        }
    }

    /// <summary>
    /// Feeds calls this during an update to show partial data; it does nothing once the window is
    /// closing.
    /// </summary>
    internal void DisplayUpdate(Data updated)
    {
        if (_stop.IsCancellationRequested) return;
        _data = updated;
        Rebuild();
        Render();
    }

    private void Rebuild()
    {
        var now = DateTimeOffset.UtcNow;
        // An event released after the window opened and up to now, with a result but no receipt,
        // gets one stamped with now and its source. Every item then carries its receipt, if any,
        // as FirstResult.
        _all = CalendarData.Compose(_data).Select(item =>
        {
            var e = item.Event;
            var key = (e.At, e.Currency, e.Title);
            if (e.At >= _opened && e.At <= now && e.Actual.Length > 0 && !_receipts.ContainsKey(key))
                _receipts[key] = new Receipt(e.At, e.Currency, e.Title, now, item.Source, e.Actual);
            return item with { FirstResult = _receipts.GetValueOrDefault(key) };
        }).ToList();
        // "All" comes first, then nine major currencies in a fixed order, then any other
        // currencies in the data, sorted; Distinct drops majors that appear again. Data with USD
        // and MXN gives All, USD…CNY, MXN.
        var currencies = new[] { AllCurrencies, "USD", "EUR", "GBP", "JPY", "CAD", "AUD", "NZD", "CHF", "CNY" }
            .Concat(_all.Select(i => i.Event.Currency).Distinct().Order()).Distinct().ToList();
        var previous = Currency.SelectedItem as string;
        // Swapping ItemsSource fires selection changes, so _ready stays false until the previous
        // currency is restored, or All if it is gone.
        _ready = false;
        Currency.ItemsSource = currencies;
        Currency.SelectedItem = currencies.Contains(previous ?? "") ? previous : AllCurrencies;
        _ready = true;
    }

    private void Render()
    {
        if (!_ready) return;
        var now = DateTimeOffset.UtcNow;
        SetClock();
        var day = (Picker.SelectedDate ?? _today).Date;
        var nfp = _all.Where(i => i.Event.Nfp).ToList();
        // The upcoming payroll release is the first NFP item in _all whose time is after now.
        var next = nfp.FirstOrDefault(i => i.Event.At > now);
        NextTime.Text = next is null ? L("Chờ lịch công bố", "Awaiting release schedule") : CalendarData.InVN(next.Event.At).ToString("HH:mm  ·  dd/MM/yyyy", CalendarData.En);
        // Without a loaded schedule, the seed schedule supplies the checked date used in the
        // tooltip and status line.
        var schedule = _data.Schedule ?? CalendarData.Seed;
        NextDetail.Text = next == null ? L("Chưa có kỳ kế tiếp trong lịch đã tải", "Next release date pending") :
            L("Giờ Việt Nam  ·  Kỳ " + CalendarData.Month(next.Period) + "  ·  " + next.Source,
              "Vietnam time  ·  Period " + CalendarData.Month(next.Period) + "  ·  " + LanguageSettings.Source(next.Source, true));
        NextDetail.ToolTip = L("Lịch BLS kiểm tra ngày ", "BLS schedule checked on ") + CalendarData.InVN(schedule.Checked).ToString("dd/MM/yyyy", CalendarData.En);
        // The headline shows the first payroll point's change as a signed, grouped number, such as
        // "+151,000 jobs" in English, or a dash when CalendarData.Change returns null.
        var latest = _data.Payrolls?.Points.FirstOrDefault();
        LastNumber.Text = latest is null ? L("Chờ số liệu BLS", "Awaiting BLS data") :
            CalendarData.Change(_data.Payrolls, latest.Period) is { } change
                ? change.ToString("+#,##0;-#,##0;0", _english ? CalendarData.En : CalendarData.Vi) + L(" việc làm", " jobs")
                : "—" + L(" việc làm", " jobs");
        LastLabel.Text = L("Nonfarm Mỹ  /  ", "US nonfarm payrolls  /  ") +
                         (latest is null ? L("Kết quả mới nhất", "Latest result") : L("Tháng ", "Month ") + CalendarData.Month(latest.Period));

        // Once a scheduled release is due, "Latest" names the waiting release and,
        // once it lands, shows its own figure instead of the previous month.
        var due = CalendarData.LatestScheduled(_data.Schedule, now);
        // Only while WaitingFor holds does the NFP item for the due period with a non-empty result
        // replace the headline figure and month.
        var released = CalendarData.WaitingFor(_data.Payrolls, due)
            ? nfp.FirstOrDefault(i => i.Period == due!.Period && i.Event.Actual.Length > 0)
            : null;
        if (released is not null)
        {
            LastNumber.Text = EventRow.Value(released, _english) + L(" việc làm", " jobs");
            LastLabel.Text = L("Nonfarm Mỹ  /  Tháng ", "US nonfarm payrolls  /  Month ") + CalendarData.Month(released.Period);
        }
        LastDetail.Text = released is not null
            ? L("Số công bố · ", "Released figure · ") + LanguageSettings.Source(released.Source, _english)
            : CalendarData.WaitingFor(_data.Payrolls, due)
                ? L("Đã đến giờ công bố · Đang chờ số liệu BLS kỳ ", "Release due · Awaiting BLS figures for ") + CalendarData.Month(due!.Period)
                : L("Thay đổi so với tháng trước · Chuỗi BLS đã điều chỉnh mùa vụ",
                    "Monthly change · Seasonally adjusted BLS series");
        foreach (var (b, v) in new[] { (ByDay, View.Day), (ByWeek, View.Week), (ByNfp, View.Nfp) })
        {
            b.Background = v == _view ? Active : Brushes.White;
            b.Foreground = v == _view ? Brushes.White : Ink;
        }
        var nfpView = _view == View.Nfp;
        var weekView = _view == View.Week;
        // The NFP view hides the date navigation and the filters, because it lists every release.
        Navigation.Visibility = Filters.Visibility = nfpView ? Visibility.Collapsed : Visibility.Visible;
        // (DayOfWeek + 6) % 7 counts days since Monday, so weeks run Monday to Sunday; a Sunday
        // (0) steps back 6 and a Wednesday (3) steps back 2.
        var from = weekView ? ShiftDay(day, -(((int)day.DayOfWeek + 6) % 7)) : day;
        var last = weekView ? ShiftDay(from, 6) : day;
        Heading.Text = nfpView ? L("Lịch công bố Nonfarm Payrolls", "Nonfarm payrolls release calendar")
               : weekView ? L(FormattableString.Invariant($"Tuần {from:dd/MM} – {last:dd/MM/yyyy}"), FormattableString.Invariant($"Week of {from:dd/MM} – {last:dd/MM/yyyy}"))
               : (_english ? CalendarData.En : CalendarData.Vi).TextInfo.ToTitleCase(day.ToString("dddd, dd/MM/yyyy", _english ? CalendarData.En : CalendarData.Vi));
        // Day and week views keep items whose EventRow.Day falls between from and last inclusive;
        // the NFP view uses all NFP items.
        var source = nfpView ? nfp : _all.Where(i => EventRow.Day(i.Event) >= from && EventRow.Day(i.Event) <= last).ToList();
        var ccy = Currency.SelectedItem as string;
        var impact = Impact.SelectedItem as string;
        // Index 0 is the unfiltered entry in both combos. The impact filter compares against the
        // row's Risk text in the current language, so it depends on Risk using the same wording as
        // the Impact list.
        bool Shown(Item i) => nfpView || ((Currency.SelectedIndex == 0 || i.Event.Currency == ccy) &&
                                          (Impact.SelectedIndex == 0 || new EventRow(i, false, false, _english).Risk == impact));
        var rows = source.Where(Shown).Select(i => new EventRow(i, weekView || nfpView, nfpView, _english)).ToList();
        Table.Columns[1].Width = new DataGridLength(_english ? 84 : 68);
        Table.Columns[0].Width = new DataGridLength(nfpView ? 150 : 113);
        Table.Columns[0].Header = nfpView ? L("Ngày, giờ VN", "Date, time (VN)") : weekView ? L("Ngày · giờ VN", "Date · time (VN)") : L("Giờ VN", "Time (VN)");
        // Rows are rebuilt, so the selection is restored by matching time, title and currency
        // rather than by reference.
        var original = (Table.SelectedItem as EventRow)?.Item;
        Table.ItemsSource = rows;
        if (original is not null) Table.SelectedItem = rows.Find(r =>
            r.Item.Event.At == original.Event.At && r.Item.Event.Title == original.Event.Title &&
            r.Item.Event.Currency == original.Event.Currency);
        // In the NFP view with nothing selected, the next upcoming release is selected and
        // scrolled into view.
        if (nfpView && Table.SelectedItem is null && next is not null &&
            rows.Find(r => r.Item == next) is { } row)
        {
            Table.SelectedItem = row;
            Table.ScrollIntoView(row);
        }

        // Keeps calendar blocks that overlap the shown dates in Vietnam time; subtracting a tick
        // treats Until as exclusive, so a block ending exactly at midnight does not cover the next
        // day.
        var blocks = _data.Blocks.Where(b =>
            CalendarData.InVN(b.From).Date <= last && CalendarData.InVN(b.Until.AddTicks(-1)).Date >= from).ToList();
        var sources = rows.Select(r => LanguageSettings.Source(r.Item.Source, _english)).Distinct();
        var sourceText = string.Join(" + ", sources);
        Coverage.Text = nfpView ? L($"{rows.Count} kỳ · Giờ đã quy đổi theo lịch mùa hè/mùa đông của New York", $"{rows.Count} releases · Times account for New York daylight saving time") : L($"{rows.Count} sự kiện", $"{rows.Count} events") +
            (blocks.Count == 0 && rows.Count == 0 ? L(" · Chưa có lịch quốc tế cho khoảng ngày này", " · International calendar unavailable for these dates")
            : "");
        if (!nfpView)
        {
            // Counts events whose time has come, excluding document events, and how many of them
            // have results, shown as "x/y".
            var dueRows = rows.Where(r => r.Item.Event.At <= now && !MarketFeed.Document(r.Item.Event)).ToList();
            if (dueRows.Count > 0)
                Coverage.Text += L($" · Có số thực tế cho {dueRows.Count(r => r.Item.Event.Actual.Length > 0)}/{dueRows.Count} tin đã đến giờ", $" · Actuals for {dueRows.Count(r => r.Item.Event.Actual.Length > 0)}/{dueRows.Count} events due");
        }
        Coverage.ToolTip = sourceText;
        // When blocks overlap the range but none has a key starting with "ff-", the count is
        // marked as US coverage.
        if (!nfpView && blocks.All(b => !b.Key.StartsWith("ff-")) && blocks.Count > 0) Coverage.Text += L(" · Phạm vi Mỹ", " · US coverage");
        Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty message tells apart three cases: filters hiding events, a loaded calendar with
        // no events, and no calendar for the dates.
        EmptyText.Text = source.Count > 0
            ? L("Bộ lọc đang ẩn các sự kiện trong khoảng ngày này.", "The filters hide all events for these dates.")
            : blocks.Count > 0
                ? L("Chưa có sự kiện trong lịch đã tải cho khoảng ngày này.", "No events in the downloaded calendar for these dates.")
                : L("Các nguồn hiện chưa có lịch cho khoảng ngày này.", "A schedule for these dates is currently unavailable.");
        // The jump button offers the first day after the shown range with an event that passes the
        // filters; it is hidden in the NFP view.
        _jumpTo = _all.FirstOrDefault(i => EventRow.Day(i.Event) > last && Shown(i));
        Jump.Visibility = _jumpTo is not null && !nfpView ? Visibility.Visible : Visibility.Collapsed;
        if (_jumpTo is not null)
            Jump.Content = L("Đến ngày có tin  ·  ", "Next day with events  ·  ") + EventRow.Day(_jumpTo.Event).ToString("dd/MM", CalendarData.En);

        // Uses the most recently checked "ff-" block; when there is none, MaxBy yields null and
        // the status shows pending.
        var weeklyBlock = _data.Blocks.Where(b => b.Key.StartsWith("ff-")).MaxBy(b => b.Checked);
        string Checked(DateTimeOffset? t) => t is null ? L("chưa tải", "pending") : CalendarData.InVN(t.Value).ToString("dd/MM HH:mm", CalendarData.En);
        State.Text = L(FormattableString.Invariant($"Lịch tuần {Checked(weeklyBlock?.Checked)}  ·  Số liệu BLS {Checked(_data.Payrolls?.Checked)}  ·  Lịch NFP {(_data.Schedule == null ? "bản lưu " : "")}{CalendarData.InVN(schedule.Checked):dd/MM/yyyy}"),
                       FormattableString.Invariant($"Weekly calendar {Checked(weeklyBlock?.Checked)}  ·  BLS data {Checked(_data.Payrolls?.Checked)}  ·  NFP schedule {(_data.Schedule == null ? "cached " : "")}{CalendarData.InVN(schedule.Checked):dd/MM/yyyy}")) +
                     (_notice.Length > 0 ? L("  ·  Chưa làm mới: ", "  ·  Update pending: ") + LanguageSettings.Source(_notice, _english) : "");
        // The results feed reports the latest check time across its sources, plus its own notice
        // if any.
        if (_data.Markets is { } markets)
        {
            State.Text += L("  ·  Nguồn kết quả ", "  ·  Results feed ")
                          + Checked(markets.Checked.Values.Select(t => (DateTimeOffset?)t).Max())
                          + (markets.Notice.Length > 0 ? L("  ·  Chưa làm mới: ", "  ·  Update pending: ") + LanguageSettings.Source(markets.Notice, _english) : "");
        }
        DataNote.Text = L("Dự báo/kỳ trước ưu tiên Forex Factory. Thực tế theo nguồn ghi ở sự kiện. Lãi suất Fed dùng cận trên. Văn bản và họp báo không có số thực tế chung.",
                          "Forecast and previous values prioritise Forex Factory. Each event lists its source for the actual result. The Fed rate is the upper bound. Statements and press conferences have no single numerical result.");
        // ItemsSource was replaced, so the link button is refreshed for the restored or new
        // selection.
        UpdateSource();
    }

    private void SelectedRow(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes caused by rebuilding the table.
        if (_ready) UpdateSource();
    }

    private void UpdateSource()
    {
        // With no row selected, the button links to the BLS calendar in the NFP view, or otherwise
        // to the Forex Factory calendar; a selected row supplies its own label and URL for the
        // current time.
        var row = Table.SelectedItem as EventRow;
        (Source.Content, Source.Tag) = row is null
            ? _view == View.Nfp
                ? (L("Lịch công bố BLS ↗", "BLS release calendar ↗"), CalendarData.BlsUrl)
                : (L("Mở Forex Factory ↗", "Open Forex Factory ↗"), "https://www.forexfactory.com/calendar")
            : row.ReadingLink(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Opens <paramref name="url"/> in the default browser, surfacing a message
    /// instead of an exception when Windows has no handler registered.
    /// </summary>
    private void LaunchBrowser(string url)
    {
        // UseShellExecute hands the URL to the shell, which opens the default browser rather than
        // trying to run the URL as a program.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception)
        {
            MessageBox.Show(this, L("Windows chưa mở được trình duyệt. Địa chỉ trang là\n", "Windows could not open the browser. The page address is\n") + url,
                L("Mở liên kết", "Open link"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenRow(object sender, MouseButtonEventArgs e)
    {
        // Finds the DataGridRow around the clicked element; clicks outside a row, such as on
        // headers, are ignored.
        if (e.OriginalSource is not DependencyObject element) return;
        var row = ItemsControl.ContainerFromElement(Table, element) as DataGridRow;
        if (row?.Item is not EventRow selected) return;
        // Opens only the URL part of the row's reading link.
        _openLink(selected.ReadingLink(DateTimeOffset.UtcNow).Item2);
    }

    private void LinkClick(object sender, RoutedEventArgs e)
    {
        // UpdateSource puts the target URL in the button's Tag.
        if (sender is Button { Tag: string url }) _openLink(url);
    }

    /// <summary>
    /// Opens the local reading page for the latest release; when it cannot be
    /// served, falls back to the BLS release itself.
    /// </summary>
    private void LatestNewsClick(object sender, RoutedEventArgs e)
    {
        // When the local reading page cannot be served, opens the BLS release itself instead.
        try { _openLink(_readerPage.Open()); }
        catch (Exception ex) when (ex is HttpListenerException or IOException or SocketException)
        { _openLink("https://www.bls.gov/news.release/empsit.nr0.htm#:~:text=Total%20nonfarm%20payroll%20employment"); }
    }

    private void FilterChanged(object sender, SelectionChangedEventArgs e) => Render();
    private void DateChanged(object sender, SelectionChangedEventArgs e) => Render();
    private void DayClick(object sender, RoutedEventArgs e) { _view = View.Day; Render(); }
    private void WeekClick(object sender, RoutedEventArgs e) { _view = View.Week; Render(); }
    private void NfpClick(object sender, RoutedEventArgs e) { _view = View.Nfp; Render(); }
    /// <summary>
    /// Steps a week in the week view and a day otherwise; changing the picker triggers DateChanged,
    /// which redraws.
    /// </summary>
    private void PrevClick(object sender, RoutedEventArgs e) => Picker.SelectedDate = ShiftDay(Picker.SelectedDate ?? _today, _view == View.Week ? -7 : -1);
    private void NextClick(object sender, RoutedEventArgs e) => Picker.SelectedDate = ShiftDay(Picker.SelectedDate ?? _today, _view == View.Week ? 7 : 1);
    private void TodayClick(object sender, RoutedEventArgs e) => Picker.SelectedDate = _today;
    private void JumpClick(object sender, RoutedEventArgs e)
    {
        // Switches to the day view on the jump date; the explicit Render covers the case where the
        // date is unchanged and only the view changed.
        if (_jumpTo is null) return;
        _view = View.Day;
        Picker.SelectedDate = EventRow.Day(_jumpTo.Event);
        Render();
    }
    /// <summary>
    /// A manual refresh passes true, which Feeds receives as its manual flag.
    /// </summary>
    private async void RefreshClick(object sender, RoutedEventArgs e) => await Sync(true);
}
