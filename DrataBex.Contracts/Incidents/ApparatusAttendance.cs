/*
 * Checks a close report's personnel and apparatus attendance against the agency's assigned units
 * and returns the first failing message, or null when the report is acceptable. Position and
 * IsOfficerInCharge normalize each person's role so that an "OIC" role counts both as the officer
 * in charge and as the "Officer" position. Validate checks in a fixed order, so earlier checks
 * decide which message appears when several rules are broken.
 */
namespace DrataBex.Contracts.Incidents;

public static class ApparatusAttendance
{
    /// <summary>
    /// Validate compares the trimmed result of Position against this list with an exact,
    /// case-sensitive match, so "crew" is rejected while "Crew" passes.
    /// </summary>
    public static readonly string[] Positions = ["Chief", "Asst. Chief", "Driver", "Officer", "Crew", "I.C.", "Stand-By", "Fire Fighter", "Diver"];

    /// <summary>
    /// Either the flag or the "OIC" role is enough, and Validate allows at most one such person per
    /// report.
    /// </summary>
    public static bool IsOfficerInCharge(CloseReportPerson person) =>
        person.IsOfficerInCharge || person.Role == "OIC";

    /// <summary>
    /// A role of "OIC" maps to "Officer" so it passes the Positions check, and a blank or
    /// whitespace role yields null, which means no position. For example, " Crew " becomes "Crew".
    /// </summary>
    public static string? Position(CloseReportPerson person) =>
        person.Role == "OIC" ? "Officer" :
        string.IsNullOrWhiteSpace(person.Role) ? null : person.Role.Trim();

    /// <summary>
    /// The personnel null checks come first so that later lambdas can read entries safely.
    /// Identifiers are matched case-insensitively throughout. When a unit lists OfficerMemberIds,
    /// only those members may be assigned to it. A POV unit takes at most one Equipment-assigned
    /// member. Seats must be unique per unit and seat number, with the unit name uppercased so "E1"
    /// and "e1" collide.
    /// </summary>
    public static string? Validate(CloseReportData report, AssignedApparatusDto[] units) =>
        report.Personnel is null || report.Apparatus is null || report.Apparatus.Length > 200 ||
        report.Personnel.Any(p => p is null) ? "Invalid attendance." :
        report.Personnel.Select(p => p.MemberId).Distinct().Count() != report.Personnel.Length ? "Each member may attend only once. Remove their previous assignment first." :
        report.Personnel.Any(p => Position(p) is { } position && !Positions.Contains(position)) ? "Choose a valid position or leave Position blank." :
        report.Personnel.Any(static p => !MemberAssignments.Valid(p.Assignments)) ? "Choose valid member assignments." :
        report.Personnel.Any(p => p.Assignment == "Equipment" && units.FirstOrDefault(u => string.Equals(u.Identifier, p.Value, StringComparison.OrdinalIgnoreCase))?.OfficerMemberIds is not null && !units.First(u => string.Equals(u.Identifier, p.Value, StringComparison.OrdinalIgnoreCase)).OfficerMemberIds!.Contains(p.MemberId)) ? "Select a member assigned to this officer position at the incident enroute time." :
        report.Personnel.Count(IsOfficerInCharge) > 1 ? "Only one officer in charge is allowed for the incident." :
        report.Apparatus.Any(static a => a is null || string.IsNullOrWhiteSpace(a.Identifier) || a.Identifier.Length > 160 || a.SeatCount is < 0 or > 100 || a.Note is null || a.Note.Length > 20000) ? "Check apparatus identifiers, seats, and notes (up to 20,000 characters)." :
        report.Apparatus.Select(a => a.Identifier).Distinct(StringComparer.OrdinalIgnoreCase).Count() != report.Apparatus.Length ? "An apparatus may appear only once." :
        report.Apparatus.Any(a => !EquipmentAssignments.IsValid(a.Assignment)) ? "Choose a valid equipment assignment or leave it blank." :
        units.Where(static u => u.IsPov).Any(pov => report.Personnel.Count(p => p.Assignment == "Equipment" && string.Equals(p.Value, pov.Identifier, StringComparison.OrdinalIgnoreCase)) > 1) ? "Each Personal Vehicle has one seat. Add another POV for each additional member." :
        report.Apparatus.Any(a => !units.Any(u => string.Equals(u.Identifier, a.Identifier, StringComparison.OrdinalIgnoreCase))) ||
        report.Personnel.Any(p => p.Assignment == "Equipment" && !units.Any(u => string.Equals(u.Identifier, p.Value, StringComparison.OrdinalIgnoreCase))) ? "Select equipment belonging to this agency." :
        report.Personnel.Where(p => p.Seat is not null).Any(person =>
        {
            // The seat's unit is found through the person's Value, and the result is null when no
            // agency unit has that identifier.
            var unit = units.FirstOrDefault(u => string.Equals(u.Identifier, person.Value, StringComparison.OrdinalIgnoreCase));
            // Seats count from 1, and a SeatCount of 0 means no limit. For example, seat 7 passes
            // on a unit with SeatCount 0 but fails with SeatCount 5, and any seat on a
            // non-Equipment assignment fails.
            return person.Assignment != "Equipment" || person.Seat is < 1 or > 100 || unit is null || (unit.SeatCount > 0 && person.Seat > unit.SeatCount);
        }) ? "Select a seat within the apparatus capacity." :
        report.Personnel.Where(p => p.Seat is not null).GroupBy(p => (p.Value.ToUpperInvariant(), p.Seat)).Any(g => g.Count() > 1) ? "Each apparatus seat may have only one member." : null;
}
