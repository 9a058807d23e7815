// Stand-in for the exchange (Binance USD-M futures and spot, as the Binance.Net stand-in calls it):
// it replays a trades file to the trade subscribers, fills orders against the replayed prices,
// keeps each configured account's balance, positions and listen keys (which expire unless kept
// alive), and serves hourly klines from a history file. Lines of the trades file whose symbol has
// a '-' (BTC-USD) go to the Coinbase relay. The HyperLiquid side has accounts of its own and trades
// coin C at the replayed prices of C + USDT.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace StandInServer
{
    public sealed record ReplayTrade(DateTime Time, string Symbol, decimal Price);

    public sealed class ExchangeAccount
    {
        public string ApiKey { get; set; }
        public string Secret { get; set; }
        public decimal Balance { get; set; }
        public readonly Dictionary<string, (decimal Qty, decimal Entry)> Positions = new();
    }

    public sealed class ExchangeOrder
    {
        public long Id;
        public string ClientOrderId, Symbol, Side, Type, Status = "NEW";
        public decimal Price, Quantity;
        public ExchangeAccount Owner;
    }

    public sealed class Exchange
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly object _lock = new();
        private readonly List<ReplayTrade> _trades;
        private readonly List<ReplayTrade> _history;
        private readonly Dictionary<string, decimal> _last = new();
        private readonly Dictionary<string, ExchangeAccount> _accounts, _hlAccounts;
        private readonly Dictionary<long, ExchangeOrder> _orders = new();
        private readonly ConcurrentDictionary<WebSocket, (string Topic, SemaphoreSlim Gate)> _subscribers = new();
        private readonly Dictionary<string, (ExchangeAccount Owner, DateTime Expires)> _listenKeys = new();
        private readonly int _startDelay, _pace, _listenKeyMinutes;
        private readonly Timer _expiry;
        private long _nextOrder = 1000000;
        private int _replayStarted;

        public Exchange(IConfiguration config)
        {
            _trades = ReadTrades(config["Exchange:TradesFile"] ?? "replay/trades.csv");
            _history = ReadTrades(config["Exchange:HistoryFile"] ?? "replay/history.csv");
            _startDelay = int.Parse(config["Exchange:StartDelay"] ?? "20", Inv);
            _pace = int.Parse(config["Exchange:Pace"] ?? "1000", Inv);
            _listenKeyMinutes = int.Parse(config["Exchange:ListenKeyMinutes"] ?? "60", Inv);
            _expiry = new Timer(_ => _ = ExpireListenKeys(), null, 1000, 1000);
            _accounts = config.GetSection("Exchange:Accounts").GetChildren()
                .Select(s => new ExchangeAccount { ApiKey = s["ApiKey"], Secret = s["Secret"], Balance = decimal.Parse(s["Balance"] ?? "0", Inv) })
                .ToDictionary(a => a.ApiKey);
            _hlAccounts = config.GetSection("Exchange:HyperLiquidAccounts").GetChildren()
                .Select(s => new ExchangeAccount { ApiKey = s["Address"], Secret = s["PrivateKey"], Balance = decimal.Parse(s["Balance"] ?? "0", Inv) })
                .ToDictionary(a => a.ApiKey);
            foreach (var t in _trades.Where(t => !_last.ContainsKey(t.Symbol)))
                _last[t.Symbol] = t.Price;
            Log($"Exchange: {_trades.Count} trades to replay, {_history.Count} hourly klines, {_accounts.Count} accounts.");
        }

        public static void Log(string msg) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {msg}");

        /// <summary>A line is "time,symbol,price", time in UTC as yyyy-MM-dd HH:mm:ss; '#' starts a comment.</summary>
        public static List<ReplayTrade> ReadTrades(string path)
        {
            var file = File.Exists(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
            return File.ReadAllLines(file)
                .Select(l => l.Split('#')[0].Trim())
                .Where(l => l.Length > 0)
                .Select(l => l.Split(','))
                .Select(p => new ReplayTrade(DateTime.Parse(p[0].Trim(), Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), p[1].Trim(), decimal.Parse(p[2].Trim(), Inv)))
                .ToList();
        }

        // ---------------- replay ----------------

        /// <summary>Trade streams (ws), the user stream (a listen key) and the Coinbase relay ("coinbase") share this.</summary>
        public async Task Serve(HttpContext context, string topic)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            _subscribers[ws] = (topic, new SemaphoreSlim(1));
            Log($"Subscribed {topic}");
            if (!topic.StartsWith("lk-") && Interlocked.Exchange(ref _replayStarted, 1) == 0)
                _ = Task.Run(Replay);
            var buffer = new byte[1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, context.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                }
            }
            catch (Exception)
            {
            }
            _subscribers.TryRemove(ws, out _);
            Log($"Unsubscribed {topic}");
        }

        private async Task Replay()
        {
            Log($"Replay starts in {_startDelay} s.");
            await Task.Delay(_startDelay * 1000);
            foreach (var t in _trades)
            {
                await Task.Delay(_pace);
                await OnTrade(t);
            }
            Log("Replay ended.");
        }

        private async Task OnTrade(ReplayTrade t)
        {
            lock (_lock)
            {
                _last[t.Symbol] = t.Price;
                foreach (var o in _orders.Values.Where(o => o.Status == "NEW" && o.Symbol == t.Symbol && Reaches(o, t.Price)).ToList())
                    Fill(o, o.Price);
            }
            long ms = new DateTimeOffset(t.Time).ToUnixTimeMilliseconds();
            var messages = new Dictionary<string, string>();
            if (t.Symbol.Contains('-'))
                messages["coinbase"] = JsonConvert.SerializeObject(new { type = "ticker", price = t.Price.ToString(Inv), time = t.Time.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", Inv) });
            else
                messages[t.Symbol.ToLowerInvariant() + "@aggTrade"] = JsonConvert.SerializeObject(new { s = t.Symbol, p = t.Price.ToString(Inv), T = ms });
            if (t.Symbol.EndsWith("USDT"))
            {
                var coin = t.Symbol.Substring(0, t.Symbol.Length - 4);
                messages["hl:" + coin] = JsonConvert.SerializeObject(new { channel = "trades", data = new[] { new { coin, px = t.Price.ToString(Inv), time = ms } } });
            }
            await Send(messages);
        }

        /// <summary>Each message goes to every subscriber of its topic.</summary>
        private async Task Send(Dictionary<string, string> messages)
        {
            foreach (var (ws, sub) in _subscribers.Where(kv => messages.ContainsKey(kv.Value.Topic)).Select(kv => (kv.Key, kv.Value)))
            {
                var msg = messages[sub.Topic];
                await sub.Gate.WaitAsync();
                try
                {
                    await ws.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception)
                {
                }
                finally
                {
                    sub.Gate.Release();
                }
            }
        }

        /// <summary>A listen key not kept alive in time is dropped, and its stream gets the expiry event.</summary>
        private async Task ExpireListenKeys()
        {
            var messages = new Dictionary<string, string>();
            lock (_lock)
            {
                foreach (var key in _listenKeys.Where(k => k.Value.Expires <= DateTime.UtcNow).Select(k => k.Key).ToList())
                {
                    _listenKeys.Remove(key);
                    Log($"Listen key expired: {key}");
                    messages[key] = JsonConvert.SerializeObject(new { e = "listenKeyExpired" });
                }
            }
            await Send(messages);
        }

        private static bool Reaches(ExchangeOrder o, decimal price) => o.Side == "BUY" ? price <= o.Price : price >= o.Price;

        // ---------------- accounts and orders (under _lock) ----------------

        private void Fill(ExchangeOrder o, decimal price)
        {
            // Fills charge no fee and check no margin or leverage, and Binance does both. Binance
            // also pushes ORDER_TRADE_UPDATE and ACCOUNT_UPDATE events to the user stream on a
            // fill; here nothing is sent, and a listen-key stream only ever gets listenKeyExpired.
            decimal q = o.Side == "BUY" ? o.Quantity : -o.Quantity;
            var acc = o.Owner;
            acc.Positions.TryGetValue(o.Symbol, out var p);
            if (p.Qty == 0 || Math.Sign(p.Qty) == Math.Sign(q))
                p = (p.Qty + q, (p.Entry * Math.Abs(p.Qty) + price * Math.Abs(q)) / (Math.Abs(p.Qty) + Math.Abs(q)));
            else
            {
                // Closing realises the profit into the balance; a flip opens the rest at this price.
                decimal closed = Math.Min(Math.Abs(q), Math.Abs(p.Qty));
                acc.Balance += closed * (price - p.Entry) * Math.Sign(p.Qty);
                decimal qty = p.Qty + q;
                p = (qty, qty == 0 ? 0 : Math.Sign(qty) == Math.Sign(q) ? price : p.Entry);
            }
            acc.Positions[o.Symbol] = p;
            o.Status = "FILLED";
            Log($"Filled order {o.Id} {o.Side} {o.Quantity} {o.Symbol} @{price} (position {p.Qty})");
        }

        private static IResult Fail(int status, int code, string msg) => Results.Json(new { code, msg }, statusCode: status);

        /// <summary>
        /// Orders answer with just the id, client id and status. Binance's order response also
        /// carries price, quantity, executed quantity, side, type and more.
        /// </summary>
        private static object OrderJson(ExchangeOrder o) => new
        {
            orderId = o.Id, clientOrderId = o.ClientOrderId, status = o.Status,
        };

        /// <summary>The API key must be configured and the HMAC-SHA256 signature of the query made with its secret.</summary>
        private ExchangeAccount Authenticate(HttpRequest request, out IResult error)
        {
            error = null;
            if (!_accounts.TryGetValue(request.Headers["X-MBX-APIKEY"].ToString(), out var acc))
            {
                error = Fail(401, -2015, "Invalid API-key, IP, or permissions for action.");
                return null;
            }
            // Neither timestamp nor recvWindow is checked, and the signature must be the last
            // query parameter, with nothing signed in the body. Binance rejects a stale timestamp
            // with -1021.
            var query = request.QueryString.Value ?? "";
            int at = query.IndexOf("&signature=", StringComparison.Ordinal);
            if (at < 0 || Sign(acc.Secret, query.Substring(1, at - 1)) != query.Substring(at + 11))
            {
                error = Fail(400, -1022, "Signature for this request is not valid.");
                return null;
            }
            return acc;
        }

        private static string Sign(string secret, string payload)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }

        private static decimal? Dec(HttpRequest r, string name) =>
            decimal.TryParse(r.Query[name].ToString(), NumberStyles.Number, Inv, out var d) ? d : null;

        public void Map(IEndpointRouteBuilder app, string host)
        {
            app.MapGet("/fapi/v1/time", () => Results.Json(new { serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() })).RequireHost(host);

            app.MapGet("/fapi/v1/depth", (HttpRequest r) =>
            {
                string symbol = r.Query["symbol"];
                lock (_lock)
                {
                    if (!_last.TryGetValue(symbol, out var last)) return Fail(400, -1121, "Invalid symbol.");
                    // Best bid and ask one hundredth of a percent around the last trade price.
                    decimal step = Math.Round(last * 0.0001m, 8);
                    // Each level carries a price only, and the limit parameter is ignored, so
                    // there are always five levels a side. Binance sends [price, quantity] pairs
                    // and a lastUpdateId.
                    var bids = Enumerable.Range(1, 5).Select(i => new[] { (last - i * step).ToString(Inv) });
                    var asks = Enumerable.Range(1, 5).Select(i => new[] { (last + i * step).ToString(Inv) });
                    return Results.Json(new { bids, asks });
                }
            }).RequireHost(host);

            app.MapGet("/fapi/v2/account", (HttpRequest r) =>
            {
                var acc = Authenticate(r, out var error);
                if (acc == null) return error;
                lock (_lock)
                {
                    decimal upnl = acc.Positions.Sum(p => p.Value.Qty * (_last.GetValueOrDefault(p.Key, p.Value.Entry) - p.Value.Entry));
                    return Results.Json(new
                    {
                        totalWalletBalance = acc.Balance.ToString(Inv),
                        availableBalance = (acc.Balance + upnl).ToString(Inv),
                        totalUnrealizedProfit = upnl.ToString(Inv),
                        assets = new[] { new { asset = "USDT", walletBalance = acc.Balance.ToString(Inv), availableBalance = (acc.Balance + upnl).ToString(Inv), unrealizedProfit = upnl.ToString(Inv) } },
                        positions = acc.Positions.Select(p => new { symbol = p.Key, positionAmt = p.Value.Qty.ToString(Inv) }),
                    });
                }
            }).RequireHost(host);

            app.MapPost("/fapi/v1/listenKey", (HttpRequest r) =>
            {
                var acc = Authenticate(r, out var error);
                if (acc == null) return error;
                // When a listen key is already active, Binance returns that key and extends it,
                // and it asks for the API key alone. This stub demands a signed query and makes a
                // new key on every call.
                var key = "lk-" + Guid.NewGuid().ToString("N");
                lock (_lock) _listenKeys[key] = (acc, DateTime.UtcNow.AddMinutes(_listenKeyMinutes));
                Log($"Listen key started: {key}");
                return Results.Json(new { listenKey = key });
            }).RequireHost(host);

            app.MapPut("/fapi/v1/listenKey", (HttpRequest r) =>
            {
                var acc = Authenticate(r, out var error);
                if (acc == null) return error;
                string key = r.Query["listenKey"];
                lock (_lock)
                {
                    if (!_listenKeys.TryGetValue(key ?? "", out var held) || held.Owner != acc)
                    {
                        Log($"Listen key refused: {key}");
                        return Fail(400, -1125, "This listenKey does not exist.");
                    }
                    _listenKeys[key] = (acc, DateTime.UtcNow.AddMinutes(_listenKeyMinutes));
                }
                Log($"Listen key kept alive: {key}");
                return Results.Json(new { });
            }).RequireHost(host);

            app.MapPost("/fapi/v1/order", (HttpRequest r) =>
            {
                var acc = Authenticate(r, out var error);
                if (acc == null) return error;
                var o = new ExchangeOrder
                {
                    Symbol = r.Query["symbol"], Side = r.Query["side"], Type = r.Query["type"], ClientOrderId = r.Query["newClientOrderId"],
                    Quantity = Dec(r, "quantity") ?? 0, Price = Dec(r, "price") ?? 0, Owner = acc,
                };
                lock (_lock)
                {
                    if (!_last.TryGetValue(o.Symbol ?? "", out var last)) return Fail(400, -1121, "Invalid symbol.");
                    if (o.Quantity <= 0) return Fail(400, -4003, "Quantity less than or equal to zero.");
                    if (o.Type == "LIMIT" && o.Price <= 0) return Fail(400, -4014, "Price not increased by tick size.");
                    o.Id = ++_nextOrder;
                    o.ClientOrderId ??= "standin-" + o.Id;
                    _orders[o.Id] = o;
                    Log($"Order {o.Id} {o.Type} {o.Side} {o.Quantity} {o.Symbol}" + (o.Type == "LIMIT" ? $" @{o.Price}" : ""));
                    if (o.Type == "MARKET") Fill(o, last);
                    else if (Reaches(o, last)) Fill(o, last);
                    return Results.Json(OrderJson(o));
                }
            }).RequireHost(host);

            app.MapGet("/fapi/v1/order", (HttpRequest r) => OnOrder(r, o => Results.Json(OrderJson(o)))).RequireHost(host);

            // Binance requires side, quantity and price together on a modify and allows it only
            // for limit orders. Here either value may be left out and keeps its old one.
            app.MapPut("/fapi/v1/order", (HttpRequest r) => OnOrder(r, o =>
            {
                if (o.Status != "NEW") return Fail(400, -2013, "Order does not exist.");
                o.Price = Dec(r, "price") ?? o.Price;
                o.Quantity = Dec(r, "quantity") ?? o.Quantity;
                Log($"Order {o.Id} modified to {o.Quantity} @{o.Price}");
                if (Reaches(o, _last[o.Symbol])) Fill(o, _last[o.Symbol]);
                return Results.Json(OrderJson(o));
            })).RequireHost(host);

            app.MapDelete("/fapi/v1/order", (HttpRequest r) => OnOrder(r, o =>
            {
                if (o.Status != "NEW") return Fail(400, -2011, "Unknown order sent.");
                o.Status = "CANCELED";
                Log($"Order {o.Id} canceled");
                return Results.Json(OrderJson(o));
            })).RequireHost(host);

            // Hourly klines in Binance's own array form, from the history file.
            app.MapGet("/fapi/v1/klines", (HttpRequest r) =>
            {
                string symbol = r.Query["symbol"];
                // The interval parameter is ignored, so every row spans one hour. Neither
                // startTime, endTime nor Binance's cap of 1500 on limit is applied.
                int limit = int.TryParse(r.Query["limit"], out var l) ? l : 500;
                var rows = _history.Where(k => k.Symbol == symbol).OrderBy(k => k.Time).ToList();
                return Klines(rows.Skip(Math.Max(0, rows.Count - limit)), 3600_000);
            }).RequireHost(host);

            // One-minute spot klines from the replayed trades: the first trade of each minute opens it.
            app.MapGet("/api/v3/klines", (HttpRequest r) =>
            {
                string symbol = r.Query["symbol"];
                // Interval and limit are ignored, unlike on Binance, so rows are always one minute
                // apart with no cap on their count.
                long start = long.TryParse(r.Query["startTime"], out var s) ? s : 0;
                long end = long.TryParse(r.Query["endTime"], out var e) ? e : long.MaxValue;
                var rows = _trades.Where(t => t.Symbol == symbol)
                    .GroupBy(t => new DateTime(t.Time.Ticks - t.Time.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc))
                    .Select(g => g.First() with { Time = g.Key })
                    .Where(t => new DateTimeOffset(t.Time).ToUnixTimeMilliseconds() is var ms && ms >= start && ms <= end);
                return Klines(rows, 60_000);
            }).RequireHost(host);

            MapHyperLiquid(app, host);
            app.Map("/ws/{stream}", (HttpContext c, string stream) => Serve(c, stream)).RequireHost(host);
            app.Map("/spot/ws/{stream}", (HttpContext c, string stream) => Serve(c, stream)).RequireHost(host);
        }

        // ---------------- HyperLiquid side ----------------

        private static IResult HlFail(string msg) => Results.Json(new { status = "err", response = msg });

        private void MapHyperLiquid(IEndpointRouteBuilder app, string host)
        {
            app.Map("/hl/ws/{coin}", (HttpContext c, string coin) => Serve(c, "hl:" + coin)).RequireHost(host);

            app.MapPost("/info", async (HttpRequest r) =>
            {
                // Only clearinghouseState is served, and each position gives coin and szi alone.
                // Withdrawable equals the account value, without the margin the real exchange
                // holds back.
                var body = Newtonsoft.Json.Linq.JObject.Parse(await new StreamReader(r.Body).ReadToEndAsync());
                if ((string) body["type"] != "clearinghouseState") return HlFail("Unsupported info type.");
                if (!_hlAccounts.TryGetValue((string) body["user"] ?? "", out var acc))
                    return Results.Json(new { status = "err", response = "User or API Wallet does not exist." }, statusCode: 422);
                lock (_lock)
                {
                    var positions = acc.Positions.Where(p => p.Value.Qty != 0).Select(p => new
                    {
                        position = new { coin = p.Key.Substring(0, p.Key.Length - 4), szi = p.Value.Qty.ToString(Inv) },
                    }).ToList();
                    decimal upnl = acc.Positions.Sum(p => p.Value.Qty * (_last[p.Key] - p.Value.Entry));
                    var summary = new { accountValue = (acc.Balance + upnl).ToString(Inv) };
                    return Results.Json(new { marginSummary = summary, withdrawable = (acc.Balance + upnl).ToString(Inv), assetPositions = positions });
                }
            }).RequireHost(host);

            // Orders and cancels, signed with HMAC-SHA256 of the body under the account's private key.
            app.MapPost("/exchange", async (HttpRequest r) =>
            {
                var raw = await new StreamReader(r.Body).ReadToEndAsync();
                var body = Newtonsoft.Json.Linq.JObject.Parse(raw);
                if (!_hlAccounts.TryGetValue((string) body["user"] ?? "", out var acc))
                    return Results.Json(new { status = "err", response = "User or API Wallet does not exist." }, statusCode: 422);
                if (Sign(acc.Secret, raw) != r.Headers["X-HL-SIGNATURE"].ToString())
                    return Results.Json(new { status = "err", response = "Invalid signature." }, statusCode: 401);
                var action = body["action"];
                // Assets are named by coin here, whereas the real exchange's order and cancel
                // actions address an asset by its index.
                var symbol = (string) action["coin"] + "USDT";
                lock (_lock)
                {
                    if (!_last.TryGetValue(symbol, out var last)) return HlFail("Unknown asset " + (string) action["coin"]);
                    if ((string) action["type"] == "cancel")
                    {
                        if (!_orders.TryGetValue((long) action["oid"], out var c) || c.Owner != acc || c.Status != "NEW")
                            return HlFail("Order was never placed, already canceled, or filled.");
                        c.Status = "CANCELED";
                        Log($"HyperLiquid order {c.Id} canceled");
                        return Results.Json(new { status = "ok", response = new { type = "cancel", data = new { statuses = new[] { "success" } } } });
                    }
                    var o = new ExchangeOrder
                    {
                        Symbol = symbol, Side = (bool) action["isBuy"] ? "BUY" : "SELL", Type = (string) action["orderType"] == "market" ? "MARKET" : "LIMIT",
                        Quantity = (decimal) action["sz"], Price = (decimal) action["limitPx"], Owner = acc,
                    };
                    if (o.Quantity <= 0) return HlFail("Order has zero size.");
                    o.Id = ++_nextOrder;
                    _orders[o.Id] = o;
                    Log($"HyperLiquid order {o.Id} {o.Type} {o.Side} {o.Quantity} {action["coin"]}");
                    if (o.Type == "MARKET" || Reaches(o, last)) Fill(o, last);
                    object status = o.Status == "FILLED"
                        ? new { filled = new { oid = o.Id } }
                        : new { resting = new { oid = o.Id } };
                    return Results.Json(new { status = "ok", response = new { type = "order", data = new { statuses = new[] { status } } } });
                }
            }).RequireHost(host);
        }

        private IResult OnOrder(HttpRequest r, Func<ExchangeOrder, IResult> action)
        {
            var acc = Authenticate(r, out var error);
            if (acc == null) return error;
            lock (_lock)
            {
                if (!long.TryParse(r.Query["orderId"], out var id) || !_orders.TryGetValue(id, out var o) || o.Symbol != r.Query["symbol"] || o.Owner != acc)
                    return Fail(400, -2013, "Order does not exist.");
                return action(o);
            }
        }

        private static IResult Klines(IEnumerable<ReplayTrade> rows, long span) =>
            Results.Json(rows.Select(k =>
            {
                long t = new DateTimeOffset(k.Time).ToUnixTimeMilliseconds();
                var p = k.Price.ToString(Inv);
                // Open, high, low and close all repeat one price, and volume, trade count and
                // taker fields are zero, where Binance gives real aggregates.
                return new object[] { t, p, p, p, p, "0", t + span - 1, "0", 0, "0", "0", "0" };
            }));
    }
}
