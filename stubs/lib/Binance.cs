// Stand-in for Binance.Net, which is not served here: the clients, models and enums that src/
// calls, doing real REST and WebSocket calls against the exchange stand-in (stubs/server). Its
// address comes from the environment variable BINANCE_STANDIN_URL for BinanceEnvironment.Live and
// BINANCE_TESTNET_STANDIN_URL for .Testnet (each by default http://localhost:5080).
using Binance.Net.Enums;
using Binance.Net.Objects.Models;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Spot;
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using CryptoExchange.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Binance.Net
{
    public class BinanceEnvironment
    {
        private readonly string _variable;
        private BinanceEnvironment(string variable) => _variable = variable;

        public string UsdFuturesRestAddress => StandInAddress.From(_variable);
        internal string SocketAddress => StandInAddress.Socket(_variable);

        public static BinanceEnvironment Live { get; } = new BinanceEnvironment("BINANCE_STANDIN_URL");
        public static BinanceEnvironment Testnet { get; } = new BinanceEnvironment("BINANCE_TESTNET_STANDIN_URL");
    }
}

namespace Binance.Net.Enums
{
    public enum OrderSide { Buy, Sell }
    public enum FuturesOrderType { Limit, Market }
    public enum TimeInForce { GoodTillCanceled }
    public enum PositionSide { }
    public enum OrderStatus { New, Filled, Canceled }
    public enum KlineInterval { OneMinute = 60 }
}

namespace Binance.Net.Objects.Models
{
    public class BinanceStreamEvent
    {
    }

