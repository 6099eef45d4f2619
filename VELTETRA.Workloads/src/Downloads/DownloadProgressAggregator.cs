using System.Text.RegularExpressions;

namespace VELTETRA.Workloads.Downloads;

/// <summary>
/// Aggregates per-file download progress into overall install progress.
///
/// TotalBytes comes from the known total passed to the constructor; if that is
/// unknown, it falls back to the sum of the per-file totals observed so far.
/// Overall percent is always recomputed here against that total, so a fresh
/// file does not reset the bar to 0. The time remaining is derived from the
/// most recent byte rate.
///
/// Output: per-input <see cref="Snapshot"/> with cumulative bytes and percent
/// recomputed against the overall total. State is keyed by file name so the
/// "sum" fallback handles files completing out of order.
/// </summary>
public sealed class DownloadProgressAggregator
{
    public readonly record struct Snapshot(
        long BytesDownloaded,
        long TotalBytes,
        int PercentComplete,
        string? Speed,
        string? TimeRemaining);

    private readonly Dictionary<string, long> _fileDownloaded = new();
    private readonly Dictionary<string, long> _fileTotal      = new();
    private readonly long? _knownTotalBytes;
    private string? _lastSpeed;
    private long _lastSpeedBytesPerSec;

    public DownloadProgressAggregator(long? knownTotalBytes)
    {
        _knownTotalBytes = knownTotalBytes is > 0 ? knownTotalBytes : null;
    }

    // Speed tokens like "567 KB/s", "1 MiB/s", "42.5KB/s", "567 K/s".
    private static readonly Regex SpeedRegex =
        new(@"([\d.]+)\s*([KMGT]?)(?:i?B)?/s", RegexOptions.Compiled);

    /// <summary>
    /// Observe a per-file progress signal. When the signal carries a byte
    /// counter and a label, return a fresh overall <see cref="Snapshot"/> the
    /// caller can push to <see cref="InstallProgress"/>. Returns <c>null</c>
    /// when the signal carries no bytes or no label.
    /// </summary>
    public Snapshot? Observe(
        string? label,
        long? bytesDownloaded,
        long? fileTotalBytes,
        string? speed)
    {
        if (bytesDownloaded is null || string.IsNullOrEmpty(label)) return null;

        if (!_fileDownloaded.TryGetValue(label, out var prev) || bytesDownloaded.Value >= prev)
            _fileDownloaded[label] = bytesDownloaded.Value;

        if (fileTotalBytes is > 0)
            _fileTotal[label] = fileTotalBytes.Value;

        if (!string.IsNullOrEmpty(speed))
        {
            _lastSpeed = speed;

            // Track the raw byte rate so we can derive the ETA. An unparseable
            // speed returns 0 and we keep the previous known rate.
            var bps = ParseSpeedBytesPerSec(speed);
            if (bps > 0) _lastSpeedBytesPerSec = bps;
        }

        long downloaded = 0;
        foreach (var d in _fileDownloaded.Values) downloaded += d;

        long total = _knownTotalBytes ?? SumKnownFileTotals();
        // If more bytes were downloaded than the known total, trust the
        // downloaded count — but don't let percent overflow. An unknown
        // total (0) stays unknown rather than reading as 100%.
        if (total > 0 && total < downloaded) total = downloaded;

        var pct = total > 0 ? (int)Math.Min(100, downloaded * 100 / total) : 0;

        // ETA = bytes remaining / current byte rate. Only meaningful when we
        // actually have a known total bigger than what we've downloaded and
        // a non-zero rate. Otherwise leave null so the UI hides the ETA cleanly
        // rather than showing nonsense.
        string? etaText = null;
        if (_lastSpeedBytesPerSec > 0 && total > downloaded)
        {
            var remaining = total - downloaded;
            var seconds = remaining / _lastSpeedBytesPerSec;
            etaText = FormatEta(seconds);
        }

        return new Snapshot(
            BytesDownloaded: downloaded,
            TotalBytes: total,
            PercentComplete: pct,
            Speed: _lastSpeed,
            TimeRemaining: etaText);
    }

    private long SumKnownFileTotals()
    {
        long sum = 0;
        foreach (var t in _fileTotal.Values) sum += t;
        return sum;
    }

    private static long ParseSpeedBytesPerSec(string speed)
    {
        var m = SpeedRegex.Match(speed);
        if (!m.Success)                                                  return 0;
        if (!double.TryParse(m.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var n))                                              return 0;
        return m.Groups[2].Value.ToUpperInvariant() switch
        {
            "K" => (long)(n * 1024),
            "M" => (long)(n * 1024 * 1024),
            "G" => (long)(n * 1024L * 1024 * 1024),
            "T" => (long)(n * 1024L * 1024 * 1024 * 1024),
            _   => (long)n
        };
    }

    private static string FormatEta(long seconds)
    {
        // Format as m:ss (or H:mm:ss past an hour).
        if (seconds >= 3600) return $"{seconds / 3600}:{(seconds % 3600) / 60:D2}:{seconds % 60:D2}";
        return $"{seconds / 60}:{seconds % 60:D2}";
    }
}
