// Stand-in for .NET's TaskDialog in the net48 build (not in .NET Framework or Mono): a plain modal form.
namespace System.Windows.Forms;

public enum TaskDialogIcon { ShieldWarningYellowBar }
public enum TaskDialogStartupLocation { CenterScreen }
public sealed class TaskDialogButton(string text) { public readonly string Text = text; }
public sealed class TaskDialogRadioButton(string text) { public readonly string Text = text; public bool Checked; }

public sealed class TaskDialogPage
{
    public string Caption = "", Heading = "", Text = "";
    public TaskDialogIcon Icon;
    public TaskDialogButton? DefaultButton;
    public bool AllowCancel;
    public readonly List<TaskDialogButton> Buttons = new();
    public readonly List<TaskDialogRadioButton> RadioButtons = new();
}

public static class TaskDialog
{
    public static TaskDialogButton? ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation)
    {
        TaskDialogButton? clicked = null;
        // page.Icon is never shown here.
        using var form = new Form { Text = page.Caption, StartPosition = FormStartPosition.CenterScreen, ControlBox = page.AllowCancel, AutoSize = true };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
        panel.Controls.Add(new Label { Text = page.Heading + "\n\n" + page.Text, AutoSize = true, MaximumSize = new Size(460, 0) });
        foreach (var radio in page.RadioButtons)
        {
            var control = new RadioButton { Text = radio.Text, Checked = radio.Checked, AutoSize = true };
            control.CheckedChanged += (_, _) => radio.Checked = control.Checked;
            panel.Controls.Add(control);
        }
        foreach (var button in page.Buttons)
        {
            var control = new Button { Text = button.Text, AutoSize = true };
            control.Click += (_, _) => { clicked = button; form.Close(); };
            panel.Controls.Add(control);
            if (button == page.DefaultButton) form.Shown += (_, _) => control.Focus();
        }
        form.Controls.Add(panel);
        form.ShowDialog(owner);
        // Closing the window returns null here, where .NET's TaskDialog returns
        // TaskDialogButton.Cancel.
        return clicked;
    }
}
