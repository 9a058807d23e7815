/*
 * Runs each strategy end to end. TestStore holds the StgPool documents, StandIns serves the
 * exchange and hourly history, Load builds and starts Global.workGroup, and Quote pushes prices
 * through StgGroup.DoQuote. Results are read from the strategy's own trades with 子策略 0, which
 * Trades renders as coin:action plus lots. Its net values and stored documents are checked too.
 */
using fenteTo;
using Xunit;

namespace fenteTo.Tests
{
    /// <summary>Each strategy as LoadPackerData builds it, fed through StgGroup.DoQuote as the broker feeds it.</summary>
    public class StrategyTests
    {
        /// <summary>
        /// Ten hourly rows for BTCUSDT and ETHUSDT, one time,symbol,price line each, on the day
        /// before the quotes. PreData reads them back through StandIns in the StgDual tests.
        /// </summary>
        private static readonly string History = string.Concat(new[] { 99000, 99200, 98900, 99100, 99300, 99000, 99200, 99100, 99300, 99400 }
            .Select((p, i) => $"2026-12-13 {14 + i}:00:00,BTCUSDT,{p}\n2026-12-13 {14 + i}:00:00,ETHUSDT,{new[] { 3000, 3010, 2990, 3000, 3020, 3010, 3000, 2990, 3000, 3010 }[i]}\n"));

        private static async Task<List<StgBase>> Load(TestStore store, string strategy, params Dictionary<string, object>[] workers)
        {
            for (int i = 0; i < workers.Length; i++)
                store.PutWorker(i + 1, strategy, workers[i]);
            await Global.firestore.LoadPackerData("7", "s1");
            Global.workGroup.Start();
            // A group with IsDual subscribes both symbols so that DoQuote can pair them, and
            // Global.systemReady lets quotes through the slot filter.
            Global.quoteSymbols = Global.workGroup.IsDual ? new[] { "BTCUSDT", "ETHUSDT" } : new[] { "BTCUSDT" };
            Global.systemReady = true;
            return Global.workGroup.ToList();
        }

        private static Task Quote(string time, decimal price, string symbol = "BTCUSDT") =>
            Global.workGroup.DoQuote(new QuoteEntry { timestamp = DateTime.Parse(time), symbol = symbol, price = price });

        private static string Trades(StgBase stg) => string.Join(" ", stg.listTrade.Where(t => t.子策略 == 0).Select(t => $"{t.幣別}:{t.動作}{t.口數}"));

        [Fact]
        public async Task StgBDS_draws_an_item_enters_long_above_多進場_and_takes_profit()
        {
            // StandIns is declared before TestStore, so the store is disposed first and the agent
            // logout runs last.
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            var stg = (StgBDS) (await Load(store, "BDS", new Dictionary<string, object>
            {
                ["BD線畫線日"] = "每n分", ["BD線每n分"] = 5, ["多進場"] = "0.1%", ["空進場"] = "0.1%", ["停損比"] = "0.2%", ["啟動移停比"] = "0.5%", ["直接停利比"] = "0.3%",
            }))[0];

            await Quote("2026-12-14 00:05:00", 100000);
            await Quote("2026-12-14 00:06:00", 100100);
            // 100100 is 0.1% above the 00:05 quote, matching 多進場. 100400 is 300 above that entry,
            // matching 直接停利比 0.3%.
            await Quote("2026-12-14 00:07:00", 100400);

            var item = Assert.IsType<StgItemBDS>(Assert.Single(stg.listStgItem));
            Assert.Equal(("多直停", enum狀態.停止, 0), (item.出場, item.狀態, item.部位));
            Assert.Equal("BTC:BUY1 BTC:SELL1", Trades(stg));
            // The 300 gained on one 0.001 BTC lot adds 0.3 to the 1000 of 資金淨值, and both trades
            // are written back to StgPool/1.
            Assert.Equal(1000m + 0.3m, stg.資金淨值);
            var stored = store.Read("StgPool", "1");
            Assert.Equal(2, ((List<object>) stored["trades"]).Count);
        }

