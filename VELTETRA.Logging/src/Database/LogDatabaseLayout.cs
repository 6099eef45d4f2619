using System.Linq;

using Microsoft.Extensions.Configuration;

namespace VELTETRA.Logging.Database {
    /// <summary>
    /// Resolves the on-disk layout for the time-sharded log DB: the legacy single file plus the
    /// dated <c>operations.yyyy-MM-dd.db</c> family that replaces it.
    /// </summary>
    public sealed class LogDatabaseLayout {
        public const string LegacyFileName = "operations.legacy.db";
        private const string DatedFilePrefix = "operations.";
        private const string DatedFileSuffix = ".db";
        private const string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Must equal the length of DateFormat: "yyyy-MM-dd" is 10 characters.
        /// </summary>
        private const int DateFormatLength = 10;

        public string DataDir { get; }

        public LogDatabaseLayout(IConfiguration? configuration = null) {
            string? configured = configuration?["Logging:DatabasePath"];
            // A configured path is used as given; otherwise the default is the user profile's
            // .veltetra/logs.
            DataDir = configured ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".veltetra", "logs");
            // Creating the directory does nothing if it already exists, so every construction can
            // safely ensure it is there.
            Directory.CreateDirectory(DataDir);
        }

        /// <summary>
        /// The invariant culture keeps the file name's digits and calendar fixed whatever the
        /// machine's locale.
        /// </summary>
        public string PathForDate(DateTime utcDate) => Path.Combine(DataDir, $"{DatedFilePrefix}{utcDate.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)}{DatedFileSuffix}");

        /// <summary>
        /// Uses the UTC date, so today's file changes at UTC midnight, not at local midnight.
        /// </summary>
        public string TodayPath() => PathForDate(DateTime.UtcNow.Date);

        public string LegacyPath() => Path.Combine(DataDir, LegacyFileName);

        /// <summary>
        /// One-time migration: move the historical single-file DB out of the way so the legacy
        /// data is preserved under <see cref="LegacyFileName"/> and never conflicts with the
        /// dated files.
        /// </summary>
        public void MigrateLegacyFileIfPresent() {
            string legacySource = Path.Combine(DataDir, "operations.db");
            string legacyTarget = LegacyPath();
            try {
                // Skipped when the target already exists, so an earlier migration is never
                // overwritten; the source then stays where it is.
                if (System.IO.File.Exists(legacySource) && !System.IO.File.Exists(legacyTarget)) {
                    System.IO.File.Move(legacySource, legacyTarget);
                    // SQLite may have left WAL/SHM companions behind; move them along with the main file.
                    foreach (string ext in new[] { "-wal", "-shm" }) {
                        string src = legacySource + ext;
                        string dst = legacyTarget + ext;
                        if (System.IO.File.Exists(src) && !System.IO.File.Exists(dst)) {
                            // Companions move only after the main file has moved, and each one
                            // moves only if its target is free.
                            System.IO.File.Move(src, dst);
                        }
                    }
                }
            } catch {
                // Best effort; failures are ignored.
            }
        }

        /// <summary>All dated log files currently on disk, newest first.</summary>
        public IReadOnlyList<LogFile> ListDatedFiles() {
            // Each `?` matches a single character; the filter below keeps only files that
            // actually parse as a valid yyyy-MM-dd date.
            const string wildcard = DatedFilePrefix + "????-??-??" + DatedFileSuffix;
            // The wildcard only pre-filters names. A name that fits the pattern but is not a real
            // calendar date is dropped once its date parses to null.
            return Directory.EnumerateFiles(DataDir, wildcard)
                .Select(p => new LogFile(TryParseDate(Path.GetFileName(p)), p))
                .Where(f => f.Date != null)
                .OrderByDescending(f => f.Date!.Value)
                .ToArray();
        }

        /// <summary>
        /// Every known log DB on disk: the dated ones newest first, followed by the legacy
        /// single file if present.
        /// </summary>
        public IReadOnlyList<LogFile> ListAllFiles() {
            var result = new List<LogFile>(ListDatedFiles());
            string legacy = LegacyPath();
            // The legacy file goes last, with a null Date, so the dated files keep their
            // newest-first order.
            if (System.IO.File.Exists(legacy)) result.Add(new LogFile(null, legacy));
            return result;
        }

        private static DateTime? TryParseDate(string fileName) {
            if (!fileName.StartsWith(DatedFilePrefix, StringComparison.Ordinal)) return null;
            if (!fileName.EndsWith(DatedFileSuffix, StringComparison.Ordinal)) return null;
            // The shortest valid name is 11 + 10 + 3 = 24 characters. "operations.legacy.db" has
            // 20, so it is rejected here before Substring can throw.
            if (fileName.Length < DatedFilePrefix.Length + DateFormatLength + DatedFileSuffix.Length) return null;
            // The ten characters after the prefix; the styles make the parsed date's Kind Utc.
            string body = fileName.Substring(DatedFilePrefix.Length, DateFormatLength);
            // Must be exactly YYYY-MM-DD; reject anything else (e.g., legacy single-file names).
            return DateTime.TryParseExact(body, DateFormat, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var date) ? date.Date : null;
        }

        /// <summary>A physical log DB file. Date is null for the legacy single-file layout.</summary>
        public sealed record LogFile(DateTime? Date, string Path);
    }
}
