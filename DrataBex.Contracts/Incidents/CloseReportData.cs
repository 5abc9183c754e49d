using System.Text.Json;

namespace DrataBex.Contracts.Incidents;

/// <summary>
/// Strongly-typed view of an incident's close-report payload.
///
/// Fields are nullable where the source data may legitimately be
/// absent: empty narratives, no signatures.
/// Empty strings (rather than null) for textual fields keep the
/// renderer's ?? fallback logic clean.
/// </summary>
public sealed class CloseReportData
{
    /// <summary>
    /// Start empty so an absent property deserializes to ""; an explicit JSON null still lands as
    /// null.
    /// </summary>
    public string? Actions           { get; set; } = "";
    public string? Narrative         { get; set; } = "";
    public string? OfficerInCharge   { get; set; } = "";
    /// <summary>Per-unit signatures. Null/empty renders as a blank signature row.</summary>
    public string? Car1 { get; set; } = "";
    public string? Car2 { get; set; } = "";
    public string? Car3 { get; set; } = "";

    /// <summary>
    /// Start empty, so a payload without these arrays gives no rows instead of null.
    /// </summary>
    public CloseReportPerson[]    Personnel  { get; set; } = [];
    public CloseReportApparatus[] Apparatus  { get; set; } = [];

    /// <summary>
    /// NERIS block for the incident. Null when the incident carries none.
    /// </summary>
    public JsonElement? Neris { get; set; }
}
