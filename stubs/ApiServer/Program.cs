// Stand-in for the desk program's application service, which is not part of this project: it
// answers only the routes that DrataBexApiClient and DesktopLicenseService call, computing every
// answer from its in-memory store. Options: --urls, --seed FILE, --releases DIR (update zips named
// DrataBex.Desk-VERSION.zip), --outbox DIR (close emails). The licence routes always refuse.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataBex.ApiServer;
using DrataBex.Contracts.Enterprise;
using DrataBex.Contracts.Incidents;
using DrataBex.Desk.Services;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var store = Store.Load(app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var releases = app.Configuration["releases"] ?? Path.Combine(Path.GetTempPath(), "DrataBex.ApiServer", "releases");
var outbox = app.Configuration["outbox"] ?? Path.Combine(Path.GetTempPath(), "DrataBex.ApiServer", "outbox");
var seed = store.Seed;
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

IResult Fail(int status, string message) => Results.Json(new { message }, statusCode: status);
IResult Missing() => Fail(404, "The incident was not found.");
MemberDto[] Members() => [.. seed.Members.Select(m => m.ToDto())];

// A licence server cannot be had here: everything under /api/licenses/ is refused. Every other
// route needs a bearer token (any value).
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/licenses"))
    {
        await Fail(403, "This licence service stand-in does not issue or refresh licences.").ExecuteAsync(context);
        return;
    }

    if (!context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
    {
        await Fail(401, "A bearer token is required.").ExecuteAsync(context);
        return;
    }

    await next(context);
});

ApiIncidentListItem ListItem(IncidentRecord i, CallRecord call) => new()
{
    Id = i.Id, ExternalIncidentId = i.ExternalIncidentId, CallId = call.CallId, CaseNumber = call.CaseNumber,
    IncidentCaseNumbers = call.CaseNumber is { } c ? [c] : [], Type = i.Type, Priority = i.Priority, Address = i.Address,
    Municipality = i.Municipality, CrossStreet = i.CrossStreet, LocationName = i.LocationName, Status = i.Status,
    DispatchedAtUtc = i.DispatchedAtUtc, ClosedAtUtc = i.ClosedAtUtc, UpdatedAtUtc = i.UpdatedAtUtc, AgencyCount = 1,
    AgencyPrefixes = [seed.Agency.Prefix], DepartmentName = seed.DepartmentName, PrimaryAgencyId = seed.Agency.Id,
    HasExportableCaseNumber = call.CallId is not null, CloseReportRevision = call.ReportRevision, CloseReportExportedRevision = call.ExportedRevision,
    CloseReportUpdatedAtUtc = call.ReportUpdatedAtUtc, CloseReportStatus = call.ReportStatus,
    DispatchedUnits = [.. i.Units.Select(u => u.UnitIdentifier)], IsPrimaryCall = call == i.Call(null),
    AgencyIds = [seed.Agency.Id]
};

app.MapPost("/api/ingest", (JsonElement body) =>
{
    if (body.ValueKind != JsonValueKind.Object) return Fail(400, "Send one incident JSON object.");
    lock (store.Gate)
    {
        try
        {
            var incident = store.Ingest(body);
            return Results.Json(new IncidentImportResult { Message = $"Incident {incident.ExternalIncidentId} processed.", IncidentId = incident.Id.ToString(), IsClosed = !incident.IsOpen, UpdatedAtUtc = incident.UpdatedAtUtc, ReceivedAtUtc = DateTime.UtcNow });
        }
        catch (ArgumentException exception) { return Fail(400, exception.Message); }
    }
});

app.MapGet("/api/incidents", (int? take, int? skip, bool? closed) =>
{
    lock (store.Gate)
    {
        var items = store.Incidents.Values.Where(i => i.IsOpen != (closed ?? false))
            .OrderByDescending(i => i.UpdatedAtUtc)
            .SelectMany(i => i.Calls.Count == 0 ? [ListItem(i, i.Call(null)!)] : i.Calls.Select(c => ListItem(i, c)))
            .ToList();
        var page = items.Skip(skip ?? 0).Take(take ?? 100).ToList();
        return Results.Json(new IncidentListEnvelope<ApiIncidentListItem> { AgencyId = seed.Agency.Id, Count = items.Count, Items = page });
    }
});

IResult WithIncident(long id, Func<IncidentRecord, IResult> answer)
{
    lock (store.Gate) return store.Incidents.TryGetValue(id, out var incident) ? answer(incident) : Missing();
}

IResult WithCall(long id, long? callId, Func<IncidentRecord, CallRecord, IResult> answer) =>
    WithIncident(id, i => i.Call(callId) is { } call ? answer(i, call) : Fail(404, "The call was not found."));

