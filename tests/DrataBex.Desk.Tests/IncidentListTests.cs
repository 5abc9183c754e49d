/*
 * Tests the main window's incident grid and its row type against canned API answers. A Transport
 * handler picks a JSON answer by the request's path or query and records every request. Fixture
 * wraps that handler in an API client, and each test awaits the form's refresh before checking its
 * rows and status line. The last two tests build rows straight from an incident item, with no
 * form.
 */
using DrataBex.Contracts.Incidents;
using DrataBex.Desk.Services;

namespace DrataBex.Desk.Tests;

public sealed class IncidentListTests
{
    /// <summary>
    /// Builds the API client over the transport's HttpClient with a fixed local base address.
    /// Without settings it gets a fresh default AppSettings, so a test that depends on settings
    /// must pass the form's own object, as the department code test does.
    /// </summary>
    internal static DrataBexApiClient Fixture(Transport transport, AppSettings? settings = null) =>
        new(settings ?? new AppSettings(), transport.Client(), new Uri("http://127.0.0.1:5080/"));

    [Fact]
    public void TheMainWindowListsOpenIncidentsFirstMergedByIncidentAndCall() => Ui.Run(async () =>
    {
        // Incident 1 was updated at 10:00 but dispatched at 10:30, which is later than incident
        // 2's 10:15 update, so it sorts first. Incident 4 with call 7 is listed here and also in
        // the closed answer below.
        const string open = """
            {"items":[
              {"id":2,"externalIncidentId":"X2","updatedAtUtc":"2026-05-01T10:15:00Z"},
              {"id":1,"externalIncidentId":"X1","incidentCaseNumbers":["F-1"],"updatedAtUtc":"2026-05-01T10:00:00Z","dispatchedAtUtc":"2026-05-01T10:30:00Z"},
              {"id":4,"callId":7,"externalIncidentId":"X4","updatedAtUtc":"2026-05-01T08:00:00Z"}]}
            """;
        const string closed = """
            {"items":[
              {"id":3,"externalIncidentId":"X3","updatedAtUtc":"2026-05-01T09:00:00Z","closedAtUtc":"2026-05-01T09:00:00Z"},
              {"id":4,"callId":7,"externalIncidentId":"X4","updatedAtUtc":"2026-05-01T09:30:00Z","closedAtUtc":"2026-05-01T09:30:00Z"}]}
            """;
        // A request whose query carries closed=false gets the open list; every other request gets
        // the closed list.
        var transport = new Transport((request, _) => Transport.Json(request.RequestUri!.Query.Contains("closed=false") ? open : closed));
        // The surrounding spaces are trimmed and the inner space is escaped, which the last
        // assertion checks as departmentCode=ST%203 on every request.
        var settings = new AppSettings { DepartmentCode = " ST 3 " };
        using var form = new MainForm(settings, Fixture(transport, settings));

        await form.RefreshIncidentsAsync();

        // Open rows come first, newest latest event first (1 at 10:30, then 2 at 10:15), followed
        // by closed ones (4/7 at 09:30, then 3 at 09:00). Incident 4 call 7 is listed both open
        // and closed but gives a single, closed row.
        Assert.Equal([(1L, (long?)null), (2, null), (4, 7), (3, null)], form.Rows.Select(r => r.Key));
        Assert.Equal([true, true, false, false], form.Rows.Select(r => r.IsOpen));
        // The dispatch time wins over the earlier update time and is shown in local time as
        // month/day/year with a 24-hour clock.
        Assert.Equal(new DateTime(2026, 5, 1, 10, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("MM/dd/yyyy HH:mm"), form.Rows[0].LatestEvent);
        Assert.StartsWith("Updated ", form.StatusText);
        Assert.All(transport.Requests, r => Assert.Contains("departmentCode=ST%203&skip=0", r.Uri));
    });

    [Fact]
    public void AnIncidentWithSeveralCallsShowsARowForEach() => Ui.Run(async () =>
    {
        // A request to a path ending in /calls returns two calls of incident 6, each carrying one
        // of the incident's two case numbers.
        var transport = new Transport((request, _) => Transport.Json(request.RequestUri!.AbsolutePath.EndsWith("/calls")
            ? """[{"callId":11,"incidentId":6,"caseNumber":"F-6"},{"callId":12,"incidentId":6,"caseNumber":"E-6"}]"""
            : request.RequestUri!.Query.Contains("closed=false")
            ? """{"items":[{"id":6,"externalIncidentId":"X6","incidentCaseNumbers":["F-6","E-6"],"updatedAtUtc":"2026-05-01T10:00:00Z"}]}""" : """{"items":[]}"""));
        using var form = new MainForm(new AppSettings(), Fixture(transport));

        await form.RefreshIncidentsAsync();

        // Each call becomes its own row, keyed by incident and call id and showing only that
        // call's case number. The status line counts rows, so one incident reads as two open.
        Assert.Equal([(6L, (long?)11), (6, 12)], form.Rows.Select(r => r.Key));
        Assert.Equal(["F-6", "E-6"], form.Rows.Select(r => r.Cases));
        Assert.EndsWith("2 open, 0 closed", form.StatusText);
    });

    [Fact]
    public void AFailedRefreshIsShownOnTheStatusLine() => Ui.Run(async () =>
    {
        // Every request fails with 502 and a JSON message. The refresh still completes, and the
        // failure lands on the status line with its status code.
        var transport = new Transport((_, _) => Transport.Json("""{"message":"down"}""", System.Net.HttpStatusCode.BadGateway));
        using var form = new MainForm(new AppSettings(), Fixture(transport));

        await form.RefreshIncidentsAsync();

        Assert.Contains("Refresh failed", form.StatusText);
        Assert.Contains("502", form.StatusText);
    });

    /// <summary>
    /// Baseline item with a blank address, an exportable case number and a Draft close report; each
    /// check copies it and changes one field at a time.
    /// </summary>
    private static ApiIncidentListItem Item() => new()
    {
        Id = 5, ExternalIncidentId = "EXT-5", IncidentCaseNumbers = ["F-5", "E-5"], Type = "Structure fire", Address = " ",
        HasExportableCaseNumber = true, CloseReportStatus = "Draft", Status = "Dispatched", UpdatedAtUtc = DateTime.UtcNow
    };

    [Fact]
    public void GridRowsShowTheIncidentAndWhetherCallDetailsCanBeEntered()
    {
        var row = IncidentGridRow.FromIncident(Item());
        // Type and address share one cell on two lines, and a blank address shows as "-". An open
        // incident's Closed cell is "-" too.
        Assert.Equal(("F-5, E-5", "Structure fire\r\n-", "Dispatched", "-", "Enter Call Details", "Draft", true),
            (row.Cases, row.IncidentAddress, row.Status, row.Closed, row.CloseReportAction, row.CloseReportState, row.HasCloseReportStatus));

        var noCases = Item();
        noCases.IncidentCaseNumbers = [];
        noCases.ManualClosedAtUtc = DateTime.UtcNow;
        row = IncidentGridRow.FromIncident(noCases);
        // Without case numbers the external id fills the Cases cell. A manual close turns the
        // status to Closed and leaves no close-report action, no state and no call-detail entry.
        Assert.Equal(("EXT-5", "Closed", false, "", ""), (row.Cases, row.Status, row.CanEnterCallDetails, row.CloseReportAction, row.CloseReportState));

        // The call-detail flag follows the item's own CanEnterCallDetails. False stays false even
        // with an exportable case number, and true stays true without one.
        var refused = Item();
        refused.CanEnterCallDetails = false;
        Assert.False(IncidentGridRow.FromIncident(refused).CanEnterCallDetails);
        var allowed = Item();
        allowed.HasExportableCaseNumber = false;
        allowed.CanEnterCallDetails = true;
        allowed.CloseReportStatus = "None";
        // A "None" close-report status counts as having no status.
        Assert.Equal((true, false), (IncidentGridRow.FromIncident(allowed).CanEnterCallDetails, IncidentGridRow.FromIncident(allowed).HasCloseReportStatus));
    }

    [Fact]
    public void ARowPerCallLeavesTheIncidentRowAlone()
    {
        var incident = IncidentGridRow.FromIncident(Item());

        // ForCall returns a separate row for call 9 with its own case. The incident row keeps a
        // null call id and all its cases, and a call given no case number inherits the incident's
        // list.
        var call = incident.ForCall(9, "E-5");

        Assert.Equal(((5L, (long?)9), "E-5"), (call.Key, call.Cases));
        Assert.Equal(((5L, (long?)null), "F-5, E-5"), (incident.Key, incident.Cases));
        Assert.Equal("F-5, E-5", incident.ForCall(10).Cases);
    }
}
