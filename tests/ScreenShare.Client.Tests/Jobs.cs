using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

namespace ScreenShare.Client.Tests;

// Spelar sidan i ett program över WebView2-ersättarens kanal; utan port startas programmet i en egen process.
public sealed class Page : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static int _lastPort = new Random().Next(20000, 40000);
    private readonly List<JsonNode> _messages = new();
    private readonly string _url;
    private readonly Process? _program;

    public Page(string dataDir, int port = 0)
    {
        if (port == 0) _program = Run("mono", "EasyConnect.exe", AppContext.BaseDirectory, dataDir, port = NewPort());
        _url = $"http://127.0.0.1:{port}/webview/";
        Task.Run(async () =>
        {
            Stream? stream = null;
            for (var i = 0; stream == null; i++)
                try { stream = await Http.GetStreamAsync(_url + "events"); }
                catch when (i < 150) { await Task.Delay(200); }
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() is { } line)
                lock (_messages)
                {
                    if (line.StartsWith("data: ")) _messages.Add(JsonNode.Parse(line.Substring(6))!);
                    Monitor.PulseAll(_messages);
                }
        });
    }

    public static int NewPort() => Interlocked.Increment(ref _lastPort);

    public void Send(object message) => Http.PostAsync(_url + "message", new StringContent(JsonSerializer.Serialize(message))).Wait();

    // Det första meddelandet av den typen som ännu inte har tagits.
    public JsonNode Next(string type)
    {
        lock (_messages)
            for (var i = 0; i < 60; i++, Monitor.Wait(_messages, 500))
                if (_messages.FirstOrDefault(m => (string?)m["type"] == type) is { } message)
                {
                    _messages.Remove(message);
                    return message;
                }
        throw new TimeoutException(type);
    }

    public string? Next(string type, string field) => Next(type)[field]?.ToString();

    public void Drain()
    {
        lock (_messages) _messages.Clear();
    }

    public void Dispose() => _program?.Kill();

    // En ny datamapp vars config.json pekar på servern.
    public static string DataDir(string serverUrl)
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "ScreenShare"));
        File.WriteAllText(Path.Combine(dir, "ScreenShare", "config.json"), JsonSerializer.Serialize(new { ServerUrl = serverUrl }));
        return dir;
    }

    public static Process Run(string file, string arguments, string dir, string dataDir, int port)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataDir;
        info.EnvironmentVariables["WEBVIEW2_PORT"] = port.ToString();
        var process = Process.Start(info)!;
        _ = process.StandardOutput.ReadToEndAsync();
        return process;
    }
}

// Servern; delaren, ett MainForm i testprocessen så att testet kan svara i dess dialoger och läsa dess indata;
// tittaren, programmet i en egen process.
public sealed class Parties : IDisposable
{
    public readonly string ServerUrl = $"http://127.0.0.1:{Page.NewPort()}", DataDir, SharerId;
    public readonly StringWriter Output = new();
    public readonly Page Sharer, Viewer;
    public Process Server = null!;
    private MainForm _form = null!;

    public Parties()
    {
        StartServer();
        var port = Page.NewPort();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir = Page.DataDir(ServerUrl));
        Environment.SetEnvironmentVariable("WEBVIEW2_PORT", port.ToString());
        Console.SetOut(TextWriter.Synchronized(Output));
        var thread = new Thread(() => Application.Run(_form = new MainForm())) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        SharerId = (Sharer = new Page(DataDir, port)).Next("connected")["me"]!["id"]!.ToString();
        (Viewer = new Page(Page.DataDir(ServerUrl))).Next("connected");
    }

    public void StartServer()
    {
        Server = Page.Run("dotnet", $"Server.dll --urls {ServerUrl}", Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Server/bin/Debug/net10.0"), "", 0);
        using var http = new HttpClient();
        for (var i = 0; ; i++, Thread.Sleep(200))
            try { http.GetAsync(ServerUrl).Wait(); return; }
            catch when (i < 100) { }
    }

    public T OnSharersThread<T>(Func<T> f) => (T)_form.Invoke(f);

    // Klickar en knapp i delarens öppna fönster, som en användare.
    public void Click(Func<Form, bool> which, string text)
    {
        for (var i = 0; i < 150; i++, Thread.Sleep(200))
            if (OnSharersThread(() => Application.OpenForms.Cast<Form>().FirstOrDefault(which)) is { } form)
            {
                form.Invoke(new Action(() => Buttons(form).First(b => b.Text.Replace("&", "") == text).PerformClick()));
                return;
            }
        throw new TimeoutException(text);
    }

    private static IEnumerable<Button> Buttons(Control control) =>
        control.Controls.Cast<Control>().SelectMany(c => c is Button b ? new[] { b } : Buttons(c));

    public void Dispose()
    {
        Viewer.Dispose();
        Server.Kill();
    }
}

