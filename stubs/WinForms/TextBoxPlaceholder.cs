// Stand-in for TextBox.PlaceholderText (Windows Forms on .NET Core 3.0+), which .NET Framework 4.8 and
// Mono lack: a grey hint shown inside an empty text box while it does not have the focus.
namespace System.Windows.Forms;

public static class TextBoxPlaceholder
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                var hint = new Label
                {
                    Text = value,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    ForeColor = SystemColors.GrayText,
                    BackColor = box.BackColor,
                    Cursor = Cursors.IBeam
                };
                hint.Click += (_, _) => box.Focus();
                void Refresh() => hint.Visible = box.TextLength == 0 && !box.Focused;
                box.TextChanged += (_, _) => Refresh();
                box.GotFocus += (_, _) => Refresh();
                box.LostFocus += (_, _) => Refresh();
                box.FontChanged += (_, _) => hint.Font = box.Font;
                box.Controls.Add(hint);
            }
        }
    }
}
