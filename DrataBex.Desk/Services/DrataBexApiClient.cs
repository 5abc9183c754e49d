/*
 * Wraps one HttpClient to call the incident service's REST endpoints for the desktop app: JSON
 * reads go through SendAsync, JSON writes through SendAdministrationAsync, and file transfers
 * build their requests directly. Every request except ingest is built by CreateRequestAsync.
 * CreateRequestAsync first obtains a bearer token, which binds the client to the first license id
 * seen and copies that license's agency and scope into the shared AppSettings. It then rejects
 * off-origin paths and, while IsReadOnly holds, any non-GET call other than check-in and
 * update-result. Most paths carry the agency and department query from AgencyQueryPrefix and an
 * optional callId from WithCallId, and WorkspaceRequestAsync translates workspace routes into
 * these API paths.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DrataBex.Contracts.Enterprise;
using DrataBex.Contracts.Incidents;

namespace DrataBex.Desk.Services;

internal sealed class DrataBexApiClient : IDisposable
{
    /// <summary>
    /// Shared by every serialize and deserialize call in this class; the Web defaults use camelCase
    /// property names on the wire.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Shared, mutable settings: GetAccessTokenAsync overwrites PreferredAgencyId and Scope from
    /// the license on each token fetch, and AgencyQueryPrefix and GetIncidentsAsync read them to
    /// build queries.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    /// <summary>
    /// Null only when built by the fixture constructor; then IsReadOnly is false, HasFeature
    /// returns true and the stored _accessToken is used instead of a license token.
    /// </summary>
    private readonly DesktopLicenseService? _license;
    /// <summary>
    /// True only for the public settings-only constructor, which creates the license service
    /// itself; Dispose disposes the license only in that case.
    /// </summary>
    private readonly bool _ownsLicense;
    private bool _disposed;
    /// <summary>
    /// License id the client is tied to, taken from Status at construction when available,
    /// otherwise from the first token fetch; a later mismatch makes IsReadOnly true and makes
    /// GetAccessTokenAsync throw.
    /// </summary>
    private long? _boundLicenseId;
    /// <summary>
    /// Read only when there is no license service; _tokenExpiresAtUtc decides whether this token is
    /// still returned.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _tokenExpiresAtUtc;

    public async Task<DesktopAgencyDto[]> GetIncidentAgenciesAsync()
    {
        var path = "/api/desktop-admin/agencies" + AgencyQueryPrefix();
        // A null or empty response body becomes an empty array rather than null, a pattern most
        // list reads below follow.
        return await SendAsync<DesktopAgencyDto[]>(HttpMethod.Get, path, CancellationToken.None)
            ?? Array.Empty<DesktopAgencyDto>();
    }

    public async Task<AttendanceDto> GetAttendanceAsync(long incidentId)
    {
        // Unlike the list reads, an empty response body throws here instead of returning null.
        return await SendAsync<AttendanceDto>(
                HttpMethod.Get,
                $"/api/desktop-admin/incidents/{incidentId}/attendance{AgencyQueryPrefix()}",
                CancellationToken.None)
            ?? throw new InvalidOperationException("The API returned no attendance record.");
    }

    /// <summary>
    /// A PUT, so EnsureLicensedOperation rejects it while IsReadOnly holds.
    /// </summary>
    public Task SaveAttendanceAsync(long incidentId, AttendanceSaveRequest body) =>
        SendAdministrationAsync<object>(
            HttpMethod.Put,
            $"/api/desktop-admin/incidents/{incidentId}/attendance{AgencyQueryPrefix()}",
            body);

    /// <summary>
    /// Check-in is one of the two POST routes EnsureLicensedOperation still allows when IsReadOnly
    /// is true, so this call goes through on a read-only subscription.
    /// </summary>
    public async Task<DesktopControlDto> CheckInAsync(DesktopCheckIn body)
    {
        return await SendAdministrationAsync<DesktopControlDto>(
                HttpMethod.Post,
                "/api/desktop-admin/check-in",
                body)
            ?? throw new InvalidOperationException("The API returned no installation configuration.");
    }

    /// <summary>
    /// The device id is escaped into the path; EnsureLicensedOperation recognises the
    /// devices/…/update-result shape and lets this POST through in read-only mode.
    /// </summary>
    public Task ReportManagedUpdateAsync(string deviceId, DesktopUpdateAck body) =>
        SendAdministrationAsync<object>(
            HttpMethod.Post,
            $"/api/desktop-admin/devices/{Uri.EscapeDataString(deviceId)}/update-result",
            body);

    /// <summary>
    /// Always attaches a JSON body, whatever the method. On failure the exception message is the
    /// server's message property when present, otherwise the status, e.g. "Administration request
    /// failed (409)."; an empty or whitespace success body yields default(T).
    /// </summary>
    private async Task<T?> SendAdministrationAsync<T>(HttpMethod method, string path, object? body)
    {
        using var request = await CreateRequestAsync(method, path, CancellationToken.None);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request);
        var payload = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(ServiceMessage(payload) ?? $"Administration request failed ({(int)response.StatusCode}).");
        }
        return string.IsNullOrWhiteSpace(payload)
            ? default
            : JsonSerializer.Deserialize<T>(payload, JsonOptions);
    }

    /// <summary>
    /// The "message" property of a JSON failure body; null when the body is not JSON or has none.
    /// </summary>
    internal static string? ServiceMessage(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            // Example: a body of {"message":"Locked"} yields "Locked".
            if (document.RootElement.TryGetProperty("message", out var value)) return value.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    public async Task<ApiIncidentDocument[]> GetDocumentsAsync(long id, CancellationToken ct = default)
    {
        return await SendAsync<ApiIncidentDocument[]>(HttpMethod.Get, $"/api/incidents/{id}/documents{AgencyQueryPrefix()}", ct)
            ?? Array.Empty<ApiIncidentDocument>();
    }

    /// <summary>
    /// Returns the raw response bytes; a failure status throws from EnsureSuccessStatusCode without
    /// the response body in the message.
    /// </summary>
    public async Task<byte[]> DownloadAttachmentAsync(long id, long documentId, CancellationToken ct = default)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, $"/api/incidents/{id}/documents/{documentId}{AgencyQueryPrefix()}", ct);
        using var response = await _httpClient.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// The chained constructor runs first and builds everything; _ownsLicense is then set so
    /// Dispose also disposes the license service created here.
    /// </summary>
    public DrataBexApiClient(AppSettings settings)
        : this(settings, new DesktopLicenseService())
    {
        _ownsLicense = true;
    }

    internal DrataBexApiClient(AppSettings settings, DesktopLicenseService license)
    {
        _settings = settings;
        _license = license;
        // Binds to the license already loaded, if any; when Status is null the binding happens on
        // the first token fetch instead.
        _boundLicenseId = license.Status?.LicenseId;
        _baseUrl = "https://api.tordador.example";
        // Redirects are not followed, so a 3xx answer arrives as a non-success status and the send
        // helpers throw; requests time out after 30 seconds.
        _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    internal DrataBexApiClient(
        AppSettings settings,
        DesktopLicenseService license,
        HttpClient testTransport) : this(settings, license)
    {
        // The HttpClient built by the chained constructor is disposed and replaced with the
        // supplied one, which this client then disposes in Dispose.
        _httpClient.Dispose();
        _httpClient = testTransport;
    }

    /// <summary>
    /// Builds a client with no license service: the base URL comes from fixtureOrigin, and the
    /// preset token is always returned because its expiry is DateTimeOffset.MaxValue.
    /// _boundLicenseId stays null, so DataPartition is "fixture".
    /// </summary>
    public DrataBexApiClient(AppSettings settings, HttpClient fixtureTransport, Uri fixtureOrigin)
    {
        _settings = settings;
        _baseUrl = fixtureOrigin.AbsoluteUri;
        _httpClient = fixtureTransport;
        _accessToken = "synthetic-fixture-token";
        _tokenExpiresAtUtc = DateTimeOffset.MaxValue;
    }

    public async Task<string> GetDepartmentNameAsync()
    {
        var result = await SendAsync<DesktopDepartment>(
            HttpMethod.Get,
            "/api/desktop-admin/department" + AgencyQueryPrefix(),
            CancellationToken.None);
        // A missing body or a null name falls back to the literal "Department".
        return result?.DepartmentName ?? "Department";
    }

    public async Task<ChiefReportDto> GetChiefReportAsync(int year, string timeZoneId)
    {
        var path = "/api/desktop-admin/chief-report" + AgencyQueryPrefix();
        // AgencyQueryPrefix always leaves a '?' in the path, so '&' is chosen here; a time zone
        // such as America/New_York is escaped to America%2FNew_York.
        path += $"{(path.Contains('?') ? '&' : '?')}year={year}&timeZoneId={Uri.EscapeDataString(timeZoneId)}";
        return await SendAsync<ChiefReportDto>(HttpMethod.Get, path, CancellationToken.None)
            ?? throw new InvalidOperationException("The Chief’s Report is unavailable.");
    }

    /// <summary>
    /// Builds a relative path only and sends nothing, so no token or license check runs. Example:
    /// incident 9, agency 2, callId 4, comments off and time zone UTC give
    /// /api/desktop-admin/incidents/9/close-report.pdf?agencyId=2&amp;callId=4&amp;inline=true&amp;timeZoneId=UTC&amp;includeComments=false.
    /// </summary>
    internal string CloseReportPdfViewerPath(long incidentId, string timeZoneId, bool includeComments = false, long? callId = null)
    {
        var path = WithCallId($"/api/desktop-admin/incidents/{incidentId}/close-report.pdf" + AgencyQueryPrefix(), callId);
        return path + (path.Contains('?') ? '&' : '?')
            + "inline=true&timeZoneId=" + Uri.EscapeDataString(timeZoneId)
            + "&includeComments=" + includeComments.ToString().ToLowerInvariant();
    }

    public async Task<CloseReportDto> GetCloseReportAsync(long incidentId, long? callId = null)
    {
        return await SendAsync<CloseReportDto>(
                HttpMethod.Get,
                WithCallId($"/api/desktop-admin/incidents/{incidentId}/close-report{AgencyQueryPrefix()}", callId),
                CancellationToken.None)
            ?? throw new InvalidOperationException("No Close Report returned by the API.");
    }

    public async Task<CloseReportHistoryDto> GetCloseReportHistoryAsync(long incidentId, long? beforeRevision = null, long? callId = null)
    {
        var path = WithCallId($"/api/desktop-admin/incidents/{incidentId}/close-report/history{AgencyQueryPrefix()}", callId);
        // When set, beforeRevision goes after any callId, e.g. ...&callId=4&beforeRevision=17.
        if (beforeRevision.HasValue) path += $"{(path.Contains('?') ? '&' : '?')}beforeRevision={beforeRevision}";
        return await SendAsync<CloseReportHistoryDto>(HttpMethod.Get, path, CancellationToken.None)
            ?? new CloseReportHistoryDto([], null);
    }

    public Task SaveCloseReportAsync(long incidentId, CloseReportSaveRequest body, long? callId = null) =>
        SendAdministrationAsync<object>(
            HttpMethod.Put,
            WithCallId($"/api/desktop-admin/incidents/{incidentId}/close-report{AgencyQueryPrefix()}", callId),
            body);

    public async Task<MemberSignInResult> AuthenticateMemberAsync(long incidentId, MemberSignInRequest body)
    {
        return await SendAdministrationAsync<MemberSignInResult>(
                HttpMethod.Post,
                $"/api/desktop-admin/incidents/{incidentId}/member-sign-in{AgencyQueryPrefix()}",
                body)
            ?? throw new InvalidOperationException("Member authentication returned no result.");
    }

    public async Task<NerisPreparationDto> GetNerisPreparationAsync(long incidentId)
    {
        return await SendAsync<NerisPreparationDto>(HttpMethod.Get, $"/api/desktop-admin/neris/incidents/{incidentId}/preparation{AgencyQueryPrefix()}", CancellationToken.None)
            ?? throw new InvalidOperationException("No NERIS preparation data returned by the API.");
    }

    /// <summary>
    /// This lookup path carries no agency or department query.
    /// </summary>
    public async Task<NerisLookupDto[]> GetNerisIncidentTypesAsync() =>
        await SendAsync<NerisLookupDto[]>(HttpMethod.Get, "/api/desktop-admin/neris/lookups/TypeIncidentValue", CancellationToken.None)
        ?? Array.Empty<NerisLookupDto>();

    public Task SaveNerisRequirementsAsync(long incidentId, NerisRequirementDto body) =>
        SendAdministrationAsync<object>(HttpMethod.Put, $"/api/desktop-admin/neris/incidents/{incidentId}/requirements{AgencyQueryPrefix()}", body);

    public async Task<MemberDto> CreateAgencyMemberAsync(MemberDto body)
    {
        return await SendAdministrationAsync<MemberDto>(
                HttpMethod.Post,
                "/api/desktop-admin/members" + AgencyQueryPrefix(),
                body)
            ?? throw new InvalidOperationException("No member returned by the API.");
    }

    /// <summary>
    /// The whole body is read before the status check so its text can go into the error message; on
    /// success the content type falls back to an empty string and the cache flag is always false.
    /// </summary>
    public async Task<ApiFileDownload> DownloadCloseReportPdfAsync(long incidentId, string timeZoneId, CancellationToken ct = default, bool includeComments = false, long? callId = null)
    {
        var path = WithCallId($"/api/desktop-admin/incidents/{incidentId}/close-report.pdf" + AgencyQueryPrefix(), callId);
        path += (path.Contains('?') ? '&' : '?') + "timeZoneId=" + Uri.EscapeDataString(timeZoneId) + "&includeComments=" + includeComments.ToString().ToLowerInvariant();
        using var request = await CreateRequestAsync(HttpMethod.Get, path, ct);
        using var response = await _httpClient.SendAsync(request, ct);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Close Report could not be printed ({(int)response.StatusCode}): {Encoding.UTF8.GetString(bytes)}");
        }
        return new ApiFileDownload(bytes, ResolveDownloadFileName(response.Content.Headers.ContentDisposition, incidentId), response.Content.Headers.ContentType?.MediaType ?? "", false);
    }

    /// <summary>
    /// True when the license forbids writing, or when the license now reports a different id than
    /// the bound one. Example: bound to 10 while Status says 11 gives true even if CanWrite is
    /// true. Always false without a license service.
    /// </summary>
    internal bool IsReadOnly => _license is not null && (!_license.CanWrite || (_boundLicenseId.HasValue && _boundLicenseId != _license.Status?.LicenseId));
    /// <summary>
    /// Without a license service every feature counts as available.
    /// </summary>
    internal bool HasFeature(string feature) => _license is null || _license.HasFeature(feature);

    /// <summary>
    /// Feature codes of entitlements that are readable or enabled; empty when there is no license
    /// or it cannot be read.
    /// </summary>
    internal string[] EnabledFeatures => (_license?.CanRead ?? false)
        ? _license!.Status!.Entitlements.Where(e => e.CanRead || e.IsEnabled).Select(e => e.FeatureCode).ToArray()
        : Array.Empty<string>();

    /// <summary>
    /// The bound license id as an invariant-culture string, or "fixture" when no id is bound.
    /// </summary>
    internal string DataPartition => _boundLicenseId?.ToString(CultureInfo.InvariantCulture) ?? "fixture";

    /// <summary>
    /// Cancels every request in flight on the shared HttpClient, including those started by other
    /// methods of this client.
    /// </summary>
    internal void CancelPendingRequests() => _httpClient.CancelPendingRequests();

    /// <summary>
    /// Open and closed lists are fetched concurrently, and rows that share (Id, CallId) keep only
    /// the copy with the newest UpdatedAtUtc. Open rows sort first, ordered by GetLatestEventUtc;
    /// closed rows follow, ordered by ClosedAtUtc (MinValue when missing); both are newest first,
    /// with UpdatedAtUtc breaking ties.
    /// </summary>
    public async Task<List<ApiIncidentListItem>> GetAllIncidentsAsync(CancellationToken cancellationToken = default)
    {
        var openTask = GetIncidentsAsync(false, cancellationToken);
        var closedTask = GetIncidentsAsync(true, cancellationToken);
        // If either list request fails, WhenAll rethrows and nothing is merged.
        await Task.WhenAll(openTask, closedTask);
        return openTask.Result.Concat(closedTask.Result)
            .GroupBy(x => (x.Id, x.CallId))
            .Select(x => x.OrderByDescending(i => i.UpdatedAtUtc).First())
            .OrderByDescending(x => x.IsOpen)
            .ThenByDescending(x => x.IsOpen ? GetLatestEventUtc(x) : x.ClosedAtUtc ?? DateTime.MinValue)
            .ThenByDescending(x => x.UpdatedAtUtc)
            .ToList();
    }

    /// <summary>
    /// The query already starts with take and closed, so the agency and department parameters are
    /// added with '&amp;'. Pages hold 1000 rows and are requested at skip 0, 1000, 2000 and so on
    /// until a page is short. Example: 2300 matching rows take three requests (1000, 1000, 300);
    /// exactly 2000 rows take a third request that returns 0.
    /// </summary>
    private async Task<List<ApiIncidentListItem>> GetIncidentsAsync(bool closed, CancellationToken cancellationToken)
    {
        var path = $"/api/incidents?take=1000&closed={closed.ToString().ToLowerInvariant()}";
        if (_settings.PreferredAgencyId.HasValue)
            path += $"&agencyId={_settings.PreferredAgencyId.Value}";
        if (!string.IsNullOrWhiteSpace(_settings.DepartmentCode))
        {
            path += "&departmentCode=" + Uri.EscapeDataString(_settings.DepartmentCode.Trim());
        }
        var rows = new List<ApiIncidentListItem>();
        var skip = 0;
        while (true)
        {
            var page = (await SendAsync<IncidentListEnvelope<ApiIncidentListItem>>(
                    HttpMethod.Get,
                    path + $"&skip={skip}",
                    cancellationToken))
                ?.Items ?? [];
            rows.AddRange(page);
            if (page.Count < 1000)
            {
                break;
            }
            skip += 1000;
        }
        return rows;
    }

    /// <summary>
    /// Unlike the list reads below, an empty body is passed through as null.
    /// </summary>
    public Task<ApiIncidentDetail?> GetIncidentAsync(long incidentId, CancellationToken cancellationToken = default) =>
        SendAsync<ApiIncidentDetail>(HttpMethod.Get, $"/api/incidents/{incidentId}{AgencyQueryPrefix()}", cancellationToken);

    public async Task<List<ApiIncidentComment>> GetIncidentCommentsAsync(long incidentId, CancellationToken cancellationToken = default) =>
        await SendAsync<List<ApiIncidentComment>>(HttpMethod.Get, $"/api/incidents/{incidentId}/comments{AgencyQueryPrefix()}", cancellationToken) ?? new();

    public async Task<List<ApiIncidentUnit>> GetIncidentUnitsAsync(long incidentId, CancellationToken cancellationToken = default) =>
        await SendAsync<List<ApiIncidentUnit>>(HttpMethod.Get, $"/api/incidents/{incidentId}/units{AgencyQueryPrefix()}", cancellationToken) ?? new();

    public async Task<List<ApiIncidentTimelineFact>> GetIncidentTimelineAsync(long incidentId, CancellationToken cancellationToken = default) =>
        await SendAsync<List<ApiIncidentTimelineFact>>(HttpMethod.Get, $"/api/incidents/{incidentId}/timeline{AgencyQueryPrefix()}", cancellationToken) ?? new();

    public async Task<List<ApiIncidentNote>> GetIncidentNotesAsync(long incidentId, CancellationToken cancellationToken = default) =>
        await SendAsync<List<ApiIncidentNote>>(HttpMethod.Get, $"/api/incidents/{incidentId}/notes{AgencyQueryPrefix()}", cancellationToken) ?? new();

    /// <summary>
    /// The request is built directly rather than through CreateRequestAsync, so
    /// EnsureLicensedOperation does not run; GetIngestAccessTokenAsync applies the read-only check
    /// instead. The json string is posted unchanged to /api/ingest.
    /// </summary>
    public async Task<IncidentImportResult> ImportIncidentAsync(string json, CancellationToken cancellationToken = default)
    {
        var accessToken = await GetIngestAccessTokenAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(NormalizeBaseUrl(_baseUrl)), "/api/ingest"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Incident import failed with status {(int)response.StatusCode} ({response.StatusCode}). Response: {payload}");
        }

        // A body that deserializes to null throws InvalidOperationException.
        return JsonSerializer.Deserialize<IncidentImportResult>(payload, JsonOptions)
               ?? throw new InvalidOperationException("The API did not return an incident import result.");
    }

    public async Task<CloseEmailSendResult> SendIncidentCloseEmailAsync(long incidentId, CancellationToken cancellationToken = default)
    {
        using var request = await CreateRequestAsync(HttpMethod.Post, $"/api/incidents/{incidentId}/close-email{AgencyQueryPrefix()}", cancellationToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        // The body is parsed before the status check so a failure can carry the server's Message;
        // without one, the status code is used.
        var result = string.IsNullOrWhiteSpace(payload)
            ? null
            : JsonSerializer.Deserialize<CloseEmailSendResult>(payload, JsonOptions);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                result?.Message
                ?? $"Close-email request failed with status {(int)response.StatusCode} ({response.StatusCode}).");
        }

        return result ?? throw new InvalidOperationException("The API did not return a close-email result.");
    }

    public async Task<string?> GetCloseEventEmailAsync(CancellationToken cancellationToken = default)
    {
        var document = await SendAsync<DesktopGlobalSettingsDocument>(HttpMethod.Get, "/api/me/global-settings", cancellationToken);
        // Keys are matched ignoring case; when none matches, FirstOrDefault yields a default pair
        // whose null Value makes the result null.
        return document?.Settings?.FirstOrDefault(item => string.Equals(item.Key, "CloseEventEmail", StringComparison.OrdinalIgnoreCase)).Value?.GetValue<string>();
    }

    public async Task SaveCloseEventEmailAsync(string? closeEventEmail, CancellationToken cancellationToken = default)
    {
        // Reads the client identity for the PUT route, then the current settings document for its
        // contents and version. Only the CloseEventEmail entry is changed, and the whole settings
        // object is written back.
        var me = await SendAsync<DesktopApiClientIdentity>(HttpMethod.Get, "/api/me", cancellationToken)
                 ?? throw new InvalidOperationException("The API did not return the authenticated client.");
        var document = await SendAsync<DesktopGlobalSettingsDocument>(HttpMethod.Get, "/api/me/global-settings", cancellationToken);
        var settings = document?.Settings ?? new JsonObject();
        // The matching key is found first and removed afterwards, so the object is not modified
        // while it is being enumerated; matching ignores case, so a differently cased key is
        // replaced rather than duplicated.
        var existingKey = settings.Select(item => item.Key).FirstOrDefault(key => string.Equals(key, "CloseEventEmail", StringComparison.OrdinalIgnoreCase));
        if (existingKey is not null) settings.Remove(existingKey);
        // A null or blank address leaves the key removed, which clears the setting; otherwise the
        // trimmed address is stored.
        if (!string.IsNullOrWhiteSpace(closeEventEmail))
            settings["CloseEventEmail"] = closeEventEmail.Trim();

        using var request = await CreateRequestAsync(HttpMethod.Put, $"/api/clients/{me.Id}/global-settings", cancellationToken);
        // expectedVersion carries the version read above, or null when no document came back,
        // alongside fixed change-reason and author strings.
        request.Content = JsonContent.Create(new
        {
            settings,
            audit = new
            {
                expectedVersion = document?.Version,
                changeReason = "DrataBex.Desk close email settings save",
                changedBy = "elvaria-desktop"
            }
        }, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Unable to save CloseEventEmail. API returned {(int)response.StatusCode} ({response.StatusCode}). Response: {payload}");
        }
    }

    public async Task<ApiFileDownload> DownloadIncidentReportPdfAsync(
        long incidentId,
        string departmentCode,
        string timeZoneId,
        bool refresh = false,
        CancellationToken cancellationToken = default,
        bool includeComments = false,
        long? callId = null)
    {
        // departmentCode comes from the parameter here, while agencyId still comes from settings;
        // callId and includeComments are appended after the query built by
        // BuildIncidentReportPdfPath.
        var reportPath = WithCallId(BuildIncidentReportPdfPath(incidentId, departmentCode, timeZoneId, refresh), callId);
        reportPath += (reportPath.Contains('?') ? '&' : '?') + "includeComments=" + includeComments.ToString().ToLowerInvariant();
        using var request = await CreateRequestAsync(HttpMethod.Get, reportPath, cancellationToken);

        // Headers are read first, but the full body is still buffered into payload before the
        // status is checked.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var payload = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var content = Encoding.UTF8.GetString(payload);
            throw new HttpRequestException($"API report PDF request failed with status {(int)response.StatusCode} ({response.StatusCode}). Response: {content}");
        }

        // A successful but empty response throws instead of returning a zero-byte file.
        if (payload.Length == 0)
        {
            throw new InvalidOperationException("API returned an empty report PDF.");
        }

        var fileName = ResolveDownloadFileName(response.Content.Headers.ContentDisposition, incidentId);
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/pdf";
        // The cache flag is true when any value of the report cache header equals "hit", ignoring
        // case; the content type falls back to application/pdf.
        var printFromCache = response.Headers.TryGetValues("X-ELVARIA-Report-Cache", out var cacheStatus) && cacheStatus.Any(x => string.Equals(x, "hit", StringComparison.OrdinalIgnoreCase));
        return new ApiFileDownload(payload, fileName, contentType, printFromCache);
    }

    public async Task<ApiReportDocumentLink> GetIncidentReportPdfDocumentLinkAsync(
        long incidentId,
        string departmentCode,
        string timeZoneId,
        bool refresh = false,
        CancellationToken cancellationToken = default,
        bool includeComments = false,
        long? callId = null)
    {
        // Uses the same query rules as the PDF download but against the pdf-document route; the
        // result must carry a non-blank Path or the call throws.
        var path = WithCallId(BuildIncidentReportPdfDocumentPath(incidentId, departmentCode, timeZoneId, refresh), callId);
        path += (path.Contains('?') ? '&' : '?') + "includeComments=" + includeComments.ToString().ToLowerInvariant();
        var result = await SendAsync<ApiReportDocumentLink>(HttpMethod.Get, path, cancellationToken);
        if (result is null || string.IsNullOrWhiteSpace(result.Path))
        {
            throw new InvalidOperationException("API did not return a report document path.");
        }

        return result;
    }

    public async Task<string> GetBearerTokenAsync(CancellationToken cancellationToken = default)
    {
        // Returns the same token CreateRequestAsync would attach, with the same side effects on
        // license binding and settings.
        return await GetAccessTokenAsync(cancellationToken);
    }

    public async Task<DesktopUpdateManifest?> GetDesktopUpdateManifestAsync(CancellationToken cancellationToken = default)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, "/api/desktop-updates/latest", cancellationToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 404 returns null instead of throwing; other failures throw with the body, and an empty
        // success body also yields null.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        var payload = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Desktop update check failed with status {(int)response.StatusCode} ({response.StatusCode}). Response: {payload}");
        }

        return string.IsNullOrWhiteSpace(payload)
            ? null
            : JsonSerializer.Deserialize<DesktopUpdateManifest>(payload, JsonOptions);
    }

    public async Task DownloadDesktopUpdateFileAsync(string packageUrl, string destinationPath, CancellationToken cancellationToken = default)
    {
        // Only relative paths under these two prefixes are accepted, compared ignoring case, so
        // any other manifest URL is rejected before a request is made; CreateRequestAsync then
        // also checks the origin.
        if (string.IsNullOrWhiteSpace(packageUrl)
            || (!packageUrl.StartsWith("/api/desktop-updates/files/", StringComparison.OrdinalIgnoreCase)
                && !packageUrl.StartsWith("/downloads/desktop/releases/", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The update manifest contains an unsupported package URL.");
        }

        using var request = await CreateRequestAsync(HttpMethod.Get, packageUrl, cancellationToken);
        // Reading only the headers here lets the package body be streamed to disk rather than
        // buffered in memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Desktop update download failed with status {(int)response.StatusCode} ({response.StatusCode}). Response: {payload}");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // The package is written to destinationPath plus ".download" and moved over the
        // destination only after a full copy and flush, so a failed or cancelled download leaves
        // an existing destination file untouched.
        var partialPath = destinationPath + ".download";
        try
        {
            using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            using (var destination = new FileStream(
                partialPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true))
            {
                await source.CopyToAsync(destination, cancellationToken);
                await destination.FlushAsync(cancellationToken);
            }
            File.Move(partialPath, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the partial file no longer exists; after a failure or
            // cancellation it is deleted here.
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
    }

    /// <summary>
    /// Resolves a path against the base URL the same way requests do, without fetching a token or
    /// running the license check.
    /// </summary>
    public Uri BuildAbsoluteUri(string path)
    {
        return new Uri(new Uri(NormalizeBaseUrl(_baseUrl)), path);
    }

    /// <summary>
    /// Any failure status throws with the response body in the message; an empty or whitespace
    /// success body returns default(T), which is null for reference types.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(method, path, cancellationToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"API request failed with status {(int)response.StatusCode} ({response.StatusCode}). Response: {body}");
        }

        return string.IsNullOrWhiteSpace(body)
            ? default
            : JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        // The token is fetched before EnsureLicensedOperation because GetAccessTokenAsync may bind
        // _boundLicenseId and refresh the settings, and IsReadOnly depends on that binding.
        var accessToken = await GetAccessTokenAsync(cancellationToken);
        EnsureLicensedOperation(method, path);
        var request = new HttpRequestMessage(method, new Uri(new Uri(NormalizeBaseUrl(_baseUrl)), path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    private void EnsureLicensedOperation(HttpMethod method, string path)
    {
        // A path that is itself an absolute URL resolves to its own host, so comparing scheme,
        // host and port with the base rejects requests aimed anywhere else.
        var uri = new Uri(new Uri(_baseUrl), path);
        var origin = new Uri(_baseUrl).GetLeftPart(UriPartial.Authority);
        if (uri.GetLeftPart(UriPartial.Authority) != origin)
        {
            throw new InvalidOperationException("The API request is outside the configured application service.");
        }
        var pathOnly = uri.AbsolutePath;
        // In read-only mode only GET passes, plus POST to check-in or to a devices/…/update-result
        // path; both comparisons are ordinal on AbsolutePath.
        if (IsReadOnly && method != HttpMethod.Get &&
            !(method == HttpMethod.Post && (pathOnly == "/api/desktop-admin/check-in" ||
              (pathOnly.StartsWith("/api/desktop-admin/devices/", StringComparison.Ordinal) &&
               pathOnly.EndsWith("/update-result", StringComparison.Ordinal)))))
        {
            throw new InvalidOperationException("This subscription is read-only. Renew it to save changes or send email.");
        }
    }

    private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // With a license, the token comes from the license service, and disposal is checked again
        // after the await because Dispose may have run meanwhile. The first call binds
        // _boundLicenseId and a later different id throws. Each call then copies the license's
        // preferred agency and scope into the shared settings.
        if (_license is not null)
        {
            var token = await _license.GetTokenAsync(cancellationToken);
            ObjectDisposedException.ThrowIf(_disposed, this);
            _boundLicenseId ??= _license.Status!.LicenseId;
            if (_boundLicenseId != _license.Status.LicenseId)
            {
                throw new InvalidOperationException(
                    "The organization license changed. Close incident windows and refresh the workspace before continuing.");
            }
            _settings.PreferredAgencyId = _license.Status.PreferredAgencyId;
            _settings.Scope = _license.Status.Scope;
            return token;
        }
        // Without a license, the stored token is returned until _tokenExpiresAtUtc passes, and the
        // fixed literal after that.
        return !string.IsNullOrEmpty(_accessToken) && _tokenExpiresAtUtc > DateTimeOffset.UtcNow
            ? _accessToken!
            : "synthetic-fixture-token";
    }

    private async Task<string> GetIngestAccessTokenAsync(CancellationToken cancellationToken)
    {
        // The token is fetched first so the license binding is current before IsReadOnly is
        // checked.
        var accessToken = await GetAccessTokenAsync(cancellationToken);
        if (IsReadOnly)
        {
            throw new InvalidOperationException("Renew your subscription to import incidents.");
        }
        return accessToken;
    }

    /// <summary>
    /// Adds a trailing slash so relative paths without a leading slash resolve under the base path;
    /// paths starting with '/' replace the base path either way. A blank base throws.
    /// </summary>
    private static string NormalizeBaseUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("API base URL is required.");
        }

        return baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
    }

    private string AgencyQueryPrefix()
    {
        // The result always starts with '?'. Example: agency 7 and department " ENG " give
        // ?agencyId=7&departmentCode=ENG; with neither set the result is "?" alone.
        var q = new[]
        {
            _settings.PreferredAgencyId.HasValue ? $"agencyId={_settings.PreferredAgencyId.Value}" : null,
            !string.IsNullOrWhiteSpace(_settings.DepartmentCode) ? "departmentCode=" + Uri.EscapeDataString(_settings.DepartmentCode.Trim()) : null
        }.Where(x => x != null);
        return "?" + string.Join("&", q);
    }
    /// <summary>
    /// Skips blank values. Otherwise it writes the separator, the escaped name, '=' and the
    /// trimmed, escaped value, then switches the separator to '&amp;' so only the first pair gets
    /// '?'. Example: departmentCode "ENG" then timeZoneId "UTC" write
    /// ?departmentCode=ENG&amp;timeZoneId=UTC.
    /// </summary>
    private static void AppendQueryParameter(StringBuilder path, ref char separator, string name, string value) { if (!string.IsNullOrWhiteSpace(value)) { path.Append(separator); separator = '&'; path.Append(Uri.EscapeDataString(name)); path.Append('='); path.Append(Uri.EscapeDataString(value.Trim())); } }

    /// <summary>
    /// Example: incident 42, agency 7, department ENG, time zone UTC and refresh on give
    /// /api/desktop/incidents/42/report.pdf?agencyId=7&amp;departmentCode=ENG&amp;timeZoneId=UTC&amp;refresh=true;
    /// a blank department or time zone is left out.
    /// </summary>
    private string BuildIncidentReportPdfPath(
        long incidentId,
        string departmentCode,
        string timeZoneId,
        bool refresh)
    {
        var path = new StringBuilder($"/api/desktop/incidents/{incidentId}/report.pdf");
        var separator = '?';
        if (_settings.PreferredAgencyId.HasValue)
        {
            AppendQueryParameter(path, ref separator, "agencyId", _settings.PreferredAgencyId.Value.ToString());
        }
        AppendQueryParameter(path, ref separator, "departmentCode", departmentCode);
        AppendQueryParameter(path, ref separator, "timeZoneId", timeZoneId);
        if (refresh)
        {
            AppendQueryParameter(path, ref separator, "refresh", "true");
        }

        return path.ToString();
    }

    /// <summary>
    /// Same query rules as BuildIncidentReportPdfPath, under /api/reports/calls/{id}/pdf-document.
    /// </summary>
    private string BuildIncidentReportPdfDocumentPath(
        long incidentId,
        string departmentCode,
        string timeZoneId,
        bool refresh)
    {
        var path = new StringBuilder($"/api/reports/calls/{incidentId}/pdf-document");
        var separator = '?';
        if (_settings.PreferredAgencyId.HasValue)
        {
            AppendQueryParameter(path, ref separator, "agencyId", _settings.PreferredAgencyId.Value.ToString());
        }
        AppendQueryParameter(path, ref separator, "departmentCode", departmentCode);
        AppendQueryParameter(path, ref separator, "timeZoneId", timeZoneId);
        if (refresh)
        {
            AppendQueryParameter(path, ref separator, "refresh", "true");
        }

        return path.ToString();
    }

    /// <summary>
    /// Prefers the filename* value, then filename, strips surrounding quotes and keeps only the
    /// last path segment, so a header value of ../x.pdf becomes x.pdf. When neither is present, a
    /// default name containing the incident id is returned.
    /// </summary>
    private static string ResolveDownloadFileName(ContentDispositionHeaderValue? contentDisposition, long incidentId)
    {
        var fileName = contentDisposition?.FileNameStar;
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = contentDisposition?.FileName;
        }

        fileName = fileName?.Trim().Trim('"');
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return Path.GetFileName(fileName);
        }

        return $"ELVARIA Incident Report {incidentId}.pdf";
    }

    /// <summary>
    /// Latest of UpdatedAtUtc, ClosedAtUtc and DispatchedAtUtc, ignoring missing values. Example:
    /// updated at 09:00, dispatched at 09:30 and not closed returns 09:30.
    /// </summary>
    private static DateTime GetLatestEventUtc(ApiIncidentListItem item)
    {
        var latest = item.UpdatedAtUtc;
        if (item.ClosedAtUtc.HasValue && item.ClosedAtUtc.Value > latest) latest = item.ClosedAtUtc.Value;
        if (item.DispatchedAtUtc.HasValue && item.DispatchedAtUtc.Value > latest) latest = item.DispatchedAtUtc.Value;
        return latest;
    }
    /// <summary>
    /// Marks the client disposed first so later token lookups throw, disposes the HttpClient, and
    /// disposes the license only when this client created it.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _httpClient.Dispose();
        if (_ownsLicense)
            _license?.Dispose();
    }
    /// <summary>
    /// The error body is read as text only on failure; success returns the raw bytes.
    /// </summary>
    public async Task<byte[]> DownloadIncidentExportAsync(long incidentId, CancellationToken ct = default, long? callId = null)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, WithCallId($"/api/desktop-admin/incidents/{incidentId}/export{AgencyQueryPrefix()}", callId), ct);
        using var response = await _httpClient.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Incident export failed ({(int)response.StatusCode}): {error}");
        }
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public Task RecordIncidentExportAsync(long incidentId, IncidentExportReceipt receipt, long? callId = null) =>
        SendAdministrationAsync<object>(HttpMethod.Post, WithCallId($"/api/desktop-admin/incidents/{incidentId}/export/receipt{AgencyQueryPrefix()}", callId), receipt);

    public async Task<StationDisplayMessages> GetStationDisplayMessagesAsync(string stationCode) =>
        await SendAsync<StationDisplayMessages>(HttpMethod.Get, "/api/desktop-admin/station-messages" + AgencyQueryPrefix() + "&stationCode=" + Uri.EscapeDataString(stationCode), CancellationToken.None)
        ?? new StationDisplayMessages(true, Array.Empty<StationMessageDto>());

    public async Task<int> GetWorkspaceAgencyAsync()
    {
        // Reads agencyId from the /api/me body as a 32-bit integer; a body without that property
        // makes GetProperty throw.
        var identity = await SendAsync<JsonElement>(HttpMethod.Get, "/api/me", CancellationToken.None);
        return identity.GetProperty("agencyId").GetInt32();
    }

    public async Task<object> WorkspaceRequestAsync(long incidentId, string path, string method, JsonElement? body)
    {
        var route = path.Split('?')[0];
        var root = $"/workspace/incidents/{incidentId}";
        var query = path.Split('?', 2).ElementAtOrDefault(1);
        // Collects every callId parameter, comparing the unescaped name ignoring case. More than
        // one, one without '=', or one that is not a positive long throws. Example: ?callId=3
        // gives 3, while ?callId=0 or ?callId=3&callId=4 throws.
        var queryParameters = query?.Split('&').Select(x => x.Split('=', 2)).Where(x => string.Equals(Uri.UnescapeDataString(x[0]), "callId", StringComparison.OrdinalIgnoreCase)).ToArray() ?? Array.Empty<string[]>();
        if (queryParameters.Length > 1 || (queryParameters.Length == 1 && (queryParameters[0].Length != 2 || !long.TryParse(Uri.UnescapeDataString(queryParameters[0][1]), out var queryCallId) || queryCallId <= 0)))
            throw new InvalidOperationException("Select a valid call before opening or saving its report.");
        // The value already passed the check above, so Parse cannot fail here; other query
        // parameters in path are not forwarded.
        var callId = queryParameters.Length == 1 ? long.Parse(Uri.UnescapeDataString(queryParameters[0][1])) : (long?)null;
        // The incident root GET starts five reads concurrently and returns them as one object,
        // with callers taken from the detail. A null detail throws, and callId is not applied to
        // these reads or to the documents read below.
        if (method == "GET" && route == root)
        {
            var detailTask = GetIncidentAsync(incidentId);
            var unitsTask = GetIncidentUnitsAsync(incidentId);
            var timelineTask = GetIncidentTimelineAsync(incidentId);
            var commentsTask = GetIncidentCommentsAsync(incidentId);
            var notesTask = GetIncidentNotesAsync(incidentId);
            await Task.WhenAll(detailTask, unitsTask, timelineTask, commentsTask, notesTask);
            var detail = detailTask.Result ?? throw new InvalidOperationException("Incident unavailable.");
            return new { detail, units = unitsTask.Result, timeline = timelineTask.Result, comments = commentsTask.Result, callers = detail.Callers, notes = notesTask.Result };
        }
        if (method == "GET" && route == root + "/documents")
            return await GetDocumentsAsync(incidentId);
        // Maps each allowed workspace route and method to its API path with the agency query, and
        // throws for anything else. Example: PUT /workspace/incidents/12/close-report?callId=3
        // with agency 7 becomes PUT
        // /api/desktop-admin/incidents/12/close-report?agencyId=7&callId=3. A PUT to /members/0 is
        // sent as a POST to the members collection.
        string api;
        if (route == root + "/calls" && method == "GET") api = $"/api/desktop-admin/incidents/{incidentId}/calls{AgencyQueryPrefix()}";
        else if (route == root + "/close-report" && method is "GET" or "PUT") api = $"/api/desktop-admin/incidents/{incidentId}/close-report{AgencyQueryPrefix()}";
        else if ((route == root + "/member-sign-in" || route == root + "/attendance-entry") && method == "POST") api = $"/api/desktop-admin/incidents/{incidentId}/{route.Split('/').Last()}{AgencyQueryPrefix()}";
        else if (route == root + "/close-report/geocode" && method is "GET" or "POST") api = $"/api/desktop-admin/incidents/{incidentId}/close-report/geocode{AgencyQueryPrefix()}";
        else if (route == root + "/close-report/history" && method == "GET") api = $"/api/desktop-admin/incidents/{incidentId}/close-report/history{AgencyQueryPrefix()}";
        else if ((route == root + "/close-report/approve" || route == root + "/close-report/reopen") && method == "POST") api = $"/api/desktop-admin/incidents/{incidentId}/close-report/{route.Split('/').Last()}{AgencyQueryPrefix()}";
        else if (route == $"/neris/incidents/{incidentId}/preparation" && method == "GET") api = $"/api/desktop-admin/neris/incidents/{incidentId}/preparation{AgencyQueryPrefix()}";
        else if (route == $"/neris/incidents/{incidentId}/requirements" && method == "PUT") api = $"/api/desktop-admin/neris/incidents/{incidentId}/requirements{AgencyQueryPrefix()}";
        else if ((route == "/neris/lookups/TypeIncidentValue" || route == "/neris/lookups/TypeActionTacticValue" || route == "/neris/lookups/TypeNoactionValue") && method == "GET") api = "/api/desktop-admin" + route + AgencyQueryPrefix();
        else if (route == "/members/0" && method == "PUT") { api = "/api/desktop-admin/members" + AgencyQueryPrefix(); method = "POST"; }
        else if (route == root + "/property" && method == "GET") api = $"/api/desktop-admin/incidents/{incidentId}/property{AgencyQueryPrefix()}";
        else if (route == root + "/property-report" && method == "GET") api = $"/api/desktop-admin/incidents/{incidentId}/property-report{AgencyQueryPrefix()}";
        else throw new InvalidOperationException("This operation is unavailable in the desktop incident workspace.");
        // callId is appended last, after the agency query.
        if (callId is not null) api = WithCallId(api, callId);
        // GETs go through SendAsync; any other method is sent as JSON through
        // SendAdministrationAsync and needs a body, so a null body throws before any request.
        return method == "GET"
            ? await SendAsync<JsonElement>(HttpMethod.Get, api, CancellationToken.None)
            : await SendAdministrationAsync<JsonElement>(new HttpMethod(method), api, body ?? throw new InvalidOperationException("Request data is required."));
    }

    /// <summary>
    /// Adds callId with '?' or '&amp;' depending on whether the path already has a query; a null
    /// callId leaves the path unchanged.
    /// </summary>
    private static string WithCallId(string path, long? callId) => callId is null ? path : path + (path.Contains('?') ? '&' : '?') + "callId=" + callId.Value;

    public async Task UploadAttachmentAsync(long incidentId, string filePath)
    {
        // Size is checked before anything is sent and must be 1 byte to 20 MB (20,971,520 bytes)
        // inclusive; for a missing file, reading Length throws.
        var info = new FileInfo(filePath);
        if (info.Length <= 0 || info.Length > 20 * 1024 * 1024)
            throw new InvalidOperationException("Use a document between 1 byte and 20 MB.");
        // The content type comes from the lower-cased extension; any other extension throws before
        // a request is built.
        var contentType = Path.GetExtension(filePath).ToLowerInvariant() switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".webp" => "image/webp", ".pdf" => "application/pdf", ".doc" => "application/msword", ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".txt" => "text/plain", _ => throw new InvalidOperationException("Use an image, PDF, text, or Word document.") };
        // The request is created before the file is opened, so the token and read-only checks run
        // first.
        using var request = await CreateRequestAsync(HttpMethod.Post, $"/api/incidents/{incidentId}/documents{AgencyQueryPrefix()}", CancellationToken.None);
        using var multipart = new MultipartFormDataContent();
        using var content = new StreamContent(File.OpenRead(filePath));
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The part is named "file" and carries the file's name without its directory.
        multipart.Add(content, "file", info.Name);
        request.Content = multipart;
        using var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Document upload failed ({(int)response.StatusCode}): {await response.Content.ReadAsStringAsync()}");
    }
    /// <summary>
    /// Only DepartmentName is read from the department response.
    /// </summary>
    private sealed record DesktopDepartment(string DepartmentName);
}
