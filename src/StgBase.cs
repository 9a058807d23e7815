/*
 * Holds the shared state and money logic of a trading strategy: the sub-items that carry
 * positions, the trade log, and a cash and net-value pair kept consistent with each other. Quotes
 * enter through DoQuote, which filters them by symbol, trading window and tick interval. When two
 * symbols are configured, it pairs them into one DUAL quote before handing the result to the
 * overridable ExecQuote. Order helpers record trades and adjust positions and cash. They send
 * exchange orders through Global.agent only when the mode is 實單, and persist the whole state to
 * the Firestore StgPool collection under the strategy's 編號.
 */
using Google.Cloud.Firestore;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using static fenteTo.StgBase;

namespace fenteTo
{
    /// <summary>
    /// Subclasses are found by name: a class Stg&lt;X&gt; pairs with an item class StgItem&lt;X&gt;
    /// in the fenteTo namespace, and both are created by reflection, so renaming either one breaks
    /// CreateStrategy, CreateStgItem and LoadListStgItem.
    /// </summary>
    public class StgBase
    {
        /// <summary>
        /// Backing value of 資金淨值. 更新資金淨值 recomputes it from cash plus open positions, while the
        /// public setter goes the other way and recomputes 現金部位 from it.
        /// </summary>
        private decimal _資金淨值;
        [Browsable(false)]
        [Newtonsoft.Json.JsonIgnore]
        public decimal[] LatestQuotePrice;
        [Browsable(false)]
        public List<StgItemBase> listStgItem { get; }
        [Browsable(false)]
        public List<ClsTradeRecord> listTrade { get; }
        [Browsable(false)]
        [Newtonsoft.Json.JsonIgnore]
        public List<int> requiredTicks { get; }
        [Browsable(false)]
        [Newtonsoft.Json.JsonIgnore]
        public decimal requiredOffset { get; set; }
        #region 策略參數
        public int 編號 { get; set; }
        public string 版本 { get; set; }
        public string 模式 { get; set; }            // 模擬單, 實單
        #pragma warning disable CA1822
        /// <summary>
        /// Class name without its first three characters, e.g. StgBDS gives BDS; used to build the
        /// reflection names of the strategy and item classes.
        /// </summary>
        public string 策略 { get { return GetType().Name.Substring(3); } }
        /// <summary>
        /// Plain sum of all items' 部位 values across both coins, unlike 總口數, which weights each by
        /// 下單數.
        /// </summary>
        public int 部位
        {
            get
            {
                int p = 0;
                foreach (StgItemBase sti in listStgItem)
                    p += sti.部位;
                return p;
            }
        }
        #pragma warning restore CA1822
        public string 用戶 { get; set; }
        public string Server { get; set; }
        public string 交易貨幣 { get; set; }
        /// <summary>
        /// Reads as empty whenever 雙幣 is off, while the stored value is kept for when it is turned
        /// back on.
        /// </summary>
        public string 第二貨幣 { get => (雙幣 == enum啟用.使用) ? _第二貨幣 : "";
            set
            {
                _第二貨幣 = value;
            }
        }
        /// <summary>
        /// Falls back to USDT when the account has no base coin; appended to a token to form
        /// exchange symbols such as BTCUSDT.
        /// </summary>
        public string 基礎貨幣
        {
            get
            {
                return string.IsNullOrEmpty(Global.account.BaseCoin) ? "USDT" : Global.account.BaseCoin;
            }
        }
        public decimal 總口數
        {
            get
            {
                // Single-coin mode sums every item; dual mode steps by two, so only even-index
                // items (the 交易貨幣 side) count.
                int skip = (雙幣 == enum啟用.不使用) ? 1 : 2;

                decimal qty = 0;
                for (int i = 0; i < listStgItem.Count; i += skip)
                {
                    StgItemBase sti = listStgItem[i];
                    if (sti != null)
                    {
                        // Signed lot count: 下單數 3 with 部位 -1 contributes -3, so shorts offset
                        // longs.
                        qty += sti.下單數 * sti.部位;
                    }
                }
                return qty;
            }
        }

        public decimal 總口數2
        {
            get
            {
                // Sums odd-index items only, e.g. items [A,B,C,D] give B and D; zero when 雙幣 is
                // off.
                if (雙幣 == enum啟用.不使用) return 0;

                decimal qty = 0;
                for (int i = 1; i < listStgItem.Count; i += 2)
                {
                    StgItemBase sti = listStgItem[i];
                    if (sti != null)
                    {
                        qty += sti.下單數 * sti.部位;
                    }
                }
                return qty;
            }
        }