// Varje jobb från sidan, genom MainForm som programmet startar det, mot serverns ersättare.
public sealed class Jobs : IClassFixture<Parties>
{
    private readonly Parties _p;
    private readonly Page _sharer, _viewer;

    public Jobs(Parties parties)
    {
        (_p, _sharer, _viewer) = (parties, parties.Sharer, parties.Viewer);
        _sharer.Drain();
        _viewer.Drain();
    }

    // En ny kod; när den kommer har delaren hanterat allt som sidan skickade före.
    private string NewCode()
    {
        _sharer.Send(new { type = "newCode" });
        return _sharer.Next("codeChanged", "code")!;
    }

    private static void Send(Page page, string type, string sessionId, object? e = null) => page.Send(new { type, sessionId, e });

    // Tittaren ber att få se och delaren svarar i dialogen; utan svar blir det serverns fel. Ett ja ger delaren
    // en ny kod, eftersom en kod räcker till en session.
    private string Request(string? answer, string? code = null)
    {
        code ??= NewCode();
        _viewer.Send(new { type = "requestView", name = "Tittaren", targetId = _p.SharerId, code, targetName = "Delaren" });
        if (answer == null) return _viewer.Next("error", "message")!;
        var id = _viewer.Next("requestSent", "sessionId")!;
        _p.Click(f => f.Text == "Begäran om skärmdelning", answer);
        if (answer == "Yes") Assert.NotEqual(code, _sharer.Next("codeChanged", "code"));
        return id;
    }

    private void Ended(string id, Action? end = null)
    {
        (end ?? (() => Send(_viewer, "endSession", id)))();
        Assert.Equal(id, _sharer.Next("sessionEnded", "sessionId"));
        Assert.Equal(id, _viewer.Next("sessionEnded", "sessionId"));
    }

    private void Control(string granted)
    {
        Assert.Equal(granted, _viewer.Next("controlChanged", "granted"));
        Assert.Equal(granted, _sharer.Next("controlChanged", "granted"));
    }

    // Det som delaren skickar till SendInput för indata i sessionen, och för det som redan skett.
    private string Applied(string sessionId, params object[] events)
    {
        foreach (var e in events) Send(_sharer, "input", sessionId, e);
        NewCode();
        var sent = _p.Output.ToString().Split('\n').Where(l => l.StartsWith("mouse") || l.StartsWith("key")).Select(l => l.Trim());
        _p.Output.GetStringBuilder().Clear();
        return string.Join(";", sent);
    }

    private void ShareInfo(string sessionId, string surface, Size size) =>
        _sharer.Send(new { type = "shareInfo", sessionId, surface, width = size.Width, height = size.Height });

    [Fact]
    public void AnotherWindowWithTheSameId_ReplacesThis_AndReconnectTakesItBack()
    {
        using (new Page(_p.DataDir))
            Assert.Equal("EasyConnect öppnades i ett annat fönster med samma ID.", _sharer.Next("disconnected", "reason"));
        _sharer.Send(new { type = "reconnect" });
        Assert.Equal(_p.SharerId, _sharer.Next("connected")["me"]!["id"]!.ToString());
    }

    [Fact]
    public void ServerRestart_TheDeviceRegistersAgainAndConnects()
    {
        _p.Server.Kill();
        _p.Server.WaitForExit();
        _p.StartServer();
        _sharer.Send(new { type = "reconnect" });
        _viewer.Send(new { type = "reconnect" });
        Assert.Equal(_p.SharerId, _sharer.Next("connected")["me"]!["id"]!.ToString());
        _viewer.Next("connected");
    }

    [Fact]
    public void NewCode_TheOldOneIsRefused()
    {
        var old = NewCode();
        NewCode();
        Assert.Equal("Fel ID eller kod.", Request(null, old));
    }

