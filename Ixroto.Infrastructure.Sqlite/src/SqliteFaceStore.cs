/*
 * Stores face templates and daily attendance sightings for users in a SQLite database, keyed by
 * user id. Every public method first runs the schema initializer, then opens a fresh connection
 * for that single operation, so no connection or other state is kept between calls. Writes go
 * through the shared ExecuteAsync helper, which stores Guids as text; the read methods parse them
 * back with Guid.Parse. Attendance rows are keyed by user and a local-day string, and listing them
 * joins the template table to add display names.
 */
using Ixroto.Application.FaceRecognition;
using Microsoft.Data.Sqlite;

namespace Ixroto.Infrastructure.Sqlite;

/// <summary>SQLite persistence for face enrollments and attendance sightings.</summary>
public sealed class SqliteFaceStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Zero-padded year-month-day text sorts the same way the dates do, which lets the range query
    /// compare days as plain strings.
    /// </summary>
    private const string DayFormat = "yyyy-MM-dd";

    public SqliteFaceStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Builds a new SqliteLocalIxrotoStore on the same connection string and awaits its
    /// InitializeAsync before each operation.
    /// </summary>
    private Task EnsureSchemaAsync(CancellationToken cancellationToken)
    {
        return new SqliteLocalIxrotoStore(_connectionString).InitializeAsync(cancellationToken);
    }

    public Task UpsertFaceTemplatesAsync(
        Guid userId,
        string displayName,
        PersonTemplates templates,
        CancellationToken cancellationToken)
    {
        // The token is also passed to Task.Run, so a token cancelled before the work starts
        // cancels the task without touching the database.
        return Task.Run(async () =>
        {
            ArgumentNullException.ThrowIfNull(templates);
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // One row per user: a second call for the same user replaces the name, the serialized
            // samples and the timestamp rather than adding a row. The round-trip "O" timestamp is
            // what DateTimeOffset.Parse reads back in ListFaceTemplatesAsync.
            await ExecuteAsync(
                connection,
                """
                insert into face_templates(user_id, display_name, samples, updated_at_utc)
                values($user, $name, $samples, $updated)
                on conflict(user_id) do update set
                    display_name = excluded.display_name,
                    samples = excluded.samples,
                    updated_at_utc = excluded.updated_at_utc;
                """,
                cancellationToken,
                ("$user", userId),
                ("$name", displayName),
                ("$samples", templates.ToBytes()),
                ("$updated", DateTimeOffset.UtcNow.ToString("O"))).ConfigureAwait(false);
        }, cancellationToken);
    }

    public Task<IReadOnlyList<FaceTemplateRecord>> ListFaceTemplatesAsync(CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<FaceTemplateRecord>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            // Rows come back sorted by display name.
            command.CommandText = """
                select user_id, display_name, samples, updated_at_utc
                from face_templates
                order by display_name;
                """;
            var result = new List<FaceTemplateRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The id column holds the Guid text written by ExecuteAsync.
                var userId = Guid.Parse(reader.GetString(0));
                PersonTemplates templates;
                try
                {
                    // A row whose samples blob fails to deserialize with InvalidDataException is
                    // skipped, so the result can hold fewer records than the table. Any other
                    // exception ends the whole listing.
                    templates = PersonTemplates.FromBytes(userId, (byte[])reader.GetValue(2));
                }
                catch (InvalidDataException)
                {
                    continue;
                }

                result.Add(new FaceTemplateRecord(
                    userId,
                    reader.GetString(1),
                    templates,
                    DateTimeOffset.Parse(reader.GetString(3))));
            }

            return result;
        }, cancellationToken);
    }

    public Task DeleteFaceTemplatesAsync(Guid userId, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await ExecuteAsync(
                connection,
                "delete from face_templates where user_id = $user;",
                cancellationToken,
                ("$user", userId)).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>Records one sighting; the first of the local day creates the attendance row.</summary>
    public Task RecordSightingAsync(Guid userId, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        // Only the UTC form of the instant is stored in the first-seen and last-seen columns.
        var timestamp = nowUtc.ToUniversalTime();
        // The day key comes from the machine's local clock, not UTC. For example, a sighting at
        // 23:30 UTC on a UTC+2 machine counts toward the next local day.
        var day = DateOnly.FromDateTime(nowUtc.ToLocalTime().DateTime).ToString(DayFormat);
        return Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // The first sighting of a user on a day inserts first_seen = last_seen = now with a
            // count of 1. Each later one on the same day moves last_seen and adds one, leaving
            // first_seen unchanged, so a third sighting shows a count of 3.
            await ExecuteAsync(
                connection,
                """
                insert into face_attendance(user_id, day, first_seen_utc, last_seen_utc, sightings)
                values($user, $day, $now, $now, 1)
                on conflict(user_id, day) do update set
                    last_seen_utc = excluded.last_seen_utc,
                    sightings = sightings + 1;
                """,
                cancellationToken,
                ("$user", userId),
                ("$day", day),
                ("$now", timestamp.ToString("O"))).ConfigureAwait(false);
        }, cancellationToken);
    }

    public Task<IReadOnlyList<FaceAttendanceRecord>> ListAttendanceAsync(DateOnly day, CancellationToken cancellationToken)
    {
        // A single day is a range whose two bounds are equal.
        return ListAttendanceRangeAsync(day, day, cancellationToken);
    }

    public Task<IReadOnlyList<FaceAttendanceRecord>> ListAttendanceRangeAsync(
        DateOnly fromDay,
        DateOnly toDay,
        CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<FaceAttendanceRecord>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            // Both bounds are inclusive, so a fromDay later than toDay matches no rows. The left
            // join keeps attendance rows for users with no template, giving them an empty name
            // that sorts first within its day. Days are listed newest first, then by name.
            command.CommandText = """
                select a.user_id, coalesce(t.display_name, ''), a.day, a.first_seen_utc, a.last_seen_utc, a.sightings
                from face_attendance a
                left join face_templates t on t.user_id = a.user_id
                where a.day >= $from and a.day <= $to
                order by a.day desc, coalesce(t.display_name, '') asc;
                """;
            // The bounds are formatted with DayFormat so they compare correctly against the stored
            // day strings.
            command.Parameters.AddWithValue("$from", fromDay.ToString(DayFormat));
            command.Parameters.AddWithValue("$to", toDay.ToString(DayFormat));
            var result = new List<FaceAttendanceRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                result.Add(new FaceAttendanceRecord(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    DateOnly.ParseExact(reader.GetString(2), DayFormat),
                    DateTimeOffset.Parse(reader.GetString(3)),
                    DateTimeOffset.Parse(reader.GetString(4)),
                    reader.GetInt32(5)));
            }

            return result;
        }, cancellationToken);
    }

    /// <summary>
    /// Binds each name/value pair and runs the statement without reading any results. The caller
    /// owns the connection and must have opened it.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Guids are bound as their string form and null as DBNull. Any other value is passed
            // through unchanged.
            command.Parameters.AddWithValue(name, value switch
            {
                Guid guid => guid.ToString(),
                null => DBNull.Value,
                _ => value,
            });
        }

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