        public enum部位管理 部位管理 { get; set; }
        public decimal 每次金額 { get; set; }       // N1
        public decimal 固定口數 { get; set; }       // N2
        public decimal 資金淨值
        {
            get
            {
                return _資金淨值;
            }
            set
            {
                // Assigning a net value rebases cash so that cash plus marked positions equals it;
                // positions and prices stay as they are.
                設定資金淨值(value);
            }
        }
        [Browsable(false)]
        public decimal 交易價格 { get; set; }
        [Browsable(false)]
        public decimal 交易價格2 { get; set; }
        /// <summary>
        /// Cash after trades: buys subtract price*unit*lots and closes add it back, so net value is
        /// this plus open positions marked at 交易價格.
        /// </summary>
        [Browsable(false)]
        public decimal 現金部位 { get; set; }

        public decimal 槓桿倍數 { get; set; }       // N3
        public decimal 交易成本 { get; set; }       // N4
        public string 啟動時間 { get; set; }
        public int 開始時間 { get; set; }
        public int 結束時間 { get; set; }
        public int 重啟時間 { get; set; }
        public int 報價間隔 { get; set; }
        public int 報價偏移 { get; set; }
        public string 下單流控 { get; set; }
        public int 下單頻率 { get; set; }
        public int 每次下單口數 { get; set; }

        #endregion
        public decimal 等單時間 { get; set; }       // 紀錄非交易時間, WebSocket/API 沒有啟動時間, 則算進重啟時間
        public virtual bool PremiumIndex { get => false; }
        /// <summary>
        /// When true, DoQuoteInner logs each quote it passes on, and the flag is handed to
        /// ExecQuote.
        /// </summary>
        public bool First { get; set; } = false;
        public enum啟用 雙幣 { get; set; } = enum啟用.不使用;
        private string _第二貨幣 = "";
        [Browsable(false)]
        [Newtonsoft.Json.JsonIgnore]
        public bool 有交易 { get; set; } = false;   // 實單下單勾稽用

        /// <summary>
        /// Order matters here: the lists must exist and 交易貨幣 must be set before 資金淨值. Its setter
        /// reads 總口數 and calls Global.setting.GetUnit, so Global.setting must be ready before any
        /// strategy is constructed.
        /// </summary>
        public StgBase()
        {
            listStgItem = new List<StgItemBase>();
            listTrade   = new List<ClsTradeRecord>();
            requiredTicks = new List<int>();

            模式        = "模擬單";
            用戶 = "";
            Server = "";
            交易貨幣    = "BTC";

            部位管理     = enum部位管理.固定口數;
            每次金額     = 1000;
            固定口數     = 1;
            資金淨值     = 1000;
            槓桿倍數     = 10;

            交易成本     = 0.05M;

            開始時間     = 0;
            結束時間     = 2359;

            重啟時間     = 2335;

            報價間隔     = 60;
            報價偏移     = 0;

            下單頻率    = 0;
            每次下單口數 = 0;

            啟動時間 = "";

            // Two slots, one per quote symbol index.
            LatestQuotePrice = new decimal[2];
        }

        //---------------------------
        internal static StgBase CreateStrategy(string 策略)
        {
            // E.g. 策略 "BDS" resolves fenteTo.StgBDS. Type.GetType without an assembly name
            // searches only the calling assembly and the core library.
            String cls = "fenteTo.Stg" + 策略;
            Type T = System.Type.GetType(cls);
            Global.Assert(T != null, "Invalid class name " + cls);
            // The as cast yields null when the named class is not a StgBase.
            StgBase s = Activator.CreateInstance(T) as StgBase;
            return s;
        }

        //---------------------------
        public virtual StgItemBase CreateStgItem(DateTime dt, decimal price, string 幣別)
        {
            String cls = "fenteTo.StgItem" + 策略;
            Type T = System.Type.GetType(cls);
            Global.Assert(T != null, "Invalid class name " + cls);
            StgItemBase s = Activator.CreateInstance(T) as StgItemBase;

            s.啟動時間 = dt.ToString("yyyy/MM/dd HH:mm:ss");
            s.啟動 = true;
            // One-based number from the list length; LoadListStgItem renumbers the same way after
            // dropping old items.
            s.編號 = listStgItem.Count + 1;
            s.xStg = this;

            s.幣別 = 幣別;
            // Sized from the current net value and the entry price via 計算口數.
            s.下單數 = 計算口數(資金淨值, price, s.unit);
            listStgItem.Add(s);
            return s;
        }

