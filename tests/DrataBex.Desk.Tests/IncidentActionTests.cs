using System.Net;
using DrataBex.Contracts.Incidents;
using DrataBex.Desk.Services;

namespace DrataBex.Desk.Tests;

/// <summary>The main window's incident actions, through the real forms on a test transport.</summary>
public sealed class IncidentActionTests
{
    private static readonly IncidentGridRow Row = IncidentGridRow.FromIncident(new ApiIncidentListItem
    {
        Id = 7, CallId = 70, ExternalIncidentId = "EV-7", IncidentCaseNumbers = ["F26-0007"], HasExportableCaseNumber = true, UpdatedAtUtc = DateTime.UtcNow
    });

    private static readonly string Members = """
        [{"id":1,"name":"Alex Carter","title":"Chief","isn":"101","qualifications":["EMT"],"isActive":true},
         {"id":2,"name":"Jordan Reyes","title":"Lieutenant","isn":"102","qualifications":["Driver"],"isActive":true},
         {"id":3,"name":"Sam Patel","title":"Firefighter","isn":"103","qualifications":[],"isActive":false}]
        """;

    private static (MainForm Form, Transport Transport) Window(Func<HttpRequestMessage, string, HttpResponseMessage> answer, AppSettings? settings = null)
    {
        var transport = new Transport(answer);
        settings ??= new AppSettings();
        return (new MainForm(settings, IncidentListTests.Fixture(transport, settings)), transport);
    }

    [Fact]
    public void ImportRefusesWhatIsNotOneObjectAndSendsOneThatIs() => Ui.Run(async () =>
    {
        var (form, transport) = Window((_, _) => Transport.Json("""{"message":"processed","incidentId":"9"}"""));
        var refusals = new List<string>();
        string Try(Form dialog, string text)
        {
            Ui.All<TextBox>(dialog).Single().Text = text;
            Ui.Click(dialog, "Process");
            return Ui.All<Label>(dialog).Single(l => l.ForeColor == Color.Firebrick).Text;
        }

        Ui.OnDialogs(dialog =>
        {
            refusals.AddRange([Try(dialog, "  "), Try(dialog, "not json"), Try(dialog, "[1]")]);
            Try(dialog, """{"externalIncidentId":"EV-9"}""");
        });
        await form.ImportIncidentAsync();

        Assert.Equal("Paste an incident JSON object before processing.", refusals[0]);
        Assert.StartsWith("Invalid JSON: ", refusals[1]);
        Assert.Equal("Incident JSON must contain one JSON object.", refusals[2]);
        Assert.Equal((HttpMethod.Post, "/api/ingest", """{"externalIncidentId":"EV-9"}"""), transport.Requests[0]);
        Assert.Contains(transport.Requests, r => r.Uri.StartsWith("/api/incidents?take=1000&closed=false"));
    });

    [Fact]
    public void MembersAreFilteredAssignedAndSavedWithTheRevision() => Ui.Run(async () =>
    {
        var (form, transport) = Window((request, _) => Transport.Json(request.Method == HttpMethod.Get
            ? $$"""{"members":{{Members}},"assignedIds":[2],"revision":4}""" : "{}"));
        string[] shown = [];
        Ui.OnDialogs(dialog =>
        {
            Assert.Equal("Incident F26-0007 — Members", dialog.Text);
            Ui.All<TextBox>(dialog).Single().Text = "emt";
            var available = Ui.All<ListBox>(dialog).Single(l => l.AccessibleName == "Available members");
            shown = [.. available.Items.Cast<object>().Select(i => i.ToString()!)];
            available.SelectedIndex = 0;
            Ui.Click(dialog, "Assign →");
            Ui.Click(dialog, "Save attendance");
        });
        await form.EditMembersAsync(Row);

        Assert.Equal(["Alex Carter · Chief · ISN 101 · EMT"], shown);
        Assert.Equal((HttpMethod.Put, "/api/desktop-admin/incidents/7/attendance?", """{"assignedIds":[1,2],"revision":4}"""), transport.Requests[^1]);
    });

    private static string CloseReport(string? personnel = null) => $$"""
        {"report":{"narrative":"Fire out","personnel":[{{personnel}}],"apparatus":[{"identifier":"E-31","seatCount":4,"note":"Pump"}]},
         "members":{{Members}},"units":["E-31"],"revision":3,
         "assignedApparatus":[{"identifier":"E-31","seatCount":4,"enroute":true},{"identifier":"POV-31","seatCount":1,"enroute":true,"isPov":true}]}
        """;

