// Stand-in for CryptoExchange.Net, which is not served here: the result, credential and
// socket-event types that src/ and the Binance.Net and HyperLiquid.Net stand-ins use, and the
// WebSocket subscriptions that both stand-ins' socket clients share.
using System.Net.WebSockets;
using System.Text;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using Newtonsoft.Json.Linq;
namespace CryptoExchange.Net.Authentication
{
    public class ApiCredentials
    {
        public ApiCredentials(string key, string secret)
        {
            Key = key;
            Secret = secret;
        }

        public string Key { get; }
        public string Secret { get; }

        /// <summary>Lower-case hex HMAC-SHA256 of the payload under the secret, as the exchange stand-in checks it.</summary>
        internal string Sign(string payload)
        {
            using var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(Secret));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }
    }

    /// <summary>The exchange stand-in's address from an environment variable, by default this machine's port 5080.</summary>
    internal static class StandInAddress
    {
        internal static string From(string variable)
        {
            var url = Environment.GetEnvironmentVariable(variable);
            return (string.IsNullOrEmpty(url) ? "http://localhost:5080" : url).TrimEnd('/');
        }

        /// <summary>The same address with ws:// for http://.</summary>
        internal static string Socket(string variable) => "ws" + From(variable).Substring(4);
    }
}

namespace CryptoExchange.Net.Objects
{
    public class Error
    {
        public Error(int? code, string message)
        {
            Code = code;
            Message = message;
        }

        public int? Code { get; }
        public string Message { get; }

        public override string ToString() => $"[{Code}] {Message}";
    }

    public class CallResult<T>
    {
        public CallResult(T data, Error error)
        {
            Data = data;
            Error = error;
        }

        public T Data { get; }
        public Error Error { get; }
        public bool Success => Error == null;
    }

    public class WebCallResult<T> : CallResult<T>
    {
        public WebCallResult(T data, Error error) : base(data, error) { }
    }
}

namespace CryptoExchange.Net.Objects.Sockets
{
    public class DataEvent<T>
    {
        /// <summary>
        /// DataEvent carries only the data here, while CryptoExchange.Net's DataEvent also gives
        /// the time the update was received.
        /// </summary>
        public DataEvent(T data) => Data = data;

        public T Data { get; }
    }

    public class UpdateSubscription
    {
        /// <summary>
        /// UpdateSubscription carries nothing in this stub, unlike CryptoExchange.Net, where it
        /// exposes the subscription's id, its connection events and a way to close that one
        /// subscription.
        /// </summary>
        internal UpdateSubscription() { }
    }
}

namespace CryptoExchange.Net.Sockets
{
    /// <summary>The subscriptions of one socket client: a WebSocket each, whose JSON messages go to the handler on a receive loop.</summary>
    internal sealed class SocketSubscriptions
    {
        private readonly List<(ClientWebSocket Socket, CancellationTokenSource Cancel)> _sockets = new();

        internal async Task<CallResult<UpdateSubscription>> Subscribe(string url, Action<JObject> onMessage)
        {
            var socket = new ClientWebSocket();
            var cancel = new CancellationTokenSource();
            try
            {
                await socket.ConnectAsync(new Uri(url), CancellationToken.None);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                return new CallResult<UpdateSubscription>(null, new Error(null, ex.Message));
            }
            lock (_sockets) _sockets.Add((socket, cancel));
            _ = Task.Run(() => Receive(socket, cancel.Token, onMessage));
            return new CallResult<UpdateSubscription>(new UpdateSubscription(), null);
        }

        private static async Task Receive(ClientWebSocket socket, CancellationToken cancel, Action<JObject> onMessage)
        {
            var buffer = new byte[8192];
            var text = new StringBuilder();
            try
            {
                // When the socket closes or fails, this loop just ends and the subscription stays
                // silent, unlike CryptoExchange.Net, which by default reconnects and subscribes
                // again.
                while (socket.State == WebSocketState.Open)
                {
                    var r = await socket.ReceiveAsync(buffer, cancel);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    if (!r.EndOfMessage) continue;
                    var json = text.ToString();
                    text.Clear();
                    try
                    {
                        onMessage(JObject.Parse(json));
                    }
                    catch (Exception ex)
                    {
                        // A failing handler does not end the subscription; its exception is shown.
                        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Exception from a socket handler: {ex.Message}");
                    }
                }
            }
            catch (Exception)
            {
                // Closed or cancelled.
            }
        }

        private async Task Close(ClientWebSocket socket, CancellationTokenSource cancel)
        {
            lock (_sockets) _sockets.RemoveAll(s => s.Socket == socket);
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception)
            {
            }
            cancel.Cancel();
            socket.Dispose();
        }

        internal async Task UnsubscribeAllAsync()
        {
            List<(ClientWebSocket Socket, CancellationTokenSource Cancel)> all;
            lock (_sockets) all = _sockets.ToList();
            foreach (var s in all)
                await Close(s.Socket, s.Cancel);
        }
    }
}
