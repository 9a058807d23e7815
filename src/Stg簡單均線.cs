/*
 * Runs a moving-average band rule on each quote. The mean price of the 區間時數 klines before the
 * latest one is the midline, and the bands sit 突破比 percent above and below it. A latest price at
 * or beyond a band opens a long or short position, and crossing back over the mean closes it. With
 * _second set, the rule works on price/price2 ratios, and changes go to UpdateTradeStatus2
 * together with the second item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace fenteTo {
    public class StgItem簡單均線 : StgItemBase {
        /// <summary>
        /// Excluded from JSON and from property grids; null when xStg is not a Stg簡單均線.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, Browsable(false)]
        public Stg簡單均線 stg {
            get { return xStg as Stg簡單均線; }
        }

        /// <summary>
        /// New items start flat, with zero order quantity and the local creation time as text.
        /// </summary>
        public StgItem簡單均線() : base() {
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0M;
            部位 = 0;
        }
    }

    public class Stg簡單均線 : StgDual {
        public int 區間時數 {
            get; set;
        }
        public decimal 突破比 {
            get; set;
        }

        /// <summary>
        /// Both paths read and compare the position from this first item; it is null when
        /// listStgItem is empty.
        /// </summary>
        private StgItem簡單均線 sti {
            get { return (listStgItem.Count == 0) ? null : listStgItem[0] as StgItem簡單均線; }
        }

        private StgItem簡單均線 sti2 {
            get { return (listStgItem.Count < 2) ? null : listStgItem[1] as StgItem簡單均線; }
        }

        public Stg簡單均線() {
            版本 = "v25.01.11";
            區間時數 = 168;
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
            // The window plus the latest kline are needed; with fewer, the method returns without
            // logging or trading.
            if(lastIdx < 區間時數+1)
                return;

            int old_pos = sti.部位;
            int new_pos = old_pos;

            decimal price = _klines[lastIdx - 1].price;

            // The window excludes the latest kline, so the mean is not pulled toward the price
            // being tested.
            List<QuoteEntry> rng = _klines.GetRange(lastIdx - 1 - 區間時數, 區間時數);
            decimal middle = rng.Average(x => x.price);

            // Example: a mean of 200 and 突破比 5 give a high of 210 and a low of 190; a price of 195
            // leaves a flat position flat but closes a long, since it is under 200.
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

            // No update is requested while the position is unchanged, so repeated quotes inside
            // the bands only log.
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

            decimal price = _klines.Last().price / _klines.Last().price2;

            // Each window entry is converted to a ratio before averaging; a zero price2 throws
            // DivideByZeroException.
            List<decimal> rng = _klines.GetRange(lastIdx - 1 - 區間時數, 區間時數).Select(x => x.price / x.price2).ToList();
            decimal middle = rng.Average();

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