app.MapGet("/api/incidents/{id:long}", (long id) => WithIncident(id, i => Results.Json(new ApiIncidentDetail
{
    Id = i.Id, ExternalIncidentId = i.ExternalIncidentId, AgencyPrimaryId = seed.Agency.Id, Type = i.Type, Priority = i.Priority, Address = i.Address,
    CrossStreet = i.CrossStreet, LocationName = i.LocationName, Latitude = i.Latitude, Longitude = i.Longitude,
    Coordinates = i.Latitude is null ? null : $"{i.Latitude},{i.Longitude}", Status = i.Status, DispatchedAtUtc = i.DispatchedAtUtc, ClosedAtUtc = i.ClosedAtUtc,
    CreatedAtUtc = i.CreatedAtUtc, UpdatedAtUtc = i.UpdatedAtUtc, Callers = [.. i.Callers],
    Agencies = [new ApiIncidentAgencySummary { AgencyId = seed.Agency.Id, AgencyCode = seed.Agency.Prefix, AgencyName = seed.Agency.Name, IsPrimary = true,
        CaseNumber = i.Call(null)!.CaseNumber, IncidentCaseNumbers = [.. i.Calls.Select(c => c.CaseNumber)], DispatchedAtUtc = i.DispatchedAtUtc, ClosedAtUtc = i.ClosedAtUtc }]
})));
app.MapGet("/api/incidents/{id:long}/comments", (long id) => WithIncident(id, i => Results.Json(i.Comments)));
app.MapGet("/api/incidents/{id:long}/units", (long id) => WithIncident(id, i => Results.Json(i.Units.Select(u => new ApiIncidentUnit
{
    Id = u.Id, UnitIdentifier = u.UnitIdentifier, AgencyId = seed.Agency.Id, Station = u.Station, UnitType = u.UnitType, CurrentStatus = u.CurrentStatus,
    CreatedAtUtc = i.CreatedAtUtc, UpdatedAtUtc = i.UpdatedAtUtc
}))));
app.MapGet("/api/incidents/{id:long}/timeline", (long id) => WithIncident(id, i => Results.Json(i.Units.Select(u => new ApiIncidentTimelineFact
{
    Id = u.Id, UnitIdentifier = u.UnitIdentifier, AgencyId = seed.Agency.Id, DispatchedAtUtc = u.DispatchedAtUtc, EnrouteAtUtc = u.EnrouteAtUtc,
    ArrivedAtUtc = u.ArrivedAtUtc, ClearedAtUtc = u.ClearedAtUtc
}))));
app.MapGet("/api/incidents/{id:long}/notes", (long id) => WithIncident(id, i => Results.Json(i.Notes)));
app.MapGet("/api/incidents/{id:long}/documents", (long id) => WithIncident(id, i => Results.Json(i.Documents.Select(d => new ApiIncidentDocument
{
    Id = d.Id, AgencyId = seed.Agency.Id, FileName = d.FileName, ContentType = d.ContentType, FileSizeBytes = d.Content.Length, CreatedBy = d.CreatedBy, CreatedAtUtc = d.CreatedAtUtc
}))));
app.MapGet("/api/incidents/{id:long}/documents/{documentId:long}", (long id, long documentId) => WithIncident(id, i =>
    i.Documents.FirstOrDefault(d => d.Id == documentId) is { } d ? Results.File(d.Content, d.ContentType, d.FileName) : Fail(404, "The document was not found.")));
app.MapPost("/api/incidents/{id:long}/documents", async (long id, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files["file"] is not { Length: > 0 } file) return Fail(400, "Attach one file named file.");
    using var content = new MemoryStream();
    await file.CopyToAsync(content);
    return WithIncident(id, i =>
    {
        var document = new DocumentRecord(store.NextDocumentId(), Path.GetFileName(file.FileName), file.ContentType ?? "application/octet-stream", content.ToArray(), "desk", DateTime.UtcNow);
        i.Documents.Add(document);
        return Results.Json(new ApiIncidentDocument { Id = document.Id, AgencyId = seed.Agency.Id, FileName = document.FileName, ContentType = document.ContentType, FileSizeBytes = document.Content.Length, CreatedBy = document.CreatedBy, CreatedAtUtc = document.CreatedAtUtc }, statusCode: 201);
    });
});

