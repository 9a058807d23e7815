/*
 * Checks the rules under the strategies without servers. RecordingStg logs what StgBase.DoQuote
 * lets through, so the slot filter can be tested against hours, offsets, required ticks,
 * Global.systemReady and symbol pairing. Sizing, net value, ratios and units are tested on worked
 * numbers. Store must come first, since Global.setting is read from the Config document that
 * TestStore seeds.
 */
using fenteTo;
using Xunit;

namespace fenteTo.Tests
{
    /// <summary>The rules the strategies rest on: sizing, capital, the quote slot filter, price ratios and units.</summary>
    public class RuleTests
    {
        /// <summary>Records each quote that passes StgBase's slot filter.</summary>
        private sealed class RecordingStg : StgBase
        {
            public readonly List<string> Seen = new List<string>();
            public override Task ExecQuote(QuoteEntry qe, bool first)
            {
                // A DUAL quote shows as symbol@time=price,price2, and price2 is left out when it
                // is zero.
                Seen.Add($"{qe.symbol}@{qe.timestamp:HH:mm:ss}={qe.price}" + (qe.price2 != 0 ? $",{qe.price2}" : ""));
                return Task.CompletedTask;
            }
        }

        private static TestStore Store()
        {
            var store = new TestStore();
            Global.setting.LoadDocument(Global.firestore.db.Collection("Config").Document("Setting").GetSnapshotAsync().Result);
            return store;
        }

        private static RecordingStg Recorder(string[] symbols, int interval, int offset = 0, int start = 0, int end = 2359)
        {
            // Global.quoteSymbols and Global.systemReady are process-wide, so each Recorder call
            // replaces the symbol list that earlier recorders also see.
            var stg = new RecordingStg { 報價間隔 = interval, 報價偏移 = offset, 開始時間 = start, 結束時間 = end };
            stg.Start();
            Global.quoteSymbols = symbols;
            Global.systemReady = true;
            return stg;
        }

        private static async Task Feed(StgBase stg, params string[] quotes)
        {
            foreach (var q in quotes)
            {
                var p = q.Split(' ');
                await stg.DoQuote(new QuoteEntry { timestamp = DateTime.Parse("2026-12-14 " + p[0]), symbol = p[1], price = decimal.Parse(p[2]) });
            }
        }

        [Fact]
        public async Task Slot_filter_passes_the_first_quote_of_each_slot_inside_the_trading_hours()
        {
            using var store = Store();
            var stg = Recorder(new[] { "BTCUSDT" }, 60, start: 900, end: 1000);
            // With 60 s slots and hours 900 to 1000, 08:59:59 is too early and 09:00:50 repeats
            // the 09:00 slot. ETHUSDT is not in Global.quoteSymbols and 10:01:00 is too late,
            // while 10:00:30 passes because its minute is 1000.
            await Feed(stg, "08:59:59 BTCUSDT 1", "09:00:10 BTCUSDT 2", "09:00:50 BTCUSDT 3", "09:01:00 BTCUSDT 4", "09:01:30 ETHUSDT 5",
                "10:00:30 BTCUSDT 6", "10:01:00 BTCUSDT 7");
            Assert.Equal(new[] { "BTCUSDT@09:00:10=2", "BTCUSDT@09:01:00=4", "BTCUSDT@10:00:30=6" }, stg.Seen);

            var shifted = Recorder(new[] { "BTCUSDT" }, 60, offset: 30);
            // A 30 s offset moves the slot edges to :30, so 09:01:20 repeats the slot opened at
            // 09:00:30 and 09:01:31 opens the next one.
            await Feed(shifted, "09:00:40 BTCUSDT 1", "09:01:20 BTCUSDT 2", "09:01:31 BTCUSDT 3");
            Assert.Equal(new[] { "BTCUSDT@09:00:40=1", "BTCUSDT@09:01:31=3" }, shifted.Seen);

            var required = Recorder(new[] { "BTCUSDT" }, 600);
            // Required tick 905 adds an edge inside the 600 s slot from 09:00, so 09:05:00 passes
            // even though 09:03:00 did not.
            required.AddRequiredTick(905);
            await Feed(required, "09:00:00 BTCUSDT 1", "09:03:00 BTCUSDT 2", "09:05:00 BTCUSDT 3", "09:05:30 BTCUSDT 4");
            Assert.Equal(new[] { "BTCUSDT@09:00:00=1", "BTCUSDT@09:05:00=3" }, required.Seen);

            Global.systemReady = false;
            await Feed(stg, "09:30:00 BTCUSDT 8");
            Assert.Equal(3, stg.Seen.Count);
        }

        [Fact]
        public async Task Two_symbols_make_one_DUAL_quote_once_both_reached_the_slot()
        {
            using var store = Store();
            var stg = Recorder(new[] { "BTCUSDT", "ETHUSDT" }, 60);
            // A pair is emitted once the second symbol reaches the slot, stamped with that quote's
            // time. The quote at 09:00:30 adds nothing because the 09:00 slot was already emitted.
            await Feed(stg, "09:00:10 BTCUSDT 100", "09:00:20 ETHUSDT 3", "09:00:30 BTCUSDT 101", "09:01:05 BTCUSDT 102", "09:01:10 ETHUSDT 4");
            Assert.Equal(new[] { "DUAL@09:00:20=100,3", "DUAL@09:01:10=102,4" }, stg.Seen);
        }

