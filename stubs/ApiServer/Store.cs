// Stand-in for the desk program's application service: its in-memory store, seeded from
// seed.json. Nothing here is the real service; it keeps only what the desk program reads back.
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataBex.Contracts.Incidents;

namespace DrataBex.ApiServer;

public sealed class Seed
{
    public int ClientId { get; set; }
    public SeedAgency Agency { get; set; } = new();
    public string DepartmentName { get; set; } = "";
    public string DepartmentNerisId { get; set; } = "";
    public DesktopManagedSettings ManagedSettings { get; set; } = new();
    public long ManagedSettingsVersion { get; set; }
    public List<SeedMember> Members { get; set; } = [];
    public List<AssignedApparatusDto> Apparatus { get; set; } = [];
    public Dictionary<string, NerisLookupValue[]> NerisLookups { get; set; } = [];
    public List<IncidentTypeCategoryDto> IncidentTypeCategories { get; set; } = [];
    public List<SeedStation> Stations { get; set; } = [];
    public List<StationMessageDto> StationMessages { get; set; } = [];
}

public sealed record NerisLookupValue(string Code, string DisplayName);
public sealed class SeedAgency { public int Id { get; set; } public string Name { get; set; } = ""; public string Prefix { get; set; } = ""; }
public sealed class SeedStation { public string Code { get; set; } = ""; public int Id { get; set; } }

public sealed class SeedMember
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Isn { get; set; } = "";
    /// <summary>A member who was never given a PIN starts on 1111 and must change it.</summary>
    public string Pin { get; set; } = "1111";
    public string? Rfid { get; set; }
    public string[] Qualifications { get; set; } = [];
    public bool IsActive { get; set; }
    public string? FirstName { get; set; }
    public string? MiddleInitial { get; set; }
    public string? LastName { get; set; }
    public string? Suffix { get; set; }

    public MemberDto ToDto() => new(Id, Name, Title, Isn, Qualifications, IsActive, FirstName, MiddleInitial, LastName, Suffix);
}

public sealed class UnitRecord
{
    public long Id { get; set; }
    public string UnitIdentifier { get; set; } = "";
    public string? Station { get; set; }
    public string? UnitType { get; set; }
    public string? CurrentStatus { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? EnrouteAtUtc { get; set; }
    public DateTime? ArrivedAtUtc { get; set; }
    public DateTime? ClearedAtUtc { get; set; }
}

public sealed record DocumentRecord(long Id, string FileName, string ContentType, byte[] Content, string CreatedBy, DateTime CreatedAtUtc);

/// <summary>One call of an incident (a case number) with its own close report and export receipt.</summary>
public sealed class CallRecord
{
    public long? CallId { get; init; }
    public string? CaseNumber { get; init; }
    public CloseReportData Report { get; set; } = new();
    public long ReportRevision { get; set; } = 1;
    public string ReportStatus { get; set; } = "None";
    public DateTime? ReportUpdatedAtUtc { get; set; }
    public List<CloseReportRevisionDto> History { get; } = [];
    public long ExportedRevision { get; set; }
    public DateTime? ExportedAtUtc { get; set; }
}

public sealed class IncidentRecord
{
    /// <summary>The close-out of an incident that has no call.</summary>
    private readonly CallRecord _withoutCall = new();

