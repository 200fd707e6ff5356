namespace ScreenShare.Client;

internal static class Program
{
    /// <summary>
    /// WinForms needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main() => Application.Run(new MainForm());
}