        [Fact]
        public async Task StgJustTrade_trades_to_its_固定口數()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            var stg = (await Load(store, "JustTrade", new Dictionary<string, object> { ["固定口數"] = 2 }))[0];

            await Quote("2026-12-14 00:01:00", 100000);
            stg.固定口數 = -1;
            await Quote("2026-12-14 00:02:00", 100100);

            // The trade moves the position to the new target, so going from 2 to −1 needs SELL3.
            Assert.Equal("BTC:BUY2 BTC:SELL3", Trades(stg));
            Assert.Equal(-1m, stg.總口數);
        }

        [Fact]
        public async Task Workers_that_partly_offset_send_only_the_net_order()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            var workers = await Load(store, "JustTrade", new Dictionary<string, object> { ["固定口數"] = 3 }, new Dictionary<string, object> { ["固定口數"] = -1 });

            await Quote("2026-12-14 00:01:00", 100000);

            var trade = Assert.Single(workers[0].listTrade, t => t.子策略 == 0);
            // Targets 3 and −1 net to one BUY2 recorded on the first worker, with 狀態 "1,2" holding
            // both workers' 編號. The second worker gets no trade of its own.
            Assert.Equal(("BUY", 2m, "1,2"), (trade.動作, trade.口數, trade.狀態));
            Assert.DoesNotContain(workers[1].listTrade, t => t.子策略 == 0);
        }

        [Theory]
        [InlineData("價格突破", "1,1,0,-1")]
        [InlineData("布林通道", "1,1,0,-1")]
        [InlineData("簡單動能", "1,1,1,-1")]
        [InlineData("簡單均線", "1,1,0,-1")]
        public async Task StgDual_family_enters_and_leaves_on_hourly_quotes(string strategy, string positions)
        {
            await using var standIns = await StandIns.Start(history: History);
            using var store = new TestStore();
            var stg = (await Load(store, strategy, new Dictionary<string, object> { ["區間時數"] = 4, ["突破值"] = 1, ["突破比"] = 0.5, ["每次金額"] = 1000 }))[0];
            // PreData reads the hourly history from StandIns before any quote arrives.
            await Global.workGroup.PreData();

            var seen = new List<int>();
            var prices = new decimal[] { 100000, 100300, 99400, 98500 };
            for (int h = 0; h < prices.Length; h++)
            {
                await Quote($"2026-12-14 {h:00}:00:00", prices[h]);
                await Quote($"2026-12-14 {h:00}:30:00", prices[h] + 1000);
                // 部位 is read after both quotes of each hour, and the second quote is 1000 higher.
                seen.Add(stg.listStgItem[0].部位);
            }

            Assert.Equal(positions, string.Join(",", seen));
            Assert.StartsWith("BTC:BUY10", Trades(stg));
            // 總口數 is the item's final 部位 times the 10 lots of the first trade.
            Assert.Equal(10m * seen.Last(), stg.總口數);
        }

        [Fact]
        public async Task StgDual_pair_trades_both_coins_on_the_DUAL_quote()
        {
            await using var standIns = await StandIns.Start(history: History);
            using var store = new TestStore();
            var stg = (await Load(store, "簡單均線", new Dictionary<string, object>
            {
                ["區間時數"] = 4, ["突破比"] = 0.5, ["每次金額"] = 1000, ["雙幣"] = "使用", ["第二貨幣"] = "ETH", ["策略方向"] = "多空都作",
            }))[0];
            await Global.workGroup.PreData();

            await Quote("2026-12-14 00:00:00", 100000);
            await Quote("2026-12-14 00:00:00", 3000, "ETHUSDT");
            await Quote("2026-12-14 01:00:00", 99400);
            await Quote("2026-12-14 01:00:00", 3010, "ETHUSDT");

            // The pair goes long BTC and short ETH on the first DUAL quote, then closes both on
            // the next, leaving both totals at 0.
            Assert.Equal("BTC:BUY6 ETH:SELL13 BTC:SELL6 ETH:BUY13", Trades(stg));
            Assert.Equal((0m, 0m), (stg.總口數, stg.總口數2));
        }
    }
}
