/*
 * Opens a new trading item each time a line is drawn, either on a minute grid or once at a set
 * clock time on a chosen weekday, then runs every active item through flat, long and short
 * handling on each quote. An item enters when price reaches its long or short target. It exits by
 * a direct take-profit, a trailing pull-back or a stop loss, and stops for good after too many
 * stop losses or when the net position reaches the entry cap. _全部部位 holds that net position; it is
 * rebuilt on each quote and kept current as items trade.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace fenteTo
{
    public class StgBDS : StgBase
    {
        public enum日周期 BD線畫線日 { get; set; }
        public int BD線每n分 { get; set; }
        public int BD線開盤時間 { get; set; }
        public decimal BD線畫線偏移 { get; set; }
        public decimal BD線濾網點 { get; set; }

        public string 多進場 { get; set; }
        public string 空進場 { get; set; }
        public int 最多停損次數 { get; set; }
        public int 全部進場口數 { get; set; }
        public string 停損比 { get; set; }
        public string 啟動移停比 { get; set; }
        public string 移停拉回比 { get; set; }
        public string 直接停利比 { get; set; }

        public StgBDS()
        {
            版本 = "v22.02.27";
            BD線畫線日 = enum日周期.星期一;
            BD線每n分 = 5;
            BD線開盤時間 = 10;
            BD線畫線偏移 = 0m;
            BD線濾網點 = 0m;
            多進場 = "1%";
            空進場 = "1%";
            最多停損次數 = 3;
            全部進場口數 = 10;
            停損比 = "5%";
            啟動移停比 = "5%";
            移停拉回比 = "2%";
            直接停利比 = "10%";
        }

        /// <summary>
        /// Set once the HHMM check in day mode has matched. Only Start clears it, so that check
        /// succeeds at most once between Start calls, whether or not the weekday then matches.
        /// </summary>
        private bool _已開盤 = false;
        /// <summary>
        /// Signed sum of 部位 over active items. It is rebuilt on each quote and adjusted after each
        /// item runs, so the entry cap sees trades made earlier in the same pass.
        /// </summary>
        private int _全部部位 = 0;
        /// <summary>
        /// Last minute of day seen in 每n分 mode, so several quotes in one minute create at most one
        /// item. Start does not reset it.
        /// </summary>
        private int _last_min = 0;

        public override void Start()
        {
            base.Start();
            requiredOffset = BD線畫線偏移;
            requiredTicks.Clear();
            AddRequiredTick(BD線開盤時間);

            _已開盤 = false;
            _全部部位 = 0;
        }

        public async override Task ExecQuote(QuoteEntry qe, bool first)
        {
            await base.ExecQuote(qe, first);
            List<StgItemBase> slist = listStgItem;

            // 計算是否應該新增新的策略
            bool needCreate = false;
            if (BD線畫線日 == enum日周期.每n分)
            {
                // Minute of day: 09:35 gives 575, and with BD線每n分 5, 575 % 5 is 0, so an item is
                // created. Minute 0 (midnight) never creates one.
                int min = qe.timestamp.Hour * 60 + qe.timestamp.Minute;
                if (min != 0 && min != _last_min)
                {
                    _last_min = min;
                    needCreate = (min % BD線每n分) == 0;
                }
            }
            else
            {
                if (!_已開盤)
                {
                    // The quote time is shifted back by BD線畫線偏移 seconds before HHMM is read. With
                    // offset 30, a quote at 00:10:30 becomes 00:10, which as 10 matches the
                    // default BD線開盤時間.
                    DateTime t = qe.timestamp - TimeSpan.FromSeconds((double) BD線畫線偏移);
                    int ts = t.Hour * 100 + t.Minute;
                    if (ts == BD線開盤時間)
                    {
                        _已開盤 = true;
                        needCreate = true;

                        // 濾網點
                        foreach(StgItemBDS sti in slist)
                        {
                            // Any existing item whose base price is within BD線濾網點 of the current
                            // price cancels creation. With the default 0 the strict comparison
                            // never holds, so the filter is off.
                            if (Math.Abs(sti.基準價 - qe.price) < BD線濾網點)
                                needCreate = false;
                        }

                        // 檢查當天是否應該開新策略
                        // (日)一 二 三 四 五 六 -> 0 1 2 3 4 5 6
                        // 週 一 二 三 四 五 日 -> 0 1 2 3 4 5 7 
                        if (needCreate && BD線畫線日 != enum日周期.每n分)
                        {
                            int dayOfWeek = (int)qe.timestamp.DayOfWeek;
                            // DayOfWeek counts Sunday as 0, so the modulo turns an enum value of 7
                            // into 0 to match Sunday.
                            int 畫線日 = (int)BD線畫線日 % 7;
                            needCreate = dayOfWeek == 畫線日;
                        }
                    }
                }
            }

            // 如有必要則新增策略
            if (needCreate)
            {
                // The new item's 基準價 starts at the creation price, and the entry handler later
                // moves it. The item is stored right after it is added.
                StgItemBDS sti = CreateStgItem(qe.timestamp, qe.price, 交易貨幣) as StgItemBDS;
                sti.基準價 = qe.price;
                AddStgInfo(sti, $"新增策略 @{qe.price}");
                await StoreItemsAndTrades();
            }

            // 執行所有策略
            _全部部位 = 0;
            foreach(StgItemBDS sti in slist)
            {
                if (sti.啟動)
                    _全部部位 += sti.部位;
            }

            // Walks by index from the end rather than with foreach, so no List enumerator is live
            // across the awaited handlers; one would throw if the list changed meanwhile.
            for (int i = slist.Count - 1; i >= 0; i--)
            {
                if (slist[i] is StgItemBDS sti && sti.啟動)
                {
                    await 執行單一策略(sti, qe);
                }
            }
        }

        private async Task 執行單一策略(StgItemBDS sti, QuoteEntry qe)
        {
            int oldPos = sti.部位;
            if (sti.狀態 == enum狀態.作多)
            {
                await 執行多單策略(sti, qe);
            }
            else if (sti.狀態 == enum狀態.作空)
            {
                await 執行空單策略(sti, qe);
            }

            // This runs after the long or short handler, so an item that goes flat on this quote
            // can enter again at once.
            if (sti.狀態 == enum狀態.空手)
            {
                await 執行空手策略(sti, qe);
            }

            // Adds this item's change to the running net so the next item's cap check sees it.
            _全部部位 += sti.部位 - oldPos;
        }

        private async Task 執行空手策略(StgItemBDS sti, QuoteEntry qe)
        {
            if (qe.price >= sti.目標多)
            {
                // A 全部進場口數 of 0 disables the cap. Otherwise, when the net long is already at the
                // cap, the item is stopped instead of entering: with cap 10 and net 10, an
                // eleventh long is refused.
                if (全部進場口數 > 0 && _全部部位 >= 全部進場口數)
                {
                    AddStgInfo(sti, $"策略口數已達{_全部部位}口");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }

                // Moves 基準價 by the amount price overshot the target: target 101 and price 101.5
                // raise 基準價 by 0.5.
                decimal delta = qe.price - sti.目標多;
                sti.基準價 += delta;
                sti.進場價 = qe.price;
                await DoBuySellOrder(sti, 1, qe, "多進場");
                await StoreItemsAndTrades();
            }
            else if (qe.price <= sti.目標空)
            {
                if (全部進場口數 > 0 && _全部部位 <= -全部進場口數)
                {
                    AddStgInfo(sti, $"策略口數已達{_全部部位}口");
                    await StopStgItem(sti, qe.timestamp);
                    await StoreItemsAndTrades();
                    return;
                }

                decimal delta = qe.price - sti.目標空;
                sti.基準價 += delta;
                sti.進場價 = qe.price;
                await DoBuySellOrder(sti, -1, qe, "空進場");
                await StoreItemsAndTrades();
            }
        }

        private async Task 執行多單策略(StgItemBDS sti, QuoteEntry qe)
        {
            // The direct take-profit fires only while orderId is 0. Otherwise the trailing and
            // stop checks below run.
            if (qe.price >= sti.直接停利價 && sti.orderId == 0)
            {
                await DoSquare(sti, qe, "多直停");
                await StopStgItem(sti, qe.timestamp);
                await StoreItemsAndTrades();
            }
            else
            {
                // A nonzero 極值 means the trailing stop is armed. From then on only the pull-back
                // price closes the long, and the plain stop loss is no longer checked.
                if (sti.極值 > 0)
                {
                    if (qe.price <= sti.移停拉回價)
                    {
                        await DoSquare(sti, qe, "多移停");
                        await StopStgItem(sti, qe.timestamp);
                        await StoreItemsAndTrades();
                        return;
                    }
                }
                else
                {
                    if (qe.price <= sti.停損價)
                    {
                        await DoSquare(sti, qe, "多停損");
                        // A stop loss closes the position but leaves the item active and able to
                        // re-enter, until the count reaches 最多停損次數.
                        ++sti.停損次數;
                        if (sti.停損次數 >= 最多停損次數)
                        {
                            AddStgInfo(sti, $"停損次數已{sti.停損次數}次，策略停止。");
                            await StopStgItem(sti, qe.timestamp);
                        }
                        await StoreItemsAndTrades();
                        return;
                    }
                }

                // Before arming, price must reach 啟動移停價 to set 極值; after that 極值 follows each new
                // high. With 啟動移停價 105, quotes of 105 and then 107 give 極值 105, then 107.
                decimal extreme = sti.極值 == 0 ? sti.啟動移停價 : sti.極值;
                if (qe.price >= extreme)
                {
                    sti.極值 = qe.price;
                    await StoreItemsAndTrades();
                }
            }
        }

        private async Task 執行空單策略(StgItemBDS sti, QuoteEntry qe)
        {
            if (qe.price <= sti.直接停利價 && sti.orderId == 0)
            {
                await DoSquare(sti, qe, "空直停");
                await StopStgItem(sti, qe.timestamp);
                await StoreItemsAndTrades();
            }
            else
            {
                if (sti.極值 > 0)
                {
                    if (qe.price >= sti.移停拉回價)
                    {
                        await DoSquare(sti, qe, "空移停");
                        await StopStgItem(sti, qe.timestamp);
                        await StoreItemsAndTrades();
                        return;
                    }
                }
                else
                {
                    if (qe.price >= sti.停損價)
                    {
                        await DoSquare(sti, qe, "空停損");
                        ++sti.停損次數;
                        if (sti.停損次數 >= 最多停損次數)
                        {
                            AddStgInfo(sti, $"停損次數已{sti.停損次數}次，策略停止。");
                            await StopStgItem(sti, qe.timestamp);
                        }
                        await StoreItemsAndTrades();
                        return;
                    }
                }

                // For shorts, 極值 is set when price falls to 啟動移停價 and then moves down with each
                // lower quote.
                decimal extreme = sti.極值 == 0 ? sti.啟動移停價 : sti.極值;
                if (qe.price <= extreme)
                {
                    sti.極值 = qe.price;
                    await StoreItemsAndTrades();
                }
            }
        }
    }
}