        //---------------------------
        public virtual async Task StopStgItem(StgItemBase sti, DateTime dt)
        {
            // cancel limit order if exists
            if (sti.orderId != 0)
            {
                Global.AddInfo($"Remove limit order {sti.orderId}");
                // Exchange symbol is coin plus base coin, e.g. BTC + USDT.
                string symbol = sti.幣別 + 基礎貨幣;
                await Global.agent.DoCancelOrder(symbol, sti.orderId.ToString());
                sti.orderId = 0;
            }
            sti.啟動 = false;
            sti.停止時間 = dt.ToString("yyyy/MM/dd HH:mm:ss");
            sti.狀態 = enum狀態.停止;
        }

        //---------------------------
        public virtual void Start()
        {
            // Forget the last handled tick and required minute for both symbol slots so the first
            // quote after a start is processed.
            _lastTick[0] = -1;
            _lastTick[1] = -1;
            _lastRequird[0] = -1;
            _lastRequird[1] = -1;

            // 重啟時間 is HHMM: 2335 becomes 23:35:10.
            Global.restartTime = new TimeSpan(重啟時間 / 100, 重啟時間 % 100, 10) ;
            DisplayParams();
        }

        //---------------------------
        public virtual async Task PreData()
        {
            // Default does nothing and completes at once; overrides run before quotes are handled.
            await Task.Delay(0);
        }

        //---------------------------
        public static decimal PctOrPt(decimal price, string ratio_or_point)
        {
            // A trailing % means a ratio of price: (50000, "2%") gives 1000. Otherwise the text is
            // an absolute amount, so "150" gives 150. decimal.Parse uses the current culture's
            // number format.
            if (ratio_or_point.Last() == '%')
            {
                decimal ratio = decimal.Parse(ratio_or_point.Substring(0, ratio_or_point.Length - 1));
                return price * ratio / 100;
            }
            else
            {
                return decimal.Parse(ratio_or_point);
            }
        }

        //---------------------------
        private void DisplayParams()
        {
            Global.AddInfo("####################################");
            Global.AddInfo($"策略[{編號}] {策略}:");
            // Public instance properties include subclass ones. Those marked [Browsable(false)]
            // are skipped; unmarked ones are printed.
            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var p in properties)
            {
                object[] attrs = p.GetCustomAttributes(typeof(BrowsableAttribute), false);
                if (attrs.Length > 0)
                {
                    BrowsableAttribute ba = attrs[0] as BrowsableAttribute;
                    if (!ba.Browsable) continue;
                }
                Global.AddInfo($"  {p.Name} = {p.GetValue(this, null)}");
            }
        }

        //---------------------------
        public virtual async Task ExecQuote(QuoteEntry qe, bool first)
        {
            // Base behavior only forwards the quote to the monitor; overrides in subclasses make
            // the trading decisions.
            await Global.monitor.SendQuote(this, qe);
        }

        //---------------------------
        public virtual ClsTradeRecord PrepareTrade(StgItemBase sti, string token, decimal price, int position, QuoteEntry qe, string msg, decimal filled = 0)
        {
            // A zero position change creates no record and returns null, which callers test before
            // updating status.
            if (position == 0) return null;

            // Assumes a four-character quote suffix: BTCUSDT must be traded as BTC.
            Global.Assert(qe.symbol.Substring(0, qe.symbol.Length - 4) == token, "Trade token mismatch: " + qe.symbol + " & " + token);

            Global.AssertToken(token);
            decimal unit = Global.setting.GetUnit(token);

            ClsTradeRecord tr = new ClsTradeRecord();
            tr.編號 = listTrade.Count + 1;
            tr.模式 = 模式;
            tr.子策略 = sti.編號;
            tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = position > 0 ? "BUY" : "SELL";
            // Lots are the item's order size times the position step, e.g. 下單數 2 and position -3
            // give 6.
            tr.口數 = sti.下單數 * Math.Abs(position);
            tr.幣別 = token;
            tr.基礎貨幣 = 基礎貨幣;
            tr.數量 = unit * tr.口數;
            tr.價格 = price;
            tr.狀態 = msg;
            tr.OrderId = "";
            tr.部分成交量 = filled;
            listTrade.Add(tr);

            // Unlike PrepareTrade口數, this also moves the item's position and cash. Position +1,
            // 下單數 2, price 100 and unit 0.01 lower cash by 2.
            sti.部位 += position;
            現金部位 -= position * sti.下單數 * tr.價格 * unit;
            return tr;
        }

