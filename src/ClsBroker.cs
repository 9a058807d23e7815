/*
 * Base broker whose members do nothing and return true, null or an empty order id; subclasses
 * override them for each exchange. The agent creates one broker per login and reads and writes its
 * public timeoutCount from the timer. Incoming quotes pass through 執行報價, which zeroes that counter
 * and hands each quote to the work group.
 */
namespace fenteTo
{
    /// <summary>
    /// Broker の親クラス
    /// 子クラスは各取引所ごとに継承
    /// </summary>
    public class ClsBroker
    {
        protected ClsAgent _agent;
        protected ClsAccount _account;
        /// <summary>
        /// Number of 5-second timer ticks since the last quote. ClsAgent increments and resets it,
        /// and 執行報價 zeroes it.
        /// </summary>
        public int timeoutCount;

        public ClsBroker(ClsAgent agent, ClsAccount account)
        {
            _agent = agent;
            _account = account;
            timeoutCount = 0;
        }
        public virtual async Task<bool> DoLogin()
        {
            await Task.Delay(0);
            return true;
        }
        public virtual async Task DoLogout()
        {
            await Task.Delay(0);
        }
        public virtual async Task DoKeepAlive()
        {
            await Task.Delay(0);
        }
        public virtual async Task DoCoinbaseConnect()
        {
            await Task.Delay(0);
        }

        protected object _lock執行報價 = new();
        public virtual void 執行報價(QuoteEntry qe)
        {
            // Zeroing happens before taking the lock, so a quote counts as a sign of life even
            // while an earlier quote is still being processed.
            timeoutCount = 0;
            lock (_lock執行報價)
            {
                // The lock together with Wait makes quotes go to the work group one at a time and
                // blocks the calling thread until DoQuote finishes.
                Global.workGroup.DoQuote(qe).Wait();
            }
        }
        public virtual async Task<List<QuoteEntry>?> apiKlineChuck(string symbol, DateTime dt1, DateTime dt2)
        {
            await Task.Delay(0);
            return null;
        }

        public virtual async Task<string> DoMarketOrder(ClsOrder order)
        {
            await Task.Delay(0);
            return "";
        }
        public virtual async Task<string> DoSmartLimitOrder(ClsOrder order)
        {
            // By default a smart limit order is placed as a market order, so a subclass that
            // overrides only DoMarketOrder handles both.
            return await DoMarketOrder(order);
        }
        public virtual async Task<string> DoLimitOrder(ClsOrder order)
        {
            await Task.Delay(0);
            return "";
        }
        public virtual async Task DoCancelOrder(string symbol, string orderId)
        {
            await Task.Delay(0);
        }
        public virtual async Task DoRawMarketOrder(string symbol, decimal size)
        {
            await Task.Delay(0);
        }

        public virtual async Task DoSaveTradeRecord(string fileName)
        {
            await Task.Delay(0);
        }
    }
}