    [Fact]
    public void SignInAndOut_TheAccountReachesThePage()
    {
        // Mono öppnar en adress som programmet på samma sökväg under arbetsmappen: där står webbläsaren.
        var url = $"{_p.ServerUrl}/login?device={_p.SharerId}";
        var browser = Path.Combine(Environment.CurrentDirectory, url.Replace("://", ":/"));
        Directory.CreateDirectory(Path.GetDirectoryName(browser)!);
        File.WriteAllText(browser, $"#!/bin/sh\ntouch '{browser}.opened'\n");
        Process.Start("chmod", $"+x '{browser}'")!.WaitForExit();
        _sharer.Send(new { type = "login" });
        for (var i = 0; i < 150 && !File.Exists(browser + ".opened"); i++) Thread.Sleep(200);
        new HttpClient().PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "a@b.se" })).Wait();
        Assert.Equal("a@b.se", _sharer.Next("account")["account"]!["email"]!.ToString());
        _sharer.Send(new { type = "logout" });
        Assert.Null(_sharer.Next("account")["account"]);
    }

    // Ja i dialogen startar sessionen på båda sidor med ICE-servrar och en tidsgräns; signaler går till den andra
    // sidan, tills sidan avslutar.
    [Fact]
    public void RequestAnsweredYes_StartsASessionThatRelaysSignalsUntilEndedFromThePage()
    {
        var id = Request("Yes");
        var sharer = _sharer.Next("sessionStarted");
        var viewer = _viewer.Next("sessionStarted");
        Assert.Equal("sharer Tittaren", $"{sharer["role"]} {sharer["peerName"]}");
        Assert.Equal($"viewer {_p.SharerId} []", $"{viewer["role"]} {viewer["peerName"]} {viewer["iceServers"]!.ToJsonString()}");
        var left = (long)_viewer.Next("sessionLimit")["endsAt"]! - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Assert.InRange(left, 14 * 60000, 15 * 60000);
        _sharer.Send(new { type = "signal", sessionId = id, payload = new { sdp = "v=0" } });
        Assert.Equal("{\"sdp\":\"v=0\"}", _viewer.Next("signal")["payload"]!.ToJsonString());
        Ended(id);
    }

    [Fact]
    public void RequestAnsweredNo_EndsItForTheViewer() => Assert.Equal(Request("No"), _viewer.Next("sessionEnded", "sessionId"));

    [Fact]
    public void Control_IsRefusedBeforeSharing_ForAWindow_AndForNoScreenOfThatSize()
    {
        var id = Request("Yes");
        foreach (var (surface, reason) in new[] { ("", "Delningen har inte"), ("window", "Kunden delar ett fönster"), ("monitor", "Kunde inte avgöra") })
        {
            if (surface != "") ShareInfo(id, surface, new Size(123, 45));
            Send(_viewer, "requestControl", id);
            Assert.StartsWith(reason, _viewer.Next("controlChanged", "reason"));
        }
        Ended(id);
    }

    // Styrning godkänns i dialogen. Indata gäller bara den sessionen, inom den delade skärmen; när styrningen tas
    // tillbaka från sidan eller från listen släpps det som hålls nere, och sedan gäller inga indata. Listen kan
    // också avsluta sessionen, och stängs då.
    [Fact]
    public void Control_Granted_AppliesInputOnlyForThatSession_UntilTakenBackFromThePageOrTheBar()
    {
        foreach (var bar in new[] { false, true })
        {
            var id = Request("Yes");
            ShareInfo(id, "monitor", Screen.PrimaryScreen.Bounds.Size);
            Send(_viewer, "requestControl", id);
            _p.Click(f => f.Text == "Begäran om fjärrstyrning", "Ja, tillåt styrning");
            Control("true");
            var move = new { t = "move", x = 0.5, y = 0.5 };
            Assert.Equal("", Applied("en annan session", move));
            Assert.Equal("mouse 32768 32768 0 0xc001;mouse 65535 0 0 0xc001", Applied(id, move, new { t = "move", x = 2, y = -1 }));
            Assert.Equal("key 17 0x0;key 65 0x0;key 65 0x2", Applied(id, new { t = "keydown", k = 17 }, new { t = "keydown", k = 65 }, new { t = "keyup", k = 65 }));
            if (bar) _p.Click(f => f is SharingIndicatorForm, "Ta tillbaka kontrollen");
            else Send(_sharer, "revokeControl", id);
            Control("false");
            Assert.Equal("key 17 0x2", Applied(id, move));
            Ended(id, bar ? () => _p.Click(f => f is SharingIndicatorForm, "Avsluta delningen") : null);
        }
        Assert.False(_p.OnSharersThread(() => Application.OpenForms.OfType<SharingIndicatorForm>().Any()));
    }

    [Fact]
    public void Log_IsWrittenToTheDiagnosticLog()
    {
        _sharer.Send(new { type = "log", text = "ice: connected" });
        NewCode();
        Assert.Contains("ice: connected", File.ReadAllText(Path.Combine(_p.DataDir, "ScreenShare", "webrtc.log")));
    }

    [Fact]
    public void RequestViewUnderANewName_IsSavedWithNoServer_AndPostedAtTheNextStart()
    {
        var dir = Page.DataDir("http://127.0.0.1:" + Page.NewPort());
        using (var page = new Page(dir))
        {
            page.Next("disconnected");
            page.Send(new { type = "requestView", name = " Anna ", targetId = "1", code = "2", targetName = "x" });
            Assert.Equal("Inte ansluten till servern.", page.Next("error", "message"));
        }
        using var next = new Page(dir);
        Assert.Equal("Anna", next.Next("config", "name"));
    }
}