        /// <summary>
        /// Records a trade for an explicit signed lot count; position and cash are left to the
        /// caller.
        /// </summary>
        public virtual ClsTradeRecord PrepareTrade口數(StgItemBase sti, string token, decimal price, decimal 口數, QuoteEntry qe, string msg, decimal filled = 0)
        {
            if (口數 == 0) return null;

            Global.Assert(qe.symbol.Substring(0, qe.symbol.Length - 4) == token, "Trade token mismatch: " + qe.symbol + " & " + token);

            Global.AssertToken(token);
            decimal unit = Global.setting.GetUnit(token);

            ClsTradeRecord tr = new ClsTradeRecord();
            tr.編號 = listTrade.Count + 1;
            tr.模式 = 模式;
            tr.子策略 = sti.編號;
            tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = 口數 > 0 ? "BUY" : "SELL";
            tr.口數 = Math.Abs(口數);
            tr.幣別 = token;
            tr.基礎貨幣 = 基礎貨幣;
            tr.數量 = unit * tr.口數;
            tr.價格 = price;
            tr.狀態 = msg;
            tr.OrderId = "";
            tr.部分成交量 = filled;
            listTrade.Add(tr);

            return tr;
        }

        //---------------------------
        public virtual async Task<ClsTradeRecord> DoTradeOrder(QuoteEntry qe, string token, decimal price, decimal old_pos, decimal new_pos, string msg)
        {
            // The sign of the difference picks the side: 2 -> -1 is a sell of 3 lots.
            decimal 口數 = new_pos - old_pos;

            Global.AddInfo($"[{模式}] {(口數 > 0 ? "買入" : "賣出")} {token} {System.Math.Abs(口數)}口 @{price} ({old_pos} -> {new_pos})");

            decimal unit = Global.setting.GetUnit(token);

            ClsTradeRecord tr = new ClsTradeRecord();
            tr.編號 = listTrade.Count + 1;
            tr.模式 = 模式;
            // Sub-strategy 0 marks a trade placed at strategy level rather than for one item.
            tr.子策略 = 0;
            tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = 口數 > 0 ? "BUY" : "SELL";
            tr.口數 = Math.Abs(口數);
            tr.幣別 = token;
            tr.基礎貨幣 = 基礎貨幣;
            tr.數量 = unit * tr.口數;
            tr.價格 = price;
            tr.狀態 = "";
            tr.OrderId = "";
            tr.部分成交量 = 0;
            tr.狀態 = msg;
            listTrade.Add(tr);

            // Sends the order first (live mode only) and then persists, so the stored record
            // carries the exchange order ids.
            await DoExecTrade(tr);
            await StoreItemsAndTrades();
            return tr;
        }

        public virtual async Task DoExecTrade(ClsTradeRecord tr)
        {
            // Simulated trades stop here; only 實單 records reach the exchange.
            if (tr != null && tr.模式 == "實單")
            {
                await DoBinanceOrder(tr);
            }
        }

        public async Task DoBinanceOrder(ClsTradeRecord tr)
        {
            // 智慧限價單 takes the smart limit path; any other 下單流控 value places market orders.
            if (下單流控 == "智慧限價單")
            {
                await DoBinanceSmartLimitOrder(tr);
            }
            else
            {
                await DoBinanceMarketOrder(tr);
            }
        }

       public async Task DoBinanceMarketOrder(ClsTradeRecord tr)
        {
            decimal unit = Global.setting.GetUnit(tr.幣別);

            // 剩餘 total, 分割 perOrder.

            decimal total = tr.口數 * unit - tr.部分成交量;
            decimal perOrder = 每次下單口數 * unit;
            // Splitting applies only for 分散下單 with positive lots per order and positive frequency;
            // otherwise the whole remainder goes out as one order.
            if ((perOrder <= 0) || (下單頻率 <= 0) || 下單流控 != "分散下單") 
            { 
                perOrder = total;
            }
            
            // E.g. total 0.04 with perOrder 0.02 sends two orders; a last slice larger than what
            // remains is clipped to it.
            while (total > 0)
            {
                if (perOrder > total) perOrder = total;

                ClsOrder order = new ClsOrder();
                order.coin = tr.幣別;
                order.basecoin = tr.基礎貨幣;
                order.price = tr.價格;
                // The sign encodes the side: a negative quantity is a sell.
                order.qty = perOrder * ((tr.動作 == "BUY") ? 1 : -1);
                string orderResult = await Global.agent.DoMarketOrder(order);
                // Several exchange order ids are joined with commas in one record.
                if (!string.IsNullOrEmpty(tr.OrderId)) tr.OrderId += ",";   
                tr.OrderId += orderResult;              // 檢視 Binance 用 orderId 交易紀錄. 如 PositionSide 策略多次交易

                total = total - perOrder;
                // Waits 下單頻率 seconds after every slice, including the last; zero means no wait.
                await Task.Delay(下單頻率 * 1000);
            }
            await StoreItemsAndTrades();
        }

