namespace ScreenShare.Client;

// Den röda listen högst upp på skärmen medan skärmen delas.
public sealed class SharingIndicatorForm : Form
{
    private readonly Button _revoke = new() { Text = "Ta tillbaka kontrollen", Dock = DockStyle.Right, Width = 170, Visible = false };

    public event Action? EndRequested, RevokeControlRequested;

    public SharingIndicatorForm(string viewerName)
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(192, 32, 32);
        ForeColor = Color.White;
        Size = new Size(560, 36);
        var screen = Screen.PrimaryScreen!.Bounds;
        // Centred on the top edge of the primary screen only.
        Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top);
        var end = new Button { Text = "Avsluta delningen", Dock = DockStyle.Right, Width = 150 };
        end.Click += (_, _) => EndRequested?.Invoke();
        _revoke.Click += (_, _) => RevokeControlRequested?.Invoke();
        Controls.Add(new Label { Text = $"Din skärm visas för {viewerName}", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
        Controls.Add(_revoke);
        // Docking runs from the last added control, so end takes the far right, revoke sits left
        // of it and the label fills the rest.
        Controls.Add(end);
    }

    public void SetControlActive(bool active) => _revoke.Visible = active;
}
