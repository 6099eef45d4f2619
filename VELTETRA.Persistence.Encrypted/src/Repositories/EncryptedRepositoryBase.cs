/*
 * Gives subclasses async CRUD for one entity type T over the encrypted database: each method asks
 * the shared connection manager for a fresh SQLiteAsyncConnection and runs one sqlite-net call on
 * it. CreateAsyncConnection throws DatabaseNotInitializedException until the manager has been
 * initialized with a master password, so every method here fails that way before then.
 */
using Microsoft.Extensions.Logging;
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// Base repository for SQLCipher-encrypted SQLite databases. Connections are
/// created on demand from <see cref="EncryptedDatabaseConnectionManager"/>.
/// Changes are immediately written to the encrypted database file.
/// </summary>
public abstract class EncryptedRepositoryBase<T> where T : class, new()
{
    protected readonly EncryptedDatabaseConnectionManager _connectionManager;
    protected readonly ILogger _logger;

    protected EncryptedRepositoryBase(
        EncryptedDatabaseConnectionManager connectionManager,
        ILogger logger)
    {
        _connectionManager = connectionManager;
        _logger = logger;
    }

    /// <summary>
    /// Looks up by primary key and yields null when no row has that id.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(int id)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.FindAsync<T>(id);
    }

    public virtual async Task<List<T>> GetAllAsync()
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.Table<T>().ToListAsync();
    }

    /// <summary>
    /// Returns the row count that sqlite-net reports, not a key.
    /// </summary>
    public virtual async Task<int> InsertAsync(T entity)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.InsertAsync(entity);
    }

    public virtual async Task<int> UpdateAsync(T entity)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.UpdateAsync(entity);
    }

    public virtual async Task<int> DeleteAsync(T entity)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.DeleteAsync(entity);
    }

    /// <summary>
    /// Deletes by primary key without loading the entity first, and returns the affected row count,
    /// which is 0 when no row matched.
    /// </summary>
    public virtual async Task<int> DeleteByIdAsync(int id)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.DeleteAsync<T>(id);
    }

    public virtual async Task<int> CountAsync()
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.Table<T>().CountAsync();
    }

    /// <summary>
    /// Maps result columns onto T by name. The args are bound as SQL parameters in order, so values
    /// belong there rather than in the query text.
    /// </summary>
    protected virtual async Task<List<T>> QueryAsync(string query, params object[] args)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.QueryAsync<T>(query, args);
    }

    protected virtual async Task<int> ExecuteAsync(string query, params object[] args)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.ExecuteAsync(query, args);
    }
}
