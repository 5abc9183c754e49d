namespace DrataBex.Contracts.Incidents;

/// <summary>
/// One row of the Chief's annual report — count of calls of a single
/// category across each month of the year, plus row total.
/// Indexable Months[0..11] for Jan..Dec.
/// </summary>
public sealed record ChiefReportCategoryRow(
    string Category,
    int[] Months,
    int Total);

/// <summary>
/// One row of the equipment-tests section.
/// Same shape as a category row, keyed by the equipment identifier.
/// </summary>
public sealed record ChiefReportEquipment(
    string Identifier,
    int[] Months,
    int Total);

/// <summary>One responder's total call count. Keyed off MemberId so two members who
/// share an Isn or a name stay distinct rows.</summary>
public sealed record ChiefReportResponder(
    long MemberId,
    string Isn,
    string Name,
    int TotalCalls);

/// <summary>
/// Header + payload of the Chief's annual report, with the time zone
/// the year is reckoned in.
/// </summary>
public sealed record ChiefReportDto(
    int Year,
    string DepartmentName,
    string TimeZoneId,
    ChiefReportCategoryRow[] CallVolume,
    int[] GrandTotals,
    int GrandTotal,
    ChiefReportEquipment[] Equipment,
    ChiefReportResponder[] Responders);
