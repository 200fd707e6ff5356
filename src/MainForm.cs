using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ScreenShare.Client;

// Programfönstret är ett WebView2 som visar webbgränssnittet i wwwroot.
// Anslutningen till servern, dialogerna och styrningen av datorn ligger i C#.
public sealed class MainForm : Form
{
    private const string AppHost = "app.screenshare";

    private HubConnection? _hub;
    private SharingIndicatorForm? _indicator;
    private DeviceIdentity? _identity;
    private ShareInfo? _shareInfo;
    // Godkänd styrning av den delade skärmen: sessionen och skärmens yta.
    private (string Session, Rectangle Bounds)? _acceptedControl;
    // Den styrsession vars indata tas emot.
    private string? _controlSessionId;
    private InputInjector? _injector;

    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(15, 61, 62),
    };

    private ClientConfig _config = ClientConfig.Load();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public MainForm()
    {
        Text = "EasyConnect";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.FromArgb(15, 61, 62);
        Width = 1100;
        Height = 760;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(_web);

        Load += async (_, _) => await InitWebViewAsync();
        FormClosing += async (_, _) =>
        {
            if (_hub != null) await _hub.DisposeAsync();
            _identity?.Dispose();
        };
    }

    private async Task InitWebViewAsync()
    {
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenShare", "WebView2");
        var env = await CoreWebView2Environment.CreateAsync(null, dataDir,
            new CoreWebView2EnvironmentOptions("--disable-features=WebRtcHideLocalIpsWithMdns"));
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;

        // Webbvyns egen host för filerna i wwwroot.
        core.SetVirtualHostNameToFolderMapping(AppHost, Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            CoreWebView2HostResourceAccessKind.Deny);

        // Webbvyn ska bete sig som ett program, inte som en webbläsare.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.AreDevToolsEnabled = false;

        core.NavigationStarting += (_, e) =>
        {
            // Endast filerna i programmet.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || u.Host != AppHost) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) => e.Handled = true;   // inga länkade fönster

        // Helskärm från webbsidan: fönstret utan ram och maximerat.
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            var full = core.ContainsFullScreenElement;
            FormBorderStyle = full ? FormBorderStyle.None : FormBorderStyle.Sizable;
            WindowState = full ? FormWindowState.Maximized : FormWindowState.Normal;
        };

        core.PermissionRequested += (_, e) =>
        {
            // Webbsidan får inte mikrofon, kamera, position, notiser eller urklipp.
            if (e.PermissionKind is CoreWebView2PermissionKind.Microphone
                or CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Geolocation
                or CoreWebView2PermissionKind.Notifications
                or CoreWebView2PermissionKind.ClipboardRead) e.State = CoreWebView2PermissionState.Deny;
        };

        core.WebMessageReceived += async (_, e) =>
        {
            // Any failure while handling a page message, including not being connected, is sent
            // back to the page as an error.
            try { await HandleWebMessageAsync(JsonNode.Parse(e.WebMessageAsJson)!); }
            catch (Exception ex) { Post(new { type = "error", message = Clean(ex) }); }
        };

        core.NavigationCompleted += async (_, _) =>
        {
            Post(new { type = "config", name = _config.DisplayName, os = "windows" });
            await ConnectAsync();
        };

        core.Navigate($"https://{AppHost}/index.html");
    }

    private static string Clean(Exception ex)
    {
        var msg = ex.Message;
        // Ta bort SignalR-prefixet och visa bara själva felmeddelandet.
        var idx = msg.IndexOf("HubException: ", StringComparison.Ordinal);
        // 14 is the length of "HubException: ", so only the text after it remains.
        return idx < 0 ? msg : msg[(idx + 14)..];
    }

    private void Post(object message)
    {
        var json = JsonSerializer.Serialize(message, Json);
        // Hub callbacks run off the UI thread, so the post is marshalled onto it.
        if (InvokeRequired)
            BeginInvoke(() => _web.CoreWebView2?.PostWebMessageAsJson(json));
        else
            _web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    private async Task HandleWebMessageAsync(JsonNode msg)
    {
        switch ((string?)msg["type"])
        {
            case "reconnect":
                await ConnectAsync();
                break;
            case "login":
                // The server returns a URL, which is opened in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(await RequireHub().InvokeAsync<string>("StartLogin")) { UseShellExecute = true });
                break;
            case "accountPage":
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(await RequireHub().InvokeAsync<string>("StartAccountPage")) { UseShellExecute = true });
                break;
            case "logout":
                await RequireHub().InvokeAsync("Logout");
                break;
            case "newCode":
            {
                var code = await RequireHub().InvokeAsync<string>("NewCode");
                Post(new { type = "codeChanged", code });
                break;
            }

            case "requestView":
            {
                var name = ((string?)msg["name"] ?? "").Trim();
                // The name is saved only when it differs from the stored one.
                if (name != _config.DisplayName)
                {
                    _config.DisplayName = name;
                    _config.Save();
                }

                var sessionId = await RequireHub().InvokeAsync<string>(
                    "RequestView", (string?)msg["targetId"] ?? "", (string?)msg["code"] ?? "", name);
                Post(new { type = "requestSent", sessionId, targetName = (string?)msg["targetName"] });
                break;
            }

            case "signal":
                // The payload is forwarded to the server as a JSON string and parsed back into
                // JSON when it arrives.
                await RequireHub().InvokeAsync("Signal", (string)msg["sessionId"]!, msg["payload"]!.ToJsonString());
                break;

            case "log":
                WriteDiagnosticLog((string?)msg["text"] ?? "");
                break;

            case "endSession":
                await RequireHub().InvokeAsync("EndSession", (string)msg["sessionId"]!);
                break;

            case "requestControl":
                await RequireHub().InvokeAsync("RequestControl", (string)msg["sessionId"]!);
                break;

            case "revokeControl":
                await RequireHub().InvokeAsync("RevokeControl", (string)msg["sessionId"]!);
                break;

            // Vilken skärm vi delar — så att en begäran om styrning kan kopplas till just den.
            case "shareInfo":
                // A missing width or height becomes 0, which matches no screen, so control would
                // be refused.
                _shareInfo = new ShareInfo((string)msg["sessionId"]!, (string?)msg["surface"] ?? "", (int?)msg["width"] ?? 0, (int?)msg["height"] ?? 0);
                WriteDiagnosticLog($"delar: {_shareInfo}");
                break;

            case "input":
                // Input is applied only for the session that control was granted in. Events for
                // any other session are dropped.
                if (_injector != null && (string?)msg["sessionId"] == _controlSessionId &&
                    msg["e"] is JsonNode ev)
                    _injector.Apply(ev);
                break;

        }
    }

    private static void WriteDiagnosticLog(string text)
    {
        try
        {
            var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenShare");
            Directory.CreateDirectory(appFolder);
            var path = Path.Combine(appFolder, "webrtc.log");
            // Once the log passes 2,000,000 bytes it is deleted and started over.
            if (File.Exists(path) && new FileInfo(path).Length > 2000000) File.Delete(path);
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch { }
    }

    private HubConnection RequireHub() =>
        _hub is { State: HubConnectionState.Connected }
            ? _hub
            : throw new InvalidOperationException("Inte ansluten till servern.");

    private async Task ConnectAsync()
    {
        // The field is cleared before the old connection is disposed. Its Closed handler then no
        // longer sees itself as current and does not report a disconnect.
        if (_hub != null)
        {
            var old = _hub;
            _hub = null;
            await old.DisposeAsync();
        }

        // Skapa och registrera enheten innan uppkopplingen.
        DeviceIdentity identity;
        try
        {
            // The identity is loaded once and then reused by every later reconnect.
            identity = _identity ?? (_identity = DeviceIdentity.LoadOrCreate());
            await identity.EnsureRegisteredAsync(_config.ServerUrl);
        }
        catch (Exception ex)
        {
            Post(new { type = "disconnected", reason = ConnectError(ex) });
            return;
        }

        var hub = new HubConnectionBuilder()
            .WithUrl($"{_config.ServerUrl}/hub", o =>
            {
                // The token is produced by the provider each time the client asks for one, rather
                // than fixed when the connection is built.
                o.AccessTokenProvider = () => Task.FromResult(identity.CreateToken());
                o.Headers["X-Client-Version"] = DeviceIdentity.ClientVersion;
            })
            .WithAutomaticReconnect()
            .Build();

        _hub = hub;
        hub.On<JsonElement>("Welcome", me => Post(new { type = "connected", me }));
        hub.On<string>("CodeChanged", code => Post(new { type = "codeChanged", code }));
        hub.On<JsonElement>("AccountChanged", account => Post(new { type = "account", account }));
        hub.On<string, long>("SessionLimit", (sessionId, endsAt) => Post(new { type = "sessionLimit", sessionId, endsAt }));
        hub.On("Replaced", async () =>
        {
            // The field is cleared only if it still holds this connection, so a newer connection
            // made meanwhile is kept.
            if (ReferenceEquals(_hub, hub)) _hub = null;
            await hub.DisposeAsync();
            Post(new { type = "disconnected", reason = "EasyConnect öppnades i ett annat fönster med samma ID." });
        });
        hub.On<string, string>("Signal", (sessionId, payload) =>
            Post(new { type = "signal", sessionId, payload = JsonNode.Parse(payload) }));
        hub.On<string, string, string>("SessionRequested", OnSessionRequested);
        hub.On<string, string, string>("SessionStarted", OnSessionStarted);
        hub.On<string, string>("SessionEnded", (sessionId, reason) =>
        {
            // Hub callbacks are not on the UI thread, while control state and the indicator belong
            // to it.
            BeginInvoke(() => { StopControl(); _shareInfo = null; CloseIndicator(); });

            Post(new { type = "sessionEnded", sessionId, reason });
        });
        hub.On<string, string>("ControlRequested", OnControlRequested);
        hub.On<string, bool, string>("ControlChanged", OnControlChanged);

        // Control ends on any connection loss. After reconnecting, the viewer has to ask again and
        // the user has to approve again.
        hub.Reconnecting += _ =>
        {
            BeginInvoke(StopControl);
            Post(new { type = "reconnecting" });
            return Task.CompletedTask;
        };
        hub.Closed += ex =>
        {
            BeginInvoke(() => { StopControl(); CloseIndicator(); });
            // Only the current connection reports a disconnect to the page. Closings of replaced
            // or disposed connections stay silent.
            if (ReferenceEquals(_hub, hub))
                Post(new { type = "disconnected", reason = ex == null ? null : ConnectError(ex) });
            return Task.CompletedTask;
        };

        try
        {
            await hub.StartAsync();
        }
        // Servern kände inte igen enheten: registrera den på nytt och försök igen.
        catch (Exception ex) when (ex.Message.Contains("401"))
        {
            try
            {
                await identity.EnsureRegisteredAsync(_config.ServerUrl, true);
                await hub.StartAsync();
            }
            catch (Exception inner)
            {
                Post(new { type = "disconnected", reason = ConnectError(inner) });
            }
        }
        catch (Exception ex)
        {
            Post(new { type = "disconnected", reason = ConnectError(ex) });
        }
    }

    private static string ConnectError(Exception ex) => ex switch
    {
        HttpRequestException or TaskCanceledException =>
            "Kunde inte nå EasyConnect-servern. Kontrollera internetanslutningen och försök igen.",
        _ when ex.Message.Contains("401") =>
            "Servern godkände inte den här datorn. Kontrollera att datorns klocka går rätt och försök igen.",
        _ => Clean(ex),
    };

    private void OnSessionRequested(string sessionId, string requesterName, string requesterId)
    {
        // Syns alltid och hamnar överst, oavsett vilket program som råkar ha fokus.
        BeginInvoke(async () =>
        {
            // A hidden topmost owner keeps the dialog above whatever program has focus.
            using var owner = new Form { TopMost = true, ShowInTaskbar = false };
            var answer = MessageBox.Show(owner,
                $"{requesterName} (ID {requesterId}) vill se din skärm.\n\nNamnet har personen angett själv. Säg bara ja om du har gett ditt ID och din kod till just den personen.\n\nDu väljer själv vilken skärm eller vilket fönster som visas, och du kan avsluta när som helst.\n\nVill du tillåta det?",
                "Begäran om skärmdelning", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);

            try
            {
                await RequireHub().InvokeAsync("RespondToRequest", sessionId, answer == DialogResult.Yes);
            }
            catch (Exception ex)
            {
                Post(new { type = "error", message = Clean(ex) });
            }
        });
    }

    private void OnSessionStarted(string sessionId, string role, string peerName)
    {
        // Hämta iceServers innan sessionStarted skickas till webbsidan.
        BeginInvoke(async () =>
        {
            // ICE servers must be in hand before the page starts the call. The indicator is shown
            // only on the sharing side.
            try
            {
                var ice = await RequireHub().InvokeAsync<JsonElement>("GetIceServers");
                if (role == "sharer") ShowIndicator(sessionId, peerName);
                Post(new { type = "sessionStarted", sessionId, role, peerName, iceServers = ice });
            }
            catch (Exception ex) { Post(new { type = "error", message = Clean(ex) }); }
        });
    }

    private void OnControlRequested(string sessionId, string viewerName)
    {
        BeginInvoke(async () =>
        {
            Rectangle? shared = null;
            string? reason = null;
            // Styra den skärm som delas — ett delat fönster räcker inte.
            var info = _shareInfo?.SessionId == sessionId ? _shareInfo : null;
            if (info == null)
                reason = "Delningen har inte startat än";
            else if (info.Surface is "window" or "browser")
                reason = "Kunden delar ett fönster. Be kunden dela en hel skärm för att kunna styra";
            else
            {
                // The shared surface is matched to a monitor by size, allowing 2 pixels either
                // way. For example, a 1918×1080 capture matches a 1920×1080 screen. The primary
                // screen is put first so that it becomes the default choice in the dialog.
                var candidates = Screen.AllScreens
                    .Where(s => Math.Abs(s.Bounds.Width - info.Width) <= 2 && Math.Abs(s.Bounds.Height - info.Height) <= 2)
                    .OrderByDescending(s => s.Primary).ToList();
                if (candidates.Count == 0) reason = "Kunde inte avgöra vilken skärm som delas";
                else shared = AskControlConsent(viewerName, candidates);
            }

            // The accepted screen is stored before the answer is sent, so a ControlChanged that
            // arrives quickly can find it. If sending fails, it is cleared again.
            if (shared is { } chosen) _acceptedControl = (sessionId, chosen);
            WriteDiagnosticLog($"kontroll begärd av {viewerName}: {(shared.HasValue ? $"ja {shared}" : $"nej {reason}")}");
            try
            {
                await RequireHub().InvokeAsync("RespondToControl", sessionId, shared.HasValue, reason);
            }
            catch (Exception ex)
            {
                _acceptedControl = null;
                Post(new { type = "error", message = Clean(ex) });
            }
        });
    }

    // Frågar om styrning; med flera möjliga skärmar väljer användaren vilken som delas.
    private Rectangle? AskControlConsent(string viewerName, List<Screen> candidates)
    {
        var yes = new TaskDialogButton("Ja, tillåt styrning");
        var no = new TaskDialogButton("Nej");
        var page = new TaskDialogPage
        {
            Caption = "Begäran om fjärrstyrning",
            Heading = $"{viewerName} vill styra din dator",
            Text = "Personen får använda din mus och ditt tangentbord på den skärm du delar.\n\nDu kan ta tillbaka kontrollen när som helst med knappen i den röda listen högst upp.",
            Icon = TaskDialogIcon.ShieldWarningYellowBar,
            Buttons = { yes, no },
            DefaultButton = no,
            AllowCancel = true,
        };

        // Radio buttons appear only when more than one screen fits. With a single candidate, index
        // 0 is used.
        if (candidates.Count > 1)
        {
            page.Text += "\n\nVilken skärm delar du?";
            for (var i = 0; i < candidates.Count; i++)
            {
                var screen = candidates[i];
                page.RadioButtons.Add(new TaskDialogRadioButton($"Skärm {i + 1}{(screen.Primary ? " (huvudskärm)" : "")} – {screen.Bounds.Width}×{screen.Bounds.Height}") { Checked = i == 0 });
            }
        }

        using var owner = new Form { TopMost = true, ShowInTaskbar = false };
        if (TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterScreen) != yes) return null;
        // The radio buttons were added in the same order as candidates, so the index of the
        // checked button is also the index of the screen.
        var index = candidates.Count > 1 ? page.RadioButtons.IndexOf(page.RadioButtons.First(r => r.Checked)) : 0;
        return candidates[index].Bounds;
    }

    private void OnControlChanged(string sessionId, bool granted, string? reason)
    {
        BeginInvoke(() =>
        {
            // Bara om användaren själv godkände styrning i just den sessionen.
            if (granted && _acceptedControl?.Session == sessionId)
            {
                _controlSessionId = sessionId;
                _injector = new InputInjector(_acceptedControl.Value.Bounds);
                _indicator?.SetControlActive(true);
            }
            else if (!granted)
            {
                StopControl();
            }

            Post(new { type = "controlChanged", sessionId, granted, reason });
        });
    }

    private void StopControl()
    {
        // The injector is released before the reference is dropped, because afterwards nothing can
        // reach it.
        _injector?.ReleaseAll();
        _injector = null;
        _controlSessionId = null;
        _acceptedControl = null;
        _indicator?.SetControlActive(false);
    }

    private void ShowIndicator(string sessionId, string viewerName)
    {
        // Any earlier indicator is closed so that only one exists at a time.
        CloseIndicator();
        _indicator = new SharingIndicatorForm(viewerName);
        _indicator.EndRequested += async () =>
        {
            // Control stops locally first, so input ends even if the server call fails. Errors are
            // ignored so the indicator still closes.
            StopControl();
            try { await RequireHub().InvokeAsync("EndSession", sessionId); } catch { }
            CloseIndicator();
        };
        _indicator.RevokeControlRequested += async () =>
        {
            // Input stops locally before the server is told, and a failed call does not bring it
            // back.
            StopControl();
            try { await RequireHub().InvokeAsync("RevokeControl", sessionId); } catch { }
        };
        _indicator.Show();
    }

    private void CloseIndicator()
    {
        _indicator?.Close();
        _indicator = null;
    }

    private sealed record ShareInfo(string SessionId, string Surface, int Width, int Height);
}
