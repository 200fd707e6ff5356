using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

namespace ScreenShare.Client.Tests;

// Sidan i ett program; utan port startas programmet.
public sealed class Page : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// A random start lowers the chance of clashing with another run; NewPort then hands out
    /// distinct ports in this process.
    /// </summary>
    private static int _lastPort = new Random().Next(20000, 40000);
    private readonly List<JsonNode> _messages = new();
    private readonly string _url;
    private readonly Process? _program;

    public Page(string dataDir, int port = 0)
    {
        // Port 0 starts a separate client under Mono on a fresh port; otherwise the page of an
        // already running client is used.
        if (port == 0) _program = Run("mono", "EasyConnect.exe", AppContext.BaseDirectory, dataDir, port = NewPort());
        _url = $"http://127.0.0.1:{port}/webview/";
        Task.Run(async () =>
        {
            Stream? stream = null;
            // Retries every 200 ms; after 150 failures, about 30 s, the exception ends the task
            // and Next times out.
            for (var i = 0; stream == null; i++)
                try { stream = await Http.GetStreamAsync(_url + "events"); }
                catch when (i < 150) { await Task.Delay(200); }
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() is { } line)
                lock (_messages)
                {
                    // Only SSE "data: " lines (6 characters) hold messages; the blank separators
                    // are skipped.
                    if (line.StartsWith("data: ")) _messages.Add(JsonNode.Parse(line.Substring(6))!);
                    Monitor.PulseAll(_messages);
                }
        });
    }

    public static int NewPort() => Interlocked.Increment(ref _lastPort);

    public void Send(object message) => Http.PostAsync(_url + "message", new StringContent(JsonSerializer.Serialize(message))).Wait();

    public JsonNode Next(string type)
    {
        lock (_messages)
            for (var i = 0; i < 60; i++, Monitor.Wait(_messages, 500))
                if (_messages.FirstOrDefault(m => (string?)m["type"] == type) is { } message)
                {
                    // Only the first match is taken; later ones and other types stay queued.
                    _messages.Remove(message);
                    return message;
                }
        throw new TimeoutException(type);
    }

    public string Id() => Next("connected")["me"]!["id"]!.ToString();

    public string? Next(string type, string field) => Next(type)[field]?.ToString();

    public void Drain()
    {
        lock (_messages) _messages.Clear();
    }

    public void Dispose() => _program?.Kill();

    public static string DataDir(string serverUrl)
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "ScreenShare"));
        // On Mono, LocalApplicationData follows XDG_DATA_HOME, so the client reads this file as
        // its config.
        File.WriteAllText(Path.Combine(dir, "ScreenShare", "config.json"), JsonSerializer.Serialize(new { ServerUrl = serverUrl }));
        return dir;
    }

    public static Process Run(string file, string arguments, string dir, string dataDir, int port)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataDir;
        info.EnvironmentVariables["WEBVIEW2_PORT"] = port.ToString();
        return Process.Start(info)!;
    }
}

// Servern; delaren, ett MainForm i testprocessen; tittaren, ett program.
public sealed class Parties : IDisposable
{
    public readonly string ServerUrl = $"http://127.0.0.1:{Page.NewPort()}", DataDir, SharerId;
    public readonly StringWriter Output = new();
    public readonly Page Sharer, Viewer;
    public Process Server = null!;

    public Parties()
    {
        StartServer();
        var port = Page.NewPort();
        // Set before the form's thread starts so the in-process client uses this folder and port.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir = Page.DataDir(ServerUrl));
        Environment.SetEnvironmentVariable("WEBVIEW2_PORT", port.ToString());
        // Captures the stub SendInput lines; synchronized because the UI thread writes while tests
        // read.
        Console.SetOut(TextWriter.Synchronized(Output));
        var thread = new Thread(() => Application.Run(new MainForm())) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The sharer is this process's form, so its page is reached on the set port and nothing is
        // started.
        SharerId = (Sharer = new Page(DataDir, port)).Id();
        (Viewer = new Page(Page.DataDir(ServerUrl))).Next("connected");
    }

