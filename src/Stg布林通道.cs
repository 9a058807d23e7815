/*
 * Runs a Bollinger-style band rule on each quote. The mean of the 區間時數 klines before the latest
 * one is the midline, and the bands sit 突破值 population standard deviations above and below it. The
 * latest price at or past a band opens a long or short position, and crossing back over the mean
 * closes it. With _second set, the same rule works on price/price2 ratios. StgItem布林通道 is the
 * per-item record holding the 部位 that both paths read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace fenteTo {
    public class StgItem布林通道 : StgItemBase {
        /// <summary>
        /// Hidden from JSON serialization and from property grids; returns null when xStg is not a
        /// Stg布林通道.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, Browsable(false)]
        public Stg布林通道 stg {
            get { return xStg as Stg布林通道; }
        }

        /// <summary>
        /// A new item starts flat with zero order quantity, stamped with the local time as text.
        /// </summary>
        public StgItem布林通道() : base() {
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0M;
            部位 = 0;
        }
    }

    public class Stg布林通道 : StgDual {
        public int 區間時數 {
            get; set;
        }
        public decimal 突破值 {
            get; set;
        }

        private StgItem布林通道 sti {
            get { return (listStgItem.Count == 0) ? null : listStgItem[0] as StgItem布林通道; }
        }

        private StgItem布林通道 sti2 {
            get { return (listStgItem.Count < 2) ? null : listStgItem[1] as StgItem布林通道; }
        }

        public Stg布林通道() {
            版本 = "v25.01.11";
            區間時數 = 168;
            // One standard deviation by default; 0 collapses both bands onto the mean.
            突破值 = 1;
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
            if(lastIdx < 區間時數+1)
                return;

            int old_pos = sti.部位;
            int new_pos = old_pos;

            decimal price = _klines[lastIdx - 1].price;

            List<QuoteEntry> rng = _klines.GetRange(lastIdx - 1 - 區間時數, 區間時數);
            decimal middle = rng.Average(x => x.price);
            // Dividing by the window size through Average gives the population variance. Example:
            // prices 10, 12 and 14 give mean 12, variance 8/3 and stddev about 1.633, so with 突破值
            // 1 the bands are about 13.633 and 10.367.
            decimal variance = rng.Select(x => (x.price - middle) * (x.price - middle)).Average();
            // The square root goes through double, so the deviation carries double precision
            // rather than decimal precision.
            decimal stddev = (decimal)Math.Sqrt((double)variance);
            decimal high = middle + 突破值 * stddev;
            decimal low = middle - 突破值 * stddev;

            Global.AddInfo($"<{編號}> price={price:G6}, middle={middle:G6}, high={high:G6}, low={low:G6}");

            // A flat window gives zero deviation, so high, low and middle coincide, and a price
            // equal to the mean meets the long test first.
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

            decimal price = _klines.Last().price / _klines.Last().price2;

            // Each kline in the window becomes a price/price2 ratio before the mean and deviation
            // are taken; a zero price2 throws.
            List<decimal> rng = _klines.GetRange(lastIdx - 1 - 區間時數, 區間時數).Select(x => x.price / x.price2).ToList();
            decimal middle = rng.Average();
            decimal variance = rng.Select(x => (x - middle) * (x - middle)).Average();
            decimal stddev = (decimal)Math.Sqrt((double)variance);
            decimal high = middle + 突破值 * stddev;
            decimal low = middle - 突破值 * stddev;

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
