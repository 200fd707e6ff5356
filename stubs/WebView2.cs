// Stand-in for Microsoft.Web.WebView2 in the net48 build: it serves the page to a browser on 127.0.0.1:$WEBVIEW2_PORT
// (5080 when unset), with a window.chrome.webview that carries the messages both ways.
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2PermissionKind { Microphone, Camera, Geolocation, Notifications, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2EnvironmentOptions(string additionalBrowserArguments);
    public sealed class CoreWebView2Settings { public bool AreDefaultContextMenusEnabled, IsStatusBarEnabled, AreBrowserAcceleratorKeysEnabled, AreDevToolsEnabled; }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri = ""; public bool Cancel; }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled; }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionKind PermissionKind; public CoreWebView2PermissionState State; }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string WebMessageAsJson = ""; }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Options and both folders are ignored; WebView2 uses them to start its browser process.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options) => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2(Control owner)
    {
        private const string Bridge = @"<script>(() => {
  let queue = Promise.resolve(), events = new EventSource('/webview/events');
  window.chrome = { webview: { postMessage: o => queue = queue.then(() => fetch('/webview/message', { method: 'POST', body: JSON.stringify(o) })),
    addEventListener: (t, f) => events.addEventListener(t, m => f({ data: JSON.parse(m.data) })) } };
  document.onfullscreenchange = () => fetch('/webview/fullscreen', { method: 'POST', body: !!document.fullscreenElement });
})();</script>";

        private readonly List<Stream> _pages = new();
        private string _folder = "";

        public CoreWebView2Settings Settings { get; } = new();
        public bool ContainsFullScreenElement { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        /// <summary>
        /// NewWindowRequested and PermissionRequested are never raised here, and Settings change
        /// nothing.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler? ContainsFullScreenElementChanged, NavigationCompleted;

        /// <summary>
        /// Only the folder is kept; hostName and accessKind are ignored and files are served from
        /// the listener's root.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => _folder = folderPath;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Environment.GetEnvironmentVariable("WEBVIEW2_PORT") ?? "5080"}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true) Handle(await listener.GetContextAsync());
            });
            Console.Error.WriteLine("Sidan: " + listener.Prefixes.First() + new Uri(uri).AbsolutePath.TrimStart('/'));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            var data = Encoding.UTF8.GetBytes($"data: {webMessageAsJson}\n\n");
            lock (_pages)
                foreach (var page in _pages.ToList())
                    try { page.Write(data, 0, data.Length); page.Flush(); }
                    catch { _pages.Remove(page); }
        }

        // På fönstrets tråd; en sida som ansluter till strömmen har laddats.
        private void Handle(HttpListenerContext context)
        {
            var (path, response) = (context.Request.Url!.AbsolutePath, context.Response);
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            if (path == "/webview/events")
            {
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                lock (_pages) _pages.Add(response.OutputStream);
                owner.BeginInvoke(() => NavigationCompleted?.Invoke(this, EventArgs.Empty));
                return;
            }
            if (path == "/webview/message")
                owner.BeginInvoke(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = body }));
            else if (path == "/webview/fullscreen")
                owner.BeginInvoke(() =>
                {
                    ContainsFullScreenElement = body == "true";
                    ContainsFullScreenElementChanged?.Invoke(this, EventArgs.Empty);
                });
            else if (File.Exists(_folder + path))
            {
                response.ContentType = "text/html; charset=utf-8";
                var bytes = Encoding.UTF8.GetBytes(File.ReadAllText(_folder + path).Replace("<head>", "<head>" + Bridge));
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else response.StatusCode = 404;
            response.Close();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
