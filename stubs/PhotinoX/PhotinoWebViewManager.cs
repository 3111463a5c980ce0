// Stand-in for the native web view behind PhotinoX's Blazor host: a small HTTP server on a loopback
// address answers the page and asset requests through the WebViewManager, and a WebSocket carries
// the messages that a native web view passes through window.external.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.FileProviders;
using Photino.NET;

namespace Photino.Blazor;

internal sealed class PhotinoWebViewManager : WebViewManager
{
    private const string HostPage = "index.html";
    private const string BridgePath = "/_photino/messages";
    private const string IconPath = "/favicon.ico";
    private const string BlazorScript = "<script src=\"_framework/blazor.webview.js\"";

    /// <summary>What a native web view injects into the page: window.external over the socket.</summary>
    private const string BridgeScript = $$"""
        <script>
        (() => {
            const socket = new WebSocket(location.origin.replace(/^http/, "ws") + "{{BridgePath}}");
            const waiting = [], receivers = [];
            socket.onopen = () => waiting.splice(0).forEach(message => socket.send(message));
            socket.onmessage = event => receivers.forEach(receive => receive(event.data));
            window.external = {
                sendMessage: message => socket.readyState === WebSocket.OPEN ? socket.send(message) : waiting.push(message),
                receiveMessage: receive => receivers.push(receive),
            };
        })();
        </script>
        """;

    private readonly PhotinoWindow _window;
    private readonly Uri _baseUri;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private WebSocket? _socket;

    public PhotinoWebViewManager(PhotinoWindow window, IServiceProvider services, Uri baseUri, IFileProvider fileProvider)
        : base(services, Dispatcher.CreateDefault(), baseUri, fileProvider, new JSComponentConfigurationStore(), HostPage)
    {
        _window = window;
        _baseUri = baseUri;
    }

    /// <summary>The browser is the stand-in's web view, so navigating means asking the user to open the address.</summary>
    protected override void NavigateCore(Uri absoluteUri) =>
        Console.WriteLine($"{_window.Title} ({_window.Width}x{_window.Height}) is at {absoluteUri} - open it in a browser. Press Ctrl+C to stop.");

    protected override void SendMessage(string message) => _ = SendAsync(message);

    private async Task SendAsync(string message)
    {
        await _sending.WaitAsync();
        try
        {
            if (_socket is { State: WebSocketState.Open } socket)
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The page went away; it sends AttachPage again when it comes back.
        }
        finally
        {
            _sending.Release();
        }
    }

    public async Task RunAsync(CancellationToken stop)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(_baseUri.GetLeftPart(UriPartial.Authority) + "/");
        listener.Start();
        using var stopping = stop.Register(listener.Stop);
        Navigate("/");
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                break;
            }

            _ = context.Request.IsWebSocketRequest && context.Request.Url?.AbsolutePath == BridgePath
                ? RelayAsync(context, stop)
                : Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        var url = context.Request.Url!;
        if (url.AbsolutePath == IconPath && File.Exists(_window.IconFile))
        {
            response.ContentType = "image/x-icon";
            response.OutputStream.Write(File.ReadAllBytes(_window.IconFile));
            return;
        }

        // Addresses without a file extension are the app's own routes and get the host page.
        var allowFallback = !Path.HasExtension(url.AbsolutePath);
        if (!TryGetResponseContent(url.AbsoluteUri, allowFallback, out var status, out var statusMessage, out var content, out var headers))
        {
            response.StatusCode = 404;
            return;
        }

        using (content)
        {
            response.StatusCode = status;
            response.StatusDescription = statusMessage;
            foreach (var (name, value) in headers)
            {
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = value;
                else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) response.Headers[name] = value;
            }

            if (response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true)
            {
                using var reader = new StreamReader(content);
                var page = reader.ReadToEnd().Replace(BlazorScript, Injected() + BlazorScript);
                response.OutputStream.Write(Encoding.UTF8.GetBytes(page));
            }
            else
            {
                content.CopyTo(response.OutputStream);
            }
        }
    }

    /// <summary>The bridge, with the window's title and icon as the page's.</summary>
    private string Injected() =>
        $"<link rel=\"icon\" href=\"{IconPath}\">\n<script>document.title = {JsonSerializer.Serialize(_window.Title)};</script>\n{BridgeScript}\n";

    private async Task RelayAsync(HttpListenerContext context, CancellationToken stop)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // Like a window's web view, the stand-in shows one page: a page opened later takes over.
        _socket?.Abort();
        _socket = socket;
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
            {
                var received = await socket.ReceiveAsync(buffer, stop);
                if (received.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                MessageReceived(_baseUri, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception) when (stop.IsCancellationRequested || socket.State != WebSocketState.Open)
        {
            // Stopped, or the page closed.
        }
        finally
        {
            socket.Dispose();
        }
    }
}
