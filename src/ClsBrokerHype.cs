using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects.Sockets;
using HyperLiquid.Net.Clients;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;

namespace fenteTo;

/// <summary>
/// Broker for HyperLiquid futures, created by ClsAgent for the hypePacker build. The account's
/// APIKey is the wallet address and its Secret the private key. Futures symbols are the bare coin;
/// quotes are handed on as coin + base coin so that the strategies' symbol checks hold.
/// </summary>
public class ClsBrokerHype : ClsBroker
{
    HyperLiquidSocketClient _socketClient;

    public ClsBrokerHype(ClsAgent agent, ClsAccount account) : base(agent, account)
    {
    }

    private HyperLiquidRestClient NewRestClient()
    {
        return new HyperLiquidRestClient(options =>
        {
            options.ApiCredentials = new ApiCredentials(_account.APIKey, _account.Secret);
        });
    }

    public void AddServerInfo(string msg)
    {
        Global.AddInfo(msg);
    }

    public override async Task<bool> DoLogin()
    {
        try
        {
            _socketClient = new HyperLiquidSocketClient();
            var coins = String.IsNullOrEmpty(Global.tradeCoin2) ? new[] { Global.tradeCoin } : new[] { Global.tradeCoin, Global.tradeCoin2 };
            foreach (var coin in coins)
            {
                var sub = await _socketClient.FuturesApi.SubscribeToTradeUpdatesAsync(coin, TradeHandler);
                if (!sub.Success) throw new Exception(sub.Error?.Message);
                AddServerInfo($"HyperLiquid {coin} is registered.");
            }
            Global.quoteSymbols = coins.Select(coin => coin + Global.baseCoin).ToArray();

            var info = await NewRestClient().FuturesApi.Account.GetAccountInfoAsync();
            if (!info.Success) throw new Exception(info.Error?.Message);
            PrintUpdateInfo(info.Data);

            AddServerInfo("LOGIN successfully.");
            return true;
        }
        catch (Exception ex)
        {
            AddServerInfo($"LOGIN failed. Exception: {ex.Message}");
            await DoLogout();
            return false;
        }
    }

    public override async Task DoLogout()
    {
        if (_socketClient != null)
        {
            await _socketClient.UnsubscribeAllAsync();
            _socketClient.Dispose();
            _socketClient = null;
            AddServerInfo("HyperLiquid symbols are unregistered.");
        }
        AddServerInfo("LOGOUT successfully.");
    }

    private void PrintUpdateInfo(HyperLiquidFuturesAccount accountInfo)
    {
        Global.AddInfo("HyperLiquid: ");
        AddServerInfo($"  AccountValue = {accountInfo.MarginSummary.AccountValue}");
        AddServerInfo($"  Withdrawable = {accountInfo.Withdrawable}");
        Global.AddInfo("  Positions: ");
        foreach (var x in accountInfo.Positions)
        {
            if (x.Position.PositionQuantity != 0)
            {
                AddServerInfo($"    {x.Position.Symbol} = {x.Position.PositionQuantity}");
            }
        }
    }

    void TradeHandler(DataEvent<HyperLiquidTrade[]> data)
    {
        foreach (var trade in data.Data)
        {
            var d = new QuoteEntry();
            d.symbol = trade.Symbol + Global.baseCoin;
            d.timestamp = trade.Timestamp;
            d.price = trade.Price;
            執行報價(d);
        }
    }

    /// <summary>
    /// Returns the exchange order id as text, or "" for zero quantity and for any failure. The sign
    /// of qty picks the side; order.price is the reference price for the market order's slippage.
    /// </summary>
    public override async Task<string> DoMarketOrder(ClsOrder order)
    {
        if (order.qty == 0)
            return "";

        OrderSide bs = order.qty > 0 ? OrderSide.Buy : OrderSide.Sell;
        decimal qty = Math.Abs(order.qty);
        var info = await NewRestClient().FuturesApi.Trading.PlaceOrderAsync(order.coin, bs, OrderType.Market, qty, order.price);
        if (!info.Success)
        {
            String msg = "DoMarketOrder exception: " + info.Error?.Message;
            AddServerInfo(msg);
            _ = Global.monitor.SendMessage(msg);
            _ = ClsUtil.TeleString(msg);
            return "";
        }
        AddServerInfo($"Market Order: {info.Data.OrderId} {info.Data.Status}");
        return info.Data.OrderId.ToString();
    }

    /// <summary>
    /// symbol is coin + base coin, as StgBase passes it; failures are only logged.
    /// </summary>
    public override async Task DoCancelOrder(String symbol, String orderId)
    {
        try
        {
            string coin = symbol.EndsWith(Global.baseCoin) ? symbol.Substring(0, symbol.Length - Global.baseCoin.Length) : symbol;
            var info = await NewRestClient().FuturesApi.Trading.CancelOrderAsync(coin, long.Parse(orderId));
            if (!info.Success) throw new Exception(info.Error?.Message);
            AddServerInfo($"Cancel Order: {orderId}");
        }
        catch (Exception e)
        {
            AddServerInfo("DoCancelOrder exception: " + e.Message);
        }
    }
}
