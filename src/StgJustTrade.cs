/*
 * Holds a fixed position of 固定口數 in a single item. On each quote it compares that target with the
 * item's signed holding and trades the gap. Start keeps only the first restored item, or creates
 * one if there is none.
 */
using System;
using System.Threading.Tasks;

namespace fenteTo
{
    public class StgJustTrade : StgBase
    {
        private StgItemJustTrade sti { get { return listStgItem.Count == 0 ? null : listStgItem[0] as StgItemJustTrade; } }

        public StgJustTrade()
        {
            版本 = "v24.08.14";
            固定口數 = 0m;
        }

        public override void Start()
        {
            base.Start();

            // listStgItem 已帶入 RestoreFromDb 到內容物，所以不應該再清除
            if (listStgItem.Count == 0)
                CreateStgItem(DateTime.Now, 0, 交易貨幣);
            else if (listStgItem.Count > 1)
                listStgItem.RemoveRange(1, listStgItem.Count - 1);
        }
        public async override Task ExecQuote(QuoteEntry qe, bool first)
        {
            await base.ExecQuote(qe, first);
            await 執行單一策略(qe);

        }
        private async Task 執行單一策略(QuoteEntry qe)
        {
            // Signed gap: a target of -3 while long 2 gives -5, so 5 are sold, and the item ends
            // with 下單數 3 and 部位 -1.
            decimal 口數 = 固定口數 - sti.部位 * sti.下單數;
            if (口數 == 0) return;
            // The item is updated only once the trade is prepared. If tr is null the gap stays,
            // so the trade is tried again on the next quote.
            var tr = PrepareTrade口數(sti, 交易貨幣, qe.price, 口數, qe, 口數 > 0 ? "買入" : "賣出");
            if (tr != null)
            {
                // The sign goes to 部位 and the size to 下單數, so their product equals 固定口數.
                sti.下單數 = Math.Abs(固定口數);
                sti.部位 = Math.Sign(固定口數);
                if (sti.部位 != 0)
                    sti.進場價 = qe.price;
                sti.狀態 = sti.部位 > 0 ? enum狀態.作多 : sti.部位 < 0 ? enum狀態.作空 : enum狀態.空手;
                await StoreItemsAndTrades();
                string action = 口數 > 0 ? "買入" : "賣出";
                Global.AddInfo($"{action} {Math.Abs(口數)} 口 {交易貨幣}");
            }
        }
    }
}