        public async Task DoBinanceSmartLimitOrder(ClsTradeRecord tr)
        {
            decimal unit = Global.setting.GetUnit(tr.幣別);
            // Full lot quantity; 部分成交量 is not subtracted here, unlike the market path.
            decimal amount = tr.口數 * unit;

            ClsOrder order = new ClsOrder();
            order.coin = tr.幣別;
            order.basecoin = tr.基礎貨幣;
            order.price = tr.價格;
            order.qty = amount * ((tr.動作 == "BUY") ? 1 : -1);
            // Runs the agent call on the thread pool and awaits its returned order id.
            var tradeTask = Task.Run(() => Global.agent.DoSmartLimitOrder(order));
            string order_id = await tradeTask;
            tr.OrderId = order_id;
            await StoreItemsAndTrades();
        }

        //---------------------------
        public virtual async Task DoBuyOrder(StgItemBase sti, int pos, QuoteEntry qe, string msg)
        {
            // Lot size is recomputed only when flat, so adding to a position keeps the original
            // size.
            if (sti.部位 == 0) sti.下單數 = 計算口數(資金淨值, qe.price, sti.unit);  // 算進場口數 @交易貨幣

            // Lots held before the trade, used in the log line.
            decimal oldp = sti.部位 * sti.下單數; 

            ClsTradeRecord tr = PrepareTrade(sti, sti.幣別, qe.price, pos, qe, msg);
            if (tr != null)
            {
                sti.狀態 = enum狀態.作多;
                sti.出場 = "";
                // price2 of 0 keeps the stored 交易價格2 while revaluing at the new price.
                更新資金淨值(qe.price, 0);
            }
            decimal newp = sti.部位 * sti.下單數;   // 數字亦是口數
            AddStgInfo(sti, $"多單進場@{qe.price} ({newp - oldp}, {oldp}->{newp})");
            await Task.Delay(0);
        }

        //---------------------
        public virtual async Task DoBuySellOrder(StgItemBase sti, int pos, QuoteEntry qe, string msg)
        {
            // Same flat-only resizing as DoBuyOrder.
            if (sti.部位 == 0) sti.下單數 = 計算口數(資金淨值, qe.price, sti.unit);  // 算進場口數 @交易貨幣

            decimal oldp= sti.部位 * sti.下單數;    // oldp=0時, 初始下單數

            // Moves position and cash directly without a trade record. pos +1, unit 0.01, 下單數 2
            // and price 100 lower cash by 2; a negative pos raises it.
            sti.部位 += pos;
            // Status follows the sign of this step, not of the resulting position.
            sti.狀態 = (pos > 0) ? enum狀態.作多: enum狀態.作空;
            sti.出場 = "";
            decimal amount = -sti.unit * pos * sti.下單數 * qe.price;
            現金部位 += amount;

            更新資金淨值(qe.price, 0);
            decimal newp = sti.部位 * sti.下單數;   // 數字亦是口數
            AddStgInfo(sti, $"{msg}@{qe.price} ({newp - oldp}, {oldp}->{newp})");
            await Task.Delay(0);
        }

        //---------------------
        public virtual async Task DoSquare(StgItemBase sti, QuoteEntry qe, string msg)
        {
            // The exit reason is recorded even when already flat.
            sti.出場 = msg;

            if (sti.部位 != 0)
            {
                decimal oldp = sti.部位 * sti.下單數;
                AddStgInfo(sti, $"{msg}@{qe.price} ({-oldp}, {oldp}->0)");
                sti.部位 = 0;       // must after oldp calc.
                sti.狀態 = enum狀態.空手;

                // Closing returns the held value to cash: long 2 lots at 100 with unit 0.01 adds
                // 2, while a short of -2 lots subtracts 2.
                decimal amount = sti.unit * oldp * qe.price;            // 平倉金額
                現金部位 += amount;

                decimal capital = 更新資金淨值(qe.price, 0);            // 重算資金淨值、現金部位影響

                // Resized from the revalued capital, so the next entry uses the updated net value.
                sti.下單數 = 計算口數(capital, qe.price, sti.unit);     // 重計算下單口數
            }

            await Task.Delay(0);
        }

