/*
 * Immutable records for users' face templates and their daily sightings.
 */
using Ixroto.Application.FaceRecognition;

namespace Ixroto.Infrastructure.Sqlite;

/// <summary>
/// Pairs a user's PersonTemplates with a display name and last update time.
/// </summary>
public sealed record FaceTemplateRecord(Guid UserId, string DisplayName, PersonTemplates Templates, DateTimeOffset UpdatedAtUtc);

/// <summary>One user's sightings on one local day.</summary>
public sealed record FaceAttendanceRecord(
    Guid UserId,
    string DisplayName,
    DateOnly Day,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    int Sightings);