app.MapPost("/api/incidents/{id:long}/close-email", (long id) => WithIncident(id, i =>
{
    var recipient = store.GlobalSettings.FirstOrDefault(s => string.Equals(s.Key, "CloseEventEmail", StringComparison.OrdinalIgnoreCase)).Value?.GetValue<string>();
    if (string.IsNullOrWhiteSpace(recipient))
        return Results.Json(new CloseEmailSendResult { Skipped = true, Message = "No CloseEventEmail address is set; nothing was sent." });
    Directory.CreateDirectory(outbox);
    var sentAt = DateTime.UtcNow;
    File.WriteAllLines(Path.Combine(outbox, $"{sentAt:yyyyMMdd-HHmmss}-incident-{i.Id}.eml"),
        [$"To: {recipient}", $"Subject: Incident {i.Call(null)!.CaseNumber ?? i.ExternalIncidentId} closed", "", .. ReportLines(i)]);
    return Results.Json(new CloseEmailSendResult { Sent = true, Message = $"Close email sent to {recipient}.", Recipient = recipient, SentAtUtc = sentAt });
}));

app.MapGet("/api/me", () => Results.Json(new { id = seed.ClientId, agencyId = seed.Agency.Id }));
app.MapGet("/api/me/global-settings", () => { lock (store.Gate) return Results.Json(new { settings = store.GlobalSettings, version = store.GlobalSettingsVersion }); });
app.MapPut("/api/clients/{clientId:int}/global-settings", (int clientId, JsonObject body) =>
{
    if (clientId != seed.ClientId) return Fail(404, "The client was not found.");
    if (body["settings"] is not JsonObject settings) return Fail(400, "Send the whole settings object.");
    lock (store.Gate)
    {
        if (body["audit"]?["expectedVersion"]?.ToJsonString() != store.GlobalSettingsVersion.ToString())
            return Fail(409, "The settings were changed elsewhere. Read them again and retry.");
        store.GlobalSettings = (JsonObject)settings.DeepClone();
        return Results.Json(new { settings, version = ++store.GlobalSettingsVersion });
    }
});

IEnumerable<string> ReportLines(IncidentRecord i) =>
[
    $"Department: {seed.DepartmentName}", $"Incident: {i.ExternalIncidentId}", $"Case numbers: {string.Join(", ", i.Calls.Select(c => c.CaseNumber))}",
    $"Type: {i.Type}", $"Priority: {i.Priority}", $"Address: {i.Address} {i.CrossStreet}".TrimEnd(), $"Municipality: {i.Municipality}",
    $"Status: {(i.IsOpen ? i.Status ?? "Open" : "Closed")}", $"Dispatched: {i.DispatchedAtUtc:u}", $"Closed: {i.ClosedAtUtc:u}",
    $"Units: {string.Join(", ", i.Units.Select(u => u.UnitIdentifier))}", .. i.Comments.Select(c => $"Comment: {c.Message}"),
];

// The lines of a report with the comments left out unless includeComments=true, and the time zone asked for.
IEnumerable<string> AsAsked(IEnumerable<string> lines, HttpRequest request) =>
    [.. lines.Where(l => request.Query["includeComments"] == "true" || !l.StartsWith("Comment:", StringComparison.Ordinal)), $"Times in: {request.Query["timeZoneId"]}"];

(byte[] Pdf, string FileName, bool CacheHit, string Key) IncidentReport(IncidentRecord i, HttpRequest request)
{
    var key = $"{request.Query["departmentCode"]}|{request.Query["timeZoneId"]}|{request.Query["includeComments"]}|{request.Query["callId"]}|{i.UpdatedAtUtc:O}";
    var hit = !string.Equals(request.Query["refresh"], "true", StringComparison.OrdinalIgnoreCase) && !i.ReportsMade.Add(key);
    var name = (long.TryParse(request.Query["callId"], out var callId) ? i.Call(callId) : i.Call(null))?.CaseNumber ?? i.ExternalIncidentId;
    return (Pdf.TextPage($"Incident Report {name}", AsAsked(ReportLines(i), request)), $"Incident Report {name}.pdf", hit, key);
}

app.MapGet("/api/desktop/incidents/{id:long}/report.pdf", (long id, HttpContext context) => WithIncident(id, i =>
{
    var (pdf, fileName, hit, _) = IncidentReport(i, context.Request);
    context.Response.Headers["X-ELVARIA-Report-Cache"] = hit ? "hit" : "miss";
    return Results.File(pdf, "application/pdf", fileName);
}));
app.MapGet("/api/reports/calls/{id:long}/pdf-document", (long id, HttpContext context) => WithIncident(id, i =>
{
    // A cache hit answers the document stored for the same report of this incident and call.
    var (pdf, fileName, hit, key) = IncidentReport(i, context.Request);
    if (!hit || !i.ReportDocuments.TryGetValue(key, out var document))
    {
        i.Documents.Add(document = new DocumentRecord(store.NextDocumentId(), fileName, "application/pdf", pdf, "report", DateTime.UtcNow));
        i.ReportDocuments[key] = document;
    }

    return Results.Json(new ApiReportDocumentLink { IncidentId = i.Id, DocumentId = document.Id, Path = $"/api/incidents/{i.Id}/documents/{document.Id}", FileName = fileName, CacheHit = hit });
}));

