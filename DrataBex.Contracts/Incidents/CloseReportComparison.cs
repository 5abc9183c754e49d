/*
 * Compares two versions of an incident close report and lists what changed as old and new text per
 * field. SamePerson tests one attendance entry against another and ignores the order of its
 * assignments. Changes renders each part of the report as one line of text per version: the plain
 * text fields, the NERIS JSON, each person keyed by member id and each apparatus keyed by
 * identifier. It records a change only where the trimmed texts differ. An entry present in only
 * one version is compared against an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DrataBex.Contracts.Incidents;

public static class CloseReportComparison
{
    public static bool SamePerson(CloseReportPerson a, CloseReportPerson b)
    {
        // Record equality would compare the Assignments collection by reference rather than item
        // by item, so it is blanked on both copies and the rest of the record is compared first.
        if (a with { Assignments = null } != b with { Assignments = null })
        {
            return false;
        }

        // Null and empty count as the same and order is ignored, but duplicates still count: [B,
        // A] matches [A, B], while [A, A] does not match [A].
        return (a.Assignments ?? []).Order().SequenceEqual((b.Assignments ?? []).Order());
    }

    public static CloseReportChange[] Changes(CloseReportData before, CloseReportData after)
    {
        var changes = new List<CloseReportChange>();
        // Both sides are trimmed and null becomes empty, so a field going from null to blank, or
        // only gaining surrounding spaces, produces no change.
        void add(string field, string? oldValue, string? newValue)
        {
            var oldText = oldValue?.Trim() ?? string.Empty;
            var newText = newValue?.Trim() ?? string.Empty;
            if (oldText != newText)
            {
                changes.Add(new(field, oldText, newText));
            }
        }

        add("Department actions", before.Actions, after.Actions);
        add("Narrative", before.Narrative, after.Narrative);
        add("Officer in charge", before.OfficerInCharge, after.OfficerInCharge);
        add("Car 1", before.Car1, after.Car1);
        add("Car 2", before.Car2, after.Car2);
        add("Car 3", before.Car3, after.Car3);
        // Compared as raw JSON text, so the same data with different spacing or property order
        // still shows as a change.
        add("NERIS", before.Neris?.GetRawText(), after.Neris?.GetRawText());
        string Person(CloseReportPerson? p) => p is null ? "" 
            : $"{p.Isn.Trim()} · {p.Name.Trim()} · {p.Assignment} · {ApparatusAttendance.Position(p)} · {(p.Assignment == "Station" ? "" : p.Value.Trim())}{(p.Seat is null ? "" : $" · Seat {p.Seat}")} · {string.Join(", ", (p.Assignments ?? []).Order())} · {p.Note?.Trim()}{(ApparatusAttendance.IsOfficerInCharge(p) ? " · OIC" : "")}";
        // ToDictionary throws if one version lists the same MemberId twice.
        var beforePeople = before.Personnel.ToDictionary(x => x.MemberId);
        var afterPeople = after.Personnel.ToDictionary(x => x.MemberId);
        foreach (var id in beforePeople.Keys.Union(afterPeople.Keys).Order())
        {
            beforePeople.TryGetValue(id, out var oldPerson);
            afterPeople.TryGetValue(id, out var newPerson);
            // The label uses the newer entry's Isn and falls back to the removed entry's, so
            // additions and removals both appear as changes against an empty side.
            add("Attendance — " + (newPerson ?? oldPerson)!.Isn,Person(oldPerson), Person(newPerson));
        }
        foreach (var unit in before.Apparatus.Select(x => x.Identifier).Union(after.Apparatus.Select(x => x.Identifier)).Order())
        {
            // Only the first apparatus with a given identifier is described, and any later
            // duplicates are ignored.
            var oldUnit = before.Apparatus.FirstOrDefault(x => x.Identifier == unit);
            var newUnit = after.Apparatus.FirstOrDefault(x => x.Identifier == unit);
            // A SeatCount of 4 prints as "4 seats", while zero or a negative count prints as
            // unspecified capacity.
            add($"Unit — {unit}", oldUnit is null ? "" : $"{(oldUnit.SeatCount > 0 ? $"{oldUnit.SeatCount} seats" : "Capacity unspecified")} · {oldUnit.Assignment} · {oldUnit.Note}", newUnit is null ? "" : $"{(newUnit.SeatCount > 0 ? $"{newUnit.SeatCount} seats" : "Capacity unspecified")} · {newUnit.Assignment} · {newUnit.Note}");
        }
        return [.. changes];
    }
}