        //---------------------
        protected virtual decimal 計算口數(decimal capital, decimal price, decimal unit)
        {
            // Fixed-lot mode ignores price; the other modes need a price and fall back to 1 when
            // it is 0. Fixed amount: 1000 / (50000 * 0.001) = 20 lots. Leverage: 1000 capital * 10
            // / (50000 * 0.001) = 200 lots. Math.Round on decimal rounds halves to even, so 2.5
            // becomes 2.
            if (部位管理 == enum部位管理.固定口數)
                return 固定口數;
            else if (price == 0)
                return 1;
            else if (部位管理 == enum部位管理.固定金額)
                return (int)Math.Round(每次金額 / (price * unit));
            else if (部位管理 == enum部位管理.槓桿)
            {
                decimal bank = capital * 槓桿倍數;
                return (int)Math.Round((bank / (price * unit)));
            }
            else
                return 1;
        }

        //---------------------------
        public decimal 計算浮動淨值(decimal price, decimal price2 = 0)
        {
            // Same formula as 更新資金淨值, but with the caller's prices and no stored state; price2
            // counts only with 雙幣 on.
            decimal unit = Global.setting.GetUnit(交易貨幣);
            decimal capital = 現金部位 + 總口數 * price * unit;               // 倉
            if (雙幣 == enum啟用.使用)
            {
                decimal unit2 = Global.setting.GetUnit(第二貨幣);
                capital += 總口數2 * price2 * unit2;
            }
            return capital;
        }

        //---------------------------
        public decimal 更新資金淨值(decimal price, decimal price2 = 0)
        {
            decimal unit = Global.setting.GetUnit(交易貨幣);

            // A zero price means no new quote for that coin, so the last known price is kept for
            // valuation.
            if (price != 0) 交易價格 = price;
            if (price2 != 0) 交易價格2 = price2;

            // Net value = cash + signed lots * price * unit, e.g. cash -2 with 2 lots at 105 and
            // unit 0.01 gives 0.1.
            _資金淨值 = 現金部位 + 總口數 * 交易價格 * unit;   // 倉
            if (雙幣 == enum啟用.使用)
            {
                decimal unit2 = Global.setting.GetUnit(第二貨幣);
                _資金淨值 += 總口數2 * 交易價格2 * unit2;
            }
            return _資金淨值;
        }

        //---------------------------
        private void 設定資金淨值(decimal value)
        {
            decimal unit = Global.setting.GetUnit(交易貨幣);

            _資金淨值 = value;
            // Inverse of 更新資金淨值: cash becomes whatever makes the new net value hold at the stored
            // prices.
            現金部位 = _資金淨值 - 總口數 * 交易價格 * unit;
            if (雙幣 == enum啟用.使用)
            {
                decimal unit2 = Global.setting.GetUnit(第二貨幣);
                現金部位 -= 總口數2 * 交易價格2 * unit2;
            }
        }

        //##################################################
        public void LoadDocument(DocumentSnapshot doc)
        {
            // The stg, items and trades sections are each optional; a missing one leaves the
            // current values untouched.
            Dictionary<string, object> docDictionary = doc.ToDictionary();
            if (docDictionary.ContainsKey("stg")) {
                ClsUtil.LoadDocumentObject(this, docDictionary["stg"] as Dictionary<string, object>);
            }
            if (docDictionary.ContainsKey("items")) {
                LoadListStgItem(docDictionary["items"] as List<object>);
            }
            if (docDictionary.ContainsKey("trades")) {
                LoadListTradeRecord(docDictionary["trades"] as List<object>);
            }
        }