var admin = app.MapGroup("/api/desktop-admin");
admin.MapGet("/agencies", () =>
{
    lock (store.Gate)
    {
        var open = store.Incidents.Values.Count(i => i.IsOpen);
        return Results.Json(new[] { new DesktopAgencyDto(seed.Agency.Id, seed.Agency.Name, open > 0, open, seed.Agency.Prefix) });
    }
});
admin.MapGet("/department", () => Results.Json(new { departmentName = seed.DepartmentName }));
admin.MapGet("/incidents/{id:long}/attendance", (long id) => WithIncident(id, i => Results.Json(new AttendanceDto(Members(), i.AssignedIds, i.AttendanceRevision))));
admin.MapPut("/incidents/{id:long}/attendance", (long id, AttendanceSaveRequest body) => WithIncident(id, i =>
{
    if (body.Revision != i.AttendanceRevision) return Fail(409, "Attendance was changed elsewhere. Reopen it and try again.");
    if (body.AssignedIds.Any(a => seed.Members.All(m => m.Id != a))) return Fail(400, "Assign members of this agency only.");
    i.AssignedIds = [.. body.AssignedIds.Distinct().Order()];
    i.AttendanceRevision++;
    return Results.Json(new AttendanceDto(Members(), i.AssignedIds, i.AttendanceRevision));
}));

CloseReportDto CloseReport(IncidentRecord i, CallRecord c) => new(c.Report, Members(), [.. i.Units.Select(u => u.UnitIdentifier)], c.ReportRevision, c.ReportUpdatedAtUtc,
    seed.Agency.Name, store.AssignedApparatus(i, c.Report), c.ReportStatus) { CallId = c.CallId, CaseNumber = c.CaseNumber };

CloseReportData Copy(CloseReportData report) => JsonSerializer.Deserialize<CloseReportData>(JsonSerializer.Serialize(report))!;

void Record(CallRecord c, CloseReportData report, string actor, string reason)
{
    var changes = CloseReportComparison.Changes(c.Report, report);
    c.ReportRevision++;
    c.History.Add(new CloseReportRevisionDto(c.ReportRevision, DateTime.UtcNow, actor, reason, c.History.Count == 0, report, changes));
    c.Report = report;
    c.ReportUpdatedAtUtc = DateTime.UtcNow;
    if (c.ReportStatus == "None") c.ReportStatus = "Draft";
}

