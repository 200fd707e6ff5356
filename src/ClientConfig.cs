using System.Text.Json;

namespace ScreenShare.Client;

// Användarens inställningar, sparade som config.json i programmets mapp.
public sealed class ClientConfig
{
    public string DisplayName { get; set; } = "";
    public string ServerUrl { get; set; } = "http://localhost:5000";

    internal static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenShare");

    private static string FilePath => Path.Combine(Folder, "config.json");

    /// <summary>
    /// A missing file or a JSON null gives defaults; malformed JSON throws.
    /// </summary>
    public static ClientConfig Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        // WriteAllText throws if the folder is missing, as on first run.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
