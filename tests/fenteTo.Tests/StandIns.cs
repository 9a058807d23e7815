/*
 * Hosts StandIn's PubSub broker, exchange and Coinbase relay in-process for one test, fed from
 * temporary trades and history CSV files. Every message published to the serverQ topic is
 * collected. The static constructor points the PubSub client and the exchange URLs at the test
 * ports before any instance exists. Start builds and starts the app, ServerQ and Subscribers let a
 * test observe it, and DisposeAsync logs the agent out before stopping.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using Google.Cloud.PubSub.V1;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;

namespace fenteTo.Tests
{
    /// <summary>
    /// The stand-in servers of stubs/server, started inside the test run on test ports, with the
    /// trades and hourly history that a test gives. Messages published to serverQ are collected.
    /// </summary>
    public sealed class StandIns : IAsyncDisposable
    {
        public const int PubSubPort = 18085, ExchangePort = 15080;
        public const string ApiKey = "standinApiKey0001abcdef", Secret = "standinSecret0001abcdef";
        private readonly WebApplication _app;
        private readonly List<string> _serverQ = new List<string>();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fenteTo-replay-" + Guid.NewGuid().ToString("N"));

        static StandIns()
        {
            // PUBSUB_EMULATOR_HOST routes Google Cloud PubSub clients to the local broker on
            // PubSubPort.
            Environment.SetEnvironmentVariable("PUBSUB_EMULATOR_HOST", $"localhost:{PubSubPort}");
            Environment.SetEnvironmentVariable("BINANCE_STANDIN_URL", $"http://localhost:{ExchangePort}");
            Environment.SetEnvironmentVariable("HYPERLIQUID_STANDIN_URL", $"http://localhost:{ExchangePort}");
        }

        private StandIns(string trades, string history, int pace, int coinbasePort)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "trades.csv"), trades);
            File.WriteAllText(Path.Combine(_dir, "history.csv"), history);
            // The arguments set up one exchange account and one HyperLiquid account, each keyed by
            // ApiKey and Secret with a balance of 10000, and replay trades with no start delay.
            _app = StandIn.Build(new[]
            {
                $"--PubSub:Port={PubSubPort}", $"--PubSub:Project={Global.projectId}", $"--Exchange:Port={ExchangePort}", $"--Coinbase:Port={coinbasePort}",
                "--Exchange:TradesFile=" + Path.Combine(_dir, "trades.csv"), "--Exchange:HistoryFile=" + Path.Combine(_dir, "history.csv"),
                "--Exchange:StartDelay=0", $"--Exchange:Pace={pace}",
                $"--Exchange:Accounts:0:ApiKey={ApiKey}", $"--Exchange:Accounts:0:Secret={Secret}", "--Exchange:Accounts:0:Balance=10000",
                $"--Exchange:HyperLiquidAccounts:0:Address={ApiKey}", $"--Exchange:HyperLiquidAccounts:0:PrivateKey={Secret}", "--Exchange:HyperLiquidAccounts:0:Balance=10000",
            });
            var broker = _app.Services.GetRequiredService<PubSubBroker>();
            // Each message is stored as UTF-8 text under the same lock that ServerQ takes when it
            // copies the list.
            broker.Listen(TopicName.FromProjectTopic(broker.Project, "serverQ").ToString(), m => { lock (_serverQ) _serverQ.Add(m.Data.ToStringUtf8()); });
        }

        /// <summary>
        /// Trades are "time,symbol,price" lines, replayed from the first subscription on, one every pace ms.
        /// The Coinbase relay listens on a test port unless a test needs the program's own 6789.
        /// </summary>
        public static async Task<StandIns> Start(string trades = "2026-12-14 00:00:00,BTCUSDT,100000", string history = "", int pace = 50, int coinbasePort = 16789)
        {
            var s = new StandIns(trades, history, pace, coinbasePort);
            // The constructor only builds the app and listening starts here, so callers go through
            // Start.
            await s._app.StartAsync();
            return s;
        }

        public List<string> ServerQ
        {
            get { lock (_serverQ) return _serverQ.ToList(); }
        }

        /// <summary>The exchange's open streams of a topic, such as btcusdt@aggTrade.</summary>
        public int Subscribers(string topic) =>
            ((ConcurrentDictionary<WebSocket, (string Topic, SemaphoreSlim Gate)>) typeof(Exchange).GetField("_subscribers", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(_app.Services.GetRequiredService<Exchange>())).Count(kv => kv.Value.Topic == topic);

        public static async Task<bool> WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Polls every 50 ms until the condition holds or the time runs out, then checks once
            // more, so a condition met during the last delay still returns true.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(50))
                if (condition()) return true;
            return condition();
        }

        public async ValueTask DisposeAsync()
        {
            // The agent logs out while the servers are still running, and the app is then stopped
            // before it is disposed.
            await Global.agent.DoLogout();
            await _app.StopAsync();
            await _app.DisposeAsync();
            // An IOException while deleting the temporary folder is ignored, which leaves the
            // folder behind.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
