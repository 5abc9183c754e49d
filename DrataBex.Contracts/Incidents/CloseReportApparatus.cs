/*
 * Immutable apparatus entry for a close report; only Identifier has no default.
 */
namespace DrataBex.Contracts.Incidents;

public sealed record CloseReportApparatus(
    string Identifier,
    int SeatCount = 0,
    string Note = "",
    string? Assignment = null);
