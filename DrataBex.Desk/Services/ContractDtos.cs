namespace DrataBex.Desk.Services;

internal sealed record NerisLookupDto(string Code, string DisplayName);
/// <summary>
/// Record equality compares the array members by reference, so instances with equal IncidentTypes
/// or MissingRequired contents are not equal.
/// </summary>
internal sealed record NerisPreparationDto(
    string DepartmentNerisId,
    string IncidentNumber,
    string[] IncidentTypes,
    DateTime? CallArrivalUtc,
    DateTime? CallAnsweredUtc,
    DateTime? CallCreateUtc,
    DateTime? CallCreateCandidateUtc,
    string SourceAddress,
    bool LocationNeedsReview,
    string[] MissingRequired);
internal sealed record NerisRequirementDto(
    string DepartmentNerisId,
    string IncidentNumber,
    string[] IncidentTypes,
    DateTime? CallArrivalUtc,
    DateTime? CallAnsweredUtc,
    DateTime? CallCreateUtc);
/// <summary>
/// Content is a byte array, so record equality and hashing use its reference, not the bytes.
/// </summary>
internal sealed record ApiFileDownload(byte[] Content, string FileName, string ContentType, bool CacheHit);
/// <summary>
/// Message and IncidentId have no initializer and stay null until assigned.
/// </summary>
internal sealed class IncidentImportResult
{
    public string Message { get; set; }
    public string IncidentId { get; set; }
    public bool IsClosed { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public DateTime? ReceivedAtUtc { get; set; }
}
/// <summary>
/// Only Message starts non-null; Recipient and SentAtUtc stay null until assigned.
/// </summary>
internal sealed class CloseEmailSendResult
{
    public bool Sent { get; set; }
    public bool Skipped { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Recipient { get; set; }
    public DateTime? SentAtUtc { get; set; }
}
internal sealed class DesktopGlobalSettingsDocument
{
    /// <summary>
    /// The empty collection expression creates a new JsonObject, so Settings is non-null after
    /// construction.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject Settings { get; set; } = [];

    /// <summary>The version read, sent back as the expected version when the settings are saved.</summary>
    public long Version { get; set; }
}
internal sealed class DesktopApiClientIdentity
{
    public int Id { get; set; }
}
/// <summary>
/// Lightweight metadata for an API-generated report document.
/// </summary>
internal sealed class ApiReportDocumentLink
{
    /// <summary>Gets or sets the incident identifier.</summary>
    public long IncidentId { get; set; }

    /// <summary>Gets or sets the incident document identifier.</summary>
    public long DocumentId { get; set; }

    /// <summary>Gets or sets the API download path.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Gets or sets the suggested file name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Gets or sets the document content type.</summary>
    public string ContentType { get; set; } = "application/pdf";

    /// <summary>Gets or sets whether the API reused an existing generated document.</summary>
    public bool CacheHit { get; set; }
}
