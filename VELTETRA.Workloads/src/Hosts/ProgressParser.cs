using System.Globalization;
using System.Text.RegularExpressions;

namespace VELTETRA.Workloads.Hosts
{
    /// <summary>
    /// Parses tool stdout for download progress information and updates an
    /// <see cref="InstallProgress"/> in place. Recognises lines such as:
    /// <list type="bullet">
    ///   <item>" 27%|█████...| 1.21M/4.51M [00:02<00:05, 567K/s"</item>
    ///   <item>" 50% |██...| 26.0MB/52.0MB  5.7MB/s  eta 0:00:04"</item>
    /// </list>
    /// Percent, bytes, speed, and time-remaining are matched independently.
    /// Unknown fields stay null rather than failing the whole parse.
    /// </summary>
    public static class ProgressParser
    {
        private static readonly Regex PercentRegex =
            new(@"(\d+)%\|?", RegexOptions.Compiled);

        // Matches "1.21M/4.51M" or "26.0MB/52.0MB".
        private static readonly Regex BytesRegex =
            new(@"([\d.]+)\s*([KMGT])(?:i?B)?\s*/\s*([\d.]+)\s*([KMGT])(?:i?B)?", RegexOptions.Compiled);

        private static readonly Regex SpeedRegex =
            new(@"([\d.]+)\s*([KMGT](?:i?B)?)/s", RegexOptions.Compiled);

        private static readonly Regex TimeRemainingRegex =
            new(@"(?:<|eta\s+)(\d+:\d+(?::\d+)?)", RegexOptions.Compiled);

        // Leading label before the percent: "llama-server-b1.zip: 6%|██..." → "llama-server-b1.zip".
        private static readonly Regex LabelRegex =
            new(@"^(.*?):\s*\d+%", RegexOptions.Compiled);

        /// <summary>
        /// Extracts the leading label (filename) from a progress line, or null
        /// when the line doesn't carry one. Used by the engine to switch the
        /// install-progress banner from the manifest component name to the
        /// actual file being transferred.
        /// </summary>
        public static string? ExtractLabel(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            var m = LabelRegex.Match(line);
            if (!m.Success) return null;
            return m.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Updates <paramref name="progress"/> with any progress signal in
        /// <paramref name="line"/>. Returns true if a parseable progress field
        /// was detected; false if the line is unrelated to progress.
        /// </summary>
        public static bool TryParse(string? line, InstallProgress progress)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;

            bool anySignal = false;

            var pm = PercentRegex.Match(line);
            if (pm.Success && int.TryParse(pm.Groups[1].Value, out var pct))
            {
                progress.PercentComplete = pct;
                anySignal = true;
            }

            var bm = BytesRegex.Match(line);
            if (bm.Success)
            {
                var downloaded = ParseSize(bm.Groups[1].Value, bm.Groups[2].Value);
                var total      = ParseSize(bm.Groups[3].Value, bm.Groups[4].Value);
                if (downloaded > 0)
                {
                    progress.BytesDownloaded = downloaded;
                    progress.TotalBytes      = total;
                    anySignal = true;
                }
            }

            var sm = SpeedRegex.Match(line);
            if (sm.Success)
            {
                var value = sm.Groups[1].Value;
                var unit  = sm.Groups[2].Value;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                {
                    progress.Speed = $"{(long)v} {unit}/s";
                }
                else
                {
                    progress.Speed = value + " " + unit + "/s";
                }
                anySignal = true;
            }

            var tm = TimeRemainingRegex.Match(line);
            if (tm.Success)
            {
                progress.TimeRemaining = tm.Groups[1].Value;
                anySignal = true;
            }

            if (anySignal)
            {
                // Once real numeric progress appears, drop any placeholder
                // message so the UI shows the live numbers rather than the
                // most recent intermediate marker.
                progress.Message = null;
            }

            return anySignal;
        }

        private static long ParseSize(string number, string suffix)
        {
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                return 0;
            return suffix.ToUpperInvariant() switch
            {
                "K" => (long)(n * 1024),
                "M" => (long)(n * 1024 * 1024),
                "G" => (long)(n * 1024 * 1024 * 1024),
                "T" => (long)(n * 1024 * 1024 * 1024 * 1024),
                _   => (long)n
            };
        }
    }
}
