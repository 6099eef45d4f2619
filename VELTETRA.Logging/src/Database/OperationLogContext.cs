/*
 * Maps LogEntry rows onto a SQLite file, chosen either by an explicit path or by the
 * LogDatabaseLayout resolved from configuration. The model marks the core text fields required and
 * length-limited, and declares single and composite indexes for the usual filters. EnsureCreated
 * builds the schema when the file has none. It then brings older files up to date by adding four
 * nullable columns and three indexes that may be absent, ignoring any error in that step. The path
 * is fixed once per instance and feeds the connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;

namespace VELTETRA.Logging.Database;

public class OperationLogContext : DbContext
{
    private readonly string _dbPath;

    public OperationLogContext(string dbPath)
    {
        // Null, empty and whitespace-only paths are refused, so the connection string never
        // carries a blank Data Source.
        if (string.IsNullOrWhiteSpace(dbPath))
            throw new ArgumentException("dbPath is required", nameof(dbPath));

        _dbPath = dbPath;
    }

    public OperationLogContext(IConfiguration? configuration = null)
    {
        var layout = new LogDatabaseLayout(configuration);
        // Resolved once here, so an instance keeps using this file for its whole lifetime.
        _dbPath = layout.TodayPath();
    }

    public DbSet<LogEntry> LogEntries { get; set; } = null!;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // EF Core calls this when the context first needs its provider; the stored path is
        // inserted into the connection string as-is.
        optionsBuilder.UseSqlite($"Data Source={_dbPath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LogEntry>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Id).ValueGeneratedOnAdd();
            
            entity.Property(e => e.Timestamp).IsRequired();
            entity.Property(e => e.Level).IsRequired().HasMaxLength(20);
            entity.Property(e => e.Category).IsRequired().HasMaxLength(100);
            entity.Property(e => e.Operation).IsRequired().HasMaxLength(100);
            entity.Property(e => e.Message).IsRequired();
            entity.Property(e => e.RunId).IsRequired().HasMaxLength(50);

            // Add indexes for performance
            entity.HasIndex(e => e.RunId).HasDatabaseName("IX_LogEntries_RunId");
            entity.HasIndex(e => e.Timestamp).HasDatabaseName("IX_LogEntries_Timestamp");
            entity.HasIndex(e => e.Level).HasDatabaseName("IX_LogEntries_Level");
            entity.HasIndex(e => e.Category).HasDatabaseName("IX_LogEntries_Category");
            entity.HasIndex(e => e.Operation).HasDatabaseName("IX_LogEntries_Operation");
            entity.HasIndex(e => e.OperationId).HasDatabaseName("IX_LogEntries_OperationId");
            entity.HasIndex(e => e.CorrelationId).HasDatabaseName("IX_LogEntries_CorrelationId");
            entity.HasIndex(e => e.Source).HasDatabaseName("IX_LogEntries_Source");
            entity.HasIndex(e => e.CapabilityId).HasDatabaseName("IX_LogEntries_CapabilityId");
            entity.HasIndex(e => e.HostId).HasDatabaseName("IX_LogEntries_HostId");

            // Composite index for common query patterns
            entity.HasIndex(e => new { e.RunId, e.Timestamp })
                  .HasDatabaseName("IX_LogEntries_RunId_Timestamp");
            entity.HasIndex(e => new { e.Timestamp, e.Level, e.Operation })
                  .HasDatabaseName("IX_LogEntries_Timestamp_Level_Operation");
        });
    }

    public void EnsureCreated()
    {
        // EnsureCreated leaves an existing database untouched, so files made before the ingest
        // columns existed need the follow-up step.
        Database.EnsureCreated();
        MigrateAddIngestColumns();
    }

    private void MigrateAddIngestColumns()
    {
        // Modern SQLite supports ADD COLUMN. Check existing columns first to avoid errors.
        try
        {
            // Case-insensitive because SQLite column names are case-insensitive.
            var existing = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = Database.GetDbConnection().CreateCommand())
            {
                if (command.Connection!.State != System.Data.ConnectionState.Open)
                    command.Connection.Open();

                command.CommandText = "PRAGMA table_info(LogEntries);";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var colName = reader.GetString(1);
                    existing.Add(colName);
                }
            }

            var alterStatements = new[]
            {
                ("Source", "ALTER TABLE LogEntries ADD COLUMN Source TEXT NULL;"),
                ("SourceId", "ALTER TABLE LogEntries ADD COLUMN SourceId TEXT NULL;"),
                ("CapabilityId", "ALTER TABLE LogEntries ADD COLUMN CapabilityId TEXT NULL;"),
                ("HostId", "ALTER TABLE LogEntries ADD COLUMN HostId TEXT NULL;")
            };

            foreach (var (col, sql) in alterStatements)
            {
                // A file just created from the model already has the mapped columns, so these
                // ALTERs run only on older files.
                if (existing.Contains(col)) continue;
                using var cmd = Database.GetDbConnection().CreateCommand();
                cmd.CommandText = sql;
                // An error here jumps to the empty catch, leaving earlier columns added and later
                // ones missing.
                cmd.ExecuteNonQuery();
            }

            // Create helpful indexes (IF NOT EXISTS best effort for SQLite)
            foreach (var sql in new[]
            {
                "CREATE INDEX IF NOT EXISTS IX_LogEntries_Source ON LogEntries(Source);",
                "CREATE INDEX IF NOT EXISTS IX_LogEntries_CapabilityId ON LogEntries(CapabilityId);",
                "CREATE INDEX IF NOT EXISTS IX_LogEntries_HostId ON LogEntries(HostId);"
            })
            {
                // IF NOT EXISTS makes reruns harmless; the names match the model's, so freshly
                // created files skip these too.
                using var cmd = Database.GetDbConnection().CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
        catch
        {
            // Best-effort, avoid startup failure due to environment-specific SQLite limitations.
        }
    }

    public string GetDatabasePath()
    {
        return _dbPath;
    }
}
