/*
 * Carries a proof string and revision, optionally naming apparatus and seat.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record AttendanceEntryRequest(
    string Proof,
    long Revision,
    string? Apparatus = null,
    int? Seat = null);
