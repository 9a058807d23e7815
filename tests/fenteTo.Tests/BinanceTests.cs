using System.Reflection;
using Binance.Net.Clients;
using CryptoExchange.Net.Authentication;
using fenteTo;
using Xunit;

namespace fenteTo.Tests
{
    public class BinanceTests
    {
        /// <summary>
        /// Order matters here: the worker must be in the store before LoadPackerData reads it, and
        /// the group starts only after loading. The strategy returned is the group's first worker,
        /// which is the only one stored.
        /// </summary>
        private static async Task<StgBase> Load(TestStore store, Dictionary<string, object> stg, string strategy = "JustTrade")
        {
            store.PutWorker(1, strategy, stg);
            await Global.firestore.LoadPackerData("7", "s1");
            Global.workGroup.Start();
            return Global.workGroup[0];
        }

        /// <summary>
        /// Sums the quantity over every position entry the exchange reports for the symbol, so a
        /// short reads negative (5 units short gives -0.005). The client is built with the default
        /// options, so it uses whatever address and key those hold.
        /// </summary>
        private static async Task<decimal> Position(string symbol)
        {
            var info = await new BinanceRestClient().UsdFuturesApi.Account.GetAccountInfoV2Async();
            return info.Data.Positions.Where(p => p.Symbol == symbol).Sum(p => p.Quantity);
        }

        /// <summary>
        /// Each case sets 交易貨幣 and, when there is a second coin, 雙幣 and 第二貨幣. The expected list
        /// keeps its order, so a pair name such as ETHBTC is split into ETHUSDT followed by
        /// BTCUSDT.
        /// </summary>
        [Theory]
        [InlineData("BTC", null, "BTCUSDT")]
        [InlineData("BTC", "ETH", "BTCUSDT,ETHUSDT")]
        [InlineData("ETHBTC", null, "ETHUSDT,BTCUSDT")]
        public async Task Login_subscribes_the_quote_symbols(string coin, string coin2, string symbols)
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            var stg = new Dictionary<string, object> { ["交易貨幣"] = coin };
            if (coin2 != null) { stg["雙幣"] = "使用"; stg["第二貨幣"] = coin2; }
            await Load(store, stg);

            await Global.agent.DoLogin(Global.account);

            Assert.True(Global.agent.IsLogin);
            Assert.Equal(symbols, string.Join(",", Global.quoteSymbols));
        }

        [Fact]
        public async Task A_testnet_account_subscribes_on_the_testnet_address()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            await Load(store, new Dictionary<string, object>());
            Global.account.Broker = "testnet";
            Environment.SetEnvironmentVariable("BINANCE_TESTNET_STANDIN_URL", $"http://localhost:{StandIns.ExchangePort}");
            Environment.SetEnvironmentVariable("BINANCE_STANDIN_URL", "http://localhost:15099");
            try
            {
                await Global.agent.DoLogin(Global.account);

                Assert.True(Global.agent.IsLogin);
                Assert.Equal(1, standIns.Subscribers("btcusdt@aggTrade"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BINANCE_STANDIN_URL", $"http://localhost:{StandIns.ExchangePort}");
            }
        }

        [Fact]
        public async Task A_login_that_succeeds_on_its_retry_keeps_one_quote_subscription()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            await Load(store, new Dictionary<string, object>());
            Global.account.APIKey = "unknownApiKey0002abcdef";

            var login = Global.agent.DoLogin(Global.account);
            // The first attempt subscribes, then the exchange refuses the key; the retry comes 15 to 20 s later with a key it takes.
            Assert.True(await StandIns.WaitFor(() => standIns.Subscribers("btcusdt@aggTrade") == 1));
            await Task.Delay(1000);
            BinanceRestClient.SetDefaultOptions(o => o.ApiCredentials = new ApiCredentials(StandIns.ApiKey, StandIns.Secret));
            await login;

            Assert.True(Global.agent.IsLogin);
            // The count must still be one after the retry: logging in a second time must not add
            // another subscription to the stream.
            Assert.True(await StandIns.WaitFor(() => standIns.Subscribers("btcusdt@aggTrade") == 1));
        }

        [Fact]
        public async Task A_real_trade_of_the_group_places_a_market_order_on_the_exchange()
        {
            await using var standIns = await StandIns.Start("2026-12-14 00:00:00,BTCUSDT,100000\n2026-12-14 00:01:00,BTCUSDT,100100");
            using var store = new TestStore();
            var stg = await Load(store, new Dictionary<string, object> { ["模式"] = "實單", ["固定口數"] = 2 });
            Global.systemReady = true;

            await Global.agent.DoLogin(Global.account);

            // Polls until sub-strategy 0 has a trade carrying an order id, which happens once the
            // scripted trades have reached the strategy after login.
            Assert.True(await StandIns.WaitFor(() => stg.listTrade.Any(t => t.子策略 == 0 && !string.IsNullOrEmpty(t.OrderId))));
            var trade = stg.listTrade.Single(t => t.子策略 == 0);
            Assert.Equal("BUY", trade.動作);
            Assert.Matches("^[0-9]+$", trade.OrderId);
            // 固定口數 2 shows up as a position of 0.002 BTCUSDT, which is 0.001 per unit.
            Assert.Equal(0.002m, await Position("BTCUSDT"));
        }

