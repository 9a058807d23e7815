/*
 * Trades on the spread between the two prices carried by PINDEX quotes. Ordinary quotes are
 * cached. Each PINDEX quote runs the base step with the cached quote, then picks a position of -1,
 * 0 or 1 from the spread on the schedule set by IsQuoteTime. The position is sized from floating
 * net value, with optional leverage and caps, and its cost and fee are charged to 現金部位. An item
 * stops for good when floating value falls to zero or reaches 停利金額.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

#pragma warning disable IDE0060
#pragma warning disable IDE1006

namespace fenteTo
{
    public class StgPIndex : StgBase
    {
        public enum交易周期 交易周期 { get; set; }
        public int 進場小時 { get; set; }
        public int 每N分 { get; set; }
        public int 分偏移 { get; set; }

        public enum策略方向 策略方向 { get; set; }
        public string 正價差空 { get; set; }
        public string 逆價差多 { get; set; }
        public enum中線原則 中線原則 { get; set; }

        public decimal 最大金額 { get; set; }
        public decimal 最小金額 { get; set; }
        public decimal 停利金額 { get; set; }

        public override bool PremiumIndex { get => true; }

        private StgItemPIndex sti { get { return listStgItem.Count == 0 ? null : listStgItem[0] as StgItemPIndex; } }

        public StgPIndex()
        {
            版本 = "v24.07.05";
            交易周期 = enum交易周期.分;
            進場小時 = 0;
            每N分 = 15;
            分偏移 = 0;
            策略方向 = enum策略方向.只作多;
            正價差空 = "20";
            逆價差多 = "5";
            中線原則 = enum中線原則.遇中線不出場;
            停利金額 = 0;
        }

        public override void Start()
        {
            base.Start();

            // listStgItem 已帶入 RestoreFromDb 到內容物，所以不應該再清除
            if (listStgItem.Count == 0)
                CreateStgItem(DateTime.Now, 0, 交易貨幣);
            else if (listStgItem.Count > 1)
                listStgItem.RemoveRange(1, listStgItem.Count - 1);

            _last_qe = null;
            _no_index = 0;
        }

        private QuoteEntry _last_qe = null;
        private int _no_index = 0;
        public override async Task ExecQuote(QuoteEntry qe, bool first)
        {
            // 第一筆 qe, PINDEX 是相對後面沒有出現 的。
            // 因此, 只能知道 pid 上次的指數時間
            // 第二筆 qe, PINDEX -- 資料齊了。
            // 所以, 要差一次。

            if (qe.symbol != "PINDEX")
            {
                // 正常的 token, BTC
                _last_qe = qe;
                _no_index++;
                // After four ordinary quotes in a row with no PINDEX, each further quote with
                // first set logs, notifies and asks for a reconnect. The counter resets only when
                // a PINDEX quote arrives.
                if (_no_index >= 4 && first)
                {
                    string msg = $"No PINDEX(n={_no_index}), Reconnect...";
                    Global.AddInfo(msg);
                    await Global.monitor.SendMessage(msg);
                    await ClsUtil.TeleString(msg);
                    await Global.agent.DoCoinbaseReconnect();
                }
                return;
            }

            // 只有 PINDEX 的時間
            _no_index = 0;

            if (_last_qe != null)
            {
                // The base step gets the cached trading quote, not the index quote; the index
                // quote becomes qref for the spread.
                await base.ExecQuote(_last_qe, first);
                await 執行單一策略(qe, _last_qe);
            }
        }

        private async Task 執行單一策略(QuoteEntry qref, QuoteEntry qe)
        {
            // Once an item is stopped, later calls return here.
            if (sti.狀態 == enum狀態.停止) return;

            decimal capital = 計算浮動淨值(qe.price);
            if (sti.部位 != 0)
            {
                if (capital <= 0)
                {
                    Global.AddInfo($"  ({qe.timestamp:yyyy-MM-dd HH:mm:ss}) <{編號}> 停損 capital={capital}");
                    // The item is marked stopped but keeps its position; the code below closes it
                    // on this same call.
                    sti.狀態 = enum狀態.停止;
                    sti.出場 = "停損";
                }
                else if (停利金額 > 0 && capital >= 停利金額)
                {
                    Global.AddInfo($"  ({qe.timestamp:yyyy-MM-dd HH:mm:ss}) <{編號}> 停利 capital={capital} >= {停利金額}");
                    sti.狀態 = enum狀態.停止;
                    sti.出場 = "停利";
                }
            }

            // 設不設停止，價差都要寫入 DB
            if (!IsQuoteTime(qref.timestamp) && sti.狀態 != enum狀態.停止)
                return;

            // 正價差之空, 逆價差之多
            Global.AddInfo($"  ({qref.timestamp:yyyy-MM-dd HH:mm:ss}) <{編號}, {qref.symbol}>={qref.price - qref.price2} ({qref.price}, {qref.price2})");
            // Price 100.3 and price2 100 give a spread of 0.3. Above the upper threshold the item
            // goes short, and below the negated lower threshold it goes long, unless the direction
            // forbids that side, in which case it goes flat.
            decimal 價差 = qref.price - qref.price2;
            decimal v正價差空 = PctOrPt(qref.price2, 正價差空);
            decimal v逆價差多 = -PctOrPt(qref.price2, 逆價差多);
            var pos = sti.部位;
            var new_pos = pos;
            if (sti.狀態 == enum狀態.停止)
            {
                new_pos = 0;
            }
            else if (價差 > v正價差空)
                new_pos = 策略方向 == enum策略方向.只作多 ? 0 : -1;
            else if (價差 < v逆價差多)
                new_pos = 策略方向 == enum策略方向.只作空 ? 0 : 1;
            else if (中線原則 == enum中線原則.遇中線出場)
            {
                if (價差 >= 0 && pos > 0) new_pos = 0;
                if (價差 <= 0 && pos < 0) new_pos = 0;
            }
            if (pos == new_pos)
                return;

            decimal 原下單量 = sti.下單數 * pos; // -1 .. 1
            decimal 新下單口數 = 計算口數(capital, qe.price, sti.unit);
            decimal 新下單量 = 新下單口數 * new_pos;
            decimal 新交易價格 = qe.price;
            decimal 口數 = 新下單量 - 原下單量;
            Global.AddInfo($"    ({qe.timestamp:yyyy-MM-dd HH:mm:ss}) <{編號}> 浮動淨值: {capital}, 價格: {qe.price}, 下單口數: {口數}, {原下單量} -> {新下單量}");
            // When the lot change is zero the item is left as it is, so the same move is tried
            // again at the next scheduled time.
            if (口數 == 0) return;

            sti.下單數 = 新下單口數;
            sti.部位 = new_pos;
            // Cash falls by the signed traded notional and by the fee, which is 交易成本 percent of
            // its absolute value.
            現金部位 -= 口數 * 新交易價格 * sti.unit;
            現金部位 -= Math.Abs(口數) * 新交易價格 * sti.unit * 交易成本 * 0.01m;
            更新資金淨值(新交易價格);
            // A stopped item keeps 停止 instead of being relabelled flat.
            if (sti.狀態 != enum狀態.停止)
            {
                sti.狀態 = sti.部位 > 0 ? enum狀態.作多 : sti.部位 < 0 ? enum狀態.作空 : enum狀態.空手;
            }

            if (sti.部位 != 0)
                sti.進場價 = qe.price;

            await StoreItemsAndTrades();
        }

        private bool IsQuoteTime(DateTime ts)
        {
            // Normalizes the settings and writes them back: 每N分 is at least 1, and 分偏移 is brought
            // into 0..每N分-1, so -5 with 15 becomes 10.
            每N分 = Math.Max(1, 每N分);
            分偏移 = (分偏移 + 每N分) % 每N分;

            switch (交易周期)
            {
                case enum交易周期.日:
                    // Daily mode matches only minute 0 of 進場小時.
                    return (ts.Hour == 進場小時 && ts.Minute == 0);
                case enum交易周期.分:
                    // Minute of day modulo 每N分: with 15 and offset 0, 09:45 is 585, which matches.
                    return (ts.Hour * 60 + ts.Minute) % 每N分 == 分偏移;
            }
            return false;
        }
        protected override decimal 計算口數(decimal capital, decimal price, decimal unit)
        {
            if (部位管理 != enum部位管理.槓桿)
                return base.計算口數(capital, price, unit);

            else if (price == 0)
                return 1;

            // Leveraged size is capital times 槓桿倍數, capped by 最大金額 when positive and floored at
            // 最小金額. For example, 1000 × 3 = 3000, capped at 2000, at price 50 and unit 1 gives 40
            // lots.
            decimal d = capital * 槓桿倍數;
            if (最大金額 > 0)
                d = Math.Min(d, 最大金額);
            d = Math.Max(d, 最小金額);
            return (int)Math.Round(d / (price * unit));
        }
    }
}
