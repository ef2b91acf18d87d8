/*
 * Immutable records hold market quotes, rate decisions and a snapshot of both, and Valid turns a
 * possibly incomplete snapshot into a checked copy or null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LichTin;

internal record MarketQuote(DateTimeOffset At, string Currency, string Title, string Actual, string Forecast, string Previous, string Source, string Url, DateTimeOffset? SourceUpdated = null);
internal record FedDecision(DateOnly Day, string Upper, string Range, string Url);
internal record MarketSnapshot(List<MarketQuote> Values, List<FedDecision> Decisions, Dictionary<string, DateTimeOffset> Checked, string Notice = "")
{
    internal static MarketSnapshot Empty() => new(new(), new(), new(), "");
    internal static MarketSnapshot? Valid(MarketSnapshot? m)
    {
        // One missing list rejects the whole snapshot rather than being repaired.
        if (m?.Values == null || m.Decisions == null || m.Checked == null)
            return null;
        // DistinctBy keeps the first entry per key, so quotes differing only in Url or figures
        // collapse to one, and decisions keep one per day, sorted ascending.
        return m with
        {
            Values = m.Values.Where(q => q != null && !string.IsNullOrEmpty(q.Title) && q.Actual != null && q.Forecast != null && q.Previous != null && MarketFeed.KnownLink(q.Url)).DistinctBy(q => (q.At, q.Currency, q.Title, q.Source)).ToList(),
            Decisions = m.Decisions.Where(d => d != null && MarketFeed.IsStatement(d.Url) && !string.IsNullOrEmpty(d.Upper)).DistinctBy(d => d.Day).OrderBy(d => d.Day).ToList(),
            Notice = m.Notice ?? ""
        };
    }
}