        [Fact]
        public async Task Split_orders_send_每次下單口數_slices_and_join_their_ids()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            var stg = await Load(store, new Dictionary<string, object> { ["模式"] = "實單", ["固定口數"] = -5, ["下單流控"] = "分散下單", ["每次下單口數"] = 2, ["下單頻率"] = 1 });
            Global.systemReady = true;

            await Global.agent.DoLogin(Global.account);

            // -5 units sent 2 at a time make slices of 2, 2 and 1. The trade's OrderId therefore
            // holds three ids joined by commas, and the net position comes to -0.005.
            Assert.True(await StandIns.WaitFor(() => stg.listTrade.Any(t => t.子策略 == 0 && t.OrderId.Split(',').Length == 3)));
            Assert.Equal(-0.005m, await Position("BTCUSDT"));
        }

        [Fact]
        public async Task Smart_limit_order_follows_the_best_bid_until_it_fills()
        {
            // The bid moves up with the second trade; the third trade comes down to the re-priced bid.
            await using var standIns = await StandIns.Start("2026-12-14 00:00:00,BTCUSDT,100000\n2026-12-14 00:00:01,BTCUSDT,100000\n" +
                "2026-12-14 00:00:02,BTCUSDT,100100\n2026-12-14 00:00:03,BTCUSDT,100050", pace: 2000);
            using var store = new TestStore();
            await Load(store, new Dictionary<string, object>());
            await Global.agent.DoLogin(Global.account);

            // The status is checked right after this returns, so the call is expected to wait
            // until the order fills.
            var id = await Global.agent.DoSmartLimitOrder(new ClsOrder { coin = "BTC", basecoin = "USDT", qty = 0.003m });

            // The id must not be empty; it is then parsed as the exchange's numeric order id so
            // the order can be read back.
            Assert.NotEqual("", id);
            var order = await new BinanceRestClient().UsdFuturesApi.Trading.GetOrderAsync("BTCUSDT", long.Parse(id));
            Assert.Equal(Binance.Net.Enums.OrderStatus.Filled, order.Data.Status);
            Assert.Equal(0.003m, await Position("BTCUSDT"));
        }

        [Fact]
        public async Task Stopping_the_second_coins_item_cancels_its_order_on_that_coin()
        {
            await using var standIns = await StandIns.Start("2026-12-14 00:00:00,BTCUSDT,100000\n2026-12-14 00:00:00,ETHUSDT,3000");
            using var store = new TestStore();
            var stg = await Load(store, new Dictionary<string, object> { ["雙幣"] = "使用", ["第二貨幣"] = "ETH" }, "簡單均線");
            await Global.agent.DoLogin(Global.account);
            // A limit at 2000 while the script has ETHUSDT trading at 3000, so the order stays
            // open until the stop cancels it.
            var id = await Global.agent.DoLimitOrder(new ClsOrder { coin = "ETH", basecoin = "USDT", qty = 0.01m, price = 2000 });
            // listStgItem[1] is the second coin's item. The order id is set on it by hand so that
            // StopStgItem has an order to cancel.
            var item = stg.listStgItem[1];
            item.orderId = long.Parse(id);

            await stg.StopStgItem(item, DateTime.Now);

            var order = await new BinanceRestClient().UsdFuturesApi.Trading.GetOrderAsync("ETHUSDT", long.Parse(id));
            Assert.Equal(Binance.Net.Enums.OrderStatus.Canceled, order.Data.Status);
            // After the cancel, StopStgItem is expected to reset orderId to 0.
            Assert.Equal(0, item.orderId);
        }

        [Fact]
        public async Task Hourly_klines_come_from_the_futures_address_of_the_environment()
        {
            await using var standIns = await StandIns.Start(history: "2026-12-13 22:00:00,BTCUSDT,99000\n2026-12-13 23:00:00,BTCUSDT,99500\n2026-12-13 23:00:00,ETHUSDT,3000");

            // Called without any login. The history also holds an ETHUSDT row, but only the two
            // BTCUSDT rows come back, in time order.
            var klines = await ClsBrokerBinance.apiKlineChuckBinance("BTCUSDT");

            Assert.Equal(new[] { 99000m, 99500m }, klines.Select(k => k.price));
            // The kline time is the history time read as UTC.
            Assert.Equal(new DateTime(2026, 12, 13, 23, 0, 0, DateTimeKind.Utc), klines[1].timestamp);
        }

        [Fact]
        public async Task A_watchdog_timer_started_again_after_a_stop_ticks_alone()
        {
            using var store = new TestStore();
            var broker = new ClsBroker(Global.agent, Global.account);
            typeof(ClsAgent).GetField("_broker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Global.agent, broker);
            try
            {
                // StartTimer runs on a pool thread because the test does not wait on it; one
                // second later the timer is stopped and then started again.
                _ = Task.Run(() => Global.agent.StartTimer());
                await Task.Delay(1000);
                Global.agent.StopTimer();
                _ = Task.Run(() => Global.agent.StartTimer());
                await Task.Delay(11500);

                // The stopped loop still ticks once (at 5 s); the new one at 6 s and 11 s.
                Assert.Equal(3, broker.timeoutCount);
            }
            finally
            {
                // DoLogout runs even when the assertion fails.
                await Global.agent.DoLogout();
            }
        }
    }
}
