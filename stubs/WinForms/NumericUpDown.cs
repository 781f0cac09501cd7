// Stand-in for System.Windows.Forms.NumericUpDown as Mono's Windows Forms has it: Mono does not mark the
// first edit typed into the box as a user edit, so Value keeps the old number ("4" typed reads back 0).
// This subclass marks every change typed while the box has the focus, as .NET does; the program's windows,
// in this namespace, use it in place of Mono's.
namespace JalnoBex.Infrastructure.UI;

internal class NumericUpDown : System.Windows.Forms.NumericUpDown
{
    protected override void OnTextBoxTextChanged(object source, EventArgs e)
    {
        base.OnTextBoxTextChanged(source, e);
        if (ContainsFocus)
            UserEdit = true;
    }
}
