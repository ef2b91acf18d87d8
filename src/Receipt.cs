/*
 * Declares positional records: Data groups blocks, schedule, stats and optional markets and
 * receipts, while Item can link one Receipt through FirstResult.
 */
using System;

namespace LichTin;

internal record Receipt(
    DateTimeOffset At,
    string Currency,
    string Title,
    DateTimeOffset Seen,
    string Source,
    string Actual);

/// <summary>
/// Markets and Receipts default to null, so callers must check them before use.
/// </summary>
internal record Data(
    List<Block> Blocks,
    Dates Schedule,
    Stats Payrolls,
    MarketSnapshot? Markets = null,
    List<Receipt>? Receipts = null);

internal record Item(
    Econ Event,
    string Source,
    string Url,
    string Period = "",
    string ForecastSource = "",
    string PreviousSource = "",
    DateTimeOffset? ActualSourceUpdated = null,
    Receipt? FirstResult = null);
