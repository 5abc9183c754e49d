/*
 * Tests how two close reports are compared and how their NERIS part is read.
 * CloseReportComparison.Changes returns labelled before and after text for each differing field,
 * person and unit. CloseReportNeris turns coded JSON values into readable lines and folds legacy
 * actions into the narrative.
 */
using System.Text.Json;
using DrataBex.Contracts.Incidents;

namespace DrataBex.Contracts.Tests;

public sealed class CloseReportTests
{
    /// <summary>
    /// The report holds only the parsed root, so each NERIS case starts from the given text alone.
    /// </summary>
    private static CloseReportData Neris(string json) => new() { Neris = JsonDocument.Parse(json).RootElement };

    [Fact]
    public void ChangesListEachEditedFieldPersonAndUnit()
    {
        var before = new CloseReportData
        {
            Narrative = "Smoke showing",
            Personnel = [new(2, "I2", "Bea", "Station", ""), new(1, "I1", "Al", "Station", "", Assignments: ["RIT", "Support"])],
            Apparatus = [new("E-1", 4, "")],
        };
        // Besides real edits, Narrative gains only surrounding spaces and Al's assignments are
        // reordered; neither may be reported.
        var after = new CloseReportData
        {
            Narrative = " Smoke showing ",
            OfficerInCharge = "Bea",
            Personnel = [new(1, "I1", "Al", "Station", "", Assignments: ["Support", "RIT"]), new(3, "I3", "Cy", "Equipment", "E-1", "Driver", Seat: 1)],
            Apparatus = [new("E-1", 0, "Pump check")],
        };

        CloseReportChange[] changes = CloseReportComparison.Changes(before, after);

        // A removed or added person is shown against empty text, and capacity 0 reads Capacity
        // unspecified.
        Assert.Equal(
        [
            new CloseReportChange("Officer in charge", "", "Bea"),
            new CloseReportChange("Attendance — I2", "I2 · Bea · Station ·  ·  ·  ·", ""),
            new CloseReportChange("Attendance — I3", "", "I3 · Cy · Equipment · Driver · E-1 · Seat 1 ·  ·"),
            new CloseReportChange("Unit — E-1", "4 seats ·  ·", "Capacity unspecified ·  · Pump check"),
        ], changes);
        Assert.True(CloseReportComparison.SamePerson(before.Personnel[1], after.Personnel[0]));
        // Order is ignored but repeats are not, so RIT twice differs from RIT once.
        Assert.False(CloseReportComparison.SamePerson(before.Personnel[1], before.Personnel[1] with { Assignments = ["RIT", "RIT", "Support"] }));
    }

    [Fact]
    public void NerisChangesCompareTheRawText()
    {
        // Same members in another order still give one NERIS change.
        Assert.Equal("NERIS", Assert.Single(CloseReportComparison.Changes(Neris("{\"a\":1,\"b\":2}"), Neris("{\"b\":2,\"a\":1}"))).Field);
    }

    [Fact]
    public void NerisCodesAreReadAndLabelled()
    {
        CloseReportData report = Neris("""{"incidentTypes":["FIRE||STRUCTURE_FIRE", 4, " ", "FIRE||STRUCTURE_FIRE", "MEDICAL"],"actionsTactics":["SUPPRESSION||EXTINGUISH"]}""");

        // The number, the blank and the repeated code are dropped, keeping first-seen order.
        Assert.Equal(["FIRE||STRUCTURE_FIRE", "MEDICAL"], CloseReportNeris.Codes(report, "incidentTypes"));
        Assert.Equal("FIRE / STRUCTURE FIRE\nMEDICAL", CloseReportNeris.IncidentTypesDescription(report));
        Assert.Equal("SUPPRESSION / EXTINGUISH", CloseReportNeris.ActionsDescription(report));
        // A noAction value replaces the listed actions.
        Assert.Equal("No action taken: CANCELLED", CloseReportNeris.ActionsDescription(Neris("""{"noAction":"CANCELLED","actionsTactics":["X"]}""")));
        // An array root, a string in place of an array and a missing NERIS part all give no codes.
        Assert.Empty(CloseReportNeris.Codes(Neris("[1]"), "incidentTypes"));
        Assert.Empty(CloseReportNeris.Codes(Neris("""{"incidentTypes":"FIRE"}"""), "incidentTypes"));
        Assert.Empty(CloseReportNeris.Codes(new CloseReportData(), "incidentTypes"));
    }

    [Fact]
    public void LegacyActionsMoveAheadOfTheNarrative()
    {
        var report = new CloseReportData { Actions = " Vent roof ", Narrative = "Fire out" };
        Assert.Same(report, CloseReportNeris.MoveLegacyActionsToNarrative(report));
        // Trimmed actions go first with a blank line before the narrative, and Actions becomes
        // empty, not null.
        Assert.Equal(("Vent roof\n\nFire out", ""), (report.Narrative, report.Actions));

        var onlyActions = CloseReportNeris.MoveLegacyActionsToNarrative(new CloseReportData { Actions = "Vent", Narrative = null });
        Assert.Equal("Vent", onlyActions.Narrative);
    }
}