    public void StartServer()
    {
        Server = Page.Run("dotnet", $"Server.dll --urls {ServerUrl}", Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Server/bin/Debug/net10.0"), "", 0);
        using var http = new HttpClient();
        // Any response, even 404, means the server listens; connection errors retry every 200 ms
        // for about 20 s.
        for (var i = 0; ; i++, Thread.Sleep(200))
            try { http.GetAsync(ServerUrl).Wait(); return; }
            catch when (i < 100) { }
    }

    public void Click(Func<Form, bool> which, string text)
    {
        Form? form = null;
        Assert.True(SpinWait.SpinUntil(() => (form = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(which)) != null, 30000), text);
        // Clicks on the form's thread; "&" is stripped because it marks a mnemonic.
        form!.Invoke(new Action(() => Buttons(form).First(b => b.Text.Replace("&", "") == text).PerformClick()));
    }

    private static IEnumerable<Button> Buttons(Control control) =>
        control.Controls.Cast<Control>().SelectMany(c => c is Button b ? new[] { b } : Buttons(c));

    public void Dispose()
    {
        Viewer.Dispose();
        Server.Kill();
    }
}

public sealed class Jobs : IClassFixture<Parties>
{
    private readonly Parties _p;
    private readonly Page _sharer, _viewer;

    public Jobs(Parties parties)
    {
        (_p, _sharer, _viewer) = (parties, parties.Sharer, parties.Viewer);
        // Drops messages left by earlier tests so Next only sees this test's.
        _sharer.Drain();
        _viewer.Drain();
    }

    // När koden kommer har delaren hanterat allt som sidan skickade före.
    private string NewCode()
    {
        _sharer.Send(new { type = "newCode" });
        return _sharer.Next("codeChanged", "code")!;
    }

    private static void Send(Page page, string type, string sessionId, object? e = null) => page.Send(new { type, sessionId, e });

    private string Request(string answer)
    {
        var code = NewCode();
        _viewer.Send(new { type = "requestView", name = "Tittaren", targetId = _p.SharerId, code, targetName = "Delaren" });
        var id = _viewer.Next("requestSent", "sessionId")!;
        _p.Click(f => f.Text == "Begäran om skärmdelning", answer);
        if (answer == "Yes") Assert.NotEqual(code, _sharer.Next("codeChanged", "code"));
        return id;
    }

    private void Both(string type, string field, string? expected)
    {
        Assert.Equal(expected, _sharer.Next(type, field));
        Assert.Equal(expected, _viewer.Next(type, field));
    }

    private string Applied(string sessionId, params object[] events)
    {
        foreach (var e in events) Send(_sharer, "input", sessionId, e);
        // Waits for the new code so all inputs are applied before the output is read. Lines become
        // ";"-joined, for example "key 17 0x0;key 65 0x0".
        NewCode();
        var sent = _p.Output.ToString().Trim().Replace("\n", ";");
        _p.Output.GetStringBuilder().Clear();
        return sent;
    }

    // Efter omstarten registreras enheten igen.
    [Fact]
    public void Reconnect_AfterAnotherWindowWithTheSameId_AndAfterAServerRestart()
    {
        // A second client on the same data folder has the same ID and pushes the sharer off;
        // disposing kills it.
        using (new Page(_p.DataDir))
            Assert.Equal("EasyConnect öppnades i ett annat fönster med samma ID.", _sharer.Next("disconnected", "reason"));
        _p.Server.Kill();
        _p.Server.WaitForExit();
        _p.StartServer();
        _sharer.Send(new { type = "reconnect" });
        _viewer.Send(new { type = "reconnect" });
        Assert.Equal(_p.SharerId, _sharer.Id());
        _viewer.Next("connected");
    }

    // Mono öppnar en adress som en fil under arbetsmappen: där står webbläsaren.
    private string Opened(string type, string page)
    {
        var url = $"{_p.ServerUrl}/{page}?device={_p.SharerId}";
        var browser = url.Replace("://", ":/");
        Directory.CreateDirectory(Path.GetDirectoryName(browser)!);
        File.WriteAllText(browser, "#!/bin/sh\ntouch \"$0.opened\"\n");
        Process.Start("chmod", "+x " + browser)!.WaitForExit();
        _sharer.Send(new { type });
        Assert.True(SpinWait.SpinUntil(() => File.Exists(browser + ".opened"), 30000), url);
        return url;
    }

