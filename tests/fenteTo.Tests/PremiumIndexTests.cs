/*
 * Tests the premium index path. Binance aggregated trades and Coinbase tickers for BTC are fed
 * straight into the broker's private handlers and paired into PINDEX quotes. StgPIndex workers
 * then trade on the spread between a PINDEX quote's price and price2, measured against 正價差空 and
 * 逆價差多. The strategy tests skip the handlers and push quotes into the work group with Quote.
 */
using System.Reflection;
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Objects.Sockets;
using fenteTo;
using Xunit;

namespace fenteTo.Tests
{
    public class PremiumIndexTests
    {
        /// <summary>Records each quote that the index handlers hand on, and passes it to the group as the broker does.</summary>
        private sealed class RecordingBroker : ClsBrokerBinance
        {
            public readonly List<QuoteEntry> Quotes = new List<QuoteEntry>();
            public bool PassOn;
            public RecordingBroker() : base(Global.agent, Global.account, false) { }
            public override void 執行報價(QuoteEntry qe)
            {
                // Stores a clone, so the record keeps the values as they were handed on even if
                // the group later changes the entry.
                Quotes.Add(qe.Clone());
                if (PassOn) base.執行報價(qe);
            }
            public void Binance(string time, decimal price) => Invoke("BinanceIndexHandler",
                new DataEvent<BinanceStreamAggregatedTrade>(new BinanceStreamAggregatedTrade { Symbol = "BTCUSDT", Price = price, TradeTime = DateTime.Parse(time) }));
            /// <summary>
            /// The ticker time is turned into ISO form in UTC: the space becomes T and a Z is
            /// appended.
            /// </summary>
            public void Coinbase(string time, decimal price) => Invoke("CoinbaseIndexHandler", null,
                new WebSocket4Net.MessageReceivedEventArgs($"{{\"type\":\"ticker\",\"product_id\":\"BTC-USD\",\"price\":\"{price}\",\"time\":\"{time.Replace(' ', 'T')}Z\"}}"));
            /// <summary>
            /// The method is looked up on ClsBrokerBinance rather than on this subclass, because
            /// reflection does not return a base class's private methods from a derived type.
            /// </summary>
            private void Invoke(string name, params object[] args) =>
                typeof(ClsBrokerBinance).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, args);
        }

        private static async Task<List<StgPIndex>> Load(TestStore store, params Dictionary<string, object>[] workers)
        {
            // Each worker's own settings are copied and the shared ones written over them, so a
            // shared key always wins. Every worker is PIndex with 20 as both thresholds.
            for (int i = 0; i < workers.Length; i++)
                store.PutWorker(i + 1, "PIndex", new Dictionary<string, object>(workers[i])
                {
                    ["交易周期"] = "分", ["每N分"] = 1, ["策略方向"] = "多空都作", ["正價差空"] = "20", ["逆價差多"] = "20",
                });
            await Global.firestore.LoadPackerData("7", "s1");
            Global.workGroup.Start();
            // Set by hand because no login runs here to fill it.
            Global.quoteSymbols = new[] { "BTCUSDT" };
            Global.systemReady = true;
            // Cast throws if any worker is not a StgPIndex.
            return Global.workGroup.Cast<StgPIndex>().ToList();
        }

        /// <summary>
        /// Goes straight to the work group, bypassing the broker. A PINDEX quote carries the
        /// Binance price in price and the Coinbase price in price2.
        /// </summary>
        private static Task Quote(string time, decimal price, decimal price2 = 0, string symbol = "BTCUSDT") =>
            Global.workGroup.DoQuote(new QuoteEntry { timestamp = DateTime.Parse(time), symbol = symbol, price = price, price2 = price2 });

        [Fact]
        public async Task A_trade_and_a_ticker_of_one_second_make_a_PINDEX_quote_that_StgPIndex_trades()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            var stg = (await Load(store, new Dictionary<string, object>()))[0];
            var broker = new RecordingBroker { PassOn = true };

            broker.Binance("2026-12-14 00:00:00", 100000);
            broker.Coinbase("2026-12-14 00:00:00", 100000);
            // The ordinary BTCUSDT quote comes before the pair for its minute. The first minute's
            // pair produces no PINDEX quote.
            await Quote("2026-12-14 00:01:00", 100030);
            broker.Binance("2026-12-14 00:01:00", 100030);
            broker.Coinbase("2026-12-14 00:01:00", 100000);

