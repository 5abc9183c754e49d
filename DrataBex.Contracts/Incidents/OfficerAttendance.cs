namespace DrataBex.Contracts.Incidents;

using System;
using System.Linq;

/// <summary>Shared rule for crediting a single-person officer's POV apparatus.</summary>
public static class OfficerAttendance
{
    /// <summary>
    /// For each ENROUTE unit with exactly one credited member (the officer who owns this POV),
    /// assign that member to the unit as its seat-1 officer, unless someone is already
    /// assigned to that unit, and add the unit to the report's apparatus when it is missing.
    /// </summary>
    public static void AssignSingleAttendees(CloseReportData report, AssignedApparatusDto[] units)
    {
        // Units with null or empty OfficerMemberIds are skipped.
        foreach (var unit in units.Where(u => u.Enroute && u.OfficerMemberIds is { Length: > 0 }))
        {
            var present = report.Personnel.Where(p => unit.OfficerMemberIds.Contains(p.MemberId)).ToArray();
            // Exactly one credited member must be on the report. A member already moved to
            // Equipment, including by an earlier unit in this loop, keeps that seat.
            if (present.Length != 1 || present[0].Assignment == "Equipment") continue;
            var person = present[0];
            // A unit already held by anyone, with the identifier matched case-insensitively, is
            // left alone.
            if (report.Personnel.Any(p => p.Assignment == "Equipment"
                && string.Equals(p.Value, unit.Identifier, StringComparison.OrdinalIgnoreCase))) continue;
            // Replaces the array with a copy, changing only this member's entry.
            report.Personnel = report.Personnel.Select(p => p.MemberId != person.MemberId ? p
                : p with { Assignment = "Equipment", Value = unit.Identifier, Seat = 1, Role = "Officer" }).ToArray();
            // The unit may not be on the report's apparatus list yet — add it so it can be resolved.
            if (!report.Apparatus.Any(a => string.Equals(a.Identifier, unit.Identifier, StringComparison.OrdinalIgnoreCase)))
                report.Apparatus = [.. report.Apparatus, new CloseReportApparatus(unit.Identifier, unit.SeatCount, "", null)];
        }
    }

    /// <summary>"M-200 #3" → "M-200"; null when the identifier isn't a POV numbering (#2..#200).</summary>
    public static string? PovBase(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return null;
        var i = identifier.LastIndexOf(" #", StringComparison.Ordinal);
        // "M-200 #3" gives the base "M-200". " #3" gives null because the base would be empty, and
        // so do "M-200 #1" and "M-200 #201".
        return i <= 0
            || !int.TryParse(identifier[(i + 2)..], out var n) || n is < 2 or > 200
            ? null
            : identifier[..i];
    }
}
