/*
 * Connects a trading agent to Binance USD futures. It logs in with retries, subscribes to trade
 * streams, keeps a user data stream, and places, edits and cancels orders over REST. A login
 * attempt runs these steps in order: unsubscribe, server time check, product subscription, account
 * printout and user stream registration. Trades from the Binance socket become QuoteEntry values
 * handed to 執行報價. In premium index mode, Binance BTCUSDT trades and Coinbase tickers from a local
 * socket are paired by second, and at most one pair is emitted per minute. REST calls build fresh
 * clients that take the credentials and environment set as defaults in the constructor.
 */
using System.Diagnostics;
using Binance.Net;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects.Sockets;
using Newtonsoft.Json.Linq;

namespace fenteTo;

public class ClsBrokerBinance : ClsBroker
{
    /// <summary>
    /// Joined with Global.auth.packerId and a timestamp to form the client order id sent with each
    /// new order, unless the account is a binance_nb one.
    /// </summary>
    const String brokerIdPrefix = "x-YOUR_BROKER_ID-";
    private bool _testnet;
    /// <summary>
    /// Holds every Binance stream subscription; replaced on each login attempt and set to null once
    /// unsubscribed.
    /// </summary>
    BinanceSocketClient _socketClient;
    public String urlApi { get => _testnet ? "https://testnet.binancefuture.com" : "https://fapi.binance.com"; }
    /// <summary>
    /// True when account.Broker is "binance_nb"; orders then go out with a null client order id.
    /// </summary>
    private bool _no_brokerkey = false;
    /// <summary>
    /// Count of failed login attempts, reset by DoLogin and read by DoLoginKern to word its retry
    /// message.
    /// </summary>
    private int _retried = 0;
    /// <summary>
    /// Set by the first Coinbase ticker parsed after a reconnect starts; ends the retry loop in
    /// DoCoinbaseConnect.
    /// </summary>
    private bool _coinbaseConnnectedSuccess = false;
    /// <summary>
    /// Stops the close and error handlers from starting a second retry loop while DoCoinbaseConnect
    /// is already running.
    /// </summary>
    private bool _coinbaseConnnecting = false; 

    public ClsBrokerBinance(ClsAgent agent, ClsAccount account, bool testnet) : base(agent, account)
    {
        _testnet = testnet;
        _no_brokerkey = account.Broker == "binance_nb";
        // SetDefaultOptions is static, so these credentials and this environment apply to every
        // BinanceRestClient created afterwards in the process. All the parameterless client
        // constructions below rely on this, and a later instance built for another account
        // replaces them.
        BinanceRestClient.SetDefaultOptions(options =>
        {
            options.ApiCredentials = new ApiCredentials(account.APIKey, account.Secret);
            options.Environment = testnet ? BinanceEnvironment.Testnet : BinanceEnvironment.Live;
        });
        // Same for socket clients, including the one created in DoLoginKern.
        BinanceSocketClient.SetDefaultOptions(options =>
        {
            options.ApiCredentials = new ApiCredentials(account.APIKey, account.Secret);
            options.Environment = testnet ? BinanceEnvironment.Testnet : BinanceEnvironment.Live;
        });
    }

    public void AddServerInfo(string msg)
    {
        Global.AddInfo(msg);
    }
    /// <summary>
    /// Tries DoLoginKern up to five times, waiting a random 15 to 20 seconds before each retry.
    /// After the fifth failure it logs and calls Program.ProgramExit(-1).
    /// </summary>
    public override async Task<bool> DoLogin()
    {
        bool succ = false;
        _retried = 0;
        while (!succ && _retried < 5)
        {
            if (_retried > 0)
            {
                // NextDouble lies in [0,1), so for example 0.4 gives 0.4 * 5 + 15 = 17.0 seconds.
                double wait_sec = (new Random()).NextDouble() * 5.0 + 15.0; // 15 ~ 20 seconds
                String msg = $"Wait {wait_sec.ToString("0.000")} seconds to retry login again.";
                AddServerInfo(msg);
                await Task.Delay((int)(1000 * wait_sec));
            }
            succ = await DoLoginKern();
            if (!succ) _retried++;
        }

        if (!succ)
        {
            Global.AddInfo("Failed to login for 5 times. Exit it.");
            Program.ProgramExit(-1);
        }

        return succ;
    }
    /// <summary>
    /// Runs one login attempt and returns false after logging if the time check or any later step
    /// throws. The subscription and user stream steps must come after the new _socketClient is
    /// created, because they subscribe through it.
    /// </summary>
    private async Task<bool> DoLoginKern()
    {
        // The client of a failed attempt is unsubscribed and dropped, and a fresh one made, so
        // its subscriptions are not carried into the next one.
        await DoUnsubscribeBinance();
        _socketClient = new BinanceSocketClient();

        if (_retried > 0)
        {
            // _retried 1 reads "second", 2 "third" and 3 "4th", since the attempt number is one
            // more than the count of failures.
            String xtimes = "second";
            switch (_retried)
            {
                case 1: xtimes = "second"; break;
                case 2: xtimes = "third"; break;
                default: xtimes = $"{_retried+1}th"; break;
            }
            String msg = $"Retry login for {xtimes} time.";
            AddServerInfo(msg);
        }

        try
        {
            DateTime serverTime = await apiServerTime();
            // Positive when the local clock is ahead of the exchange; for example, 0.8 means local
            // time reads 0.8 seconds later. The value is only logged.
            double timelap = (DateTime.Now - serverTime.ToLocalTime()).TotalSeconds;
            AddServerInfo($"Connect successfully. [timelap={timelap}s]");
        }
        catch (Exception ex)
        {
            AddServerInfo($"Connect failed. Exception: {ex.Message}");
            return false;
        }

        try
        {
            // A throw from the subscription, account or user stream step lands in the catch below
            // and fails this attempt.
            await DoSubscribeProducts();
            var accountInfo = await apiAccount();

            PrintUpdateInfo(accountInfo);
            await RegUserDataStreams();

            AddServerInfo("LOGIN successfully.");
        }
        catch (Exception ex)
        {
            String msg = $"LOGIN failed. Exception: {ex.Message}";
            AddServerInfo(msg);
            return false;
        }

        return true;
    }
    /// <summary>
    /// Stops the Binance streams and closes the Coinbase socket; the user data listen key is not
    /// closed here.
    /// </summary>
    public override async Task DoLogout()
    {
        await DoUnsubscribeProducts();
        AddServerInfo("LOGOUT successfully.");
    }