admin.MapGet("/incidents/{id:long}/close-report", (long id, long? callId) => WithCall(id, callId, (i, c) => Results.Json(CloseReport(i, c))));
admin.MapPut("/incidents/{id:long}/close-report", (long id, long? callId, CloseReportSaveRequest body) => WithCall(id, callId, (i, c) =>
{
    if (body.Revision != c.ReportRevision) return Fail(409, "The close report was changed elsewhere. Reopen it and try again.");
    if (ApparatusAttendance.Validate(body.Report, store.AssignedApparatus(i, body.Report)) is { } problem) return Fail(400, problem);
    string actor = body.SubmittedByIsn ?? "desk";
    if (body.MemberProof is not null)
    {
        if (!store.ProofMembers.TryGetValue(body.MemberProof, out var memberId)) return Fail(403, "The member sign-in is not valid. Sign in again.");
        actor = seed.Members.First(m => m.Id == memberId).Name;
    }

    Record(c, body.Report, actor, string.IsNullOrWhiteSpace(body.ChangeReason) ? "Saved from the desk" : body.ChangeReason);
    return Results.Json(CloseReport(i, c));
}));
admin.MapGet("/incidents/{id:long}/close-report/history", (long id, long? callId, long? beforeRevision) => WithCall(id, callId, (i, c) =>
{
    var items = c.History.Where(h => beforeRevision is null || h.Revision < beforeRevision).OrderByDescending(h => h.Revision).ToArray();
    var page = items.Take(10).ToArray();
    return Results.Json(new CloseReportHistoryDto(page, items.Length > page.Length ? page[^1].Revision : null)
        { CallId = c.CallId, CaseNumber = c.CaseNumber ?? "" });
}));
admin.MapGet("/incidents/{id:long}/close-report.pdf", (long id, long? callId, bool? inline, HttpRequest request) => WithCall(id, callId, (i, c) =>
{
    var lines = AsAsked(ReportLines(i).Concat([$"Close report status: {c.ReportStatus}, revision {c.ReportRevision}", $"Narrative: {c.Report.Narrative}", $"Officer in charge: {c.Report.OfficerInCharge}"])
        .Concat(c.Report.Personnel.Select(p => $"Attended: {p.Isn} {p.Name} · {p.Assignment} {p.Value} {ApparatusAttendance.Position(p)}"))
        .Concat(c.Report.Apparatus.Select(a => $"Unit: {a.Identifier} {a.Assignment} {a.Note}")), request);
    var name = $"Close Report {c.CaseNumber ?? i.ExternalIncidentId}.pdf";
    return inline == true ? Results.File(Pdf.TextPage(name[..^4], lines), "application/pdf") : Results.File(Pdf.TextPage(name[..^4], lines), "application/pdf", name);
}));
admin.MapPost("/incidents/{id:long}/close-report/{action:regex(^(approve|reopen)$)}", (long id, long? callId, string action) => WithCall(id, callId, (i, c) =>
{
    c.ReportStatus = action == "approve" ? "Approved" : "Draft";
    return Results.Json(new { status = c.ReportStatus, revision = c.ReportRevision });
}));
admin.MapGet("/incidents/{id:long}/close-report/geocode", (long id) => WithIncident(id, i => Results.Json(new { address = i.Address, latitude = i.Latitude, longitude = i.Longitude })));
admin.MapPost("/incidents/{id:long}/close-report/geocode", (long id, JsonElement body) => WithIncident(id, i =>
{
    if (!body.TryGetProperty("latitude", out var latitude) || !body.TryGetProperty("longitude", out var longitude) || latitude.ValueKind != JsonValueKind.Number || longitude.ValueKind != JsonValueKind.Number)
        return Fail(400, "Send latitude and longitude.");
    (i.Latitude, i.Longitude) = (latitude.GetDouble(), longitude.GetDouble());
    i.Address = Store.Text(body, "address") ?? i.Address;
    return Results.Json(new { address = i.Address, latitude = i.Latitude, longitude = i.Longitude });
}));

admin.MapPost("/incidents/{id:long}/member-sign-in", (long id, MemberSignInRequest body) => WithIncident(id, i =>
{
    var member = body.Rfid is { Length: > 0 } rfid ? seed.Members.FirstOrDefault(m => m.Rfid == rfid)
        : seed.Members.FirstOrDefault(m => m.Isn == body.Isn?.Trim() && m.Pin == body.Pin);
    if (member is null || !member.IsActive) return Fail(401, "The ISN or PIN is not correct.");
    if (body.NewPin is not null || body.ConfirmPin is not null)
    {
        if (body.NewPin is not { Length: >= 4 and <= 12 } pin || pin.Any(c => c is < '0' or > '9') || pin == "1111") return Fail(400, "Choose a new PIN of 4–12 digits, other than 1111.");
        if (pin != body.ConfirmPin) return Fail(400, "PIN confirmation does not match.");
        member.Pin = pin;
    }
    else if (member.Pin == "1111")
    {
        return Results.Json(new MemberSignInResult("PinChangeRequired", null, member.Id, member.Isn, member.Name));
    }

    var proof = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    store.ProofMembers[proof] = member.Id;
    return Results.Json(new MemberSignInResult("Authenticated", proof, member.Id, member.Isn, member.Name));
}));
admin.MapPost("/incidents/{id:long}/attendance-entry", (long id, long? callId, AttendanceEntryRequest body) => WithCall(id, callId, (i, c) =>
{
    if (!store.ProofMembers.TryGetValue(body.Proof, out var memberId)) return Fail(403, "The member sign-in is not valid. Sign in again.");
    if (body.Revision != c.ReportRevision) return Fail(409, "The close report was changed elsewhere. Reopen it and try again.");
    var member = seed.Members.First(m => m.Id == memberId);
    var person = new CloseReportPerson(member.Id, member.Isn, member.Name, body.Apparatus is null ? "Station" : "Equipment", body.Apparatus ?? "", Seat: body.Seat,
        FirstName: member.FirstName, LastName: member.LastName);
    var report = Copy(c.Report);
    report.Personnel = [.. report.Personnel.Where(p => p.MemberId != member.Id), person];
    if (body.Apparatus is not null && !report.Apparatus.Any(a => string.Equals(a.Identifier, body.Apparatus, StringComparison.OrdinalIgnoreCase)))
        report.Apparatus = [.. report.Apparatus, new CloseReportApparatus(body.Apparatus, store.AssignedApparatus(i, c.Report).FirstOrDefault(u => string.Equals(u.Identifier, body.Apparatus, StringComparison.OrdinalIgnoreCase))?.SeatCount ?? 0)];
    if (ApparatusAttendance.Validate(report, store.AssignedApparatus(i, report)) is { } problem) return Fail(400, problem);
    Record(c, report, member.Name, "Attendance entry");
    return Results.Json(CloseReport(i, c));
}));
admin.MapGet("/incidents/{id:long}/calls", (long id) => WithIncident(id, i => Results.Json(i.Calls.Select((c, index) =>
    new IncidentCallDto(c.CallId!.Value, i.Id, c.CaseNumber!, index == 0, i.IsOpen ? "Open" : "Closed", c.ReportRevision, i.UpdatedAtUtc, c.ExportedRevision, c.ExportedAtUtc)))));
