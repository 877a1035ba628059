// Stand-in for the SuperSocket WebSocket server packages (SuperSocket.WebSocket.Server), which are not
// served. It holds only what WebSocketServer calls, and serves WebSockets with System.Net.HttpListener.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SuperSocket.Channel;
using SuperSocket.Server;
using SuperSocket.WebSocket;

namespace SuperSocket
{
    /// <summary>
    /// One client connection; DataContext keeps the caller's state between messages.
    /// </summary>
    public interface IAppSession
    {
        object? DataContext { get; set; }
    }
}

namespace SuperSocket.Channel
{
    public class CloseEventArgs : EventArgs
    {
        public string Reason { get; }

        public CloseEventArgs(string reason)
        {
            Reason = reason;
        }
    }
}

namespace SuperSocket.Server
{
    public class AppSession : IAppSession
    {
        public object? DataContext { get; set; }
    }
}

namespace SuperSocket.WebSocket
{
    /// <summary>
    /// One text message received from a client.
    /// </summary>
    public class WebSocketPackage
    {
        public string Message { get; set; } = "";
    }
}

namespace SuperSocket.WebSocket.Server
{
    public class WebSocketSession : AppSession
    {
        private readonly System.Net.WebSockets.WebSocket _socket;

        public WebSocketSession(System.Net.WebSockets.WebSocket socket)
        {
            _socket = socket;
        }

        public async ValueTask SendAsync(string message)
        {
            await _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }

    /// <summary>
    /// Builds a host whose hosted service accepts WebSocket connections on
    /// serverOptions:listeners:0:ip ("Any" for every interface) and serverOptions:listeners:0:port.
    /// </summary>
    public class WebSocketHostBuilder : IHostBuilder
    {
        private readonly IHostBuilder _hostBuilder = new HostBuilder();
        private Func<IAppSession, ValueTask>? _onConnected;
        private Func<IAppSession, CloseEventArgs, ValueTask>? _onClosed;
        private Func<WebSocketSession, WebSocketPackage, ValueTask>? _messageHandler;

        public static WebSocketHostBuilder Create()
        {
            var builder = new WebSocketHostBuilder();
            builder._hostBuilder.ConfigureServices((context, services) =>
                services.AddHostedService(_ => new WebSocketListenerService(context.Configuration, builder)));
            return builder;
        }

        public WebSocketHostBuilder UseSessionHandler<TPackage>(
            Func<IAppSession, ValueTask>? onConnected = null,
            Func<IAppSession, CloseEventArgs, ValueTask>? onClosed = null)
        {
            _onConnected = onConnected;
            _onClosed = onClosed;
            return this;
        }

        public WebSocketHostBuilder UseWebSocketMessageHandler(Func<WebSocketSession, WebSocketPackage, ValueTask> handler)
        {
            _messageHandler = handler;
            return this;
        }

        public IDictionary<object, object> Properties => _hostBuilder.Properties;

        public IHost Build() => _hostBuilder.Build();

        public IHostBuilder ConfigureAppConfiguration(Action<HostBuilderContext, IConfigurationBuilder> configureDelegate) =>
            _hostBuilder.ConfigureAppConfiguration(configureDelegate);

        public IHostBuilder ConfigureContainer<TContainerBuilder>(Action<HostBuilderContext, TContainerBuilder> configureDelegate) =>
            _hostBuilder.ConfigureContainer(configureDelegate);

        public IHostBuilder ConfigureHostConfiguration(Action<IConfigurationBuilder> configureDelegate) =>
            _hostBuilder.ConfigureHostConfiguration(configureDelegate);

        public IHostBuilder ConfigureServices(Action<HostBuilderContext, IServiceCollection> configureDelegate) =>
            _hostBuilder.ConfigureServices(configureDelegate);

        public IHostBuilder UseServiceProviderFactory<TContainerBuilder>(IServiceProviderFactory<TContainerBuilder> factory) where TContainerBuilder : notnull =>
            _hostBuilder.UseServiceProviderFactory(factory);

        public IHostBuilder UseServiceProviderFactory<TContainerBuilder>(Func<HostBuilderContext, IServiceProviderFactory<TContainerBuilder>> factory) where TContainerBuilder : notnull =>
            _hostBuilder.UseServiceProviderFactory(factory);

        private class WebSocketListenerService(IConfiguration configuration, WebSocketHostBuilder builder) : IHostedService
        {
            private readonly HttpListener _listener = new();

            public Task StartAsync(CancellationToken cancellationToken)
            {
                var ip = configuration["serverOptions:listeners:0:ip"];
                var host = string.IsNullOrEmpty(ip) || ip == "Any" ? "+" : ip;
                _listener.Prefixes.Add($"http://{host}:{configuration["serverOptions:listeners:0:port"]}/");
                _listener.Start();
                Console.WriteLine("[WS] Server started on " + string.Join(", ", _listener.Prefixes));
                _ = AcceptAsync();
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                _listener.Stop();
                return Task.CompletedTask;
            }

            private async Task AcceptAsync()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }

                    if (!context.Request.IsWebSocketRequest)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        continue;
                    }
                    _ = ServeAsync(context);
                }
            }

            /// <summary>
            /// Messages of one connection are handled one after the other, in the order they came.
            /// </summary>
            private async Task ServeAsync(HttpListenerContext context)
            {
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var session = new WebSocketSession(socket);
                if (builder._onConnected != null)
                    await builder._onConnected(session);

                var buffer = new byte[8192];
                var message = new MemoryStream();
                try
                {
                    while (socket.State == WebSocketState.Open)
                    {
                        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                            break;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage)
                            continue;

                        var text = Encoding.UTF8.GetString(message.ToArray());
                        message.SetLength(0);
                        // This stub drops binary messages; SuperSocket hands them to the message
                        // handler as packages too.
                        if (result.MessageType != WebSocketMessageType.Text || builder._messageHandler == null)
                            continue;
                        try
                        {
                            await builder._messageHandler(session, new WebSocketPackage { Message = text });
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine("[WS] Message handler failed: " + exception);
                        }
                    }
                }
                catch (WebSocketException)
                {
                    // The client went away without a close handshake.
                }
                // Ends the connection itself, so the client sees it closed.
                socket.Dispose();
                context.Response.Close();
                // This stub reports the reason "Closed" however the connection ended, where
                // SuperSocket's CloseEventArgs gives a CloseReason value that tells the cases
                // apart.
                if (builder._onClosed != null)
                    await builder._onClosed(session, new CloseEventArgs("Closed"));
            }
        }
    }
}
