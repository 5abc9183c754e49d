/*
 * Immutable record for one apparatus on an incident: seat count, en-route flag with optional time,
 * officer IDs and position.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record AssignedApparatusDto(
    string Identifier,
    int SeatCount,
    bool Enroute,
    DateTime? EnrouteAtUtc = null,
    long[]? OfficerMemberIds = null,
    string? OfficerPosition = null,
    bool IsPov = false);