foreach (var route in new[] { "property", "property-report" })
{
    admin.MapGet($"/incidents/{{id:long}}/{route}", (long id) => WithIncident(id, i => Results.Json(new
    {
        incidentId = i.Id, caseNumber = i.Call(null)!.CaseNumber, address = i.Address, locationName = i.LocationName,
        municipality = i.Municipality, crossStreet = i.CrossStreet, latitude = i.Latitude, longitude = i.Longitude, hasPropertyReport = false
    })));
}

admin.MapGet("/incidents/{id:long}/export", (long id, long? callId) => WithCall(id, callId, (i, call) =>
{
    var members = Members();
    var export = new IncidentExportData("1.0", DateTime.UtcNow, seed.Agency.Id,
        new IncidentExportIncident(i.Id, i.ExternalIncidentId, null, seed.Agency.Id, i.Type, i.Priority, i.Address, i.LocationName, i.Latitude, i.Longitude, null,
            i.Latitude is null ? null : $"{i.Latitude},{i.Longitude}", i.Status, i.Municipality, null, null, null, i.DispatchedAtUtc, i.ClosedAtUtc, null, null, i.CreatedAtUtc, i.UpdatedAtUtc),
        [new IncidentExportAgency(1, i.Id, seed.Agency.Id, i.ExternalIncidentId, null, i.Call(null)!.CaseNumber, true, i.DispatchedAtUtc, i.ClosedAtUtc, i.CreatedAtUtc, i.UpdatedAtUtc)],
        [.. i.Calls.Select((c, index) => new IncidentExportCaseNumber(c.CallId!.Value, i.Id, c.CaseNumber, seed.Agency.Prefix, "ingest", index == 0, i.CreatedAtUtc))],
        [.. i.Callers.Select((c, index) => new IncidentExportCaller(index + 1, i.Id, c.Name, c.PhoneNumber, c.Address, c.City, c.FirstCall, c.CreatedAtUtc, c.CreatedAtUtc))],
        [.. i.Comments.Select(c => new IncidentExportComment(c.Id, i.Id, c.Message, c.OccurredAtUtc, c.CreatedBy, c.CreatedAgency))],
        [.. i.Units.Select(u => new IncidentExportUnit(u.Id, i.Id, seed.Agency.Id, null, u.UnitIdentifier, u.Station, u.UnitType, null, u.CurrentStatus, u.CurrentStatus, null, i.CreatedAtUtc, i.UpdatedAtUtc))],
        [.. i.Units.Select(u => new IncidentExportTimeline(u.Id, i.Id, seed.Agency.Id, null, u.UnitIdentifier, u.DispatchedAtUtc, u.EnrouteAtUtc, u.ArrivedAtUtc, null, null, u.ClearedAtUtc, null, i.UpdatedAtUtc))],
        [], [], [.. i.Documents.Select(d => new IncidentExportDocument(d.Id, i.Id, seed.Agency.Id, d.FileName, d.ContentType, d.Content.Length, d.Content, d.CreatedBy, d.CreatedAtUtc))],
        [], [], i.Source, null,
        new IncidentExportAttendance(i.AttendanceRevision, i.AssignedIds, [.. members.Where(m => i.AssignedIds.Contains(m.Id))]),
        new IncidentExportCloseOut(call.ReportRevision, call.ReportUpdatedAtUtc ?? i.CreatedAtUtc, call.Report, [.. call.History]))
    {
        CallId = call.CallId, CaseNumber = call.CaseNumber,
        IncidentTypes = CloseReportNeris.Codes(call.Report, "incidentTypes"), ActionsTactics = CloseReportNeris.Codes(call.Report, "actionsTactics"), NoAction = CloseReportNeris.NoAction(call.Report)
    };
    return Results.Json(export);
}));
admin.MapPost("/incidents/{id:long}/export/receipt", (long id, long? callId, IncidentExportReceipt body) => WithCall(id, callId, (i, c) =>
{
    if (body.Revision > c.ReportRevision) return Fail(400, "That revision has not been exported.");
    (c.ExportedRevision, c.ExportedAtUtc) = (body.Revision, DateTime.UtcNow);
    return Results.Json(new { exportedRevision = c.ExportedRevision, exportedAtUtc = c.ExportedAtUtc });
}));