        //---------------------
        private void LoadListStgItem(List<object> items)
        {
            // Retention is at least seven days, whatever keepDays says.
            int keepDays = Math.Max(7, Global.setting.keepDays);
            DateTime dt = DateTime.Now.AddDays(-keepDays);

            // 策略名稱
            string name = GetType().Name.Substring(3);

            // 策略子項
            Type ty = System.Type.GetType("fenteTo.StgItem" + name);
            // Replaces the list; kept items are renumbered from 1 in their stored order.
            listStgItem.Clear();
            foreach (Dictionary<string, object> item in items) {

                StgItemBase s = Activator.CreateInstance(ty) as StgItemBase;
                if (s == null) {
                    Global.AddInfo($"Failed to create type {ty}");
                    continue;
                }
                    
                ClsUtil.LoadDocumentObject(s, item);

                try {
                    if (!string.IsNullOrEmpty(s.啟動時間)) {
                        // Drops only items that are inactive, stopped and started before the
                        // cutoff; items with no start time are always kept.
                        if (!s.啟動 && s.狀態 == enum狀態.停止 && (DateTime.Parse(s.啟動時間) < dt)) {
                            continue;       // 啟動時間超過保留天數, 跳過
                        }
                    }

                    s.xStg = this;
                    s.編號 = listStgItem.Count + 1;
                    listStgItem.Add(s);
                } catch (Exception ex) {
                    Global.AddInfo("LoadListStgItem: Unkown datetime format " + s.啟動時間 + ", Exception: " + ex.Message);
                } 
            }
        }

        //---------------------
        private void LoadListTradeRecord(List<object> trades)
        {
            int keepDays = Math.Max(7, Global.setting.keepDays);
            DateTime dt = DateTime.Now.AddDays(-keepDays);

            listTrade.Clear();
            foreach (Dictionary<string, object> trade in trades) {
                ClsTradeRecord tr = new ClsTradeRecord();
                ClsUtil.LoadDocumentObject(tr, trade);
                try {
                    // Trades older than the cutoff are dropped; unparsable times are logged and
                    // dropped too.
                    if (DateTime.Parse(tr.時間) < dt) {
                        continue;      // 交易時間超過保留天數, 跳過
                    }
                    // Renumbered from 1 so numbers stay contiguous after dropping old trades.
                    tr.編號 = listTrade.Count + 1;
                    listTrade.Add(tr);
                } catch (Exception ex) {
                    Global.AddInfo("LoadListTradeRecord: Unkown datetime format " + tr.時間 + ", Exception: " + ex.Message);
                }
            }
        }

        //---------------------
        public async Task StoreTime()
        {
            // Writes only the start time under stg, to the same StgPool document that
            // StoreItemsAndTrades uses.
            Dictionary<string, object> stg = new Dictionary<string, object>() {
                { "啟動時間",  啟動時間 },
            };
            Dictionary<string, object> data = new Dictionary<string, object>() {
                { "stg",  stg },
            };

            int retryTimes = 5;
            FirestoreDb db = Global.firestore.db;
            string docId = 編號.ToString();
            DocumentReference doc = db.Collection("StgPool").Document(docId);
            await Global.firestore.StoreToDb(doc, data, retryTimes);    // 多重試幾次
        }

        //---------------------
        public async Task StoreItemsAndTrades()
        {
            // Decimals are stored as double, so values read back carry double precision.
            Dictionary<string, object> stg = new Dictionary<string, object>() {
                { "啟動時間",       啟動時間 },
                { "資金淨值",       (double)資金淨值 },
                { "交易價格",       (double)交易價格 },
                { "交易價格2",      (double)交易價格2 },
                { "現金部位",       (double)現金部位 },
            };

            List<object> items = new List<object>();
            foreach (StgItemBase sti in listStgItem) {
                items.Add(sti.getDbObject());
            }

            List<object> trades = new List<object>();
            foreach (ClsTradeRecord tr in listTrade) {
                trades.Add(tr.getDbObject());
            }
            
            Dictionary<string, object> data = new Dictionary<string, object>() {
                { "stg",    stg },
                { "items",  items },
                { "trades", trades }
            };

            int retryTimes = 5;
            FirestoreDb db = Global.firestore.db;
            string docId = 編號.ToString();
            DocumentReference doc = db.Collection("StgPool").Document(docId);
            await Global.firestore.StoreToDb(doc, data, retryTimes);    // 多重試幾次
            // After storing, reports the running status to the monitor.
            await Global.monitor.SendStatus(this, "update", "running");
        }

        //---------------------
        public void AddRequiredTick(int ts)
        {
            // HHMM to minute of day: 930 becomes 570, the same form as the ts2 computed in
            // DoQuoteInner.
            int tsts = (ts / 100) * 60 + (ts % 100);
            requiredTicks.Add(tsts);
        }

