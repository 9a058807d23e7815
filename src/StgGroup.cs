/*
 * Runs a set of strategies on the same quotes and turns their combined position into orders.
 * DoQuote keeps the latest quote per symbol and runs every strategy concurrently. When the summed
 * 總口數 or 總口數2 has changed, it sends one order per currency for the difference through the first
 * strategy. Most members read items[0] and so need a non-empty group; only 交易貨幣 falls back to
 * "BTC".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace fenteTo
{
    public class StgGroup : IEnumerable<StgBase>
    {
        private QuoteEntry _qe;
        private QuoteEntry _qe2;

        public int Count { get => items.Count; }
        public StgBase this[int index] { get => items[index]; }
        public readonly List<StgBase> items = new List<StgBase>();
        public void Add(StgBase item) => items.Add(item);
        public void Set啟動時間(string s) => items.ForEach(x => x.啟動時間 = s);
        public async Task DoQuote(QuoteEntry qe)
        {
            // Quotes are dropped until Global.systemReady is set.
            if (!Global.systemReady) return;

            if (qe.symbol != "PINDEX")
            {
                // 不判斷 qe.symbol == 交易貨幣
                // 因為元件可能不用交易貨幣來判斷

                if (IsDual && qe.symbol == Global.quoteSymbols[1]) 
                    _qe2 = qe;
                else
                    _qe = qe;
            }

            decimal old_pos = 總口數;
            decimal old_pos2 = 總口數2;

            // All strategies receive the quote concurrently; totals are compared only after every
            // one has finished.
            var tasks = items.Select(stg => stg.DoQuote(qe)).ToArray();
            await Task.WhenAll(tasks);
            decimal new_pos = 總口數;
            decimal new_pos2 = 總口數2;

            // Strategies holding 2 and -1 before and 3 and -1 after give one order from 1 to 2.
            // The message lists the 編號 of strategies flagged 有交易, and those flags are cleared
            // afterwards.
            if (old_pos != new_pos || old_pos2 != new_pos2)
            {
                string msg = String.Join(",", items
                .Where(stg => stg.有交易)
                .Select(item => item.編號.ToString()));
                if (old_pos != new_pos)
                {
                    await DoTradeOrder(_qe, 交易貨幣, _qe.price, old_pos, new_pos, msg);
                }
                if (old_pos2 != new_pos2)
                {
                    await DoTradeOrder(_qe2, 第二貨幣, _qe2.price, old_pos2, new_pos2, msg);
                }
                items.ForEach(stg => stg.有交易 = false);
            }
        }

        public async Task<ClsTradeRecord> DoTradeOrder(QuoteEntry qe, string token, decimal price, decimal old_pos, decimal new_pos, string msg)
        {
            return await items[0].DoTradeOrder(qe, token, price, old_pos, new_pos, msg);
        }

        public StgGroup()
        {
        }

        public IEnumerator<StgBase> GetEnumerator()
        {
            for (int i = 0; i < items.Count; i++)
            {
                yield return items[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public decimal 等單時間 { get => items[0].等單時間; }
        public string 交易貨幣 { get => items.Count > 0 ? items[0].交易貨幣 : "BTC"; }
        public string 第二貨幣 { get => items[0].第二貨幣; }
        public bool IsDual { get => items[0].雙幣 == enum啟用.使用; }
        public bool PremiumIndex { get => items.Any(x => x.PremiumIndex); }
        public string 模式 { get => items[0].模式; }
        public decimal 總口數 { get => items.Sum(stg => stg.總口數); }
        public decimal 總口數2 { get => items.Sum(stg => stg.總口數2); }
        public void Start() => items.ForEach(x => x.Start());
        public async Task StoreItemsAndTrades()
        {
            await items[0].StoreItemsAndTrades();
        }
        public async Task PreData()
        {
            await items[0].PreData();
        }

        public async Task StoreTime()
        {
            foreach (var stg in items)
            {
                await stg.StoreTime();
            }

        }
    }
}