admin.MapGet("/neris/incidents/{id:long}/preparation", (long id) => WithIncident(id, i =>
{
    var saved = i.NerisRequirement?.Deserialize<NerisRequirementDto>(web);
    var department = saved?.DepartmentNerisId ?? seed.DepartmentNerisId;
    var number = saved?.IncidentNumber ?? i.Call(null)!.CaseNumber ?? "";
    var types = saved?.IncidentTypes ?? [];
    var missing = new[] { ("Department NERIS ID", department.Length == 0), ("Incident number", number.Length == 0), ("Incident types", types.Length == 0),
        ("Call arrival", saved?.CallArrivalUtc is null), ("Call answered", saved?.CallAnsweredUtc is null), ("Call created", saved?.CallCreateUtc is null),
        ("Location", i.Latitude is null) }.Where(x => x.Item2).Select(x => x.Item1).ToArray();
    return Results.Json(new NerisPreparationDto(department, number, types, saved?.CallArrivalUtc, saved?.CallAnsweredUtc, saved?.CallCreateUtc, i.DispatchedAtUtc,
        string.Join(", ", new[] { i.Address, i.Municipality }.Where(x => !string.IsNullOrWhiteSpace(x))), i.Latitude is null, missing));
}));
admin.MapPut("/neris/incidents/{id:long}/requirements", (long id, NerisRequirementDto body) => WithIncident(id, i =>
{
    if (!System.Text.RegularExpressions.Regex.IsMatch(body.DepartmentNerisId ?? "", "^FD\\d{8}$")) return Fail(400, "The department NERIS ID is FD and eight digits.");
    var codes = seed.NerisLookups.GetValueOrDefault("TypeIncidentValue", []).Select(l => l.Code).ToHashSet();
    if (body.IncidentTypes is not { Length: > 0 } || body.IncidentTypes.Any(t => !codes.Contains(t))) return Fail(400, "Choose known NERIS incident types.");
    i.NerisRequirement = JsonSerializer.SerializeToElement(body, web);
    var first = i.Call(null)!;
    var report = Copy(first.Report);
    var neris = report.Neris is { ValueKind: JsonValueKind.Object } existing ? JsonNode.Parse(existing.GetRawText())!.AsObject() : [];
    neris["incidentTypes"] = new JsonArray([.. body.IncidentTypes.Select(t => JsonValue.Create(t))]);
    report.Neris = JsonSerializer.SerializeToElement(neris);
    Record(first, report, "desk", "NERIS minimum data");
    return Results.Json(body);
}));
admin.MapGet("/neris/lookups/{name:regex(^(TypeIncidentValue|TypeActionTacticValue|TypeNoactionValue)$)}", (string name) =>
    Results.Json(seed.NerisLookups.GetValueOrDefault(name, [])));

admin.MapPost("/members", (MemberDto body) =>
{
    lock (store.Gate)
    {
        if (string.IsNullOrWhiteSpace(body.Isn) || string.IsNullOrWhiteSpace(body.Name)) return Fail(400, "A member needs an ISN and a name.");
        if (seed.Members.Any(m => m.Isn == body.Isn.Trim())) return Fail(409, $"ISN {body.Isn} is already used.");
        var member = new SeedMember { Id = seed.Members.Max(m => m.Id) + 1, Name = body.Name.Trim(), Title = body.Title ?? "", Isn = body.Isn.Trim(), Qualifications = body.Qualifications ?? [],
            IsActive = true, FirstName = body.FirstName, MiddleInitial = body.MiddleInitial, LastName = body.LastName, Suffix = body.Suffix };
        seed.Members.Add(member);
        return Results.Json(member.ToDto(), statusCode: 201);
    }
});

