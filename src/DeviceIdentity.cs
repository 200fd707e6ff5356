using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ScreenShare.Client;

// Datorns ID och nyckel; varje anslutning bär en token signerad med den privata nyckeln.
public sealed class DeviceIdentity : IDisposable
{
    public const string ClientVersion = "1.0";

    private sealed record Stored(string Id, string Key, string? RegisteredWith);

    private static readonly HttpClient Http = new();
    private static string FilePath => Path.Combine(ClientConfig.Folder, "device.json");

    private Stored _stored;
    private readonly RSA _rsa = RSA.Create();

    private DeviceIdentity(Stored stored)
    {
        _stored = stored;
        _rsa.FromXmlString(stored.Key);
    }

    public static DeviceIdentity LoadOrCreate()
    {
        if (File.Exists(FilePath)) return new DeviceIdentity(JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath))!);
        using var rsa = new RSACryptoServiceProvider(2048);
        // The ID is a random nine-digit number, 100000000 to 999999999; the stored XML holds the
        // private key too.
        var identity = new DeviceIdentity(new Stored(new Random().Next(100000000, 1000000000).ToString(), rsa.ToXmlString(true), null));
        identity.Save();
        return identity;
    }

    private void Save()
    {
        Directory.CreateDirectory(ClientConfig.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_stored));
    }

    public async Task EnsureRegisteredAsync(string serverUrl, bool force = false)
    {
        // Skipped only when the last successful registration used this exact URL string.
        if (!force && _stored.RegisteredWith == serverUrl) return;
        var body = JsonSerializer.Serialize(new { id = _stored.Id, publicKey = _rsa.ToXmlString(false) });
        (await Http.PostAsync($"{serverUrl}/devices", new StringContent(body, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        // Reached only after a success status, so a failed post is retried on the next call.
        _stored = _stored with { RegisteredWith = serverUrl };
        Save();
    }

    public string CreateToken()
    {
        // The signed text is "id.unixSeconds"; the token appends the Base64 signature as a third
        // dot-separated part.
        var data = $"{_stored.Id}.{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        return $"{data}.{Convert.ToBase64String(_rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))}";
    }

    public void Dispose() => _rsa.Dispose();
}
