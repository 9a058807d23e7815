/*
 * Base for hour-driven strategies over one or two currencies. PreData loads hourly klines; when a
 * second currency is set, it merges the two symbols into entries carrying price and price2.
 * ExecQuote lets only the first quote of each hour through to 執行單一策略, which derived classes
 * override. UpdateTradeStatus and UpdateTradeStatus2 set the position and lot count of one item or
 * a hedged pair, and charge the change and its fee to 現金部位. The kline list is static, so all
 * StgDual instances share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

#pragma warning disable IDE1006

namespace fenteTo
{
    public class StgDual : StgBase
    {
        const bool DEBUG_MINUTE = false;

        protected bool _second = false;
        protected static List<QuoteEntry> _klines= new List<QuoteEntry>();

        public enum策略方向 策略方向 { get; set; }
        public decimal Bias { get; set; }
        /// <summary>
        /// True unless 雙幣 is in use and the direction is short-only; 可作空 mirrors this for
        /// long-only.
        /// </summary>
        public bool 可作多 => 雙幣 == enum啟用.不使用 || !(策略方向 == enum策略方向.只作空);
        public bool 可作空 => 雙幣 == enum啟用.不使用 || !(策略方向 == enum策略方向.只作多);

        int _last_hour = -1;

        public StgDual()
        {
            策略方向 = enum策略方向.多空都作;
            Bias = 0.2m;
        }

        public override void Start()
        {
            base.Start();
            _second = !string.IsNullOrEmpty(第二貨幣);

            // listStgItem 已帶入 RestoreFromDb 到內容物，所以不應該再清除
            int d = _second ? 2 : 1;
            // Restored items are kept when there is already one per currency; any other count is
            // rebuilt from scratch.
            if (listStgItem.Count == d) return;
            listStgItem.Clear();
            CreateStgItem(DateTime.Now, 0, 交易貨幣);
            if (_second)
                CreateStgItem(DateTime.Now, 0, 第二貨幣);
        }

        public async override Task PreData()
        {
            // 取得 KLine preData
            await GetKlines();
        }

        public async override Task ExecQuote(QuoteEntry qe, bool first)
        {
            // 確保 klines 最後是本小時
            await base.ExecQuote(qe, first);
            int qhour = qe.timestamp.Hour;
            int khour = _klines.Last().timestamp.Hour;
            // Gates on hour of day only: the first quote of each hour runs the strategy, and the
            // date is not compared.
            if (_last_hour == qhour)
                return;
            _last_hour = qhour;
            // Appends the quote when the newest kline is from another hour, so the last entry
            // stands for the current hour.
            if (khour != _last_hour)
                _klines.Add(qe);

            await 執行單一策略(qe);
        }

        private async Task GetKlines()
        {
            _klines = await ClsBrokerBinance.apiKlineChuckBinance(交易貨幣 + 基礎貨幣);
            if (_second)
            {
                var k1 = _klines;
                var k2 = await ClsBrokerBinance.apiKlineChuckBinance(第二貨幣 + 基礎貨幣);
                _klines = new List<QuoteEntry>();
                for (int i = 0, j = 0; i < k1.Count && j < k2.Count; i++, j++)
                {
                    QuoteEntry qe1 = k1[i];
                    QuoteEntry qe2 = k2[j];
                    // Two-pointer alignment: when one series lags the other by more than half an
                    // hour, it skips ahead one entry. With k1 at 10:00 and k2 at 11:00, k1 moves
                    // to its next entry. Pairs whose hours still differ are dropped.
                    if (i + 1 < k1.Count && qe1.timestamp < qe2.timestamp - TimeSpan.FromHours(0.5))
                        qe1 = k1[++i];
                    if (j + 1 < k2.Count && qe2.timestamp < qe1.timestamp - TimeSpan.FromHours(0.5))
                        qe2 = k2[++j];

                    if (qe1.timestamp.Hour == qe2.timestamp.Hour)
                    {
                        QuoteEntry qe = new QuoteEntry()
                        {
                            timestamp = qe1.timestamp,
                            price = qe1.price,
                            price2 = qe2.price,
                        };
                        _klines.Add(qe);
                    }
                }
            }
            if (_klines.Count == 0)
            {
                throw new Exception("Cannot get PreData");
            }
            Global.AddInfo($"PreDate get {_klines.Count} data from {_klines[0].timestamp:yyyy-MM-dd HH:mm:ss} to {_klines.Last().timestamp:yyyy-MM-dd HH:mm:ss}");
        }

        protected virtual async Task 執行單一策略(QuoteEntry qe)
        {
            await Task.Delay(0);
        }

        protected override decimal 計算口數(decimal capital, decimal price, decimal unit)
        {
            // Whole lots of capital at price×unit. Math.Round uses banker's rounding, so 1000 at
            // 400 with unit 1 is 2.5 and gives 2. A zero price or unit gives 0.
            if (price * unit == 0) return 0;
            else return (int)Math.Round(capital / (price * unit));
        }

        protected virtual async Task UpdateTradeStatus(StgItemBase sti, QuoteEntry qe, int new_pos)
        {
            // Signed exposure before the change: lot count times the 部位 sign.
            decimal 原下單量 = sti.下單數 * sti.部位;
            sti.部位 = new_pos;
            sti.下單數 = 計算口數(每次金額, qe.price, sti.unit);
            sti.狀態 = sti.部位 > 0 ? enum狀態.作多 : sti.部位 < 0 ? enum狀態.作空 : enum狀態.空手;
            if (sti.部位 != 0)
                sti.進場價 = qe.price;

            // 下單 ?
            decimal 新下單量 = sti.下單數 * sti.部位;
            // Buying lowers cash by the traded notional, and selling raises it. The fee is 交易成本
            // percent of the absolute notional: 2 lots at 100, unit 1 and 交易成本 0.1 take 200 plus
            // 0.2.
            現金部位 -= (新下單量 - 原下單量) * qe.price * sti.unit;
            現金部位 -= Math.Abs(新下單量 - 原下單量) * qe.price * sti.unit * 交易成本 * 0.01m;
            更新資金淨值(qe.price);

            await StoreItemsAndTrades();
        }
        
        protected virtual async Task UpdateTradeStatus2(StgItemBase sti, StgItemBase sti2, QuoteEntry qe, int new_pos)
        {
            decimal 原下單量 = sti.下單數 * sti.部位;
            decimal 原下單量2 = sti2.下單數 * sti2.部位;

            sti.部位 = new_pos;
            sti2.部位 = -new_pos;
            // Bias splits 每次金額 between the legs. With Bias 0.2 and 1000, the long leg gets 600 and
            // the short leg 400.
            decimal cap1 = (1 + Bias) / 2 * 每次金額;
            decimal cap2 = (1 - Bias) / 2 * 每次金額;
            if (new_pos > 0)
            {
                sti.下單數 = 計算口數(cap1, qe.price, sti.unit);
                sti2.下單數 = 計算口數(cap2, qe.price2, sti2.unit);
                // A leg whose lot count rounds to 0 is marked 空手 even though its 部位 is set.
                sti.狀態 = sti.下單數 > 0 ? enum狀態.作多 : enum狀態.空手;
                sti2.狀態 = sti2.下單數 > 0 ? enum狀態.作空 : enum狀態.空手;
            }
            else if (new_pos < 0)
            {
                sti.下單數 = 計算口數(cap2, qe.price, sti.unit);
                sti2.下單數 = 計算口數(cap1, qe.price2, sti2.unit);
                sti.狀態 = sti.下單數 > 0 ? enum狀態.作空 : enum狀態.空手;
                sti2.狀態 = sti2.下單數 > 0 ? enum狀態.作多 : enum狀態.空手;
            }
            else
            {
                sti.下單數 = 0;
                sti2.下單數 = 0;
                sti.狀態 = enum狀態.空手;
                sti2.狀態 = enum狀態.空手;
            }

            if (sti.部位 != 0)
                sti.進場價 = qe.price;
            if (sti2.部位 != 0)
                sti2.進場價 = qe.price2;

            // 下單 ?
            decimal 新下單量 = sti.下單數 * sti.部位;
            decimal 新下單量2 = sti2.下單數 * sti2.部位;
            現金部位 -= (新下單量 - 原下單量) * qe.price * sti.unit;
            現金部位 -= (新下單量2 - 原下單量2) * qe.price2 * sti2.unit;
            現金部位 -= Math.Abs(新下單量 - 原下單量) * qe.price * sti.unit * 交易成本 * 0.01m;
            現金部位 -= Math.Abs(新下單量2 - 原下單量2) * qe.price2 * sti2.unit * 交易成本 * 0.01m;
            更新資金淨值(qe.price, qe.price2);

            await StoreItemsAndTrades();
        }
    }
}