admin.MapGet("/chief-report", (int year, string timeZoneId) =>
{
    TimeZoneInfo zone;
    try { zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId); }
    catch (TimeZoneNotFoundException) { return Fail(400, $"Unknown time zone {timeZoneId}."); }
    lock (store.Gate)
    {
        var calls = store.Incidents.Values.Where(i => i.DispatchedAtUtc is not null)
            .Select(i => (Incident: i, Local: TimeZoneInfo.ConvertTimeFromUtc(i.DispatchedAtUtc!.Value, zone))).Where(x => x.Local.Year == year).ToArray();
        int[] Months(IEnumerable<DateTime> times) { var months = new int[12]; foreach (var t in times) months[t.Month - 1]++; return months; }
        string Category(string? type) => seed.IncidentTypeCategories.FirstOrDefault(c => string.Equals(c.IncidentType, type, StringComparison.OrdinalIgnoreCase))?.Category ?? "Other";
        var volume = calls.GroupBy(c => Category(c.Incident.Type)).OrderBy(g => g.Key).Select(g => Months(g.Select(c => c.Local))).ToArray();
        var rows = calls.GroupBy(c => Category(c.Incident.Type)).OrderBy(g => g.Key).Select((g, index) => new ChiefReportCategoryRow(g.Key, volume[index], volume[index].Sum())).ToArray();
        var totals = Months(calls.Select(c => c.Local));
        var equipment = calls.SelectMany(c => c.Incident.Units.Select(u => (u.UnitIdentifier, c.Local))).GroupBy(x => x.UnitIdentifier, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key).Select(g => { var m = Months(g.Select(x => x.Local)); return new ChiefReportEquipment(g.Key, m, m.Sum()); }).ToArray();
        var responders = calls.SelectMany(c => c.Incident.Calls.SelectMany(k => k.Report.Personnel).Select(p => p.MemberId).Union(c.Incident.AssignedIds)).GroupBy(id => id)
            .Select(g => (Member: seed.Members.FirstOrDefault(m => m.Id == g.Key), Count: g.Count())).Where(x => x.Member is not null)
            .Select(x => new ChiefReportResponder(x.Member!.Id, x.Member.Isn, x.Member.Name, x.Count)).OrderByDescending(r => r.TotalCalls).ThenBy(r => r.Name).ToArray();
        return Results.Json(new ChiefReportDto(year, seed.DepartmentName, timeZoneId, rows, totals, totals.Sum(), equipment, responders));
    }
});
admin.MapGet("/station-messages", (string? stationCode) =>
{
    var station = seed.Stations.FirstOrDefault(s => string.Equals(s.Code, stationCode, StringComparison.OrdinalIgnoreCase));
    if (station is null) return Fail(404, $"Unknown station {stationCode}.");
    var now = DateTimeOffset.UtcNow;
    lock (store.Gate)
        return Results.Json(new StationDisplayMessages(store.Incidents.Values.Any(i => i.IsOpen),
            [.. seed.StationMessages.Where(m => m.StationId == station.Id && m.IsEnabled && m.StartAtUtc <= now && (m.EndAtUtc is null || m.EndAtUtc > now)).OrderBy(m => m.StartAtUtc)]));
});

(Version Version, string File)? Newest() => Directory.Exists(releases)
    ? Directory.GetFiles(releases, "DrataBex.Desk-*.zip").Select(f => (Ok: Version.TryParse(Path.GetFileNameWithoutExtension(f)["DrataBex.Desk-".Length..], out var v), Version: v!, File: f))
        .Where(x => x.Ok).OrderByDescending(x => x.Version).Select(x => ((Version, string)?)(x.Version, x.File)).FirstOrDefault()
    : null;

admin.MapPost("/check-in", (DesktopCheckIn body) =>
{
    lock (store.Gate) store.Devices[body.DeviceId] = body;
    var newest = Newest();
    var update = newest is { } n && Version.TryParse(body.Version, out var current) && n.Version > current ? $"update-{body.DeviceId}-{n.Version}" : null;
    return Results.Json(new DesktopControlDto(seed.ManagedSettings, seed.ManagedSettingsVersion, update));
});
admin.MapPost("/devices/{deviceId}/update-result", (string deviceId, DesktopUpdateAck body) =>
{
    lock (store.Gate) store.UpdateResults.Add((deviceId, body));
    app.Logger.LogInformation("Update {RequestId} on {DeviceId}: {Status} {Message}", body.RequestId, deviceId, body.Status, body.Message);
    return Results.Json(new { recorded = true });
});
app.MapGet("/api/desktop-updates/latest", () => Newest() is { } n
    ? Results.Json(new DesktopUpdateManifest(n.Version.ToString(), "/api/desktop-updates/files/" + Uri.EscapeDataString(Path.GetFileName(n.File)), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(n.File)))))
    : Fail(404, "No desktop release is on offer."));
app.MapGet("/api/desktop-updates/files/{name}", (string name) =>
{
    var path = Path.Combine(releases, Path.GetFileName(name));
    return Path.GetFileName(name) == name && File.Exists(path) ? Results.File(File.ReadAllBytes(path), "application/zip", name) : Fail(404, "The release file was not found.");
});

app.Run();