    /// <summary>
    /// Listen key stored by RegUserDataStreams, so DoKeepAlive has a key only after a successful
    /// login.
    /// </summary>
    String _listenKey;
    /// <summary>
    /// Renews the user stream for the stored listen key; the call's result is not checked.
    /// </summary>
    public override async Task DoKeepAlive()
    {
        BinanceRestClient client = new BinanceRestClient();
        await client.UsdFuturesApi.Account.KeepAliveUserStreamAsync(_listenKey);
    }

    /// <summary>
    /// Logs account totals, then the USDT and BUSD asset balances, then each position with a
    /// nonzero quantity.
    /// </summary>
    private void PrintUpdateInfo(BinanceFuturesAccountInfo accountInfo)
    {
        Global.AddInfo("Binance: ");
        AddServerInfo($"  TotalWalletBalance = {accountInfo.TotalWalletBalance}");
        AddServerInfo($"  TotalAvailableBalance = {accountInfo.AvailableBalance}");
        AddServerInfo($"  TotalUnrealizedProfit = {accountInfo.TotalUnrealizedProfit}");

        foreach (var x in accountInfo.Assets)
        {
            if (x.Asset == "USDT" || x.Asset == "BUSD")
            {
                Global.AddInfo("  " + x.Asset + ": ");
                AddServerInfo($"    TotalWalletBalance = {x.WalletBalance}");
                AddServerInfo($"    TotalAvailableBalance = {x.AvailableBalance}");
                AddServerInfo($"    TotalUnrealizedProfit = {x.UnrealizedPnl}");
            }
        }

        Global.AddInfo("  Positions: ");
        foreach (var x in accountInfo.Positions)
        {
            if (x.Quantity != 0)
            {
                AddServerInfo($"    {x.Symbol} = {x.Quantity}");
            }
        }
    }