    /// <summary>Ticks a member in the attendance dialog and puts them on a unit.</summary>
    private static void Attend(Form dialog, int member, string unit)
    {
        var available = Ui.All<CheckedListBox>(dialog).Single();
        available.SetItemChecked(available.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith($"10{member} ")), true);
        Ui.Wait(() => Ui.All<ListBox>(dialog).Any(l => l.AccessibleName == "Attending members" && l.Items.Cast<object>().Any(i => i.ToString()!.StartsWith($"10{member} "))));
        Ui.All<ComboBox>(dialog).First().SelectedItem = unit;
    }

    [Fact]
    public void CallDetailsAreCheckedSignedByAMemberWhoSetsANewPinAndSaved() => Ui.Run(async () =>
    {
        var (form, transport) = Window((request, body) => request.Method == HttpMethod.Get
            ? Transport.Json(CloseReport("""{"memberId":1,"isn":"101","name":"Alex Carter","assignment":"Station","value":"","isOfficerInCharge":true}"""))
            : request.RequestUri!.AbsolutePath.EndsWith("/member-sign-in") && body.Contains("\"pin\":\"9999\"") ? Transport.Json("""{"message":"The ISN or PIN is not correct."}""", HttpStatusCode.Unauthorized)
            : request.RequestUri!.AbsolutePath.EndsWith("/member-sign-in") ? Transport.Json(body.Contains("\"newPin\":\"2468\"") ? """{"status":"Authenticated","proof":"P-1","isn":"102"}""" : """{"status":"PinChangeRequired","isn":"102"}""")
            : Transport.Json("{}"));
        var messages = new List<string>();
        string pinError = "";
        void SignIn(Form prompt, string pin)
        {
            var boxes = Ui.All<TextBox>(prompt).ToArray();
            (boxes[0].Text, boxes[1].Text) = ("102", pin);
            Ui.Click(prompt, "Sign in");
        }

        Ui.OnDialogs(
            dialog =>
            {
                Attend(dialog, 2, "E-31");
                Ui.All<CheckBox>(dialog).Single(c => c.Text == "Officer in charge").Checked = true;
                Ui.Click(dialog, "Done");
            },
            prompt => SignIn(prompt, "9999"),
            box => { messages.Add(box.Text); box.Close(); },
            dialog => Ui.Click(dialog, "Done"),
            prompt => SignIn(prompt, "1111"),
            change =>
            {
                var boxes = Ui.All<TextBox>(change).ToArray();
                (boxes[0].Text, boxes[1].Text) = ("1111", "1111");
                Ui.Click(change, "Save PIN");
                pinError = Ui.All<Label>(change).Single(l => l.ForeColor == DesktopTheme.Red).Text;
                (boxes[0].Text, boxes[1].Text) = ("2468", "2468");
                Ui.Click(change, "Save PIN");
            });
        await form.EnterCallDetailsAsync(Row);

        Assert.Equal(["Call details were not saved"], messages);
        Assert.Equal("Choose a new PIN of 4–12 digits, other than 1111.", pinError);
        var save = transport.Requests.Single(r => r.Method == HttpMethod.Put);
        Assert.Equal("/api/desktop-admin/incidents/7/close-report?&callId=70", save.Uri);
        Assert.Contains("\"memberId\":1,\"isn\":\"101\",\"name\":\"Alex Carter\",\"assignment\":\"Station\",\"value\":\"\",\"role\":null,\"isOfficerInCharge\":false", save.Body);
        Assert.Contains("\"memberId\":2,\"isn\":\"102\",\"name\":\"Jordan Reyes\",\"assignment\":\"Equipment\",\"value\":\"E-31\",\"role\":\"Crew\",\"isOfficerInCharge\":true", save.Body);
        Assert.Contains("\"apparatus\":[{\"identifier\":\"E-31\",\"seatCount\":4,\"note\":\"Pump\",\"assignment\":null}]", save.Body);
        Assert.EndsWith("\"revision\":3,\"changeReason\":null,\"submittedByIsn\":\"102\",\"memberProof\":\"P-1\"}", save.Body);
        Assert.Equal(3, transport.Requests.Count(r => r.Uri.Contains("/member-sign-in")));
    });

    [Fact]
    public void CallDetailsThatBreakARuleAreNotSent() => Ui.Run(async () =>
    {
        var (form, transport) = Window((_, _) => Transport.Json(CloseReport()));
        string shown = "";
        Ui.OnDialogs(
            dialog => { Attend(dialog, 1, "POV-31"); Attend(dialog, 2, "POV-31"); Ui.Click(dialog, "Done"); },
            box => { shown = box.Text; box.Close(); },
            dialog => Ui.Click(dialog, "Cancel"));
        await form.EnterCallDetailsAsync(Row);

        Assert.Equal("Check the attendance", shown);
        Assert.All(transport.Requests, r => Assert.Equal(HttpMethod.Get, r.Method));
    });

    private const string Preparation = """
        {"departmentNerisId":"fd12345678","incidentNumber":"F26-0007","incidentTypes":["FIRE"],"callArrivalUtc":"2026-05-01T10:00:00Z",
         "callAnsweredUtc":"2026-05-01T10:01:00Z","callCreateUtc":null,"callCreateCandidateUtc":"2026-05-01T10:02:00Z","sourceAddress":"12 Main St",
         "locationNeedsReview":false,"missingRequired":["Call created"]}
        """;

    [Fact]
    public void NerisDataIsCheckedAndSaved() => Ui.Run(async () =>
    {
        var (form, transport) = Window((request, _) => Transport.Json(request.Method != HttpMethod.Get ? "{}"
            : request.RequestUri!.AbsolutePath.EndsWith("preparation") ? Preparation
            : """[{"code":"FIRE","displayName":"Fire"},{"code":"MEDICAL","displayName":"Medical"}]"""));
        var errors = new List<string>();
        Ui.OnDialogs(dialog =>
        {
            var error = Ui.All<Label>(dialog).Single(l => l.ForeColor == Color.Firebrick);
            var department = Ui.All<TextBox>(dialog).First();
            var times = Ui.All<DateTimePicker>(dialog).ToArray();
            Assert.True(Ui.All<CheckedListBox>(dialog).Single().GetItemChecked(0));
            department.Text = "FD123";
            Ui.Click(dialog, "Save NERIS data");
            errors.Add(error.Text);
            department.Text = " fd12345678 ";
            times[2].Checked = true;
            times[2].Value = times[1].Value.AddMinutes(-5);
            Ui.Click(dialog, "Save NERIS data");
            errors.Add(error.Text);
            times[2].Value = times[1].Value.AddMinutes(1);
            Ui.Click(dialog, "Save NERIS data");
        });
        await form.EditNerisAsync(Row);

        Assert.Equal(["Enter the department ID, incident number, incident type, and all three call times.", "Call times must be arrival, answered, then created."], errors);
        var save = transport.Requests.Single(r => r.Method == HttpMethod.Put);
        Assert.Equal("/api/desktop-admin/neris/incidents/7/requirements?", save.Uri);
        Assert.StartsWith("""{"departmentNerisId":"FD12345678","incidentNumber":"F26-0007","incidentTypes":["FIRE"],"callArrivalUtc":"2026-05-01T10:00:00""", save.Body);
    });

    [Fact]
    public void AnIncidentThatClosesIsPrintedOnce() => Ui.Run(async () =>
    {
        var printed = Path.Combine(Path.GetTempPath(), "printed-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("DRATABEX_PRINT_FOLDER", printed);
        var closed = false;
        var (form, transport) = Window((request, _) => request.RequestUri!.AbsolutePath.EndsWith("report.pdf")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent("%PDF-1.4 report"u8.ToArray()) }
            : Transport.Json(request.RequestUri.Query.Contains("closed=true") != closed ? """{"items":[]}"""
                : $$"""{"items":[{"id":7,"callId":70,"externalIncidentId":"EV-7","updatedAtUtc":"2026-05-01T10:00:00Z"{{(closed ? ",\"closedAtUtc\":\"2026-05-01T11:00:00Z\"" : "")}}}]}"""),
            new AppSettings { DepartmentCode = "ST3", ReportTimeZoneId = "UTC" });
        form.Show();

        await form.RefreshIncidentsAsync();
        closed = true;
        await form.RefreshIncidentsAsync();
        await form.RefreshIncidentsAsync();

        Assert.Equal("%PDF-1.4 report", File.ReadAllText(Assert.Single(Directory.GetFiles(printed))));
        Assert.Equal("/api/desktop/incidents/7/report.pdf?departmentCode=ST3&timeZoneId=UTC&callId=70&includeComments=false",
            Assert.Single(transport.Requests, r => r.Uri.Contains("report.pdf")).Uri);

        await form.RunReportAsync(Row, closeReport: true, ReportPrintAction.Print);
        Assert.Equal("/api/desktop-admin/incidents/7/close-report.pdf?departmentCode=ST3&callId=70&timeZoneId=UTC&includeComments=false",
            Assert.Single(transport.Requests, r => r.Uri.Contains("close-report.pdf")).Uri);
        form.Close();
        Directory.Delete(printed, recursive: true);
    });
}
