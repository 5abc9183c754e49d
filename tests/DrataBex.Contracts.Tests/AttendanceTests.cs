/*
 * Checks the attendance rules of a close report against fixed units: ApparatusAttendance.Validate
 * gives null for a valid report, or else the one message of the broken rule. OfficerAttendance
 * rewrites a report in place and reads personal-vehicle numbering. The helpers build people and
 * apparatus so each case changes only what it tests.
 */
using DrataBex.Contracts.Incidents;

namespace DrataBex.Contracts.Tests;

public sealed class AttendanceTests
{
    /// <summary>
    /// E-1 has four seats, C-1 one seat with member 3 as its officer, and POV is flagged as a
    /// personal vehicle.
    /// </summary>
    private static readonly AssignedApparatusDto[] Units =
    [
        new("E-1", 4, true),
        new("C-1", 1, true, OfficerMemberIds: [3]),
        new("POV", 1, true, IsPov: true),
    ];

    private static CloseReportPerson Person(long id, string assignment = "Station", string value = "", string? role = null, int? seat = null) =>
        new(id, "I" + id, "Member " + id, assignment, value, role, Seat: seat);

    private static CloseReportData Report(params CloseReportPerson[] people) =>
        new() { Personnel = people, Apparatus = [new("E-1", 4), new("C-1", 1)] };

    [Fact]
    public void AValidReportPasses()
    {
        // Valid even though e-1 differs in case from E-1, because member 3 is C-1's listed officer
        // and member 4 takes the POV without a seat.
        CloseReportData report = Report(
            Person(1, "Equipment", "e-1", "Driver", 1) with { Assignments = ["RIT", "Command"] },
            Person(2, role: "OIC"),
            Person(3, "Equipment", "C-1", "Chief"),
            Person(4, "Equipment", "POV"));

        Assert.Null(ApparatusAttendance.Validate(report, Units));
    }

    /// <summary>
    /// Traced cases: member 1 on C-1 fails because only member 3 is its officer, POV and pov are
    /// one one-seat vehicle, T-9 and L-9 are not in Units, seat 5 exceeds E-1's four, a seat
    /// without apparatus is refused, and E-1 and e-1 seat 2 collide.
    /// </summary>
    public static TheoryData<CloseReportData, string> BrokenReports() => new()
    {
        { new CloseReportData { Personnel = [null!] }, "Invalid attendance." },
        { Report(Person(1), Person(1)), "Each member may attend only once. Remove their previous assignment first." },
        { Report(Person(1, role: "Captain")), "Choose a valid position or leave Position blank." },
        { Report(Person(1) with { Assignments = ["Napping"] }), "Choose valid member assignments." },
        { Report(Person(1, "Equipment", "C-1")), "Select a member assigned to this officer position at the incident enroute time." },
        { Report(Person(1, role: "OIC"), Person(2) with { IsOfficerInCharge = true }), "Only one officer in charge is allowed for the incident." },
        { new CloseReportData { Apparatus = [new("E-1", 101)] }, "Check apparatus identifiers, seats, and notes (up to 20,000 characters)." },
        { new CloseReportData { Apparatus = [new("E-1"), new("e-1")] }, "An apparatus may appear only once." },
        { new CloseReportData { Apparatus = [new("E-1", 4, "", "Scene / Engine/RP / Fill Site")] }, "Choose a valid equipment assignment or leave it blank." },
        { Report(Person(1, "Equipment", "POV"), Person(2, "Equipment", "pov")), "Each Personal Vehicle has one seat. Add another POV for each additional member." },
        { new CloseReportData { Apparatus = [new("L-9")] }, "Select equipment belonging to this agency." },
        { Report(Person(1, "Equipment", "T-9")), "Select equipment belonging to this agency." },
        { Report(Person(1, "Equipment", "E-1", seat: 5)), "Select a seat within the apparatus capacity." },
        { Report(Person(1, seat: 1)), "Select a seat within the apparatus capacity." },
        { Report(Person(1, "Equipment", "E-1", seat: 2), Person(2, "Equipment", "e-1", seat: 2)), "Each apparatus seat may have only one member." },
    };

    [Theory]
    [MemberData(nameof(BrokenReports))]
    public void EachBrokenRuleGivesItsMessage(CloseReportData report, string message)
    {
        Assert.Equal(message, ApparatusAttendance.Validate(report, Units));
    }

    [Fact]
    public void AssignmentListsAreCheckedAgainstTheSharedValues()
    {
        // A null list is valid, and RIT with rit is rejected, so duplicates are found without
        // regard to case.
        Assert.True(MemberAssignments.Valid(null));
        Assert.True(MemberAssignments.Valid(["Command", "Incident Commander", "Water Supply"]));
        Assert.False(MemberAssignments.Valid(["RIT", "rit"]));
        Assert.True(EquipmentAssignments.IsValid(EquipmentAssignments.Value("Water Supply", "Fill Site")));
        Assert.True(EquipmentAssignments.IsValid("Cancelled Enroute"));
        // A one-seat unit calls seat 1 Chief; on a four-seat unit seat 1 is Driver, 2 Officer and
        // 3 Crew.
        Assert.Equal(["Seat 1 · Chief", "Seat 1 · Driver", "Seat 2 · Officer", "Seat 3 · Crew"],
            [EquipmentAssignments.SeatLabel(1, 1), EquipmentAssignments.SeatLabel(1, 4), EquipmentAssignments.SeatLabel(2, 4), EquipmentAssignments.SeatLabel(3, 4)]);
    }

    [Fact]
    public void AnOfficerAloneOnHisPovIsCreditedToItsFirstSeat()
    {
        // Each unit seats one; C-3's false flag marks it not enroute and C-4 lists two officers,
        // so only C-1 and C-2 have one officer to credit.
        AssignedApparatusDto[] units = [new("C-1", 1, true, OfficerMemberIds: [3]), new("C-2", 1, true, OfficerMemberIds: [4]), new("C-3", 1, false, OfficerMemberIds: [5]), new("C-4", 1, true, OfficerMemberIds: [6, 7])];
        var report = new CloseReportData { Personnel = [Person(3), Person(4), Person(8, "Equipment", "C-2"), Person(5), Person(6), Person(7)] };

        OfficerAttendance.AssignSingleAttendees(report, units);

        // The record in the list is replaced, and C-1 is added to a report that started with no
        // apparatus.
        Assert.Equal(Person(3, "Equipment", "C-1", "Officer", 1), report.Personnel[0]);
        Assert.Equal("Station", report.Personnel[1].Assignment); // C-2 already held
        Assert.All(report.Personnel.Skip(3), p => Assert.Equal("Station", p.Assignment)); // not enroute; two credited
        Assert.Equal(["C-1"], report.Apparatus.Select(a => a.Identifier));
    }

    [Theory]
    [InlineData("M-200 #3", "M-200")]
    [InlineData("POV #200", "POV")]
    [InlineData("M-200 #1", null)]
    [InlineData("M-200 #201", null)]
    [InlineData(" #3", null)]
    [InlineData("M-200", null)]
    public void PovNumberingRunsFromTwoToTwoHundred(string identifier, string? expected)
    {
        // Only a number from 2 to 200 after a non-blank base counts; #1, #201, a blank base and no
        // suffix all give null.
        Assert.Equal(expected, OfficerAttendance.PovBase(identifier));
    }
}
