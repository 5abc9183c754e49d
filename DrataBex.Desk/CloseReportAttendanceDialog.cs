/*
 * A modal WinForms dialog that edits who attended an incident and where each attendee served. It
 * works on its own copies of the members, units, attendance records and unit notes, and the caller
 * reads the results back through the public properties. Every edit goes through Add,
 * RemoveSelected or ChangeSelected, which change _people and then call RefreshLists. RefreshLists
 * rebuilds the available list, the attending list and the assignment tree from scratch, then calls
 * SelectPerson to bring the detail controls back in line. While the code itself fills the
 * controls, the _refreshing flag stops their change events from being written back as user edits.
 */
namespace DrataBex.Desk;

using Contracts.Incidents;
using DrataBex.Desk.Services;

internal sealed class CloseReportAttendanceDialog : Form
{
    private readonly DrataBexApiClient _api;
    /// <summary>
    /// Holds inactive members too. They are never offered or added, but they stay in the list that
    /// the Members property returns.
    /// </summary>
    private readonly List<MemberDto> _members;
    private readonly List<AssignedApparatusDto> _units;
    /// <summary>
    /// Holds at most one record per MemberId, because Add and the tree drop handler both check for
    /// an existing record first.
    /// </summary>
    private readonly List<CloseReportPerson> _people;
    /// <summary>
    /// Unit notes keyed by unit identifier, ignoring case.
    /// </summary>
    private readonly Dictionary<string, string> _notes;
    /// <summary>
    /// The member whose record the detail controls edit. SelectPerson can set it to an id that has
    /// no record, and ChangeSelected then does nothing.
    /// </summary>
    private long? _selectedPersonId;
    /// <summary>
    /// While this is true, the change handlers and ChangeSelected ignore events raised by the
    /// code's own repopulation of the controls.
    /// </summary>
    private bool _refreshing;
    public CloseReportPerson[] Personnel => _people.ToArray();
    public IReadOnlyList<MemberDto> Members => _members;
    public IReadOnlyDictionary<string, string> Notes => _notes;
    /// <summary>
    /// Also includes any POV copies created by AddPov during the session.
    /// </summary>
    public AssignedApparatusDto[] Units => _units.ToArray();
    private readonly CheckedListBox _available = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, AccessibleName = "Available members" };
    private readonly ListBox _attending = new() { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Attending members" };
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false, AllowDrop = true, AccessibleName = "Member assignment" };
    private readonly TextBox _search = new() { Dock = DockStyle.Fill, PlaceholderText = "Search name or ISN" };
    private readonly ComboBox _location = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly ComboBox _position = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly CheckBox _oic = new() { Text = "Officer in charge", AccessibleName = "Officer in charge", Dock = DockStyle.Fill };

    public CloseReportAttendanceDialog(DrataBexApiClient api, IEnumerable<MemberDto> members, AssignedApparatusDto[] units, IEnumerable<CloseReportPerson> people, IReadOnlyDictionary<string, string> notes)
    {
        _api = api;
        _members = [..members];
        _units = [..units];
        // Each incoming record is copied, with Role and IsOfficerInCharge recomputed by
        // ApparatusAttendance before any editing.
        _people = [..people.Select(p => p with { Role = ApparatusAttendance.Position(p), IsOfficerInCharge = ApparatusAttendance.IsOfficerInCharge(p) })];
        // Copies the notes into a new case-insensitive dictionary, so edits never reach the
        // caller's dictionary and a lookup by unit identifier ignores case.
        _notes = notes.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        Text = "Attendance";
        Size = new Size(1320, 790);
        MinimumSize = new Size(1000, 630);
        StartPosition = FormStartPosition.CenterParent;
        Font = DesktopTheme.Font(10.5f, false);
        BackColor = DesktopTheme.Canvas;
        // This first list is only a starting point. SelectPerson rebuilds it for each person it
        // selects.
        _location.Items.Add("Station");
        _location.Items.AddRange([.. _units.Select(x => x.Identifier)]);
        _location.Items.Add("POV");
        // The blank entry means no position. The handler below maps it to a null Role.
        _position.Items.Add("");
        _position.Items.AddRange([..ApparatusAttendance.Positions.Cast<object>()]);
        TableLayoutPanel outer = new() { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 2 };
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        TableLayoutPanel columns = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
        columns.Controls.Add(AvailableColumn(), 0, 0);
        columns.Controls.Add(AttendingColumn(), 1, 0);
        columns.Controls.Add(AssignmentColumn(), 2, 0);
        outer.Controls.Add(columns, 0, 0);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        Button done = new() { Text = "Done", Width = 100, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", Width = 100, DialogResult = DialogResult.Cancel };
        DesktopTheme.Button(done, true); DesktopTheme.Button(cancel, false); buttons.Controls.AddRange([done, cancel]);
        outer.Controls.Add(buttons, 0, 1); Controls.Add(outer); AcceptButton = done; CancelButton = cancel;
        _search.TextChanged += (_, _) => RefreshLists();
        // ItemCheck is raised before the check state changes. BeginInvoke defers Add until the
        // event has finished, because Add rebuilds _available. The checked member then leaves the
        // list, since RefreshLists leaves out anyone who is attending.
        _available.ItemCheck += (_, e) => { if (!_refreshing && e.NewValue == CheckState.Checked && _available.Items[e.Index] is MemberItem item) BeginInvoke(() => Add(item.Member)); };
        _attending.SelectedIndexChanged += (_, _) => { if (_attending.SelectedItem is PersonItem p) SelectPerson(p.Person.MemberId); };
        _attending.DoubleClick += (_, _) => RemoveSelected();
        // Only person nodes carry a long tag. Passing false stops SelectPerson from selecting a
        // tree node again while the tree is already handling a selection.
        _tree.AfterSelect += (_, e) => { if (e.Node?.Tag is long id) SelectPerson(id, false); };
        // Maps the chosen text to an assignment. "Station" gives Station with an empty value, and
        // "POV" gives Other with the value POV. Any other text is treated as a unit identifier:
        // choosing E1 for someone with a null Role gives Equipment, E1 and Crew. A null selection
        // leaves the record unchanged.
        _location.SelectedIndexChanged += (_, _) => ChangeSelected(p => _location.SelectedItem?.ToString() switch { "Station" => p with { Assignment = "Station", Value = "" }, "POV" => p with { Assignment = "Other", Value = "POV" }, { } value => p with { Assignment = "Equipment", Value = value, Role = p.Role ?? "Crew" }, _ => p });
        _position.SelectedIndexChanged += (_, _) => ChangeSelected(p => p with { Role = _position.SelectedItem?.ToString() is { Length: > 0 } value ? value : null });
        // Checking the box makes the selected member the only officer in charge by clearing the
        // flag on every other record. Unchecking clears the flag on the selected record alone.
        _oic.CheckedChanged += (_, _) => { if (_refreshing || _selectedPersonId is not { } id) return; if (_oic.Checked) for (var i = 0; i < _people.Count; i++) _people[i] = _people[i] with { IsOfficerInCharge = _people[i].MemberId == id }; else ChangeSelected(p => p with { IsOfficerInCharge = false }); RefreshLists(); };
        WireDrag(_available); WireDrag(_attending);
        // The drag payload names this dialog as its owner, so the handlers below reject drags that
        // come from any other instance.
        _tree.ItemDrag += (_, e) => { if (e.Item is TreeNode { Tag: long id }) _tree.DoDragDrop(new MemberDrag(this, id), DragDropEffects.Move); };
        _tree.DragEnter += (_, e) => e.Effect = e.Data?.GetData(typeof(MemberDrag)) is MemberDrag drag && drag.Owner == this ? DragDropEffects.Move : DragDropEffects.None;
        // A move is allowed only over a node that has a TreeTarget on itself or on one of its
        // ancestors.
        _tree.DragOver += (_, e) => e.Effect = e.Data?.GetData(typeof(MemberDrag)) is MemberDrag drag && drag.Owner == this && TargetAt(e) is not null ? DragDropEffects.Move : DragDropEffects.None;
        // A member who is not yet attending is added first. Add ignores inactive or unknown ids,
        // and in that case ChangeSelected finds no record. A role node sets that role; a unit node
        // keeps the existing role or falls back to Crew; Station and POV clear the role.
        _tree.DragDrop += (_, e) => { if (e.Data?.GetData(typeof(MemberDrag)) is not MemberDrag drag || drag.Owner != this || TargetAt(e) is not { } target) return; if (!_people.Any(p => p.MemberId == drag.MemberId)) Add(_members.FirstOrDefault(m => m.Id == drag.MemberId)); _selectedPersonId = drag.MemberId; ChangeSelected(p => p with { Assignment = target.Assignment, Value = target.Value, Role = target.Assignment == "Equipment" ? target.Role ?? p.Role ?? "Crew" : null }); };
        RefreshLists();
    }
    private Control AvailableColumn()
    {
        // Four rows: title, search box, action buttons and the checklist.
        var c = Column("Available Members", 4); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); c.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        c.Controls.Add(_search, 0, 1); c.Controls.Add(_available, 0, 3);
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, WrapContents = false }; Button all = new() { Text = "Select all", Width = 93 }, none = new() { Text = "Select none", Width = 103 }, add = new() { Text = "Add member", Width = 112 };
        foreach (Button b in new[] { all, none, add }) DesktopTheme.Button(b, false);
        // Adds every active member. Add skips anyone already attending, and it refreshes after
        // each member it adds.
        all.Click += (_, _) => { foreach (var m in _members.Where(m => m.IsActive).ToArray()) Add(m); };
        // Removes every attendee, not only the check marks.
        none.Click += (_, _) => { _people.Clear(); _selectedPersonId = null; RefreshLists(); };
        add.Click += async (_, _) => await AddMemberAsync();
        actions.Controls.AddRange([all, none, add]); c.Controls.Add(actions, 0, 2); return c;
    }
    private Control AttendingColumn()
    {
        // Three rows: title, attending list and the remove button.
        var c = Column("Attending Members", 3); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); c.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        c.Controls.Add(_attending, 0, 1); Button remove = new() { Text = "Remove selected", Width = 160 }; DesktopTheme.Button(remove, false);
        remove.Click += (_, _) => RemoveSelected(); c.Controls.Add(remove, 0, 2); return c;
    }
    private Control AssignmentColumn()
    {
        // Three rows: title, tree, and the detail panel for the selected person.
        var c = Column("Member Assignment", 3); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); c.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); c.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        c.Controls.Add(_tree, 0, 1);
        TableLayoutPanel details = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39)); details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32)); details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12)); details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17));
        details.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        details.Controls.Add(DesktopTheme.Label("Assignment", 9, true), 0, 0); details.Controls.Add(DesktopTheme.Label("Position", 9, true), 1, 0);
        Button assignments = new() { Text = "Activities", Dock = DockStyle.Fill }; DesktopTheme.Button(assignments, false); assignments.Click += (_, _) => EditMemberActivities(); details.Controls.Add(assignments, 2, 1);
        details.Controls.Add(_location, 0, 1); details.Controls.Add(_position, 1, 1);
        details.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); details.Controls.Add(_oic, 0, 2); details.SetColumnSpan(_oic, 2);
        Button note = new() { Text = "Note", Dock = DockStyle.Fill }; DesktopTheme.Button(note, false); note.Click += (_, _) => EditUnitNote(); details.Controls.Add(note, 3, 1);
        c.Controls.Add(details, 0, 2);
        // The Add POV button appears only when at least one unit is marked IsPov.
        if (_units.Any(u => u.IsPov)) { Button addPov = new() { Text = "Add POV", AutoSize = true }; DesktopTheme.Button(addPov, false); addPov.Click += (_, _) => AddPov(); details.Controls.Add(addPov, 2, 0); details.SetColumnSpan(addPov, 2); }
        return c;
    }
    private static TableLayoutPanel Column(string title, int rows)
    {
        // Creates the white card for one column, with the title label in row 0. Callers add their
        // own row styles and controls.
        TableLayoutPanel c = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10), Margin = new Padding(4), ColumnCount = 1, RowCount = rows };
        c.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); c.Controls.Add(DesktopTheme.Label(title, 12, true), 0, 0); return c;
    }
    /// <summary>
    /// A drag starts on a left-button mouse move and takes the currently selected item. An id of 0
    /// means nothing draggable is selected. CheckedListBox derives from ListBox, so its case must
    /// come first in the switch.
    /// </summary>
    private void WireDrag(ListControl list) => list.MouseMove += (_, e) => { if (e.Button != MouseButtons.Left) return; var id = list switch { CheckedListBox a when a.SelectedItem is MemberItem m => m.Member.Id, ListBox a when a.SelectedItem is PersonItem p => p.Person.MemberId, _ => 0 }; if (id > 0) list.DoDragDrop(new MemberDrag(this, id), DragDropEffects.Move); };
    /// <summary>
    /// Display text uses the same "ISN · Name" form as the tree's person nodes.
    /// </summary>
    private sealed record MemberItem(MemberDto Member) { public override string ToString() => $"{Member.Isn} · {Member.Name}"; }
    private sealed record PersonItem(CloseReportPerson Person) { public override string ToString() => $"{Person.Isn} · {Person.Name}"; }
    /// <summary>
    /// Tag for nodes that accept drops. A null Role means a drop keeps the existing role or
    /// defaults it.
    /// </summary>
    private sealed record TreeTarget(string Assignment, string Value, string? Role);
    private sealed record MemberDrag(CloseReportAttendanceDialog Owner, long MemberId);
    /// <summary>
    /// Converts the screen point to tree coordinates, then walks up from the node under the cursor
    /// to the nearest TreeTarget. A drop on a person therefore lands in that person's role or
    /// group. It returns null over the two equipment headers or over empty space.
    /// </summary>
    private TreeTarget? TargetAt(DragEventArgs e)
    {
        var point = _tree.PointToClient(new Point(e.X, e.Y));
        for (var node = _tree.GetNodeAt(point); node is not null; node = node.Parent) if (node.Tag is TreeTarget target) return target;
        return null;
    }
    /// <summary>
    /// Ignores null input, inactive members and members already attending. A new record starts at
    /// Station, with an empty value, no role, and not officer in charge. That person becomes the
    /// selection.
    /// </summary>
    private void Add(MemberDto? member) { if (member is null || !member.IsActive || _people.Any(p => p.MemberId == member.Id)) return; _people.Add(new CloseReportPerson(member.Id, member.Isn, member.Name, "Station", "", null, false, null, null, null, null, null, null, null)); _selectedPersonId = member.Id; RefreshLists(); }
    private void RemoveSelected() { if (_attending.SelectedItem is not PersonItem item) return; _people.RemoveAll(p => p.MemberId == item.Person.MemberId); _selectedPersonId = null; RefreshLists(); }
    /// <summary>
    /// Creates the member through the API. On success the member is appended to _members and added
    /// to attendance. Any exception shows a warning and leaves the lists unchanged.
    /// </summary>
    private async Task AddMemberAsync()
    {
        using CloseReportMemberForm form = new("");
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try { var member = await _api.CreateAgencyMemberAsync(form.Member); _members.Add(member); Add(member); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Could not add member", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Sets the selection even when no record matches, then fills the detail controls under
    /// _refreshing so that their change events do not write back.
    /// </summary>
    private void SelectPerson(long id, bool selectTree = true)
    {
        _selectedPersonId = id; var person = _people.FirstOrDefault(p => p.MemberId == id); if (person is null) return;
        _refreshing = true;
        try
        {
            // A unit with no OfficerMemberIds is open to everyone; otherwise only its listed
            // members may be assigned to it. Example: E1 has no list and T2 lists only 5, so
            // member 7 is offered E1, Station and POV. The current value is appended if missing so
            // that it can still be shown.
            var valid = _units.Where(u => u.OfficerMemberIds is null || u.OfficerMemberIds.Contains(person.MemberId)).Select(u => u.Identifier).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); var selected = person.Assignment == "Station" ? "Station" : person.Assignment == "Other" ? "POV" : person.Value; _location.Items.Clear(); _location.Items.AddRange([.. valid.Cast<object>(), "Station", "POV"]); if (!_location.Items.Contains(selected)) _location.Items.Add(selected); _location.SelectedItem = selected;
            // A role that is not in Positions is added so the combo box can display it.
            if (!_position.Items.Contains(person.Role ?? "")) _position.Items.Add(person.Role ?? ""); _position.SelectedItem = person.Role ?? ""; _oic.Checked = person.IsOfficerInCharge;
            if (selectTree)
            {
                var match = AllNodes(_tree.Nodes).FirstOrDefault(n => n.Tag is long value && value == id);
                if (match is not null) { _tree.SelectedNode = match; match.EnsureVisible(); }
            }
        }
        finally { _refreshing = false; }
    }
    /// <summary>
    /// Applies a change to the selected record. Nothing happens while refreshing, with no
    /// selection, or with no matching record.
    /// </summary>
    private void ChangeSelected(Func<CloseReportPerson, CloseReportPerson> change)
    {
        if (_refreshing || _selectedPersonId is not { } id) return;
        var index = _people.FindIndex(p => p.MemberId == id);
        if (index < 0) return;
        var proposed = change(_people[index]);
        var selected = _units.FirstOrDefault(u => string.Equals(u.Identifier, proposed.Value, StringComparison.OrdinalIgnoreCase));
        // Rejects an equipment assignment to a unit whose officer list leaves this member out, and
        // the record stays as it was. Example: T2 lists only member 5, so a drop of member 7 onto
        // T2 is rejected.
        if (proposed.Assignment == "Equipment" && selected?.OfficerMemberIds is { } valid && !valid.Contains(id)) return;
        _people[index] = proposed; RefreshLists();
    }
    private void RefreshLists()
    {
        _refreshing = true;
        try
        {
            // The search is matched against "ISN Name" ignoring case. A blank query matches
            // everyone.
            _available.Items.Clear(); _attending.Items.Clear(); _tree.Nodes.Clear(); var query = _search.Text.Trim();
            foreach (var m in _members.Where(m => m.IsActive && !_people.Any(p => p.MemberId == m.Id) && $"{m.Isn} {m.Name}".Contains(query, StringComparison.OrdinalIgnoreCase)).OrderBy(m => m.Name)) _available.Items.Add(new MemberItem(m));
            foreach (var p in _people.OrderBy(p => p.Name)) _attending.Items.Add(new PersonItem(p));
            // Units are placed under one header or the other according to their Enroute flag.
            var assigned = _tree.Nodes.Add("Assigned Equipment"); var unassigned = _tree.Nodes.Add("Unassigned Equipment");
            foreach (var unit in _units)
            {
                // A unit node carries a null role, so a drop on it keeps or defaults the member's
                // role.
                var parent = (unit.Enroute ? assigned : unassigned).Nodes.Add(unit.Identifier); parent.Tag = new TreeTarget("Equipment", unit.Identifier, null);
                foreach (var role in new[] { "Driver", "Officer", "Crew" })
                {
                    var roleNode = parent.Nodes.Add(role); roleNode.Tag = new TreeTarget("Equipment", unit.Identifier, role);
                    // Role "Driver" goes under Driver, "Officer" or "OIC" goes under Officer, and
                    // any other value, including null, goes under Crew. Each equipment-assigned
                    // person therefore appears under exactly one role of their unit.
                    foreach (var person in _people.Where(p => p.Assignment == "Equipment" && string.Equals(p.Value, unit.Identifier, StringComparison.OrdinalIgnoreCase) && (role == "Driver" ? p.Role == role : role == "Officer" ? p.Role is "Officer" or "OIC" : p.Role is not ("Driver" or "Officer" or "OIC"))))
                        roleNode.Nodes.Add(new TreeNode($"{person.Isn} · {person.Name}") { Tag = person.MemberId });
                    roleNode.Expand();
                }
                parent.Expand();
            }
            var station = _tree.Nodes.Add("Station"); station.Tag = new TreeTarget("Station", "", null);
            foreach (var p in _people.Where(p => p.Assignment == "Station")) station.Nodes.Add(new TreeNode($"{p.Isn} · {p.Name}") { Tag = p.MemberId });
            var pov = _tree.Nodes.Add("POV"); pov.Tag = new TreeTarget("Other", "POV", null);
            // Everyone assigned to Other is listed under POV, whatever their Value is.
            foreach (var p in _people.Where(p => p.Assignment == "Other")) pov.Nodes.Add(new TreeNode($"{p.Isn} · {p.Name}") { Tag = p.MemberId });
            assigned.Expand(); unassigned.Expand(); station.Expand(); pov.Expand();
        }
        finally { _refreshing = false; }
        // Runs after the flag is cleared, to sync the detail controls and the tree highlight.
        // SelectPerson sets and clears the flag itself.
        if (_selectedPersonId is { } selected) SelectPerson(selected);
    }
    /// <summary>
    /// Depth-first, with each parent yielded before its children.
    /// </summary>
    private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes) { foreach (TreeNode node in nodes) { yield return node; foreach (var child in AllNodes(node.Nodes)) yield return child; } }
    private void EditUnitNote()
    {
        // Walks up to the nearest equipment target, so either a unit node or a role node below it
        // identifies the unit. With any other selection nothing happens.
        var node = _tree.SelectedNode;
        while (node is not null && node.Tag is not TreeTarget { Assignment: "Equipment" }) node = node.Parent;
        if (node?.Tag is not TreeTarget target) return;
        using Form form = new() { Text = $"Unit note · {target.Value}", Size = new Size(620, 400), StartPosition = FormStartPosition.CenterParent };
        TextBox editor = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 20000, Text = _notes.GetValueOrDefault(target.Value) ?? "" };
        Button save = new() { Text = "Save note", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.OK };
        form.Controls.Add(editor); form.Controls.Add(save); form.AcceptButton = save;
        // Cancelling leaves the note unchanged. Saving stores the trimmed text, and an empty note
        // is stored as an empty string rather than removed.
        if (form.ShowDialog(this) == DialogResult.OK) _notes[target.Value] = editor.Text.Trim();
    }
    private void EditMemberActivities()
    {
        // Lists every value in MemberAssignments.Values, checked when the person's Assignments
        // already contains it.
        if (_selectedPersonId is not { } id || _people.FirstOrDefault(p => p.MemberId == id) is not { } person) return;
        using Form form = new() { Text = $"Assignments · {person.Name}", Size = new Size(460, 540), StartPosition = FormStartPosition.CenterParent, Font = DesktopTheme.Font(10.5f, false) };
        CheckedListBox list = new() { Dock = DockStyle.Fill, CheckOnClick = true };
        foreach (var assignment in MemberAssignments.Values) list.Items.Add(assignment, person.Assignments?.Contains(assignment) == true);
        Button save = new() { Text = "Save assignments", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
        DesktopTheme.Button(save, true);
        form.Controls.Add(list); form.Controls.Add(save); form.AcceptButton = save;
        // Replaces the whole Assignments list through ChangeSelected, so the officer-list check
        // applies here as well.
        if (form.ShowDialog(this) == DialogResult.OK) ChangeSelected(p => p with { Assignments = [.. list.CheckedItems.Cast<string>()] });
    }
    private void AddPov()
    {
        // Candidates are POV units for which OfficerAttendance.PovBase returns null. If there are
        // several, the user picks one.
        var candidates = _units.Where(u => u.IsPov && OfficerAttendance.PovBase(u.Identifier) is null).ToArray();
        if (candidates.Length == 0) return;
        var unit = candidates[0];
        if (candidates.Length > 1)
        {
            using Form form = new() { Text = "Select station POV", Size = new Size(460, 160), StartPosition = FormStartPosition.CenterParent };
            ComboBox source = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            source.Items.AddRange([.. candidates.Select(u => u.Identifier)]); source.SelectedIndex = 0;
            Button add = new() { Text = "Add POV", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            form.Controls.Add(source); form.Controls.Add(add); form.AcceptButton = add;
            if (form.ShowDialog(this) != DialogResult.OK) return;
            unit = candidates[source.SelectedIndex];
        }
        // Uses the lowest free suffix from 2 upward. Example: if "X #2" and "X #3" already exist,
        // the copy of X becomes "X #4".
        var number = 2;
        while (_units.Any(u => string.Equals(u.Identifier, $"{unit.Identifier} #{number}", StringComparison.OrdinalIgnoreCase))) number++;
        if (number > 200) return;
        // The copy keeps every other field of the source unit.
        _units.Add(unit with { Identifier = $"{unit.Identifier} #{number}" });
        RefreshLists();
    }
}