        /// <summary>
        /// Per symbol slot: the last tick handled and the last required minute fired; -1 means none
        /// yet.
        /// </summary>
        private int[] _lastTick = new int[2] { -1, -1 };
        private int[] _lastRequird = new int[2] { -1, -1 };
        /// <summary>
        /// Last prices of both symbols, held until both have reached the same tick.
        /// </summary>
        private decimal[] _lastPrice = new decimal[2];

        public async Task DoQuote(QuoteEntry qe)
        {
            // Totals before and after the quote are compared; any change sets 有交易.
            decimal pos = 總口數;
            decimal pos2 = 總口數2;

            await DoQuoteInner(qe);

            if (pos!=總口數|| pos2!=總口數2)
            {
                有交易 = true;
            }
        }

        //---------------------
        private async Task DoQuoteInner(QuoteEntry qe)
        {
            if (Global.quoteSymbols == null) return;

            //fake trading per quote.
            //從策略看, 下單時間我限制在超過 start time 後
            if (qe.symbol == "PINDEX")
            {
                qe.price = qe.price / 1.00000000m;
                if (First) Global.AddInfo($"  ({qe.timestamp:yyyy-MM-dd HH:mm:ss}) {qe.symbol}={qe.price - qe.price2} ({qe.price}, {qe.price2})");
                await ExecQuote(qe, First);
                return;
            }

            //取得報價標的, 如 BTCUSDT
            int n = Global.quoteSymbols.Length;
            int qidx = 0;
            for (qidx = 0; qidx < n; ++qidx)
                if (Global.quoteSymbols[qidx] == qe.symbol) break;

            // Symbols not in Global.quoteSymbols are ignored.
            if (qidx == n) return;     // invalid quote

            //save quote
            LatestQuotePrice[qidx] = qe.price;

            //server quote 非 MANUAL_QUOTE
            //以 client 本機時間, 檢查 start time & bar design, 比較 client.time 是否要下單
            if (!Global.systemReady) return;
            // Quotes are not traded when this strategy's server is the manual quote source.
            if (Server == Global.manualQuote) return;

            // Window bounds in minutes of day, both inclusive: 900 to 2359 becomes 540 to 1439.
            int start = (開始時間 / 100) * 60 + (開始時間 % 100);
            int end = (結束時間 / 100) * 60 + (結束時間 % 100);

            int ts = qe.timestamp.Hour * 60 + qe.timestamp.Minute;
            if ((ts < start) || (ts > end)) return;

            // Interval index since the window start. Start 540, quote 09:05:30, offset 0 and
            // interval 60 give (32730 - 32400) / 60 = 5, and integer division puts all quotes of
            // the same interval on one tick.
            int tick = (ts * 60 + qe.timestamp.Second - 報價偏移-start*60) / 報價間隔;

            //tick check
            DateTime t = qe.timestamp - TimeSpan.FromSeconds((double)requiredOffset);
            int ts2 = t.Hour * 60 + t.Minute;
            // A required minute is let through once per symbol slot, even within a tick already
            // handled; otherwise a repeated tick is dropped.
            if (requiredTicks.Contains(ts2) && (_lastRequird[qidx] != ts2))
            {
                _lastRequird[qidx] = ts2;
            }
            else if (_lastTick[qidx] == tick)
            {
                return;
            }

            if (n == 1) 
            { 
                _lastTick[qidx] = tick;
                qe.price = qe.price / 1.00000000m;
                if (First) Global.AddInfo($"  ({qe.timestamp:yyyy-MM-dd HH:mm:ss}) {qe.symbol}={qe.price}");
            }
            else if (n == 2) 
            {
                //concat 2 symbol 
                //只取得兩個報價都到價
                _lastTick[qidx] = tick;
                _lastPrice[qidx] = qe.price;   
                // Waits until the other symbol has reached the same tick, then sends one DUAL
                // quote carrying both last prices.
                if (_lastTick[0] != _lastTick[1]) return;
                QuoteEntry qe2 = new QuoteEntry()
                {
                    timestamp = qe.timestamp,
                    symbol = "DUAL",
                    price = _lastPrice[0] / 1.00000000m,
                    price2 = _lastPrice[1] / 1.00000000m
                };
                qe = qe2;
                if (First) Global.AddInfo($"  ({qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss")}) {String.Join(",", Global.quoteSymbols)}={qe.price},{qe.price2}");
            }
            await ExecQuote(qe, First);
        }

        public void AddStgInfo(StgItemBase sti, string msg)
        {
            // Log prefix is the strategy number and the item number.
            Global.AddInfo($"[{編號}:{sti.編號}] {msg}");
        }
    }
}
