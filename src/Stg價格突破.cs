/*
 * Applies a channel-breakout rule on each quote. The high and low of the 區間時數 klines before the
 * latest one set the channel. The latest price reaching the high makes the position long, reaching
 * the low makes it short, and crossing the channel midpoint makes it flat. When _second is set,
 * the same rule runs on price/price2 ratios, and changes go to UpdateTradeStatus2 with both items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace fenteTo {
    public class Stg價格突破 : StgDual {
        public int 區間時數 {
            get; set;
        }

        /// <summary>
        /// First entry of listStgItem, or null when the list is empty or that entry is not a
        /// StgItem價格突破; both paths read the current position from it.
        /// </summary>
        private StgItem價格突破 sti {
            get { return (listStgItem.Count == 0) ? null : listStgItem[0] as StgItem價格突破; }
        }

        private StgItem價格突破 sti2 {
            get { return (listStgItem.Count < 2) ? null : listStgItem[1] as StgItem價格突破; }
        }

        public Stg價格突破() {
            版本 = "v25.01.08";
            區間時數 = 168;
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
            // The window plus the latest kline must exist, so the default of 168 needs at least
            // 169 klines.
            if(lastIdx < 區間時數+1)
                return;

            int old_pos = sti.部位;
            int new_pos = old_pos;


            decimal price = _klines[lastIdx - 1].price;

            // The window ends just before the latest kline, so the current price is not part of
            // its own high or low: with 200 klines, indices 31 to 198 form the window and index
            // 199 is priced.
            List<QuoteEntry> rng = _klines.GetRange(lastIdx - 1 - 區間時數, 區間時數);
            decimal high = rng.Max(x => x.price);
            decimal low = rng.Min(x => x.price);
            decimal middle = (low + high) / 2;

            Global.AddInfo($"<{編號}> price={price:G6}, middle={middle:G6}, high={high:G6}, low={low:G6}");

            // Entry tests come first, so a short whose price reaches the high reverses straight to
            // 1 when 可作多 is set; otherwise a later branch can still close it at the midpoint.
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

            // Ratio of the two prices; a zero price2 here or anywhere in the window throws
            // DivideByZeroException.
            decimal price = _klines.Last().price / _klines.Last().price2;

            List<decimal> rng = _klines.GetRange(lastIdx - 1 - 區間時數, 區間時數).Select(x => x.price / x.price2).ToList();
            decimal high = rng.Max();
            decimal low = rng.Min();
            decimal middle = (low + high) / 2;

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
                // Both items go to UpdateTradeStatus2; sti2 is null when listStgItem holds fewer
                // than two entries.
                await UpdateTradeStatus2(sti, sti2, qe, new_pos);
            }
        }
    }
}
