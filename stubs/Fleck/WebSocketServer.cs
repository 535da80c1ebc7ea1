// Stand-in for the Fleck WebSocket package, which is not available here.
// Only the members that 001_COM/src/WEBSocket.cs calls; the work is handed on to System.Net.HttpListener.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public class WebSocketServer
    {
        private readonly Uri location;

        public bool RestartAfterListenError { get; set; }
        public string[] SupportedSubProtocols { get; set; }

        /// <param name="location"> for example ws://127.0.0.1:8081</param>
        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
            SupportedSubProtocols = new string[0];
        }

        /// <summary>
        /// Listens in the background; config gets each new connection to set its handlers.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + location.Host + ":" + location.Port + "/");
            listener.Start();
            Task.Run(() => listen(listener, config));
        }

        private async Task listen(HttpListener listener, Action<IWebSocketConnection> config)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (HttpListenerException) when (RestartAfterListenError)
                {
                    listener.Stop();
                    listener.Start();
                    continue;
                }
                _ = serve(context, config);
            }
        }

        private async Task serve(HttpListenerContext context, Action<IWebSocketConnection> config)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }
            string requested = context.Request.Headers["Sec-WebSocket-Protocol"] ?? "";
            string subProtocol = requested.Split(',').Select(p => p.Trim()).FirstOrDefault(p => SupportedSubProtocols.Contains(p));

            WebSocket socket = (await context.AcceptWebSocketAsync(subProtocol)).WebSocket;
            var connection = new WebSocketConnection(socket, context.Request.Headers["Origin"]);
            config(connection);
            connection.OnOpen();
            try
            {
                var buffer = new byte[4096];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == WebSocketState.CloseReceived)//not yet closed by Close()
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // A binary message is read and then dropped here, while Fleck passes it to
                        // the connection's OnBinary handler.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            try
                            {
                                connection.OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine("Message handler failed: " + ex.Message);
                            }
                        }
                        message.SetLength(0);
                    }
                }
            }
            catch (WebSocketException)
            {
                //connection dropped
            }
            finally
            {
                socket.Dispose();
                connection.OnClose();
            }
        }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        /// <summary>The Origin header of the handshake: the site of the page, "null" for a file:// page</summary>
        string Origin { get; }
    }

    internal class WebSocketConnectionInfo : IWebSocketConnectionInfo
    {
        public string Origin { get; set; }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly WebSocket socket;

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public IWebSocketConnectionInfo ConnectionInfo { get; }

        public WebSocketConnection(WebSocket socket, string origin)
        {
            this.socket = socket;
            ConnectionInfo = new WebSocketConnectionInfo { Origin = origin };
        }

        public Task Send(string message)
        {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>Sends the close frame; OnClose follows when the page answers or drops</summary>
        public void Close()
        {
            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
    }
}