    public long Id { get; set; }
    public string ExternalIncidentId { get; set; } = "";
    public string? Type { get; set; }
    public string? Priority { get; set; }
    public string? Address { get; set; }
    public string? CrossStreet { get; set; }
    public string? LocationName { get; set; }
    public string? Municipality { get; set; }
    public string? Status { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public List<CallRecord> Calls { get; } = [];
    public List<UnitRecord> Units { get; set; } = [];
    public List<ApiIncidentComment> Comments { get; set; } = [];
    public List<ApiIncidentNote> Notes { get; } = [];
    public List<ApiIncidentCaller> Callers { get; set; } = [];
    public JsonElement Source { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public long[] AssignedIds { get; set; } = [];
    public long AttendanceRevision { get; set; } = 1;
    public JsonElement? NerisRequirement { get; set; }
    public List<DocumentRecord> Documents { get; } = [];
    public HashSet<string> ReportsMade { get; } = [];
    /// <summary>The stored incident report document of each report made (see ReportsMade).</summary>
    public Dictionary<string, DocumentRecord> ReportDocuments { get; } = [];

    public bool IsOpen => ClosedAtUtc is null && !string.Equals(Status?.Trim(), "Closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The call asked for; without a call id the first call, or the incident's own close-out when
    /// it has no call. Null for a call id that is not this incident's.
    /// </summary>
    public CallRecord? Call(long? callId) => callId is null ? Calls.FirstOrDefault() ?? _withoutCall : Calls.FirstOrDefault(c => c.CallId == callId);
}

public sealed class Store
{
    private long _nextIncidentId = 1, _nextCallId = 1, _nextUnitId = 1, _nextCommentId = 1, _nextNoteId = 1, _nextDocumentId = 1;

    public Store(Seed seed) => Seed = seed;

    public object Gate { get; } = new();
    public Seed Seed { get; }
    public Dictionary<long, IncidentRecord> Incidents { get; } = [];
    public HashSet<string> Proofs { get; } = [];
    public Dictionary<string, long> ProofMembers { get; } = [];
    public JsonObject GlobalSettings { get; set; } = [];
    public long GlobalSettingsVersion { get; set; }
    public Dictionary<string, DesktopCheckIn> Devices { get; } = [];
    public List<(string DeviceId, DesktopUpdateAck Ack)> UpdateResults { get; } = [];

    public static Store Load(string path) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("The seed file is empty."));

    public long NextDocumentId() => _nextDocumentId++;

    /// <summary>
    /// Adds the incident or updates the one with the same external id. Each case number is a call.
    /// </summary>
    public IncidentRecord Ingest(JsonElement body)
    {
        var externalId = Text(body, "externalIncidentId");
        if (string.IsNullOrWhiteSpace(externalId)) throw new ArgumentException("externalIncidentId is required.");
        var now = DateTime.UtcNow;
        var incident = Incidents.Values.FirstOrDefault(i => i.ExternalIncidentId == externalId);
        if (incident is null)
        {
            incident = new IncidentRecord { Id = _nextIncidentId++, ExternalIncidentId = externalId!, CreatedAtUtc = now };
            Incidents[incident.Id] = incident;
        }

        incident.Source = body.Clone();
        incident.Type = Text(body, "type") ?? incident.Type;
        incident.Priority = Text(body, "priority") ?? incident.Priority;
        incident.Address = Text(body, "address") ?? incident.Address;
        incident.CrossStreet = Text(body, "crossStreet") ?? incident.CrossStreet;
        incident.LocationName = Text(body, "locationName") ?? incident.LocationName;
        incident.Municipality = Text(body, "municipality") ?? incident.Municipality;
        incident.Status = Text(body, "status") ?? incident.Status;
        incident.DispatchedAtUtc = Time(body, "dispatchedAtUtc") ?? incident.DispatchedAtUtc;
        incident.ClosedAtUtc = Time(body, "closedAtUtc") ?? incident.ClosedAtUtc;
        incident.Latitude = Number(body, "latitude") ?? incident.Latitude;
        incident.Longitude = Number(body, "longitude") ?? incident.Longitude;
        foreach (var caseNumber in Items(body, "caseNumbers").Select(c => c.GetString()).OfType<string>().Where(c => c.Trim().Length > 0))
        {
            if (!incident.Calls.Any(c => c.CaseNumber == caseNumber.Trim())) incident.Calls.Add(new CallRecord { CallId = _nextCallId++, CaseNumber = caseNumber.Trim() });
        }

        foreach (var unit in Items(body, "units"))
        {
            var identifier = unit.ValueKind == JsonValueKind.String ? unit.GetString() : Text(unit, "unitIdentifier") ?? Text(unit, "identifier");
            if (string.IsNullOrWhiteSpace(identifier)) continue;
            var record = incident.Units.FirstOrDefault(u => string.Equals(u.UnitIdentifier, identifier, StringComparison.OrdinalIgnoreCase));
            if (record is null) incident.Units.Add(record = new UnitRecord { Id = _nextUnitId++, UnitIdentifier = identifier!.Trim() });
            if (unit.ValueKind != JsonValueKind.Object) continue;
            record.Station = Text(unit, "station") ?? record.Station;
            record.UnitType = Text(unit, "unitType") ?? record.UnitType;
            record.CurrentStatus = Text(unit, "status") ?? Text(unit, "currentStatus") ?? record.CurrentStatus;
            record.DispatchedAtUtc = Time(unit, "dispatchedAtUtc") ?? record.DispatchedAtUtc;
            record.EnrouteAtUtc = Time(unit, "enrouteAtUtc") ?? record.EnrouteAtUtc;
            record.ArrivedAtUtc = Time(unit, "arrivedAtUtc") ?? record.ArrivedAtUtc;
            record.ClearedAtUtc = Time(unit, "clearedAtUtc") ?? record.ClearedAtUtc;
        }

        foreach (var comment in Items(body, "comments"))
        {
            var message = comment.ValueKind == JsonValueKind.String ? comment.GetString() : Text(comment, "message");
            if (string.IsNullOrWhiteSpace(message) || incident.Comments.Any(c => c.Message == message)) continue;
            incident.Comments.Add(new ApiIncidentComment
            {
                Id = _nextCommentId++, Message = message!,
                OccurredAtUtc = comment.ValueKind == JsonValueKind.Object ? Time(comment, "occurredAtUtc") : null,
                CreatedBy = comment.ValueKind == JsonValueKind.Object ? Text(comment, "createdBy") : null
            });
        }

        foreach (var note in Items(body, "notes"))
        {
            var text = note.ValueKind == JsonValueKind.String ? note.GetString() : Text(note, "note");
            if (string.IsNullOrWhiteSpace(text) || incident.Notes.Any(n => n.Note == text)) continue;
            incident.Notes.Add(new ApiIncidentNote
            {
                Id = _nextNoteId++, AgencyId = Seed.Agency.Id, Note = text, CreatedBy = note.ValueKind == JsonValueKind.Object ? Text(note, "createdBy") : null,
                CreatedAtUtc = (note.ValueKind == JsonValueKind.Object ? Time(note, "createdAtUtc") : null) ?? now, UpdatedAtUtc = now
            });
        }

        if (body.TryGetProperty("callers", out var callers) && callers.ValueKind == JsonValueKind.Array)
        {
            incident.Callers = [.. callers.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object).Select(c => new ApiIncidentCaller
            {
                Name = Text(c, "name"), PhoneNumber = Text(c, "phoneNumber"), Address = Text(c, "address"), City = Text(c, "city"),
                FirstCall = c.TryGetProperty("firstCall", out var first) && first.ValueKind is JsonValueKind.True or JsonValueKind.False ? first.GetBoolean() : null,
                CreatedAtUtc = now
            })];
        }

        incident.UpdatedAtUtc = now;
        return incident;
    }

    /// <summary>
    /// The incident's units that are this agency's apparatus, enroute when they have an enroute
    /// time, plus the agency's personal vehicles and the numbered POV slots ("POV #2") that the
    /// report names.
    /// </summary>
    public AssignedApparatusDto[] AssignedApparatus(IncidentRecord incident, CloseReportData report)
    {
        var povs = Seed.Apparatus.Where(a => a.IsPov).Select(a => a with { Enroute = true }).ToArray();
        var slots = report.Apparatus.Select(a => a.Identifier).Concat(report.Personnel.Where(p => p.Assignment == "Equipment").Select(p => p.Value))
            .Select(id => (Id: id, Pov: povs.FirstOrDefault(p => string.Equals(OfficerAttendance.PovBase(id), p.Identifier, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Pov is not null).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First().Pov! with { Identifier = g.First().Id });
        return
        [
            .. incident.Units.Select(u => (Unit: u, Catalog: Seed.Apparatus.FirstOrDefault(a => !a.IsPov && string.Equals(a.Identifier, u.UnitIdentifier, StringComparison.OrdinalIgnoreCase))))
                .Where(x => x.Catalog is not null)
                .Select(x => x.Catalog! with { Enroute = x.Unit.EnrouteAtUtc is not null || x.Unit.ArrivedAtUtc is not null, EnrouteAtUtc = x.Unit.EnrouteAtUtc }),
            .. povs,
            .. slots,
        ];
    }

    public static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static DateTime? Time(JsonElement element, string name) =>
        Text(element, name) is { } text && DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var time) ? time : null;

    private static double? Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];
}
