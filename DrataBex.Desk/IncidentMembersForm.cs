/*
 * A modal editor for which of an incident's members count as assigned or attended. All editing
 * (Assign/Remove buttons, double-clicks and drag-and-drop between the two lists) only adds or
 * removes ids in _assignedIds and then calls RefreshLists. RefreshLists rebuilds both list boxes
 * from the member snapshot in _data, so the set is the single source of truth. Save sends the
 * sorted ids together with the revision received in _data. A _saving flag stops the form from
 * closing while that request is in flight.
 */
using DrataBex.Contracts.Incidents;
using DrataBex.Desk.Services;

namespace DrataBex.Desk;

internal sealed class IncidentMembersForm : Form
{
    private readonly AttendanceDto _data;
    /// <summary>
    /// Seeded from the incoming AssignedIds, and duplicates collapse. It can hold ids with no
    /// matching entry in _data.Members; those are counted but never displayed.
    /// </summary>
    private readonly HashSet<long> _assignedIds;
    private readonly DrataBexApiClient _api;
    private readonly long _incidentId;
    /// <summary>
    /// Mouse-down position shared by both lists, used to tell a click apart from the start of a
    /// drag.
    /// </summary>
    private Point _dragOrigin;
    /// <summary>
    /// Checked by the FormClosing handler, so Cancel, Escape and the close box are all refused
    /// during a save.
    /// </summary>
    private bool _saving;

    private readonly ListBox _available = new()
    {
        Dock = DockStyle.Fill,
        SelectionMode = SelectionMode.MultiExtended,
        AllowDrop = true,
        IntegralHeight = false,
        AccessibleName = "Available members"
    };

    private readonly ListBox _assigned = new()
    {
        Dock = DockStyle.Fill,
        SelectionMode = SelectionMode.MultiExtended,
        AllowDrop = true,
        IntegralHeight = false,
        AccessibleName = "Assigned and attended members"
    };

    private readonly TextBox _search = new()
    {
        Dock = DockStyle.Fill,
        PlaceholderText = "Filter available members by name, title, ISN, or qualification",
        AccessibleName = "Filter available members"
    };
    private readonly Label _counts = new() { AutoSize = true };
    private readonly Button _save = new() { Text = "Save attendance", AutoSize = true };

