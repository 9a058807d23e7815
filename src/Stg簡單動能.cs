/*
 * Runs a momentum rule on each quote. The price of the single kline 區間時數 steps before the latest
 * one is the reference, and the bands sit 突破比 percent above and below it. Reaching the upper band
 * opens a long position, reaching the lower band opens a short one, and crossing back over the
 * reference closes either. With _second set, both the current and the reference values are
 * price/price2 ratios, and changes go to UpdateTradeStatus2 with both items.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace fenteTo {
    public class StgItem簡單動能 : StgItemBase {
        [Newtonsoft.Json.JsonIgnore, Browsable(false)]
        public Stg簡單動能 stg {
            get { return xStg as Stg簡單動能; }
        }

        /// <summary>
        /// New items start flat, with zero order quantity and the local start time as text.
        /// </summary>
        public StgItem簡單動能() : base() {
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0M;
            部位 = 0;
        }
    }

    public class Stg簡單動能 : StgDual {
        public int 區間時數 {
            get; set;
        }
        public decimal 突破比 {
            get; set;
        }

        private StgItem簡單動能 sti {
            get { return (listStgItem.Count == 0) ? null : listStgItem[0] as StgItem簡單動能; }
        }

        private StgItem簡單動能 sti2 {
            get { return (listStgItem.Count < 2) ? null : listStgItem[1] as StgItem簡單動能; }
        }

        public Stg簡單動能() {
            版本 = "v25.01.11";
            區間時數 = 168;
            // A percent, not a fraction: 5 places the bands 5% from the reference.
            突破比 = 5;
        }

        protected override async Task 執行單一策略(QuoteEntry qe) {
            if(_second) {
                await 執行單一策略2(qe);
            }
            else {
                await 執行單一策略1(qe);
            }
        }

        private async Task 執行單一策略1(QuoteEntry qe) {
            int lastIdx = _klines.Count;
            // This check guarantees that lastIdx-1-區間時數, the index of the reference kline, is at
            // least 0.
            if(lastIdx < 區間時數+1)
                return;

            int old_pos = sti.部位;
            int new_pos = old_pos;

            decimal price = _klines[lastIdx - 1].price;

            // Only one past kline is used, not a window: with 200 klines and 168, the reference is
            // index 31 and the current price is index 199.
            decimal moment = _klines[lastIdx - 1 - 區間時數].price;
            decimal middle = moment;


            // Example: a reference of 100 and 突破比 5 give a high of 105 and a low of 95; a long
            // opened at 105 is closed once the price falls below 100.
            decimal high = middle * (1 + 突破比 * 0.01M);
            decimal low = middle * (1 - 突破比 * 0.01M);

            Global.AddInfo($"<{編號}> price={price:G6}, middle={middle:G6}, high={high:G6}, low={low:G6}");

            // A short reaching the high reverses straight to 1 when 可作多 is set; otherwise the
            // later branch closes it once the price is above the reference.
            if(可作多 && old_pos <= 0 && price >= high) {
                // 作多
                new_pos = 1;
                Global.AddInfo($"  <{編號}> 突破 {old_pos} -> {new_pos}");
            }
            else if(可作空 && old_pos >= 0 && price <= low) {
                // 作空
                new_pos = -1;
                Global.AddInfo($"  <{編號}> 跌破 {old_pos} -> {new_pos}");
            }
            else if(old_pos > 0 && price < middle) {
                // 作多, 回到中線
                new_pos = 0;
                Global.AddInfo($"  <{編號}> 多平 {old_pos} -> {new_pos}");
            }
            else if(old_pos < 0 && price > middle) {
                // 作空, 回到中線
                new_pos = 0;
                Global.AddInfo($"  <{編號}> 空平 {old_pos} -> {new_pos}");
            }

            if(new_pos != old_pos) {
                await UpdateTradeStatus(sti, qe, new_pos);
            }
        }

        private async Task 執行單一策略2(QuoteEntry qe) {
            int lastIdx = _klines.Count;
            if(lastIdx < 區間時數+1)
                return;

            int old_pos = sti.部位;
            int new_pos = old_pos;

            decimal price = _klines[lastIdx - 1].price / _klines[lastIdx - 1].price2;

            // The reference and the current value are both ratios; a zero price2 in either kline
            // throws DivideByZeroException.
            decimal moment = _klines[lastIdx - 1 - 區間時數].price / _klines[lastIdx - 1 - 區間時數].price2;
            decimal middle = moment;


            decimal high = middle * (1 + 突破比 * 0.01M);
            decimal low = middle * (1 - 突破比 * 0.01M);

            Global.AddInfo($"<{編號}> price={price:G6}, middle={middle:G6}, high={high:G6}, low={low:G6}");

            if(可作多 && old_pos <= 0 && price >= high) {
                // 作多
                new_pos = 1;
                Global.AddInfo($"  <{編號}> 突破 {old_pos} -> {new_pos}");
            }
            else if(可作空 && old_pos >= 0 && price <= low) {
                // 作空
                new_pos = -1;
                Global.AddInfo($"  <{編號}> 跌破 {old_pos} -> {new_pos}");
            }
            else if(old_pos > 0 && price < middle) {
                // 作多, 回到中線
                new_pos = 0;
                Global.AddInfo($"  <{編號}> 多平 {old_pos} -> {new_pos}");
            }
            else if(old_pos < 0 && price > middle) {
                // 作空, 回到中線
                new_pos = 0;
                Global.AddInfo($"  <{編號}> 空平 {old_pos} -> {new_pos}");
            }

            if(new_pos != old_pos) {
                await UpdateTradeStatus2(sti, sti2, qe, new_pos);
            }
        }
    }
}