        [Fact]
        public void 計算口數_follows_部位管理_and_each_strategy_family()
        {
            using var store = Store();
            // Lots count Global.setting units, 0.001 for BTC. 每次金額 500 at 100000 is 0.005 BTC, or
            // 5 lots, and 槓桿 gives 1000 × 10 / 100000 = 0.1 BTC, or 100 lots.
            decimal Lots(StgBase stg, decimal price) => stg.CreateStgItem(DateTime.Now, price, "BTC").下單數;

            Assert.Equal(3m, Lots(new StgBDS { 部位管理 = enum部位管理.固定口數, 固定口數 = 3 }, 100000));
            Assert.Equal(5m, Lots(new StgBDS { 部位管理 = enum部位管理.固定金額, 每次金額 = 500 }, 100000));
            Assert.Equal(100m, Lots(new StgBDS { 部位管理 = enum部位管理.槓桿, 資金淨值 = 1000, 槓桿倍數 = 10 }, 100000));
            Assert.Equal(1m, Lots(new StgBDS { 部位管理 = enum部位管理.槓桿 }, 0));

            Assert.Equal(10m, Lots(new Stg價格突破 { 資金淨值 = 1000 }, 100000));
            Assert.Equal(0m, Lots(new Stg價格突破 { 資金淨值 = 1000 }, 0));

            // 最大金額 5000 caps the 10000 of leverage at 50 lots, and 最小金額 20000 raises it to 200.
            Assert.Equal(50m, Lots(new StgPIndex { 部位管理 = enum部位管理.槓桿, 資金淨值 = 1000, 槓桿倍數 = 10, 最大金額 = 5000 }, 100000));
            Assert.Equal(200m, Lots(new StgPIndex { 部位管理 = enum部位管理.槓桿, 資金淨值 = 1000, 槓桿倍數 = 10, 最小金額 = 20000 }, 100000));
            Assert.Equal(2m, Lots(new StgPIndex { 部位管理 = enum部位管理.固定口數, 固定口數 = 2 }, 100000));
        }

        [Fact]
        public void 資金淨值_is_cash_plus_open_lots_at_the_last_nonzero_prices()
        {
            using var store = Store();
            var one = new StgBDS { 交易貨幣 = "BTC" };
            var item = one.CreateStgItem(DateTime.Now, 100000, "BTC");
            item.部位 = 2;
            one.現金部位 = 800;
            // Cash 800 plus 200 of open value at 100000 gives 1000. A price of 0 reuses the last
            // nonzero price, and 101000 makes the open value 202.
            Assert.Equal(1000m, one.更新資金淨值(100000));
            Assert.Equal(1000m, one.更新資金淨值(0));
            Assert.Equal(1002m, one.計算浮動淨值(101000));
            one.資金淨值 = 1500;
            // The setter works backwards: 1500 minus 200 of open value leaves 1300.
            Assert.Equal(1300m, one.現金部位);

            var two = new Stg簡單均線 { 交易貨幣 = "BTC", 雙幣 = enum啟用.使用, 第二貨幣 = "ETH" };
            two.CreateStgItem(DateTime.Now, 100000, "BTC").部位 = 1;
            two.CreateStgItem(DateTime.Now, 3000, "ETH").部位 = -1;
            foreach (var sti in two.listStgItem) sti.下單數 = 10;
            two.現金部位 = 100;
            // At 10 lots, the long BTC leg is 1 × 10 × 0.001 × 100000 = 1000 and the short ETH leg
            // is −1 × 10 × 0.01 × 3000 = −300.
            Assert.Equal(100m + 1000m - 300m, two.更新資金淨值(100000, 3000));
            Assert.Equal(100m + 1000m - 310m, two.更新資金淨值(0, 3100));
            two.資金淨值 = 1000;
            Assert.Equal(1000m - 1000m + 310m, two.現金部位);
        }

        [Fact]
        public void Ratios_points_and_units()
        {
            using var store = Store();
            Assert.Equal(100m, ClsUtil.PctOrPt(20000, "0.5%"));
            Assert.Equal(25m, ClsUtil.PctOrPt(20000, "25"));
            // PctOrPtR rounds to a whole number, so 100.4 gives 100 and 100.9 gives 101.
            Assert.Equal(100m, ClsUtil.PctOrPtR(20080, "0.5%"));
            Assert.Equal(101m, ClsUtil.PctOrPtR(20180, "0.5%"));
            // Names missing from unitSize, such as ETHBTC and the empty string, get a unit of 1.
            Assert.Equal((0.001m, 100m, 1m, 1m), (Global.setting.GetUnit("BTC"), Global.setting.GetUnit("DOGE"), Global.setting.GetUnit("ETHBTC"), Global.setting.GetUnit("")));
        }
    }
}