    public IncidentMembersForm(DrataBexApiClient api, long incidentId, string incidentLabel, AttendanceDto data)
    {
        _api = api;
        _incidentId = incidentId;
        _data = data;
        _assignedIds = [.. data.AssignedIds];
        Text = "Incident " + incidentLabel + " — Members";
        Size = new Size(1000, 650);
        MinimumSize = new Size(750, 450);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22),
            ColumnCount = 3,
            RowCount = 5
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));

        var instructions = new Label { Text = "Drag members between lists, or select members and use Assign / Remove. Save to record attendance.", Dock = DockStyle.Fill };
        layout.Controls.Add(instructions, 0, 0);
        layout.SetColumnSpan(instructions, 3);
        layout.Controls.Add(_search, 0, 1);
        layout.SetColumnSpan(_search, 3);
        layout.Controls.Add(new Label { Text = "Available members", AutoSize = true }, 0, 2);
        layout.Controls.Add(new Label { Text = "Assigned / Attended", AutoSize = true }, 2, 2);
        layout.Controls.Add(_available, 0, 3);
        layout.Controls.Add(_assigned, 2, 3);

        var moveButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(6, 35, 0, 0)
        };
        var assignButton = new Button { Text = "Assign →", Width = 98, Height = 36 };
        assignButton.Click += (_, _) => MoveMembers(_available, assign: true);
        var removeButton = new Button { Text = "← Remove", Width = 98, Height = 36 };
        removeButton.Click += (_, _) => MoveMembers(_assigned, assign: false);
        moveButtons.Controls.AddRange([assignButton, removeButton]);
        layout.Controls.Add(moveButtons, 1, 3);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 12, 0, 0) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        footer.Controls.AddRange([_save, cancel, _counts]);
        layout.Controls.Add(footer, 0, 4);
        layout.SetColumnSpan(footer, 3);
        Controls.Add(layout);
        CancelButton = cancel;
        AcceptButton = _save;

        _search.TextChanged += (_, _) => RefreshLists();
        WireDrag(_available, assigned: false);
        WireDrag(_assigned, assigned: true);
        _available.DoubleClick += (_, _) => MoveMembers(_available, true);
        _assigned.DoubleClick += (_, _) => MoveMembers(_assigned, false);
        _save.Click += async (_, _) => await SaveAsync();
        FormClosing += (_, e) =>
        {
            if (_saving)
            {
                e.Cancel = true;
            }
        };
        RefreshLists();
    }

    /// <summary>
    /// The ToString text is both what the lists show and what the search filter matches against, so
    /// typing "ISN" or a qualification name filters as well as a name does.
    /// </summary>
    private sealed record MemberItem(MemberDto Member)
    {
        public override string ToString()
            => $"{Member.Name} · {Member.Title} · ISN {Member.Isn} · {string.Join(", ", Member.Qualifications)}{(Member.IsActive ? "" : " (inactive)")}";
    }

    /// <summary>
    /// Owner lets drop targets reject payloads from another instance of this form. FromAssigned
    /// records the source list so a drop back onto the same list is ignored.
    /// </summary>
    private sealed record MemberDrag(IncidentMembersForm Owner, long[] Ids, bool FromAssigned);

    private void WireDrag(ListBox list, bool assigned)
    {
        list.MouseDown += (_, e) => _dragOrigin = e.Location;
        list.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || list.SelectedItems.Count == 0)
            {
                return;
            }

            // The rectangle is the system drag size centred on the mouse-down point, and a drag
            // starts only once the pointer leaves it. For example, with a 4×4 drag size and a
            // press at (100,50), the bounds cover x 98–101 and y 48–51, so moving to (103,50)
            // starts the drag.
            var bounds = new Rectangle(_dragOrigin.X - SystemInformation.DragSize.Width / 2,
                _dragOrigin.Y - SystemInformation.DragSize.Height / 2,
                SystemInformation.DragSize.Width, SystemInformation.DragSize.Height);
            if (!bounds.Contains(e.Location))
            {
                // The ids are captured when the drag starts, because RefreshLists recreates the
                // items and clears the selection.
                var ids = list.SelectedItems.Cast<MemberItem>().Select(x => x.Member.Id).ToArray();
                list.DoDragDrop(new MemberDrag(this, ids, assigned), DragDropEffects.Move);
            }
        };
        // Move is shown only for this form's own payload coming from the opposite list. DragDrop
        // repeats the same check before changing anything.
        list.DragEnter += (_, e) => e.Effect = e.Data?.GetData(typeof(MemberDrag)) is MemberDrag data &&
            ReferenceEquals(data.Owner, this) && data.FromAssigned != assigned
            ? DragDropEffects.Move : DragDropEffects.None;
        list.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(typeof(MemberDrag)) is not MemberDrag data || !ReferenceEquals(data.Owner, this) || data.FromAssigned == assigned)
            {
                return;
            }

            // The target decides the direction: dropping on the assigned list adds the ids and
            // dropping on the available list removes them.
            foreach (var id in data.Ids)
            {
                if (assigned) _assignedIds.Add(id);
                else _assignedIds.Remove(id);
            }
            RefreshLists();
        };
    }

    private void MoveMembers(ListBox source, bool assign)
    {
        // The selection is copied first. Any change to the set is shown only after the single
        // RefreshLists call.
        foreach (var item in source.SelectedItems.Cast<MemberItem>().ToArray())
        {
            if (assign)
            {
                _assignedIds.Add(item.Member.Id);
            }
            else
            {
                _assignedIds.Remove(item.Member.Id);
            }
        }
        RefreshLists();
    }

    private void RefreshLists()
    {
        _available.BeginUpdate();
        _assigned.BeginUpdate();
        _available.Items.Clear();
        _assigned.Items.Clear();
        // Both lists are rebuilt from scratch in name order, which also drops any current
        // selection.
        foreach (var member in _data.Members.OrderBy(x => x.Name))
        {
            var item = new MemberItem(member);
            // An assigned member always appears, whatever the filter or active flag. The available
            // list shows only active, unassigned members whose display text contains the trimmed
            // search text, ignoring case, and an empty search matches every such member. So
            // removing an inactive member makes it vanish from both lists.
            if (_assignedIds.Contains(member.Id)) _assigned.Items.Add(item);
            else if (member.IsActive && item.ToString().Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase)) _available.Items.Add(item);
        }
        _available.EndUpdate();
        _assigned.EndUpdate();
        // The available figure is the filtered count, while the assigned figure is the size of the
        // id set.
        _counts.Text = $"{_available.Items.Count} available · {_assignedIds.Count} assigned";
    }

    private async Task SaveAsync()
    {
        _saving = true;
        _save.Enabled = false;
        try
        {
            // The ids are sent in ascending order, with the Revision taken unchanged from the data
            // the form was opened with.
            await _api.SaveAttendanceAsync(_incidentId,
                new AttendanceSaveRequest([.. _assignedIds.Order()], _data.Revision));
            // The flag is cleared before Close, because otherwise the FormClosing handler would
            // cancel this close.
            _saving = false;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            // Every failure keeps the dialog open with the user's edits intact, and the finally
            // block re-enables Save for another attempt.
            MessageBox.Show(this, exception.Message, "Attendance was not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _saving = false;
            _save.Enabled = true;
        }
    }
}
