using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VELTETRA.Persistence.Encrypted.Exceptions;
using VELTETRA.Persistence.Encrypted.Host.Schemas;
using VELTETRA.Persistence.Encrypted.Schemas;
using SQLite;

namespace VELTETRA.Persistence.Encrypted;

/// <summary>
/// Connection management for SQLCipher-encrypted SQLite databases.
/// Uses SecureKeyBuffer (unmanaged memory) for the encryption key — the
/// password string is immediately converted and exists only momentarily.
///
/// Generic: the schema initializer is a delegate injected by the caller.
/// When none is given, the config DB schema is used.
/// </summary>
public class EncryptedDatabaseConnectionManager
{
    /// <summary>
    /// Null means locked. HasMasterPassword and the connection guards depend on it.
    /// </summary>
    private SecureKeyBuffer? _secureKey;
    private string? _hashedMasterPassword;
    private string? _databasePath;
    private bool _isInitialized;

    private readonly ILogger<EncryptedDatabaseConnectionManager> _logger;
    private readonly IConfiguration? _configuration;
    private readonly Action<SQLiteConnection> _schemaInitializer;
    private readonly string _name;
    private readonly string? _defaultPath;

    /// <summary>
    /// SQLiteConnection's static constructor is forced to run first, so it cannot later overwrite
    /// the provider set below.
    /// </summary>
    static EncryptedDatabaseConnectionManager()
    {
        // sqlite-net's static constructor installs the plain e_sqlite3 provider, which ignores
        // "pragma key"; replace it with SQLite3 Multiple Ciphers so the databases are encrypted.
        RuntimeHelpers.RunClassConstructor(typeof(SQLiteConnection).TypeHandle);
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3mc());
    }

    /// <param name="schemaInitializer">Creates this manager's tables.</param>
    /// <param name="name">Manager name for logging/diagnostics.</param>
    /// <param name="defaultPath">Explicit database path; overrides configuration resolution.</param>
    public EncryptedDatabaseConnectionManager(
        ILogger<EncryptedDatabaseConnectionManager> logger,
        IConfiguration? configuration = null,
        Action<SQLiteConnection>? schemaInitializer = null,
        string? name = null,
        string? defaultPath = null)
    {
        _logger = logger;
        _configuration = configuration;
        // These defaults make a bare manager the config DB named "config". The factory's Create
        // instead requires both values.
        _schemaInitializer = schemaInitializer ?? ConfigDbSchema.CreateTables;
        _name = name ?? "config";
        _defaultPath = defaultPath;
    }

    public bool IsInitialized => _isInitialized;
    public bool HasMasterPassword => _secureKey != null;
    public string? HashedMasterPassword => _hashedMasterPassword;
    public string? DatabasePath => _databasePath;
    public string Name => _name;

    /// <summary>
    /// Set the master password and store its hash. Does NOT open the database.
    /// The database remains locked until CreateDatabase() or Initialize() is called.
    /// </summary>
    /// <param name="masterPassword">Raw password — converted to secure buffer immediately.</param>
    /// <param name="hashedMasterPassword">Pre-computed password hash for identity/verification.</param>
    public void SetMasterPassword(string masterPassword, string hashedMasterPassword)
    {
        if (string.IsNullOrWhiteSpace(masterPassword))
            throw new ArgumentException("Master password cannot be null or empty.", nameof(masterPassword));
        if (string.IsNullOrWhiteSpace(hashedMasterPassword))
            throw new ArgumentException("Hashed master password cannot be null or empty.", nameof(hashedMasterPassword));

        // The previous buffer is disposed before it is replaced. _isInitialized and the database
        // path are left unchanged.
        _secureKey?.Dispose();
        _secureKey = SecureKeyBuffer.FromPassword(masterPassword);
        _hashedMasterPassword = hashedMasterPassword;
    }

    /// <summary>
    /// Create and initialize the database with the previously set master password.
    /// Creates directories, sets permissions, initializes tables, and opens the connection.
    /// Call SetMasterPassword() first to provide the key.
    /// </summary>
    public void CreateDatabase(string? databasePath = null)
    {
        if (_secureKey == null)
            throw new InvalidOperationException("Master password not set. Call SetMasterPassword() first.");

        InitializeInternal(databasePath);
    }

    /// <summary>
    /// Set the master password and immediately create the database (combined convenience method).
    /// </summary>
    public void Initialize(string masterPassword, string? databasePath = null)
    {
        // Unlike SetMasterPassword, this sets no hash, so HashedMasterPassword keeps any earlier
        // value or stays null.
        if (string.IsNullOrWhiteSpace(masterPassword))
            throw new ArgumentException("Master password cannot be null or empty.", nameof(masterPassword));

        _secureKey?.Dispose();
        _secureKey = SecureKeyBuffer.FromPassword(masterPassword);

        InitializeInternal(databasePath);
    }

    private void InitializeInternal(string? databasePath)
    {
        // A null, empty or whitespace path falls back to ResolveDefaultPath.
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            _databasePath = ResolveDefaultPath();
        }
        else
        {
            _databasePath = databasePath;
        }

        var directory = Path.GetDirectoryName(_databasePath);
        // A bare file name gives an empty directory. EnsureDirectoryWithRestrictivePermissions
        // then skips creation and permission changes.
        EnsureDirectoryWithRestrictivePermissions(directory!);

        try
        {
            // The keyed connection is opened only to run the schema initializer and is then
            // disposed. Any failure in opening or creating tables goes to the catch below.
            using (var connection = CreateConnectionInternal())
            {
                _schemaInitializer(connection);
                _logger.LogInformation("Encrypted database [{Name}] initialized at {DatabasePath}", _name, _databasePath);
            }

            // Owner read/write only, applied after the file exists. Failure is only logged and
            // does not fail initialization.
            if (File.Exists(_databasePath))
            {
                if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                {
                    try
                    {
                        File.SetUnixFileMode(_databasePath, UnixFileMode.UserWrite | UnixFileMode.UserRead);
                    }
                    catch (Exception permEx)
                    {
                        _logger.LogWarning(permEx, "Failed to set file permissions on {DatabasePath}", _databasePath);
                    }
                }
            }

            // This is set last, so any failure above leaves the manager uninitialized.
            _isInitialized = true;
        }
        catch (Exception ex)
        {
            // On failure the key and path are discarded. The password must be set again before
            // CreateDatabase can be retried.
            _secureKey?.Dispose();
            _secureKey = null;
            var failedPath = _databasePath;
            _databasePath = null;
            _logger.LogError(ex, "Failed to initialize encrypted database [{Name}] at {DatabasePath}", _name, failedPath);
            throw;
        }
    }

    /// <summary>
    /// Precedence: the explicit defaultPath, then "Persistence:DatabasePath" as a directory, then
    /// ~/.veltetra. E.g. Persistence:DatabasePath=/data gives /data/config.db.
    /// </summary>
    private string ResolveDefaultPath()
    {
        if (!string.IsNullOrWhiteSpace(_defaultPath))
            return _defaultPath;

        return Path.Combine(
            _configuration?["Persistence:DatabasePath"]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".veltetra"),
            "config.db");
    }

    private void EnsureDirectoryWithRestrictivePermissions(string directory)
    {
        if (string.IsNullOrEmpty(directory)) return;

        // Owner-only rwx is applied even when the directory already existed. Failure is only
        // logged.
        Directory.CreateDirectory(directory);

        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            try
            {
                File.SetUnixFileMode(directory,
                    UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to set directory permissions on {DataDir}", directory);
            }
        }
    }

    /// <summary>
    /// Export the raw key bytes (for key derivation or verification flows).
    /// Caller MUST clear the returned array when done.
    /// </summary>
    public byte[]? ExportKeyBytes()
    {
        // Returns null when no key is held, e.g. after Close or a failed initialization.
        return _secureKey?.ToManagedBytes();
    }

    /// <summary>
    /// Close the database and clear the password from memory.
    /// </summary>
    public void Close()
    {
        // _databasePath is kept. Both CreateConnection methods still throw because _isInitialized
        // is false, and reopening needs a password and CreateDatabase or Initialize again.
        _secureKey?.Dispose();
        _secureKey = null;
        _hashedMasterPassword = null;
        _isInitialized = false;

        _logger.LogInformation("Encrypted database [{Name}] connection manager closed (password cleared from memory)", _name);
    }

    /// <summary>
    /// Create a synchronous SQLite connection with SQLCipher encryption.
    /// </summary>
    /// <exception cref="DatabaseNotInitializedException">Database not initialized.</exception>
    public SQLiteConnection CreateConnection()
    {
        // All three must hold. A failed initialization clears the key and path, and Close clears
        // the flag.
        if (!_isInitialized || _secureKey == null || string.IsNullOrEmpty(_databasePath))
        {
            throw new DatabaseNotInitializedException(
                $"Connection manager [{_name}] not initialized. Call Initialize() with master password first.");
        }

        try
        {
            return CreateConnectionInternal();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create database connection [{Name}]", _name);
            throw;
        }
    }

    /// <summary>
    /// Create an async SQLite connection with SQLCipher encryption.
    /// </summary>
    /// <exception cref="DatabaseNotInitializedException">Database not initialized.</exception>
    public SQLiteAsyncConnection CreateAsyncConnection()
    {
        if (!_isInitialized || _secureKey == null || string.IsNullOrEmpty(_databasePath))
        {
            throw new DatabaseNotInitializedException(
                $"Connection manager [{_name}] not initialized. Call Initialize() with master password first.");
        }

        try
        {
            var connectionString = CreateConnectionString();
            return new SQLiteAsyncConnection(connectionString);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create async database connection [{Name}]", _name);
            throw;
        }
    }

    private SQLiteConnectionString CreateConnectionString()
    {
        // The key reaches sqlite-net as a UTF-8 string. The byte copy is cleared in finally, even
        // when building the connection string throws.
        var keyBytes = _secureKey!.ToManagedBytes();
        try
        {
            var key = Encoding.UTF8.GetString(keyBytes);
            // The second argument is sqlite-net's storeDateTimeAsTicks.
            return new SQLiteConnectionString(_databasePath!, true, key);
        }
        finally
        {
            // Clear managed copy after string creation
            Array.Clear(keyBytes, 0, keyBytes.Length);
        }
    }

    /// <summary>
    /// Skips the initialization check because InitializeInternal calls it before _isInitialized is
    /// set.
    /// </summary>
    private SQLiteConnection CreateConnectionInternal()
    {
        var connectionString = CreateConnectionString();
        return new SQLiteConnection(connectionString);
    }
}

