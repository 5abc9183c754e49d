/*
 * Carries incident data between the API and its clients. It covers a list envelope, list rows,
 * full incident detail with agencies and callers, and the comments, units, unit timelines, notes
 * and documents attached to an incident. The classes are plain settable properties with no
 * validation, and the only computed member is IsOpen on the list row. Collections start as empty
 * arrays or lists rather than null.
 */
using System;
using System.Collections.Generic;

namespace DrataBex.Contracts.Incidents;

public sealed class IncidentListEnvelope<T>
{
    public int? AgencyId { get; set; }
    /// <summary>
    /// Count is set on its own and is not derived from Items, so it can differ from Items.Count.
    /// </summary>
    public int Count { get; set; }
    public List<T> Items { get; set; } = [];
}

public sealed class ApiIncidentListItem
{
    public long Id { get; set; }
    public string ExternalIncidentId { get; set; } = string.Empty;
    public long? CallId { get; set; }
    public string? CaseNumber { get; set; }
    public string[] IncidentCaseNumbers { get; set; } = [];
    public string? Type { get; set; }
    public string? Priority { get; set; }
    public string? Address { get; set; }
    public string? Municipality { get; set; }
    public bool HasPropertyReport { get; set; }
    public string? CrossStreet { get; set; }
    public string? LocationName { get; set; }
    public string? Status { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public int AgencyCount { get; set; }
    public string[] AgencyPrefixes { get; set; } = [];
    public string? DepartmentName { get; set; }
    public int? PrimaryAgencyId { get; set; }
    public bool? CanEnterCallDetails { get; set; }
    public bool HasExportableCaseNumber { get; set; }
    public long CloseReportRevision { get; set; }
    public long CloseReportExportedRevision { get; set; }
    public DateTime? CloseReportUpdatedAtUtc { get; set; }
    public DateTime? ManualClosedAtUtc { get; set; }
    /// <summary>
    /// A row is open only when neither close timestamp is set and the trimmed status is not
    /// "Closed" in any letter case, and a null status counts as not closed. For example, Status "
    /// closed " with no timestamps gives false, and a set ManualClosedAtUtc gives false whatever
    /// the status.
    /// </summary>
    public bool IsOpen => ManualClosedAtUtc is null && ClosedAtUtc is null
        && !string.Equals(Status?.Trim(), "Closed", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the text "None" unless another value is assigned.
    /// </summary>
    public string CloseReportStatus { get; set; } = "None";
    public string[] DispatchedUnits { get; set; } = [];
    /// <summary>
    /// Defaults to true, so a row built without setting this property reads as a primary call.
    /// </summary>
    public bool IsPrimaryCall { get; set; } = true;
    public int[] AgencyIds { get; set; } = [];
}

public sealed class ApiIncidentAgencySummary
{
    public int AgencyId { get; set; }
    public string? AgencyCode { get; set; }
    public string? AgencyName { get; set; }
    public string? AgencyEventId { get; set; }
    public string? DispatchGroup { get; set; }
    public string? CaseNumber { get; set; }
    public string[] IncidentCaseNumbers { get; set; } = [];
    public bool IsPrimary { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
}

public sealed class ApiIncidentCaller
{
    public string? Name { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public bool? FirstCall { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
}

public sealed class ApiIncidentDetail
{
    public long Id { get; set; }
    public string ExternalIncidentId { get; set; } = string.Empty;
    public short? SourceSystemId { get; set; }
    public int? AgencyPrimaryId { get; set; }
    public string? Type { get; set; }
    public string? Priority { get; set; }
    public string? Address { get; set; }
    public string? CrossStreet { get; set; }
    public string? LocationName { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? RoundTripMileage { get; set; }
    /// <summary>
    /// Coordinates is a separate string, and this class does not keep it in step with Latitude and
    /// Longitude.
    /// </summary>
    public string? Coordinates { get; set; }
    public string? Status { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public DateTime? SourceCreatedAtUtc { get; set; }
    public DateTime? SourceUpdatedAtUtc { get; set; }
    /// <summary>
    /// These two timestamps are non-nullable, unlike the source timestamps, so they hold DateTime's
    /// default value when never assigned.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    /// <summary>
    /// Agencies and Callers default to empty arrays.
    /// </summary>
    public ApiIncidentAgencySummary[] Agencies { get; set; } = [];
    public ApiIncidentCaller[] Callers { get; set; } = [];
}

public sealed class ApiIncidentComment
{
    public long Id { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// OccurredAtUtc may be null, while the comment's Id and Message are always present; Message
    /// defaults to an empty string.
    /// </summary>
    public DateTime? OccurredAtUtc { get; set; }
    public string? CreatedBy { get; set; }
    public string? CreatedAgency { get; set; }
}

public sealed class ApiIncidentUnit
{
    public long Id { get; set; }
    public string UnitIdentifier { get; set; } = string.Empty;
    /// <summary>
    /// A unit may have no agency id.
    /// </summary>
    public int? AgencyId { get; set; }
    public string? Station { get; set; }
    public string? UnitType { get; set; }
    public string? CurrentStatus { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}

/// <summary>
/// Each stage time is nullable, so a stage with no recorded time stays null, and nothing here
/// checks that the times are in order.
/// </summary>
public sealed class ApiIncidentTimelineFact
{
    public long Id { get; set; }
    public string UnitIdentifier { get; set; } = string.Empty;
    public int? AgencyId { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? EnrouteAtUtc { get; set; }
    public DateTime? ArrivedAtUtc { get; set; }
    public DateTime? TransportBeginAtUtc { get; set; }
    public DateTime? TransportCompleteAtUtc { get; set; }
    public DateTime? ClearedAtUtc { get; set; }
    public DateTime? InQuartersAtUtc { get; set; }
}

public sealed class ApiIncidentNote
{
    public long Id { get; set; }
    public int? AgencyId { get; set; }
    public string? Note { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// CreatedAtUtc and UpdatedAtUtc are non-nullable, so they hold DateTime's default value unless
    /// set.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class ApiIncidentNoteUpsertRequest
{
    /// <summary>
    /// Only the note text is carried, and the note or incident it applies to is not part of this
    /// body.
    /// </summary>
    public string? Note { get; set; }
}

public sealed class ApiIncidentDocument
{
    public long Id { get; set; }
    public int? AgencyId { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to the generic binary content type when no type is set.
    /// </summary>
    public string ContentType { get; set; } = "application/octet-stream";
    /// <summary>
    /// FileSizeBytes is stored as given and is not computed from any content here.
    /// </summary>
    public long FileSizeBytes { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class IncidentDocumentDownload
{
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/octet-stream";
    /// <summary>
    /// The whole file body is held in memory as one byte array, which is empty by default.
    /// </summary>
    public byte[] Content { get; set; } = [];
}
