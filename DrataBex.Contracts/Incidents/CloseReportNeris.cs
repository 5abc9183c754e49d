/*
 * Reads NERIS codes from a close report's JSON and turns them into readable text, and also folds
 * the older free-text actions field into the narrative. Codes pulls a string array out of the
 * JSON. ActionsDescription and IncidentTypesDescription format those codes through Label, and a
 * recorded no-action reason takes priority over action codes.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace DrataBex.Contracts.Incidents;

public static class CloseReportNeris
{
    /// <summary>
    /// Changes the report in place and returns the same instance. Actions "A" and narrative "B"
    /// become the narrative "A", a blank line, then "B". A second call leaves the narrative
    /// unchanged because Actions is then empty.
    /// </summary>
    public static CloseReportData MoveLegacyActionsToNarrative(CloseReportData report)
    {
        var actions = report.Actions?.Trim() ?? string.Empty;
        var narrative = report.Narrative?.Trim() ?? string.Empty;
        report.Narrative = actions.Length > 0
            ? string.Join("\n\n", new[] { actions, narrative }.Where(x => x.Length > 0))
            : narrative;
        report.Actions = string.Empty;
        return report;
    }

    public static string[] Codes(CloseReportData report, string property)
    {
        // Missing or non-object NERIS data, a missing property or a non-array value all return an
        // empty array rather than throwing.
        if (report.Neris is not { ValueKind: JsonValueKind.Object } neris ||
            !neris.TryGetProperty(property, out var values) ||
            values.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Non-string items and blank strings are dropped, and exact duplicates are removed
        // case-sensitively in first-seen order; values are not trimmed.
        return values.EnumerateArray()
            .Where(v => v.ValueKind == JsonValueKind.String)
            .Select(v => v.GetString())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.Ordinal)
            .ToArray()!;
    }

    public static string? NoAction(CloseReportData report) =>
        report.Neris is { ValueKind: JsonValueKind.Object } neris &&
        neris.TryGetProperty("noAction", out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public static string ActionsDescription(CloseReportData report)
    {
        var noAction = NoAction(report);
        // An empty no-action string falls through to the action codes.
        return noAction?.Length > 0
            ? "No action taken: " + Label(noAction)
            : string.Join("\n", Codes(report, "actionsTactics").Select(Label));
    }

    public static string IncidentTypesDescription(CloseReportData report) =>
        string.Join("\n", Codes(report, "incidentTypes").Select(Label));

    /// <summary>
    /// "A||B_C" becomes "A / B C".
    /// </summary>
    private static string Label(string code) => code.Replace("||", " / ").Replace('_', ' ');
}
