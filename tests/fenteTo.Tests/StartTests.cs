/*
 * Checks how Global.firestore.LoadPackerData builds Global.workGroup from StgPool documents
 * written by TestStore. Parameters, items and trades are read into typed fields, StoreTime writes
 * back by merging, and old entries are dropped and renumbered. Ago writes times in the same
 * yyyy/MM/dd HH:mm:ss text that the documents hold.
 */
using fenteTo;
using Xunit;

namespace fenteTo.Tests
{
    public class StartTests
    {
        private static string Ago(int days) => DateTime.Now.AddDays(-days).ToString("yyyy/MM/dd HH:mm:ss");

        [Fact]
        public async Task LoadPackerData_builds_the_group_from_the_store()
        {
            using var store = new TestStore();
            store.PutWorker(1, "BDS", new Dictionary<string, object> { ["模式"] = "模擬單", ["交易貨幣"] = "BTC", ["多進場"] = "0.2%", ["最多停損次數"] = 4 },
                items: new object[] { new Dictionary<string, object> { ["基準價"] = 100.5, ["部位"] = 1, ["狀態"] = "作多", ["啟動時間"] = Ago(1) } },
                trades: new object[] { new Dictionary<string, object> { ["時間"] = Ago(1), ["動作"] = "BUY", ["口數"] = 1, ["價格"] = 100.5 } });
            // Worker 2 belongs to packer 8, so loading packer 7 must leave it out and yield a
            // single strategy.
            store.PutWorker(2, "JustTrade", new Dictionary<string, object>(), packer: "8");

            await Global.firestore.LoadPackerData("7", "s1");

            var stg = Assert.IsType<StgBDS>(Assert.Single(Global.workGroup));
            Assert.True(stg.First);
            Assert.Equal("0.2%", stg.多進場);
            Assert.Equal(4, stg.最多停損次數);
            var item = Assert.IsType<StgItemBDS>(Assert.Single(stg.listStgItem));
            // Numbers stored as doubles come back as decimals, and state text comes back as
            // enum狀態. Each item points back to its strategy through xStg.
            Assert.Equal(100.5m, item.基準價);
            Assert.Equal(enum狀態.作多, item.狀態);
            Assert.Same(stg, item.xStg);
            Assert.Equal(100.5m, Assert.Single(stg.listTrade).價格);
            // The unit size and API key come from the Config and Account documents that TestStore
            // seeds.
            Assert.Equal(0.001m, Global.setting.unitSize.BTC);
            Assert.Equal("standinApiKey0001abcdef", Global.account.APIKey);
        }

        [Fact]
        public async Task StoreTime_merges_into_stg_and_keeps_the_other_fields()
        {
            using var store = new TestStore();
            store.PutWorker(1, "BDS", new Dictionary<string, object> { ["多進場"] = "0.2%" });
            await Global.firestore.LoadPackerData("7", "s1");

            Global.workGroup.Set啟動時間("2026/01/02 03:04:05");
            await Global.workGroup.StoreTime();

            var doc = store.Read("StgPool", "1");
            var stg = (Dictionary<string, object>) doc["stg"];
            Assert.Equal("2026/01/02 03:04:05", stg["啟動時間"]);
            Assert.Equal("BDS", stg["策略"]);
            Assert.Equal("0.2%", stg["多進場"]);
            // Only the stored time changes: 策略, 多進場 and the document's account survive, so the
            // write merges into the stored document.
            Assert.Equal("acc1", doc["account"]);
        }

        [Fact]
        public async Task Loading_drops_what_is_older_than_keepDays_of_at_least_seven_and_renumbers()
        {
            // keepDays 3 is raised to at least seven, which is why the five-day-old entries below
            // survive.
            using var store = new TestStore(keepDays: 3);
            object Item(bool started, string state, int days) => new Dictionary<string, object> { ["編號"] = 9, ["啟動"] = started, ["狀態"] = state, ["啟動時間"] = Ago(days) };
            object Trade(int days, double price) => new Dictionary<string, object> { ["編號"] = 9, ["時間"] = Ago(days), ["價格"] = price };
            store.PutWorker(1, "BDS", new Dictionary<string, object>(),
                items: new[] { Item(false, "停止", 10), Item(false, "停止", 5), Item(true, "作多", 20), Item(false, "停止", 1) },
                trades: new[] { Trade(10, 1), Trade(5, 2), Trade(1, 3) });

            await Global.firestore.LoadPackerData("7", "s1");

            var stg = Global.workGroup[0];
            // The ten-day-old stopped item is dropped, and the started item stays although it is
            // twenty days old. The three that remain are renumbered from 1, although all were
            // stored as 9.
            Assert.Equal(new[] { 1, 2, 3 }, stg.listStgItem.Select(x => x.編號));
            Assert.Equal(new[] { enum狀態.停止, enum狀態.作多, enum狀態.停止 }, stg.listStgItem.Select(x => x.狀態));
            Assert.Equal(new[] { 1, 2 }, stg.listTrade.Select(x => x.編號));
            // The ten-day-old trade is dropped and the other two are renumbered 1 and 2.
            Assert.Equal(new[] { 2m, 3m }, stg.listTrade.Select(x => x.價格));
        }
    }
}
