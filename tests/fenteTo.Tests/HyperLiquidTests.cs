using System.Reflection;
using CryptoExchange.Net.Authentication;
using fenteTo;
using HyperLiquid.Net.Clients;
using Xunit;

namespace fenteTo.Tests
{
    public class HyperLiquidTests
    {
        /// <summary>ClsAgent.DoLogin creates ClsBrokerHype only in the hypePacker build; here the test puts it in its place.</summary>
        private static ClsBrokerHype UseHype()
        {
            var broker = new ClsBrokerHype(Global.agent, Global.account);
            // The field is private; reflection swaps the broker in before the test calls DoLogin
            // on it directly.
            typeof(ClsAgent).GetField("_broker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Global.agent, broker);
            return broker;
        }

        [Fact]
        public async Task Login_subscribes_the_coin_and_a_real_group_trade_fills_a_market_order()
        {
            await using var standIns = await StandIns.Start("2026-12-14 00:00:00,BTCUSDT,100000\n2026-12-14 00:01:00,BTCUSDT,100100");
            using var store = new TestStore();
            store.PutWorker(1, "JustTrade", new Dictionary<string, object> { ["模式"] = "實單", ["固定口數"] = -2 });
            await Global.firestore.LoadPackerData("7", "s1");
            Global.workGroup.Start();
            Global.systemReady = true;

            Assert.True(await UseHype().DoLogin());

            Assert.Equal(new[] { "BTCUSDT" }, Global.quoteSymbols);
            var stg = Global.workGroup[0];
            Assert.True(await StandIns.WaitFor(() => stg.listTrade.Any(t => t.子策略 == 0 && !string.IsNullOrEmpty(t.OrderId))));
            var client = new HyperLiquidRestClient(o => o.ApiCredentials = new ApiCredentials(StandIns.ApiKey, StandIns.Secret));
            var account = await client.FuturesApi.Account.GetAccountInfoAsync();
            var position = Assert.Single(account.Data.Positions).Position;
            Assert.Equal("BTC", position.Symbol);
            // -2 lots at the BTC unit of 0.001 make a short of 0.002 BTC.
            Assert.Equal(-0.002m, position.PositionQuantity);
        }

        [Fact]
        public async Task Login_that_the_exchange_refuses_returns_false()
        {
            await using var standIns = await StandIns.Start();
            using var store = new TestStore();
            store.PutWorker(1, "JustTrade", new Dictionary<string, object>());
            await Global.firestore.LoadPackerData("7", "s1");
            Global.account.APIKey = "unknownAddress00000000";

            Assert.False(await UseHype().DoLogin());
        }
    }
}