/// <summary>
/// Factory for <see cref="EncryptedDatabaseConnectionManager"/>.
/// The <see cref="SecureKeyBuffer"/> is not created at construction (it lives inside the manager,
/// set later via SetMasterPassword).
/// </summary>
public class EncryptedDatabaseConnectionManagerFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfiguration? _configuration;

    public EncryptedDatabaseConnectionManagerFactory(
        ILoggerFactory loggerFactory,
        IConfiguration? configuration = null)
    {
        _loggerFactory = loggerFactory;
        _configuration = configuration;
    }

    /// <summary>Create a manager with the given schema initializer, a non-empty name,
    /// and an optional explicit path.</summary>
    public EncryptedDatabaseConnectionManager Create(
        Action<SQLiteConnection> schemaInitializer,
        string name,
        string? defaultPath = null)
    {
        // Unlike the manager's constructor, this method does not fall back to the config-DB
        // defaults.
        if (schemaInitializer == null) throw new ArgumentNullException(nameof(schemaInitializer));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Manager name required.", nameof(name));
        return new EncryptedDatabaseConnectionManager(
            _loggerFactory.CreateLogger<EncryptedDatabaseConnectionManager>(),
            _configuration,
            schemaInitializer,
            name,
            defaultPath);
    }

    /// <summary>Convenience: the config DB.</summary>
    public EncryptedDatabaseConnectionManager CreateForConfigDb() =>
        Create(ConfigDbSchema.CreateTables, "config");

    /// <summary>Convenience: the local host DB at ~/.veltetra/hosts/local/host.db.</summary>
    public EncryptedDatabaseConnectionManager CreateForLocalHostDb()
    {
        // The fixed path bypasses configuration. A non-blank path given to CreateDatabase or
        // Initialize still overrides it.
        return Create(
            HostDbSchema.CreateTables,
            "local-host",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".veltetra", "hosts", "local", "host.db"));
    }
}