    public class BinanceOrderBookEntry
    {
        public decimal Price { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Spot
{
    public class BinanceSpotKline
    {
        public DateTime OpenTime { get; set; }
        public decimal OpenPrice { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Spot.Socket
{
    public class BinanceStreamAggregatedTrade
    {
        public string Symbol { get; set; }
        public decimal Price { get; set; }
        public DateTime TradeTime { get; set; }
    }
}

namespace Binance.Net.Objects.Models.Futures
{
    public class BinanceFuturesOrderBook
    {
        public List<BinanceOrderBookEntry> Bids { get; set; }
        public List<BinanceOrderBookEntry> Asks { get; set; }
    }

    public class BinanceFuturesAccountAsset
    {
        public string Asset { get; set; }
        public decimal WalletBalance { get; set; }
        public decimal AvailableBalance { get; set; }
        public decimal UnrealizedPnl { get; set; }
    }

    public class BinancePositionInfo
    {
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }
    }

    public class BinanceFuturesAccountInfo
    {
        public decimal TotalWalletBalance { get; set; }
        public decimal AvailableBalance { get; set; }
        public decimal TotalUnrealizedProfit { get; set; }
        public List<BinanceFuturesAccountAsset> Assets { get; set; }
        public List<BinancePositionInfo> Positions { get; set; }
    }

    public class BinanceUsdFuturesOrder
    {
        public long Id { get; set; }
        public string ClientOrderId { get; set; }
        public OrderStatus Status { get; set; }
    }
}

namespace Binance.Net.Clients
{
    public class BinanceRestOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
        public BinanceEnvironment Environment { get; set; } = BinanceEnvironment.Live;
    }

    public class BinanceSocketOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
        public BinanceEnvironment Environment { get; set; } = BinanceEnvironment.Live;
    }

    public class BinanceRestClient
    {
        private static BinanceRestOptions _defaults = new BinanceRestOptions();

        public static void SetDefaultOptions(Action<BinanceRestOptions> configure)
        {
            var options = new BinanceRestOptions();
            configure(options);
            _defaults = options;
        }

        public BinanceRestClient()
        {
            var http = new BinanceHttp(_defaults.ApiCredentials, _defaults.Environment);
            UsdFuturesApi = new BinanceRestClientUsdFuturesApi(http);
            SpotApi = new BinanceRestClientSpotApi(http);
        }

        public BinanceRestClientUsdFuturesApi UsdFuturesApi { get; }
        public BinanceRestClientSpotApi SpotApi { get; }
    }

    /// <summary>Sends one REST call; what the exchange refuses comes back as an Error, never thrown.</summary>
    internal sealed class BinanceHttp
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly ApiCredentials _credentials;
        private readonly BinanceEnvironment _environment;

        internal BinanceHttp(ApiCredentials credentials, BinanceEnvironment environment)
        {
            _credentials = credentials;
            _environment = environment ?? BinanceEnvironment.Live;
        }

        internal async Task<WebCallResult<T>> Send<T>(HttpMethod method, string path, Dictionary<string, object> query, bool signed, Func<JToken, T> parse)
        {
            try
            {
                var parts = (query ?? new Dictionary<string, object>()).Where(kv => kv.Value != null)
                    .Select(kv => kv.Key + "=" + Uri.EscapeDataString(Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture)))
                    .ToList();
                var request = new HttpRequestMessage(method, _environment.UsdFuturesRestAddress + path);
                if (signed)
                {
                    if (_credentials == null)
                        return new WebCallResult<T>(default, new Error(-2014, "No credentials provided for private call."));
                    parts.Add("timestamp=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    parts.Add("signature=" + _credentials.Sign(string.Join("&", parts)));
                    request.Headers.Add("X-MBX-APIKEY", _credentials.Key);
                }
                if (parts.Count > 0)
                    request.RequestUri = new Uri(request.RequestUri + "?" + string.Join("&", parts));
                using var response = await Client.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                var token = string.IsNullOrEmpty(body) ? JValue.CreateNull() : JToken.Parse(body);
                if (!response.IsSuccessStatusCode)
                    return new WebCallResult<T>(default, new Error((int?) token["code"], (string) token["msg"] ?? response.ReasonPhrase));
                return new WebCallResult<T>(parse(token), null);
            }
            catch (Exception ex)
            {
                return new WebCallResult<T>(default, new Error(null, ex.Message));
            }
        }

        internal static DateTime Time(JToken ms) => DateTimeOffset.FromUnixTimeMilliseconds((long) ms).UtcDateTime;

        /// <summary>
        /// Only the order id, client order id and status are read from the reply. Binance.Net's
        /// order model also carries price, quantities, side, type and times, which this stub
        /// neither has nor reads.
        /// </summary>
        internal static BinanceUsdFuturesOrder ParseOrder(JToken t) => new BinanceUsdFuturesOrder
        {
            Id = (long) t["orderId"],
            ClientOrderId = (string) t["clientOrderId"],
            Status = ParseStatus((string) t["status"]),
        };

        /// <summary>
        /// Only FILLED and CANCELED are told apart here. Every other status, such as
        /// PARTIALLY_FILLED, EXPIRED or REJECTED, comes back as New. Binance.Net maps each of these
        /// to its own OrderStatus value.
        /// </summary>
        private static OrderStatus ParseStatus(string s) => s switch
        {
            "FILLED" => OrderStatus.Filled,
            "CANCELED" => OrderStatus.Canceled,
            _ => OrderStatus.New,
        };

        internal static string Side(OrderSide side) => side == OrderSide.Buy ? "BUY" : "SELL";
    }

    public class BinanceRestClientUsdFuturesApi
    {
        internal BinanceRestClientUsdFuturesApi(BinanceHttp http)
        {
            ExchangeData = new BinanceRestClientUsdFuturesApiExchangeData(http);
            Account = new BinanceRestClientUsdFuturesApiAccount(http);
            Trading = new BinanceRestClientUsdFuturesApiTrading(http);
        }

        public BinanceRestClientUsdFuturesApiExchangeData ExchangeData { get; }
        public BinanceRestClientUsdFuturesApiAccount Account { get; }
        public BinanceRestClientUsdFuturesApiTrading Trading { get; }
    }

    public class BinanceRestClientUsdFuturesApiExchangeData
    {
        private readonly BinanceHttp _http;
        internal BinanceRestClientUsdFuturesApiExchangeData(BinanceHttp http) => _http = http;

        public Task<WebCallResult<DateTime>> GetServerTimeAsync(CancellationToken ct = default) =>
            _http.Send(HttpMethod.Get, "/fapi/v1/time", null, false, t => BinanceHttp.Time(t["serverTime"]));

        public Task<WebCallResult<BinanceFuturesOrderBook>> GetOrderBookAsync(string symbol, int? limit = null, CancellationToken ct = default) =>
            _http.Send(HttpMethod.Get, "/fapi/v1/depth", new Dictionary<string, object> { ["symbol"] = symbol, ["limit"] = limit }, false, t => new BinanceFuturesOrderBook
            {
                Bids = t["bids"].Select(Entry).ToList(),
                Asks = t["asks"].Select(Entry).ToList(),
            });

        /// <summary>
        /// Each book level keeps only its price, element 0 of the pair. The quantity at element 1
        /// is dropped, whereas Binance.Net returns it as the entry's Quantity.
        /// </summary>
        private static BinanceOrderBookEntry Entry(JToken e) => new BinanceOrderBookEntry { Price = (decimal) e[0] };
    }

    public class BinanceRestClientUsdFuturesApiAccount
    {
        private readonly BinanceHttp _http;
        internal BinanceRestClientUsdFuturesApiAccount(BinanceHttp http) => _http = http;

        /// <summary>
        /// Only the totals, the per-asset balances and the per-symbol position amounts are read.
        /// The other account and position fields that Binance.Net fills have no place here.
        /// </summary>
        public Task<WebCallResult<BinanceFuturesAccountInfo>> GetAccountInfoV2Async(CancellationToken ct = default) =>
            _http.Send(HttpMethod.Get, "/fapi/v2/account", null, true, t => new BinanceFuturesAccountInfo
            {
                TotalWalletBalance = (decimal) t["totalWalletBalance"],
                AvailableBalance = (decimal) t["availableBalance"],
                TotalUnrealizedProfit = (decimal) t["totalUnrealizedProfit"],
                Assets = t["assets"].Select(a => new BinanceFuturesAccountAsset
                {
                    Asset = (string) a["asset"],
                    WalletBalance = (decimal) a["walletBalance"],
                    AvailableBalance = (decimal) a["availableBalance"],
                    UnrealizedPnl = (decimal) a["unrealizedProfit"],
                }).ToList(),
                Positions = t["positions"].Select(p => new BinancePositionInfo
                {
                    Symbol = (string) p["symbol"],
                    Quantity = (decimal) p["positionAmt"],
                }).ToList(),
            });

        public Task<WebCallResult<string>> StartUserStreamAsync(CancellationToken ct = default) =>
            _http.Send(HttpMethod.Post, "/fapi/v1/listenKey", null, true, t => (string) t["listenKey"]);

        public Task<WebCallResult<object>> KeepAliveUserStreamAsync(string listenKey, CancellationToken ct = default) =>
            _http.Send<object>(HttpMethod.Put, "/fapi/v1/listenKey", new Dictionary<string, object> { ["listenKey"] = listenKey }, true, t => null);
    }

    public class BinanceRestClientUsdFuturesApiTrading
    {
        private readonly BinanceHttp _http;
        internal BinanceRestClientUsdFuturesApiTrading(BinanceHttp http) => _http = http;

        /// <summary>
        /// positionSide and reduceOnly are accepted but never sent, and any non-null timeInForce is
        /// sent as GTC. Binance.Net sends all three as given. As in every call of this stub, the
        /// cancellation token is ignored.
        /// </summary>
        public Task<WebCallResult<BinanceUsdFuturesOrder>> PlaceOrderAsync(string symbol, OrderSide side, FuturesOrderType type, decimal? quantity,
            decimal? price = null, PositionSide? positionSide = null, TimeInForce? timeInForce = null, bool? reduceOnly = null,
            string newClientOrderId = null, CancellationToken ct = default) =>
            _http.Send(HttpMethod.Post, "/fapi/v1/order", new Dictionary<string, object>
            {
                ["symbol"] = symbol,
                ["side"] = BinanceHttp.Side(side),
                ["type"] = type == FuturesOrderType.Limit ? "LIMIT" : "MARKET",
                ["quantity"] = quantity,
                ["price"] = price,
                ["timeInForce"] = timeInForce == null ? null : "GTC",
                ["newClientOrderId"] = newClientOrderId,
            }, true, BinanceHttp.ParseOrder);

        public Task<WebCallResult<BinanceUsdFuturesOrder>> GetOrderAsync(string symbol, long? orderId = null, CancellationToken ct = default) =>
            _http.Send(HttpMethod.Get, "/fapi/v1/order", new Dictionary<string, object> { ["symbol"] = symbol, ["orderId"] = orderId }, true, BinanceHttp.ParseOrder);

        public Task<WebCallResult<BinanceUsdFuturesOrder>> EditOrderAsync(string symbol, OrderSide side, decimal quantity, decimal? price = null,
            long? orderId = null, CancellationToken ct = default) =>
            _http.Send(HttpMethod.Put, "/fapi/v1/order", new Dictionary<string, object>
            {
                ["symbol"] = symbol,
                ["side"] = BinanceHttp.Side(side),
                ["quantity"] = quantity,
                ["price"] = price,
                ["orderId"] = orderId,
            }, true, BinanceHttp.ParseOrder);

        public Task<WebCallResult<BinanceUsdFuturesOrder>> CancelOrderAsync(string symbol, long? orderId = null, CancellationToken ct = default) =>
            _http.Send(HttpMethod.Delete, "/fapi/v1/order", new Dictionary<string, object> { ["symbol"] = symbol, ["orderId"] = orderId }, true, BinanceHttp.ParseOrder);
    }

    public class BinanceRestClientSpotApi
    {
        internal BinanceRestClientSpotApi(BinanceHttp http) => ExchangeData = new BinanceRestClientSpotApiExchangeData(http);
        public BinanceRestClientSpotApiExchangeData ExchangeData { get; }
    }

    public class BinanceRestClientSpotApiExchangeData
    {
        private readonly BinanceHttp _http;
        internal BinanceRestClientSpotApiExchangeData(BinanceHttp http) => _http = http;

        /// <summary>
        /// The interval argument is ignored and "1m" is always requested, unlike Binance.Net, which
        /// sends the interval passed. Each kline carries only its open time and open price.
        /// </summary>
        public Task<WebCallResult<IEnumerable<BinanceSpotKline>>> GetKlinesAsync(string symbol, KlineInterval interval, DateTime? startTime = null,
            DateTime? endTime = null, int? limit = null, CancellationToken ct = default) =>
            _http.Send(HttpMethod.Get, "/api/v3/klines", new Dictionary<string, object>
            {
                ["symbol"] = symbol,
                ["interval"] = "1m",
                ["startTime"] = startTime == null ? null : new DateTimeOffset(startTime.Value).ToUnixTimeMilliseconds(),
                ["endTime"] = endTime == null ? null : new DateTimeOffset(endTime.Value).ToUnixTimeMilliseconds(),
                ["limit"] = limit,
            }, false, t => (IEnumerable<BinanceSpotKline>) t.Select(k => new BinanceSpotKline { OpenTime = BinanceHttp.Time(k[0]), OpenPrice = (decimal) k[1] }).ToList());
    }

    public class BinanceSocketClient : IDisposable
    {
        private static BinanceSocketOptions _defaults = new BinanceSocketOptions();
        private readonly SocketSubscriptions _subscriptions = new SocketSubscriptions();
        private readonly BinanceEnvironment _environment;

        /// <summary>The stand-in's public streams need no credentials; only the environment is used.</summary>
        public static void SetDefaultOptions(Action<BinanceSocketOptions> configure)
        {
            var options = new BinanceSocketOptions();
            configure(options);
            _defaults = options;
        }

        public BinanceSocketClient()
        {
            _environment = _defaults.Environment ?? BinanceEnvironment.Live;
            UsdFuturesApi = new BinanceSocketClientUsdFuturesApi(this);
            SpotApi = new BinanceSocketClientSpotApi(this);
        }

        public BinanceSocketClientUsdFuturesApi UsdFuturesApi { get; }
        public BinanceSocketClientSpotApi SpotApi { get; }

        internal Task<CallResult<UpdateSubscription>> Subscribe(string path, Action<JObject> onMessage) =>
            _subscriptions.Subscribe(_environment.SocketAddress + path, onMessage);

        public Task UnsubscribeAllAsync() => _subscriptions.UnsubscribeAllAsync();

        public void Dispose()
        {
            UnsubscribeAllAsync().Wait();
        }

        internal static Task<CallResult<UpdateSubscription>> SubscribeTrades(BinanceSocketClient client, string path, string symbol,
            Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage) =>
            client.Subscribe(path + symbol.ToLowerInvariant() + "@aggTrade", m =>
            {
                var trade = new BinanceStreamAggregatedTrade
                {
                    Symbol = (string) m["s"],
                    Price = (decimal) m["p"],
                    TradeTime = BinanceHttp.Time(m["T"]),
                };
                onMessage(new DataEvent<BinanceStreamAggregatedTrade>(trade));
            });
    }

    public class BinanceSocketClientUsdFuturesApi
    {
        internal BinanceSocketClientUsdFuturesApi(BinanceSocketClient client)
        {
            ExchangeData = new BinanceSocketClientUsdFuturesApiExchangeData(client);
            Account = new BinanceSocketClientUsdFuturesApiAccount(client);
        }

        public BinanceSocketClientUsdFuturesApiExchangeData ExchangeData { get; }
        public BinanceSocketClientUsdFuturesApiAccount Account { get; }
    }

    public class BinanceSocketClientUsdFuturesApiExchangeData
    {
        private readonly BinanceSocketClient _client;
        internal BinanceSocketClientUsdFuturesApiExchangeData(BinanceSocketClient client) => _client = client;

        public Task<CallResult<UpdateSubscription>> SubscribeToAggregatedTradeUpdatesAsync(string symbol, Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage,
            CancellationToken ct = default) => BinanceSocketClient.SubscribeTrades(_client, "/ws/", symbol, onMessage);
    }

    public class BinanceSocketClientUsdFuturesApiAccount
    {
        private readonly BinanceSocketClient _client;
        internal BinanceSocketClientUsdFuturesApiAccount(BinanceSocketClient client) => _client = client;

        /// <summary>Only the listen-key-expired event is handed on; the other handlers are taken for their place.</summary>
        public Task<CallResult<UpdateSubscription>> SubscribeToUserDataUpdatesAsync(string listenKey,
            Action<DataEvent<BinanceStreamEvent>> onLeverageUpdate, Action<DataEvent<BinanceStreamEvent>> onMarginUpdate,
            Action<DataEvent<BinanceStreamEvent>> onAccountUpdate, Action<DataEvent<BinanceStreamEvent>> onOrderUpdate,
            Action<DataEvent<BinanceStreamEvent>> onTradeUpdate, Action<DataEvent<BinanceStreamEvent>> onListenKeyExpired,
            Action<DataEvent<BinanceStreamEvent>> onStrategyUpdate, Action<DataEvent<BinanceStreamEvent>> onGridUpdate,
            Action<DataEvent<BinanceStreamEvent>> onConditionalOrderTriggerRejectUpdate, CancellationToken ct = default) =>
            _client.Subscribe("/ws/" + listenKey, m =>
            {
                if ((string) m["e"] != "listenKeyExpired" || onListenKeyExpired == null) return;
                onListenKeyExpired(new DataEvent<BinanceStreamEvent>(new BinanceStreamEvent()));
            });
    }

    public class BinanceSocketClientSpotApi
    {
        internal BinanceSocketClientSpotApi(BinanceSocketClient client) => ExchangeData = new BinanceSocketClientSpotApiExchangeData(client);
        public BinanceSocketClientSpotApiExchangeData ExchangeData { get; }
    }

    public class BinanceSocketClientSpotApiExchangeData
    {
        private readonly BinanceSocketClient _client;
        internal BinanceSocketClientSpotApiExchangeData(BinanceSocketClient client) => _client = client;

        public Task<CallResult<UpdateSubscription>> SubscribeToAggregatedTradeUpdatesAsync(string symbol, Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage,
            CancellationToken ct = default) => BinanceSocketClient.SubscribeTrades(_client, "/spot/ws/", symbol, onMessage);
    }
}