    /// <summary>
    /// Turns a failed API result into an exception whose message names the method of the caller's
    /// stack frame plus the API error text, or an empty text when err is null. The retry checks in
    /// the order methods search this message, so the API text must stay in it.
    /// </summary>
    public void ValidateInfo(bool succ, CryptoExchange.Net.Objects.Error? err)
    {
        if (!succ)
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame stackFrame = stackTrace.GetFrame(1);
            System.Reflection.MethodBase methodInfo = stackFrame.GetMethod();
            string message = err?.Message ?? "";
            throw new Exception($"{methodInfo} Exception: {message}");
        }
    }

    /// <summary>
    /// Returns the futures exchange time; DoLoginKern uses it as its connectivity check.
    /// </summary>
    public async Task<DateTime> apiServerTime()
    {
        BinanceRestClient client = new BinanceRestClient();
        var info = await client.UsdFuturesApi.ExchangeData.GetServerTimeAsync();
        ValidateInfo(info.Success, info.Error);
        return info.Data;
    }
    public async Task<BinanceFuturesAccountInfo> apiAccount()
    {
        BinanceRestClient client = new BinanceRestClient();
        var info = await client.UsdFuturesApi.Account.GetAccountInfoV2Async();
        ValidateInfo(info.Success, info.Error);
        return info.Data;
    }
    /// <summary>
    /// Fetches one-minute spot klines for symbol between dt1 and dt2, keeping only each bar's open
    /// time and open price. A failed call is logged and yields an empty list rather than throwing.
    /// </summary>
    public override async Task<List<QuoteEntry>> apiKlineChuck(string symbol, DateTime dt1, DateTime dt2)
    {
        var client = new BinanceRestClient();
        var quotes = new List<QuoteEntry>();
        try
        {
            var info = await client.SpotApi.ExchangeData.GetKlinesAsync(symbol, KlineInterval.OneMinute, dt1, dt2);
            ValidateInfo(info.Success, info.Error);
            foreach (var kx in info.Data)
            {
                var qe = new QuoteEntry();
                qe.symbol = symbol;
                qe.timestamp = kx.OpenTime;
                qe.price = kx.OpenPrice;
                quotes.Add(qe);
            }
        }
        catch (Exception ex)
        {
            Global.AddInfo("API GetKlinesAsync failed. Exception: " + ex.Message);
        }
        return quotes;
    }
    /// <summary>
    /// Each aggregated trade from a futures or spot subscription becomes one QuoteEntry with the
    /// trade time and price, passed straight to 執行報價 on the socket callback.
    /// </summary>
    void AggregateTradeHandler(DataEvent<Binance.Net.Objects.Models.Spot.Socket.BinanceStreamAggregatedTrade> data)
    {
        var d = new QuoteEntry();
        d.symbol = data.Data.Symbol;
        d.timestamp = data.Data.TradeTime;
        d.price = data.Data.Price;

        執行報價(d);
    }

    /// <summary>
    /// Registered as the listen key expiry handler; it throws an exception carrying the text
    /// onListenKeyExpired.
    /// </summary>
    private void onListenKeyExpired(DataEvent<Binance.Net.Objects.Models.BinanceStreamEvent> obj)
    {
        throw new Exception("onListenKeyExpired");
    }

    /// <summary>
    /// Opens a user data stream over REST and keeps its listen key. It then subscribes on
    /// _socketClient with only the expiry handler set, leaving the other positional handlers null;
    /// either step failing throws through ValidateInfo.
    /// </summary>
    private async Task RegUserDataStreams()
    {
        BinanceRestClient client = new BinanceRestClient();
        var info = await client.UsdFuturesApi.Account.StartUserStreamAsync();
        ValidateInfo(info.Success, info.Error);
        _listenKey = info.Data;
        var info2 = await _socketClient.UsdFuturesApi.Account.SubscribeToUserDataUpdatesAsync(_listenKey, null, null, null, null, null, onListenKeyExpired, null, null, null);
        ValidateInfo(info2.Success, info2.Error);
    }
    private async Task DoSubscribeProducts()
    {
        AddServerInfo("BaseCoin = " + Global.account.BaseCoin);
        // A six-letter tradeCoin is read as two three-letter coins, each quoted against baseCoin
        // on the spot market. For example, ABCXYZ with USDT subscribes ABCUSDT and XYZUSDT.
        if (Global.tradeCoin.Length == 6)
        {
            string sym1 = Global.tradeCoin.Substring(0, 3) + Global.baseCoin;
            string sym2 = Global.tradeCoin.Substring(3, 3) + Global.baseCoin;
            await DoSubscribeSpotSymbol(sym1);
            await DoSubscribeSpotSymbol(sym2);
            // Records the subscribed symbols in the order they were registered.
            Global.quoteSymbols = new string[] { sym1, sym2 };
        }
        else if (!String.IsNullOrEmpty(Global.tradeCoin2))
        {
            // With a second trade coin, both coins are followed as futures symbols against
            // baseCoin.
            string sym1 = Global.tradeCoin + Global.baseCoin;
            string sym2 = Global.tradeCoin2 + Global.baseCoin;
            await DoSubscribeFuturesSymbol(sym1);
            await DoSubscribeFuturesSymbol(sym2);
            Global.quoteSymbols = new string[] { sym1, sym2 };
        }
        else
        {
            // Default mode: a single futures symbol.
            string sym1 = Global.tradeCoin + Global.baseCoin;
            await DoSubscribeFuturesSymbol(sym1);
            Global.quoteSymbols = new string[] { sym1 };
            // Premium index mode adds a Binance spot BTCUSDT feed and the Coinbase local feed; the
            // two index handlers pair them.
            if (Global.premiumIndex)
            {
                String sym = "BTC";
                await DoSubscribeBinanceIndex(sym);
                await DoCoinbaseConnect();
            }
        }
    }

    private async Task DoSubscribeFuturesSymbol(String symbol)
    {
        var info = await _socketClient.UsdFuturesApi.ExchangeData.SubscribeToAggregatedTradeUpdatesAsync(symbol, AggregateTradeHandler);
        ValidateInfo(info.Success, info.Error);
        AddServerInfo($"Futures {symbol} is registered.");
    }
    private async Task DoSubscribeSpotSymbol(String symbol)
    {
        var info = await _socketClient.SpotApi.ExchangeData.SubscribeToAggregatedTradeUpdatesAsync(symbol, AggregateTradeHandler);
        ValidateInfo(info.Success, info.Error);
        AddServerInfo($"Spot {symbol} is registered.");
    }

    /// <summary>
    /// Appends USDT and routes trades to BinanceIndexHandler instead of AggregateTradeHandler, so
    /// they are paired rather than quoted directly.
    /// </summary>
    private async Task DoSubscribeBinanceIndex(String sym)
    {
        String symbol = sym + "USDT";
        var info = await _socketClient.SpotApi.ExchangeData.SubscribeToAggregatedTradeUpdatesAsync(symbol, BinanceIndexHandler);
        ValidateInfo(info.Success, info.Error);
        AddServerInfo($"Binance Index {symbol} is registered.");
    }

    private async Task DoUnsubscribeProducts()
    {
        await DoUnsubscribeBinance();
        await DoUnsubscribeCoinbase();
    }

    /// <summary>
    /// Unsubscribes and disposes the socket client, trying up to five times about a second apart.
    /// After the fifth failure it reports through the monitor and ClsUtil.TeleString and stops,
    /// leaving _socketClient set, so the loop always ends.
    /// </summary>
    private async Task DoUnsubscribeBinance()
    {
        int retry = 0;
        while (_socketClient != null)
        {
            try
            {
                await _socketClient.UnsubscribeAllAsync();
                _socketClient.Dispose();
                // Setting null both ends the while loop and lets the next login create a new
                // client.
                _socketClient = null;
                AddServerInfo("Binance symbols are unregistered.");
                break;
            }
            catch (Exception ex)
            {
                retry += 1;
                string msg = "DoUnsubscribeProducts exeception: " + ex.Message;
                if (retry < 5)
                {
                    msg += $" -- retry {retry}";
                    AddServerInfo(msg);
                    _ = Global.monitor.SendMessage(msg);
                    await Task.Delay(1001);
                    continue;
                }
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
                break;
            }
        }
    }

    WebSocket4Net.WebSocket _socketCoinbase;

    /// <summary>
    /// Opens a socket to the local endpoint only when none exists, wiring the ticker, error and
    /// close handlers before Open. The log line is written as soon as Open is called, before any
    /// message arrives.
    /// </summary>
    private async Task DoSubscribeCoinbaseIndex(String sym)
    {
        if (_socketCoinbase == null)
        {
            String url = "ws://localhost:6789";
            _socketCoinbase = new WebSocket4Net.WebSocket(url);
            _socketCoinbase.MessageReceived += CoinbaseIndexHandler;
            _socketCoinbase.Error += CoinbaseErrorHandler;
            _socketCoinbase.Closed += CoinbaseCloseHandler;
            // Cleared before opening, so any later close that was not requested triggers a
            // reconnect in CoinbaseCloseHandler.
            _canCloseCoinbase = false;
            _socketCoinbase.Open();
            await Task.Delay(0);

            AddServerInfo($"Coinbase Index BTC-USD is registered.");
        }
    }

    /// <summary>
    /// True only while DoUnsubscribeCoinbase is disposing the socket on purpose;
    /// CoinbaseCloseHandler reconnects when it is false.
    /// </summary>
    bool _canCloseCoinbase;

    private async void CoinbaseCloseHandler(object? sender, EventArgs e)
    {
        AddServerInfo($"Coinbse closed with canclose={_canCloseCoinbase}");
        if (!_canCloseCoinbase)
            await DoCoinbaseConnect();
    }

    /// <summary>
    /// Every socket error triggers DoCoinbaseConnect; if a retry loop is already running, that call
    /// returns at once.
    /// </summary>
    private async void CoinbaseErrorHandler(object? sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        AddServerInfo($"Coinbse error with msg={e.Exception}");
        AddServerInfo("Try to run 'python CoinbaseSocket.py' locally first.");
        await DoCoinbaseConnect();
    }
    /// <summary>
    /// Makes up to ten connection attempts of about 15 seconds each (5 before opening, 10 after)
    /// and stops once CoinbaseIndexHandler has parsed a ticker. For example, a ticker arriving
    /// during the third attempt ends the loop after that attempt's 10-second wait.
    /// </summary>
    public override async Task DoCoinbaseConnect()
    {
        if (_coinbaseConnnecting) return;

        try
        {
            _coinbaseConnnecting = true;
            // Reset so that only a ticker received after this point counts as success.
            _coinbaseConnnectedSuccess = false;
            int tryCount = 0;
            while (!_coinbaseConnnectedSuccess && tryCount < 10)
            {
                tryCount += 1;
                await _CoinbaseConnectImp();
                await Task.Delay(10000);
            }
            if (!_coinbaseConnnectedSuccess)
            {
                AddServerInfo($"Failed to connnect coinbase server with {tryCount} times.");
            }
        }
        finally
        {
            // Cleared in finally, so an exception from an attempt still lets later close or error
            // events start a new loop.
            _coinbaseConnnecting = false;
        }
    }

    /// <summary>
    /// Closes any existing socket, waits 5 seconds, then opens a new one.
    /// </summary>
    private async Task _CoinbaseConnectImp()
    {
        String sym = "BTC";
        await DoUnsubscribeCoinbase();
        await Task.Delay(5000);
        await DoSubscribeCoinbaseIndex(sym);
    }

    private async Task DoUnsubscribeCoinbase()
    {
        if (_socketCoinbase != null)
        {
            // Set before Dispose, so the Closed event this raises does not start another
            // reconnect.
            _canCloseCoinbase = true;
            _socketCoinbase.Dispose();
            _socketCoinbase = null;
            AddServerInfo("Coinbase symbols are unregistered.");
            await Task.Delay(0);
        }
    }

    /// <summary>
    /// Static, so every instance's pairing dictionary access shares one lock; _quoted_ts and the
    /// _last_ fields are read and written outside it.
    /// </summary>
    static private readonly object _index_lock = new object();
    /// <summary>
    /// Minute of day (hour * 60 + minute) of the last emitted pair; -1 until the first index trade
    /// or ticker.
    /// </summary>
    private int _quoted_ts = -1;
    /// <summary>
    /// Second of day of the last Binance index trade handled; later trades in the same second are
    /// dropped.
    /// </summary>
    private int _last_binance = -1;
    /// <summary>
    /// Same for Coinbase tickers.
    /// </summary>
    private int _last_coinbase = -1;

    /// <summary>
    /// Unmatched half-pairs, keyed by source letter and second of day, such as B47142 for a Binance
    /// trade at 13:05:42. The dictionary is emptied whenever a pair is emitted.
    /// </summary>
    Dictionary<String, QuoteEntry> _dictQuote = new Dictionary<string, QuoteEntry>();

    /// <summary>
    /// Pairs the first BTCUSDT trade of each second with the Coinbase ticker of the same second,
    /// putting the Binance price in price and the Coinbase price in price2.
    /// </summary>
    void BinanceIndexHandler(DataEvent<Binance.Net.Objects.Models.Spot.Socket.BinanceStreamAggregatedTrade> data)
    {
        DateTime dt = data.Data.TradeTime;
        // Example: a trade at 13:05:42 gives hm = 785 and s = 785 * 60 + 42 = 47142.
        int hm = dt.Hour * 60 + dt.Minute;
        int s = hm * 60 + dt.Second;
        if (s == _last_binance) return;
        _last_binance = s;
        // _quoted_ts == -1 for the first time only.
        if (_quoted_ts == -1 || _quoted_ts == hm)
        {
            // While the minute equals the last emitted one, nothing is stored, so at most one pair
            // is emitted per minute. The very first trade only records its minute.
            _quoted_ts = hm;
        }
        else
        {
            QuoteEntry qe;
            bool matched = false;
            lock (_index_lock)
            {
                string binanceKey = $"B{s}";
                string coinbaseKey = $"C{s}";
                // A waiting Coinbase entry completes the pair. The emitted entry keeps the
                // Coinbase timestamp, because the side that arrived first supplies the timestamp.
                if (_dictQuote.ContainsKey(coinbaseKey))
                {
                    qe = _dictQuote[coinbaseKey];
                    qe.price = data.Data.Price;

                    _dictQuote.Clear();
                    _quoted_ts = hm;
                    matched = true;
                }
                else
                {
                    qe = new QuoteEntry();
                    qe.symbol = "PINDEX";
                    qe.timestamp = dt;
                    qe.price = data.Data.Price;
                    _dictQuote[binanceKey] = qe;
                }
            }
            // 執行報價 is called outside the lock.
            if (matched)
                執行報價(qe);
        }
    }

    /// <summary>
    /// Mirror of BinanceIndexHandler for Coinbase messages; anything that does not parse as a
    /// TickerEvent is ignored.
    /// </summary>
    void CoinbaseIndexHandler(object? sender, WebSocket4Net.MessageReceivedEventArgs e)
    {
        if (Coinbase.Pro.WebSockets.WebSocketHelper.TryParse(e.Message, out var info))
            if (info is Coinbase.Pro.Models.TickerEvent d)
            {
                // Any parsed ticker marks the connection as working, even one dropped below as a
                // same-second duplicate.
                _coinbaseConnnectedSuccess = true;
                // This clock time and the Binance trade time must yield the same second of day for
                // the B and C keys to match.
                DateTime dt = d.Time.DateTime;
                int hm = dt.Hour * 60 + dt.Minute;
                int s = hm * 60 + dt.Second;
                if (s == _last_coinbase) return;
                _last_coinbase = s;

                if (_quoted_ts == -1 || _quoted_ts == hm)     // for the first time only.
                {
                    _quoted_ts = hm;
                    return;
                }

                QuoteEntry qe;
                bool matched = false;
                lock (_index_lock)
                {
                    string binanceKey = $"B{s}";
                    string coinbaseKey = $"C{s}";
                    if (_dictQuote.ContainsKey(binanceKey))
                    {
                        qe = _dictQuote[binanceKey];
                        // The emitted entry keeps the Binance timestamp and price, adding the
                        // Coinbase price as price2.
                        qe.price2 = d.Price;

                        _dictQuote.Clear();
                        _quoted_ts = hm;
                        matched = true;
                    }
                    else
                    {
                        qe = new QuoteEntry();
                        qe.symbol = "PINDEX";
                        qe.timestamp = dt;
                        qe.price2 = d.Price;
                        _dictQuote[coinbaseKey] = qe;
                    }
                }
                if (matched)
                    執行報價(qe);
            }
    }

    /// <summary>
    /// Downloads up to 1000 hourly kline rows for symbol from the live USD futures REST address;
    /// being static, it does not consult the testnet flag. Element 0 of each row is the open time
    /// in Unix milliseconds and element 1 the open price, and symbol is not set on the entries. A
    /// failure midway returns the rows parsed so far.
    /// </summary>
    public static async Task<List<QuoteEntry>> apiKlineChuckBinance(string symbol)
    {
        string url = "";
        string endpoint = BinanceEnvironment.Live.UsdFuturesRestAddress + "/fapi/v1/klines?";
        var quotes = new List<QuoteEntry>();
        try
        {
            string parameters = $"symbol={symbol}&interval=1h&limit=1000";
            url = endpoint + parameters;
            Global.AddInfo("Get " + parameters);
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();

                string responseBody = await response.Content.ReadAsStringAsync();
                JArray jsonArray = JArray.Parse(responseBody);

                foreach (JToken item in jsonArray)
                {
                    QuoteEntry qe = new QuoteEntry()
                    {
                        timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)item[0]).UtcDateTime,
                        price = (decimal)item[1],
                    };
                    qe.price2 = 0.0m;
                    quotes.Add(qe);
                }
            }
        }
        catch (Exception ex)
        {
            Global.AddInfo("API " + url + " failed. Exception: " + ex.Message);
        }
        return quotes;
    }

    /// <summary>
    /// The DateTimeOffset constructor applies the local offset for Local or Unspecified kinds and
    /// zero for Utc, so an unspecified value is read as local time. The result is milliseconds
    /// since the Unix epoch.
    /// </summary>
    public static long ConvertToBinanceTimestamp(DateTime dateTime)
    {
        DateTimeOffset dto = new DateTimeOffset(dateTime);
        return dto.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Places a futures market order and returns its exchange id as text, or "" for zero quantity
    /// or after a failure that has been reported.
    /// </summary>
    public override async Task<string> DoMarketOrder(ClsOrder order)
    {
        if (order.qty == 0)
            return "";

        string coin = order.coin;
        string basecoin = order.basecoin;
        string symbol = coin + basecoin;
        // The sign of qty picks the side and its absolute value the size; for example, -0.5 sells
        // 0.5.
        OrderSide bs = order.qty > 0 ? OrderSide.Buy : OrderSide.Sell;
        decimal qty = Math.Abs(order.qty);

        // Example: day 7 at 14:03:22.1234 gives 071403221234.
        string tstr = DateTime.Now.ToString("ddHHmmssffff");
        string brokerId = _no_brokerkey ? null : brokerIdPrefix + Global.auth.packerId + "-" + tstr;

        BinanceRestClient client = new BinanceRestClient();

        try
        {
            int retried = 0;
            // One retried counter serves both retryable groups, so at most five attempts are made
            // in total. Timestamp and internal errors wait 100 ms, rate and overload errors wait 5
            // seconds, and any other error or the fifth failure is rethrown.
            while (true)
            {
                try
                {
                    var info = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, bs, FuturesOrderType.Market, qty, null, positionSide: null, newClientOrderId: brokerId);
                    ValidateInfo(info.Success, info.Error);

                    AddServerInfo($"Market Order: {info.Data.Id} {info.Data.ClientOrderId}");
                    return info.Data.Id.ToString();
                }
                catch (Exception e)
                {
                    string msg1 = "Timestamp for this request";
                    string msg2 = "Internal error;";
                    string msg3 = "Too many new orders";
                    string msg4 = "overloaded with other requests";
                    if (e.Message.Contains(msg1) || e.Message.Contains(msg2))  // try again
                    {
                        retried += 1;
                        if (retried < 5)
                        {
                            await Global.monitor.SendMessage($"DoMarketOrder retry {retried}. {e.Message}");
                            await Task.Delay(100);
                            continue;
                        }
                    }
                    else if (e.Message.Contains(msg3) || e.Message.Contains(msg4))
                    {
                        retried += 1;
                        if (retried < 5)
                        {
                            await Global.monitor.SendMessage($"DoMarketOrder retry {retried}. {e.Message}");
                            await Task.Delay(5000);
                            continue;
                        }
                    }
                    // The rethrow reaches the outer catch, which reports to the log, monitor and
                    // TeleString and returns "".
                    throw;  // 重新抛出异常
                }
            }
        }
        catch (Exception e)
        {
            String msg = "DoMarketOrder exception: " + e.Message;
            AddServerInfo(msg);
            _ = Global.monitor.SendMessage(msg);
            _ = ClsUtil.TeleString(msg);
            return "";
        }
    }

    /// <summary>
    /// Places a GTC limit order at the near side of the book, then polls it and moves the price
    /// until it fills. Returns the order id on a fill, or "" after reporting an error through
    /// SmartLimitOrderError.
    /// </summary>
    public override async Task<string> DoSmartLimitOrder(ClsOrder order)
    {
        if (order.qty == 0)
            return "";
        
        String coin = order.coin;
        String basecoin = order.basecoin;
        String symbol = coin + basecoin;
        decimal bs_sign = order.qty;
        OrderSide bs = order.qty > 0 ? OrderSide.Buy : OrderSide.Sell;
        decimal qty = Math.Abs(order.qty);

        // Number of polls to wait before stepping the price; zero or less disables stepping.
        decimal timeout = Global.workGroup.等單時間;
        decimal unit = Global.setting.GetUnit(coin);
        // Price step used after the wait; for example, unit 100 gives 1 / 10 / 100 = 0.001.
        decimal unit_half = 1m / 10m / unit;

        string tstr = DateTime.Now.ToString("ddHHmmssffff");
        string brokerId = _no_brokerkey ? null : brokerIdPrefix + Global.auth.packerId + "-" + tstr;

        BinanceRestClient client = new BinanceRestClient();

        try
        {
            var info0 = await client.UsdFuturesApi.ExchangeData.GetOrderBookAsync(symbol, 5);
            if (!info0.Success)
            {
                SmartLimitOrderError($"GetOrderBookAsync code={info0.Error?.Code} msg={info0.Error?.Message}");
                return "";
            }

            // Buys rest at the best bid and sells at the best ask, so the order starts on the
            // passive side.
            decimal price = bs_sign > 0 ? info0.Data.Bids.First().Price : info0.Data.Asks.First().Price;
            // Keeps the starting price for the edit log line.
            decimal oprice = price;
            DateTime ord_time = DateTime.Now;

            const String strOverloaded = "overloaded with other requests";
            int retried = 0;
            while (true)
            {
                var info = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, bs,
                    FuturesOrderType.Limit, qty, price, null, TimeInForce.GoodTillCanceled, null,
                    brokerId);
                if (!info.Success)
                {
                    var emsg = info.Error?.Message ?? "Unknown Error";
                    // Only overload errors are retried, 5 seconds apart, while retried is at most
                    // 5, so up to six retries. Any other placement failure ends the call with an
                    // error report.
                    if (retried <= 5 && emsg.Contains(strOverloaded))
                    {
                        retried += 1;
                        await Global.monitor.SendMessage($"DoSmartLimitOrder retry {retried}. {emsg}");
                        await Task.Delay(5000);
                        continue;
                    }
                    SmartLimitOrderError($"PlaceOrderAsync code={info.Error?.Code} msg={emsg}");
                    return "";
                }

                long id = info.Data.Id;
                bool filled = false;
                int i = 0;
                // Polls about once a second. A failed status or book read is reported and skipped,
                // and the loop ends only on a fill, a failed edit or an exception.
                while (!filled)
                {
                    Thread.Sleep(1000);
                    // i counts polls, and the timeout is compared against this count.
                    i++;

                    var info2 = await client.UsdFuturesApi.Trading.GetOrderAsync(symbol, id);
                    if (!info2.Success)
                    {
                        SmartLimitOrderError($"GetOrderAsync code={info2.Error?.Code} msg={info2.Error?.Message}");
                        continue;
                    }
                    var st = info2.Data.Status;
                    if (st == OrderStatus.Filled)
                    {
                        filled = true;
                        var diff = DateTime.Now - ord_time;
                        Global.AddInfo($"SmartLimitOrder filled with id = {id} after {diff.TotalSeconds:0.00} seconds.");
                        return id.ToString();
                    }

                    var info0b = await client.UsdFuturesApi.ExchangeData.GetOrderBookAsync(symbol, 5);
                    if (!info0b.Success)
                    {
                        SmartLimitOrderError($"GetOrderBookAsync code={info0b.Error?.Code} msg={info0b.Error?.Message}");
                        continue;
                    }
                    decimal price2 = bs_sign > 0 ? info0b.Data.Bids.First().Price : info0b.Data.Asks.First().Price;
                    // 有設定等單換價時間
                    if (timeout > 0 && i > timeout)
                    {
                        // After more than timeout polls, each poll moves the price one step beyond
                        // the current best toward the other side. For example, with timeout 10 and
                        // step 0.001, a buy on poll 11 with best bid 25.000 is repriced to 25.001.
                        price2 = price2 + unit_half * (bs_sign > 0 ? 1 : -1);
                        Global.AddInfo($"SmartLimitOrder has wait {timeout} seconds. Change price to ${price2}");
                    }
                    // Edits only when the price differs; a successful edit stores the new price so
                    // the same price is not sent again.
                    if (price2 != price)
                    {
                        var info3 = await client.UsdFuturesApi.Trading.EditOrderAsync(symbol, bs, qty, price2, orderId: id);
                        if (info3.Success)
                        {
                            String aa = bs_sign > 0 ? "Buy" : "Sell";
                            Global.AddInfo($"{aa} order {info3.Data.Id} modified {symbol} from {oprice}/{price} -> {price2}.");
                            price = price2;
                        }
                        else
                        {
                            // On code -2013 the price stays as it was and polling continues. Any
                            // other edit failure returns "" without cancelling, leaving the order
                            // open on the exchange.
                            if (info3.Error?.Code != -2013)
                            {
                                Global.AddInfo($"Failed to move price {price} -> {price2}");
                                SmartLimitOrderError($"EditOrderAsync code={info3.Error?.Code} msg={info3.Error?.Message}");
                                return "";
                            }
                        }
                    }
                }
                return "";
            }
        }
        catch (Exception e)
        {
            SmartLimitOrderError("exception="+e.Message);
            return "";  // can be canceled manully
        }
    }

    /// <summary>
    /// Prefixes the message and sends it to the log, the monitor and TeleString; the last two are
    /// not awaited.
    /// </summary>
    void SmartLimitOrderError(String msg)
    {
        msg = "SmartLimitOrder Error: " + msg;
        AddServerInfo(msg);
        _ = Global.monitor.SendMessage(msg);
        _ = ClsUtil.TeleString(msg);
    }

    /// <summary>
    /// Places a GTC limit order at order.price and returns its id, or "" on zero quantity or
    /// failure. Retries work as in DoMarketOrder, except that only "Too many new orders" waits 5
    /// seconds and overload errors are not retried.
    /// </summary>
    public override async Task<string> DoLimitOrder(ClsOrder order)
    {
        if (order.qty == 0)
            return "";
        
        String coin = order.coin;
        String basecoin = order.basecoin;
        String symbol = coin + basecoin;
        OrderSide bs = order.qty > 0 ? OrderSide.Buy : OrderSide.Sell;
        decimal qty = Math.Abs(order.qty);
        decimal price = order.price;

        string tstr = DateTime.Now.ToString("ddHHmmssffff");
        string brokerId = _no_brokerkey ? null : brokerIdPrefix + Global.auth.packerId + "-" + tstr;

        BinanceRestClient client = new BinanceRestClient();

        try
        {
            int retried = 0;
            while (true)
            {
                try
                {
                    var info = await client.UsdFuturesApi.Trading.PlaceOrderAsync(symbol, bs,
                        FuturesOrderType.Limit, qty, price, null, TimeInForce.GoodTillCanceled, null,
                        brokerId);
                    ValidateInfo(info.Success, info.Error);

                    AddServerInfo($"Limit Order: {info.Data.Id} {info.Data.ClientOrderId}");
                    return info.Data.Id.ToString();
                }
                catch (Exception e)
                {
                    string msg1 = "Timestamp for this request";
                    string msg2 = "Internal error;";
                    string msg3 = "Too many new orders";
                    if (e.Message.Contains(msg1) || e.Message.Contains(msg2))  // try again
                    {
                        retried += 1;
                        if (retried < 5)
                        {
                            await Global.monitor.SendMessage($"DoLimitOrder retry {retried}. {e.Message}");
                            await Task.Delay(100);
                            continue;
                        }
                    }
                    else if (e.Message.Contains(msg3))
                    {
                        retried += 1;
                        if (retried < 5)
                        {
                            await Global.monitor.SendMessage($"DoLimitOrder retry {retried}. {e.Message}");
                            await Task.Delay(5000);
                            continue;
                        }
                    }
                    throw;  // 重新抛出异常
                }
            }
        }
        catch (Exception e)
        {
            String msg = "DoLimitOrder exception: " + e.Message;
            AddServerInfo(msg);
            _ = Global.monitor.SendMessage(msg);
            _ = ClsUtil.TeleString(msg);
            return "";
        }
    }

    /// <summary>
    /// Cancels by numeric id. A non-numeric orderId makes long.Parse throw, and that error, like an
    /// API error, is only logged: it is neither sent to the monitor nor rethrown.
    /// </summary>
    public override async Task DoCancelOrder(String symbol, String orderId)
    {
        BinanceRestClient client = new BinanceRestClient();

        try
        {
            var info = await client.UsdFuturesApi.Trading.CancelOrderAsync(symbol, long.Parse(orderId));
            ValidateInfo(info.Success, info.Error);

            AddServerInfo($"Cancel Order: {info.Data.Id}");
        }
        catch (Exception e)
        {
            String msg = "DoCancelOrder exception: " + e.Message;
            AddServerInfo(msg);
        }
    }
}
