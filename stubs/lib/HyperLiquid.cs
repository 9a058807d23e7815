// Stand-in for HyperLiquid.Net, which is not served here: the clients, models and enums that
// ClsBrokerHype calls, doing real calls against the exchange stand-in (stubs/server), whose
// address comes from the environment variable HYPERLIQUID_STANDIN_URL (default
// http://localhost:5080). ApiCredentials carry the account address and its private key; each
// exchange request is signed with HMAC-SHA256 of its body under that key.
using System.Text;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using CryptoExchange.Net.Sockets;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HyperLiquid.Net.Enums
{
    public enum OrderSide { Buy, Sell }
    /// <summary>
    /// Only Market exists in this stub, while the library's OrderType enum also has Limit and other
    /// order types.
    /// </summary>
    public enum OrderType { Market }
    public enum OrderStatus { Open, Filled }
}

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidTrade
    {
        public string Symbol { get; set; }
        public decimal Price { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class HyperLiquidMarginSummary
    {
        public decimal AccountValue { get; set; }
    }

    public class HyperLiquidPositionInfo
    {
        public string Symbol { get; set; }
        public decimal? PositionQuantity { get; set; }
    }

    public class HyperLiquidPosition
    {
        public HyperLiquidPositionInfo Position { get; set; }
    }

    public class HyperLiquidFuturesAccount
    {
        public HyperLiquidPosition[] Positions { get; set; }
        public decimal Withdrawable { get; set; }
        public HyperLiquidMarginSummary MarginSummary { get; set; }
    }

    public class HyperLiquidOrderResult
    {
        public long OrderId { get; set; }
        public OrderStatus Status { get; set; }
    }
}

namespace HyperLiquid.Net.Clients
{
    public class HyperLiquidRestOptions
    {
        public ApiCredentials ApiCredentials { get; set; }
    }

    public class HyperLiquidRestClient
    {
        public HyperLiquidRestClient(Action<HyperLiquidRestOptions> optionsDelegate = null)
        {
            var options = new HyperLiquidRestOptions();
            optionsDelegate?.Invoke(options);
            FuturesApi = new HyperLiquidRestClientFuturesApi(new HyperLiquidHttp(options));
        }

        public HyperLiquidRestClientFuturesApi FuturesApi { get; }
    }

    /// <summary>Posts one request; what the exchange refuses comes back as an Error, never thrown.</summary>
    internal sealed class HyperLiquidHttp
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly HyperLiquidRestOptions _options;

        internal HyperLiquidHttp(HyperLiquidRestOptions options) => _options = options;

        internal string Address => _options.ApiCredentials?.Key;

        internal async Task<WebCallResult<T>> Post<T>(string path, object body, bool signed, Func<JToken, T> parse)
        {
            try
            {
                var json = JsonConvert.SerializeObject(body);
                var request = new HttpRequestMessage(HttpMethod.Post, StandInAddress.From("HYPERLIQUID_STANDIN_URL") + path)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                };
                if (signed)
                {
                    if (_options.ApiCredentials == null)
                        return new WebCallResult<T>(default, new Error(null, "No credentials provided for private call."));
                    // The signature here is an HMAC-SHA256 header over the JSON body, keyed with
                    // the private key. The real exchange expects an ECDSA signature of the action,
                    // carried inside the request body.
                    request.Headers.Add("X-HL-SIGNATURE", _options.ApiCredentials.Sign(json));
                }
                using var response = await Client.SendAsync(request);
                var token = JToken.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode || (string) token["status"] == "err")
                    return new WebCallResult<T>(default, new Error((int) response.StatusCode, (string) token["response"] ?? response.ReasonPhrase));
                return new WebCallResult<T>(parse(token), null);
            }
            catch (Exception ex)
            {
                return new WebCallResult<T>(default, new Error(null, ex.Message));
            }
        }
    }

    public class HyperLiquidRestClientFuturesApi
    {
        internal HyperLiquidRestClientFuturesApi(HyperLiquidHttp http)
        {
            Account = new HyperLiquidRestClientFuturesApiAccount(http);
            Trading = new HyperLiquidRestClientFuturesApiTrading(http);
        }

        public HyperLiquidRestClientFuturesApiAccount Account { get; }
        public HyperLiquidRestClientFuturesApiTrading Trading { get; }
    }

    public class HyperLiquidRestClientFuturesApiAccount
    {
        private readonly HyperLiquidHttp _http;
        internal HyperLiquidRestClientFuturesApiAccount(HyperLiquidHttp http) => _http = http;

        /// <summary>
        /// The token ct is ignored by this stub, here and in the other calls, so cancelling it
        /// stops no request. The library passes the token on to the request it sends.
        /// </summary>
        public Task<WebCallResult<HyperLiquidFuturesAccount>> GetAccountInfoAsync(string address = null, CancellationToken ct = default) =>
            _http.Post("/info", new { type = "clearinghouseState", user = address ?? _http.Address }, false, t => new HyperLiquidFuturesAccount
            {
                Withdrawable = (decimal) t["withdrawable"],
                MarginSummary = new HyperLiquidMarginSummary { AccountValue = (decimal) t["marginSummary"]["accountValue"] },
                Positions = t["assetPositions"].Select(p => new HyperLiquidPosition
                {
                    Position = new HyperLiquidPositionInfo
                    {
                        Symbol = (string) p["position"]["coin"],
                        PositionQuantity = (decimal) p["position"]["szi"],
                    },
                }).ToArray(),
            });
    }

    public class HyperLiquidRestClientFuturesApiTrading
    {
        private readonly HyperLiquidHttp _http;
        internal HyperLiquidRestClientFuturesApiTrading(HyperLiquidHttp http) => _http = http;

        /// <summary>For a market order, price is the reference price for the slippage limit.</summary>
        public Task<WebCallResult<HyperLiquidOrderResult>> PlaceOrderAsync(string symbol, OrderSide side, OrderType orderType, decimal quantity, decimal price,
            CancellationToken ct = default) =>
            _http.Post("/exchange", new
            {
                user = _http.Address,
                nonce = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                action = new { type = "order", coin = symbol, isBuy = side == OrderSide.Buy, sz = quantity, limitPx = price, orderType = orderType == OrderType.Market ? "market" : "limit" },
            }, true, t =>
            {
                var status = t["response"]["data"]["statuses"][0];
                var filled = status["filled"];
                return filled != null
                    ? new HyperLiquidOrderResult { OrderId = (long) filled["oid"], Status = OrderStatus.Filled }
                    : new HyperLiquidOrderResult { OrderId = (long) status["resting"]["oid"], Status = OrderStatus.Open };
            });

        public Task<WebCallResult<object>> CancelOrderAsync(string symbol, long orderId, CancellationToken ct = default) =>
            _http.Post<object>("/exchange", new
            {
                user = _http.Address,
                nonce = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                action = new { type = "cancel", coin = symbol, oid = orderId },
            }, true, t => null);
    }

    public class HyperLiquidSocketClient : IDisposable
    {
        private readonly SocketSubscriptions _subscriptions = new SocketSubscriptions();

        public HyperLiquidSocketClient()
        {
            FuturesApi = new HyperLiquidSocketClientFuturesApi(this);
        }

        public HyperLiquidSocketClientFuturesApi FuturesApi { get; }

        internal Task<CallResult<UpdateSubscription>> SubscribeTrades(string symbol, Action<DataEvent<HyperLiquidTrade[]>> onMessage) =>
            _subscriptions.Subscribe(StandInAddress.Socket("HYPERLIQUID_STANDIN_URL") + "/hl/ws/" + symbol, m =>
            {
                var trades = m["data"].Select(d => new HyperLiquidTrade
                {
                    Symbol = (string) d["coin"],
                    Price = (decimal) d["px"],
                    Timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long) d["time"]).UtcDateTime,
                }).ToArray();
                onMessage(new DataEvent<HyperLiquidTrade[]>(trades));
            });

        public Task UnsubscribeAllAsync() => _subscriptions.UnsubscribeAllAsync();

        public void Dispose() => UnsubscribeAllAsync().Wait();
    }

    public class HyperLiquidSocketClientFuturesApi
    {
        private readonly HyperLiquidSocketClient _client;
        internal HyperLiquidSocketClientFuturesApi(HyperLiquidSocketClient client) => _client = client;

        public Task<CallResult<UpdateSubscription>> SubscribeToTradeUpdatesAsync(string symbol, Action<DataEvent<HyperLiquidTrade[]>> onMessage, CancellationToken ct = default) =>
            _client.SubscribeTrades(symbol, onMessage);
    }
}
