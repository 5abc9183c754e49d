// Stand-in for TextBox.PlaceholderText (.NET Core 3.0), which the net48 Windows Forms under Mono
// lacks: the hint is a grey label inside the box, shown while the box is empty.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

internal static class PlaceholderTextShim
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : string.Empty;
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(2, 2) };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                    Hints.Add(box, hint);
                }

                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
        }
    }
}
