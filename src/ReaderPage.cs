/*
 * Serves a small local web page with the opening paragraph of the latest employment report, in
 * Vietnamese or English. Open starts an HttpListener on a loopback port and launches Serve, which
 * accepts requests in a loop and hands each one to Answer without waiting for it. Answer builds
 * the body through Page, which downloads and parses the release again on every request. Dispose
 * cancels the shared token, which stops downloads and writes in flight, and then closes the
 * listener, which ends the Serve loop.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LichTin;

/// <summary>
/// Serves the latest payrolls report's opening paragraph on this machine. Each request reads the
/// BLS release again, so F5 in the browser checks for an update.
/// </summary>
internal sealed class ReaderPage(Func<string?> period, Func<string, CancellationToken, Task<byte[]>>? download,
    Func<bool> english) : IDisposable
{
    const string ReleaseUrl = "https://www.bls.gov/news.release/empsit.nr0.htm";
    /// <summary>
    /// A caller may supply its own fetcher; null falls back to PayrollReader.Download.
    /// </summary>
    readonly Func<string, CancellationToken, Task<byte[]>> _download = download ?? PayrollReader.Download;
    /// <summary>
    /// Shared by every download and response write, so Dispose can cut them all off at once.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    HttpListener? _listener;
    /// <summary>
    /// Stays empty until a listener has started; Open returns it on every later call.
    /// </summary>
    string _address = "";

    /// <summary>
    /// The first call listens on a free loopback port; every call returns that address. A failure
    /// to start propagates, so the window can open the release itself.
    /// </summary>
    internal string Open()
    {
        // The listener is stored only after Start succeeds, so a call after a failed start tries
        // again instead of returning an empty address.
        if (_listener is not null) return _address;
        // Binding to port 0 lets the system pick a free loopback port; the probe is stopped
        // straight away so that HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var address = $"http://localhost:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        (_listener, _address) = (listener, address);
        // Serve is not awaited, so Open returns as soon as the listener is up and requests are
        // handled in the background.
        _ = Serve(listener);
        return address;
    }

    async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes this wait throw one of the filtered
            // exceptions, which ends the loop quietly.
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // Each request runs on its own without being awaited, so a slow download for one page
            // does not hold up accepting the next request.
            _ = Answer(context);
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        // The page is built before any header is set. The length is the UTF-8 byte count, not the
        // character count, since Vietnamese letters take several bytes.
        var body = Encoding.UTF8.GetBytes(await Page());
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        try
        {
            // A write that fails because the browser went away or the reader was disposed is
            // dropped silently, since there is no one left to answer.
            await context.Response.OutputStream.WriteAsync(body, _stop.Token);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or OperationCanceledException) { }
    }

    async Task<string> Page()
    {
        // Read once per request, so a language change shows on the next refresh; L returns the
        // Vietnamese or English text to match.
        var en = english();
        string L(string vi, string e) => en ? e : vi;
        string text;
        try
        {
            // Any failure to download, decode or parse lands in the catch below and gives the
            // retry message instead of an error.
            var html = Encoding.UTF8.GetString(await _download(ReleaseUrl, _stop.Token));
            var report = PayrollReader.Parse(Feeds.Clean(html), ReleaseUrl, FastReleases.Payroll);
            // The fixed "yyyy-MM" form is what makes the month comparable with the scheduled
            // period below.
            var month = report.Month.ToString("yyyy-MM", CalendarData.En);
            // An earlier month than the latest scheduled period means that release is not out yet.
            var wanted = period();
            // Both periods are zero-padded "yyyy-MM" strings, so ordinal order is month order.
            // With month "2026-10" and wanted "2026-11" the comparison is negative and the
            // not-yet-out notice appears, and a null period never shows it. The lead and the
            // source come from the downloaded page and are HTML-encoded before they go into the
            // markup.
            text = $"<h1>{L("Nonfarm Mỹ · Tháng ", "US nonfarm payrolls · Month ")}{CalendarData.Month(month)}</h1>"
                + (wanted is not null && string.CompareOrdinal(month, wanted) < 0
                    ? $"<p><b>{L($"Báo cáo tháng {CalendarData.Month(wanted)} chưa được công bố. Nhấn F5 để kiểm tra lại.",
                        $"The report for {CalendarData.Month(wanted)} is not out yet. Press F5 to check again.")}</b></p>"
                    : "")
                + $"<p>{WebUtility.HtmlEncode(report.Lead)}</p>"
                + $"<p>{L("Nguồn: ", "Source: ")}{WebUtility.HtmlEncode(LanguageSettings.Source(report.Source, en))}</p>";
        }
        catch (Exception)
        {
            text = $"<p>{L("Chưa đọc được báo cáo Nonfarm mới nhất. Nhấn F5 để thử lại.", "Could not read the latest payrolls report. Press F5 to try again.")}</p>";
        }
        // The link to the release is added whether or not parsing succeeded, so the reader can
        // always open it directly.
        return $"<!DOCTYPE html><html lang=\"{L("vi", "en")}\"><head><meta charset=\"utf-8\"><title>{L("Nonfarm mới nhất", "Latest payrolls report")}</title></head><body>"
            + text + $"<p><a href=\"{ReleaseUrl}\">{L("Bản công bố của BLS ↗", "The BLS release ↗")}</a></p></body></html>";
    }

    public void Dispose()
    {
        // Cancelling first stops downloads and writes in flight before the listener goes away. If
        // Open never ran, the listener is null and only the cancel happens.
        _stop.Cancel();
        _listener?.Close();
    }
}
