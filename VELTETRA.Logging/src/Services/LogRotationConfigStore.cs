using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace VELTETRA.Logging.Services;

/// <summary>
/// Tunables for the dated DB-file rotation. Persisted to
/// <c>logs.config.json</c> in the
/// configured directory (default <c>~/.veltetra/</c>).
///
/// The schema is intentionally tiny so the file stays human-readable.
/// </summary>
public sealed class LogRotationSettings
{
    public const int DefaultRetentionDays = 30;
    public const int MinRetentionDays = 1;
    public const int MaxRetentionDays = 3650; // 10 years — sanity cap.

    [JsonPropertyName("retentionDays")]
    public int RetentionDays { get; set; } = DefaultRetentionDays;

    /// <summary>
    /// Get hands out copies, so callers cannot change the cached settings except through Update.
    /// </summary>
    public LogRotationSettings Clone() => new()
    {
        RetentionDays = RetentionDays,
    };

    /// <summary>Retention days clamped to <see cref="MinRetentionDays"/>..<see cref="MaxRetentionDays"/>.</summary>
    public int ClampedRetentionDays => RetentionDays < MinRetentionDays
        ? MinRetentionDays
        : RetentionDays > MaxRetentionDays ? MaxRetentionDays : RetentionDays;
}

/// <summary>
/// File-backed singleton that holds the current <see cref="LogRotationSettings"/>.
/// Writes go through a temporary file that is then moved over the target.
/// </summary>
public sealed class LogRotationConfigStore : ILogRotationConfigStore
{
    public const string FileName = "logs.config.json";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    private readonly object _lock = new();
    private LogRotationSettings _cache;

    public LogRotationConfigStore(IConfiguration? configuration = null)
    {
        // Logging:ConfigPath overrides the directory, otherwise ~/.veltetra under the user profile
        // is used. The directory is created up front so later writes do not fail on a missing
        // folder.
        string directory = configuration?["Logging:ConfigPath"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".veltetra");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, FileName);
        // A missing, unreadable or malformed file yields defaults. A JSON literal null also
        // deserializes to null and falls back.
        _cache = LoadFromDisk() ?? new LogRotationSettings();
    }

    public LogRotationSettings Get()
    {
        lock (_lock) return _cache.Clone();
    }

    public void Update(LogRotationSettings settings)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        lock (_lock)
        {
            // Stored values are clamped to 1..3650; for example, 0 is saved as 1 and 5000 as 3650.
            var copy = new LogRotationSettings
            {
                RetentionDays = settings.ClampedRetentionDays,
            };
            string json = JsonSerializer.Serialize(copy, JsonOpts);
            string tmp = _path + ".tmp";
            // Writing a temp file and moving it over the target means the file is never left
            // half-written. The cache changes only after the move succeeds.
            File.WriteAllText(tmp, json);
            File.Move(tmp, _path, overwrite: true);
            _cache = copy;
        }
    }

    private LogRotationSettings? LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // Values read here are not clamped. ClampedRetentionDays gives the bounded value.
            return JsonSerializer.Deserialize<LogRotationSettings>(File.ReadAllText(_path), JsonOpts);
        }
        catch
        {
            return null;
        }
    }
}