    [Fact]
    public void SignInAndOut_TheAccountReachesThePageAndTheAccountPage()
    {
        var http = new HttpClient();
        http.PostAsync(Opened("login", "login"), new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "a@b.se" })).Wait();
        Assert.Equal("a@b.se", _sharer.Next("account")["account"]!["email"]!.ToString());
        Assert.Equal("Konto: a@b.se", http.GetStringAsync(Opened("accountPage", "account")).Result);
        _sharer.Send(new { type = "logout" });
        Assert.Null(_sharer.Next("account", "account"));
    }

    [Fact]
    public void RequestAnsweredYes_StartsASessionThatRelaysSignalsAndLogsUntilEndedFromThePage()
    {
        var id = Request("Yes");
        var viewer = _viewer.Next("sessionStarted");
        Assert.Equal("Tittaren", _sharer.Next("sessionStarted", "peerName"));
        Assert.Equal($"viewer {_p.SharerId} []", $"{viewer["role"]} {viewer["peerName"]} {viewer["iceServers"]!.ToJsonString()}");
        // The default limit is 15 minutes; the lower bound allows for time spent since it was set.
        Assert.InRange(long.Parse(_viewer.Next("sessionLimit", "endsAt")!) - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 14 * 60000, 15 * 60000);
        _sharer.Send(new { type = "signal", sessionId = id, payload = new { sdp = "v=0" } });
        Assert.Equal("v=0", _viewer.Next("signal")["payload"]!["sdp"]!.ToString());
        _sharer.Send(new { type = "log", text = "ice: connected" });
        Send(_sharer, "endSession", id);
        Both("sessionEnded", "sessionId", id);
        Assert.Contains("ice: connected", File.ReadAllText(Path.Combine(_p.DataDir, "ScreenShare", "webrtc.log")));
    }

    [Fact]
    public void RequestAnsweredNo_EndsItForTheViewer() => Assert.Equal(Request("No"), _viewer.Next("sessionEnded", "sessionId"));

    [Fact]
    public void Control_Granted_AppliesInputOnlyForThatSession_UntilTakenBackFromThePageOrTheBar()
    {
        // Runs twice: control is taken back from the page, then from the bar.
        foreach (var bar in new[] { false, true })
        {
            var id = Request("Yes");
            var screen = Screen.PrimaryScreen.Bounds;
            Send(_viewer, "requestControl", id);
            Both("controlChanged", "reason", "Delningen har inte startat än");
            _sharer.Send(new { type = "shareInfo", sessionId = id, surface = "monitor", width = screen.Width, height = screen.Height });
            Send(_viewer, "requestControl", id);
            _p.Click(f => f.Text == "Begäran om fjärrstyrning", "Ja, tillåt styrning");
            Both("controlChanged", "granted", "true");
            var move = new { t = "move", x = 0.5, y = 0.5 };
            Send(_sharer, "input", "en annan session", move);
            // x 2 and y -1 are clamped to 1 and 0, giving 65535 and 0.
            Assert.Equal("mouse 32768 32768 0 0xc001;mouse 65535 0 0 0xc001", Applied(id, move, new { t = "move", x = 2, y = -1 }));
            Assert.Equal("key 17 0x0;key 65 0x0;key 65 0x2", Applied(id, new { t = "keydown", k = 17 }, new { t = "keydown", k = 65 }, new { t = "keyup", k = 65 }));
            if (bar) _p.Click(f => f is SharingIndicatorForm, "Ta tillbaka kontrollen");
            else Send(_sharer, "revokeControl", id);
            Both("controlChanged", "granted", "false");
            // Taking control back releases the still-held key 17, and the later move prints
            // nothing.
            Assert.Equal("key 17 0x2", Applied(id, move));
            if (bar) _p.Click(f => f is SharingIndicatorForm, "Avsluta delningen");
            else Send(_viewer, "endSession", id);
            Both("sessionEnded", "sessionId", id);
        }
    }

    [Fact]
    public void RequestViewWithAWrongCode_IsRefused_AndTheNameIsSaved()
    {
        _sharer.Send(new { type = "requestView", name = " Anna ", targetId = _p.SharerId, code = "x", targetName = "x" });
        Assert.Equal("Fel ID eller kod.", _sharer.Next("error", "message"));
        // The name is trimmed and saved even though the server refuses the code.
        Assert.Contains("\"DisplayName\":\"Anna\"", File.ReadAllText(Path.Combine(_p.DataDir, "ScreenShare", "config.json")));
    }
}