            var pindex = Assert.Single(broker.Quotes);
            Assert.Equal(("PINDEX", 100030m, 100000m), (pindex.symbol, pindex.price, pindex.price2));
            // The spread is 100030 - 100000 = 30, which is above 正價差空 of 20, so the worker goes
            // short.
            Assert.Equal(-1, stg.listStgItem[0].部位);
            var trade = Assert.Single(stg.listTrade, t => t.子策略 == 0);
            Assert.Equal("SELL", trade.動作);
        }

        [Fact]
        public void Pairs_are_one_a_minute_after_the_first_minute_on_either_order_of_arrival()
        {
            var broker = new RecordingBroker();

            broker.Binance("2026-12-14 00:00:05", 1);
            broker.Coinbase("2026-12-14 00:00:05", 2);
            broker.Coinbase("2026-12-14 00:01:07", 3);
            broker.Binance("2026-12-14 00:01:06", 4);
            broker.Binance("2026-12-14 00:01:07", 5);
            broker.Binance("2026-12-14 00:01:08", 6);
            broker.Coinbase("2026-12-14 00:01:08", 7);
            broker.Binance("2026-12-14 00:02:01", 8);
            broker.Coinbase("2026-12-14 00:02:01", 9);

            // Minute 0 yields nothing. In minute 1 the Coinbase tick at :07 waits for the Binance
            // tick of the same second, so 4 at :06 is passed over and 5 pairs with 3. The pair at
            // :08 is dropped because it would be the minute's second. Minute 2 pairs 8 with 9.
            Assert.Equal(new[] { (5m, 3m), (8m, 9m) }, broker.Quotes.Select(q => (q.price, q.price2)));
        }

        [Fact]
        public async Task StgPIndex_goes_short_above_正價差空_long_below_逆價差多_and_out_at_the_middle()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            var stg = (await Load(store, new Dictionary<string, object> { ["中線原則"] = "遇中線出場" }))[0];
            var positions = new List<int>();
            // With thresholds of 20 and 遇中線出場, 30 opens a short and 10 holds it. At -5 the spread
            // has crossed the middle, so the worker exits. -30 opens a long, -10 holds it, and 0
            // exits at the middle.
            var spreads = new decimal[] { 30, 10, -5, -30, -10, 0 };
            for (int i = 0; i < spreads.Length; i++)
            {
                // Minutes 01 to 06, one per spread. Each minute's BTCUSDT quote goes in before its
                // PINDEX quote.
                var t = $"2026-12-14 00:{i + 1:00}:00";
                await Quote(t, 100000 + spreads[i]);
                await Quote(t, 100000 + spreads[i], 100000, "PINDEX");
                positions.Add(stg.listStgItem[0].部位);
            }

            Assert.Equal(new[] { -1, -1, 0, 1, 1, 0 }, positions);
            Assert.Equal(new[] { "SELL", "BUY", "BUY", "SELL" }, stg.listTrade.Where(t => t.子策略 == 0).Select(t => t.動作));
        }

        [Fact]
        public async Task StgPIndex_stops_at_停利金額_and_when_the_floating_capital_is_gone()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            // Both workers share these settings, and the first also has 停利金額 1050. 遇中線不出場 keeps
            // the later PINDEX quotes, whose spread is 0, from closing the positions, so only the
            // two stops can end them.
            var lever = new Dictionary<string, object> { ["部位管理"] = "槓桿", ["槓桿倍數"] = 10, ["資金淨值"] = 1000, ["中線原則"] = "遇中線不出場" };
            var workers = await Load(store, new Dictionary<string, object>(lever) { ["停利金額"] = 1050 }, lever);

            // A spread of 99970 - 100000 = -30 is below -20, so both workers are expected to be in
            // 作多.
            await Quote("2026-12-14 00:01:00", 99970);
            await Quote("2026-12-14 00:01:00", 99970, 100000, "PINDEX");
            Assert.All(workers, w => Assert.Equal(enum狀態.作多, w.listStgItem[0].狀態));
            // About 1% above the entry. Only the first worker, which has 停利金額, can stop here;
            // otherwise it would show 停損 at the fall that follows.
            await Quote("2026-12-14 00:02:00", 101000);
            await Quote("2026-12-14 00:02:00", 101000, 101000, "PINDEX");
            // About 11% below the entry, which is expected to use up the second worker's floating
            // capital.
            await Quote("2026-12-14 00:03:00", 89000);
            await Quote("2026-12-14 00:03:00", 89000, 89000, "PINDEX");

            Assert.Equal(new[] { "停利", "停損" }, workers.Select(w => w.listStgItem[0].出場));
            Assert.All(workers, w => Assert.Equal((enum狀態.停止, 0), (w.listStgItem[0].狀態, w.listStgItem[0].部位)));
        }
    }
}
