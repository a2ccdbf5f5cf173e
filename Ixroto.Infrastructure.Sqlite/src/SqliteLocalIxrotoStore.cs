using Microsoft.Data.Sqlite;

namespace Ixroto.Infrastructure.Sqlite;

/// <summary>
/// The till's local SQLite database. Ids are stored as hyphenated text, amounts as invariant
/// text, times as round-trip ("O") text and enums by name; each call opens its own connection.
/// </summary>
public sealed partial class SqliteLocalIxrotoStore
{
    private readonly string _connectionString;

    public SqliteLocalIxrotoStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Creates the tables a new database lacks and adds the columns that a database made by an
    /// older version lacks. Each command runs on its own: an ALTER whose column already exists
    /// (every ALTER on a new database) is passed over.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        foreach (var sql in SqliteSchema.Commands)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (SqliteException ex) when (ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
            {
            }
        }
    }
}
