/*
 * Holds at most one broker session, chosen by the executable name, and forwards login, logout,
 * kline, order, cancel and save calls to it; each forwarding call does nothing when no session
 * exists. After a successful login a 5-second timer loop starts on the global agent. Each tick
 * raises the broker's timeoutCount, which the broker zeroes whenever a quote arrives. After 20
 * ticks without a quote, or inside a 6-second window around the daily restart time, the session is
 * logged out and logged in again. Every 60th tick sends a keep-alive.
 */
using System.Runtime;

namespace fenteTo
{
   
    public class ClsAgent
    {
        /// <summary>
        /// Null means logged out; IsLogin and every forwarding method test this field, and the
        /// reconnect loops wait for it to become non-null.
        /// </summary>
        protected ClsBroker? _broker;
        /// <summary>
        /// Marker object of the running timer loop; null means no loop is wanted, and only the loop
        /// whose own marker is stored keeps running.
        /// </summary>
        private object? _localTimer;
        public ClsAgent()
        {
            _broker = null;
        }
        public bool IsLogin { get { return _broker != null; }  }
        public async Task DoLogin(ClsAccount account)
        {
            // A second login while a session exists is ignored; missing credentials log an error
            // and leave the agent logged out.
            if (_broker != null) return;
            if (string.IsNullOrEmpty(account.APIKey) || string.IsNullOrEmpty(account.Secret))
            {
                Global.Error("API Key must be set first.");
                return;
            }
            switch (Global.ExeName)
            {
                case "fenteTo" :
                    // The testnet flag is true only when account.Broker is exactly "testnet".
                    _broker = new ClsBrokerBinance(this, account, account.Broker == "testnet");
                    break;
                case "hypePacker" :
                    _broker = new ClsBrokerHype(this, account);
                    break;
                default :
                    // An unknown executable name throws before any broker exists, so _broker stays
                    // null.
                    throw new Exception("Unknown packer: " + Global.ExeName);
            }
            bool login = await _broker.DoLogin();
            if (login == false)
            {
                // Clearing the broker on a failed login keeps IsLogin false and lets the retry
                // loops in IncTimeout continue.
                _broker = null;
                return;
            }
            // The timer loop runs until stopped, so it is started without awaiting; if a loop
            // already holds a marker, StartTimer returns at once.
            var _ = Task.Run(() => Global.agent.StartTimer());
        }
        public async Task DoLogout()
        {
            if (_broker == null) return;
            // The timer is cleared before the broker logout, and _broker is nulled only after the
            // logout completes.
            Global.agent.StopTimer();
            await _broker.DoLogout();
            _broker = null;
        }
        public async Task DoKeepAlive()
        {
            if (_broker != null) await _broker.DoKeepAlive();
        }
        public async Task DoCoinbaseReconnect()
        {
            if (_broker != null) await _broker.DoCoinbaseConnect();
        }
        public async Task StartTimer()
        {
            // Only one loop may run; a call while a marker is set returns immediately.
            if (_localTimer == null)
            {
                Global.AddInfo("Start watching timer.");
                var marker = new object();
                _localTimer = marker;
                try
                {
                    // StopTimer ends the loop only at the next 5 second wake-up, so one more tick
                    // can run after logout; a loop whose marker was replaced by a later start ends too.
                    while (_localTimer == marker)
                    {
                        await Task.Delay(5000);
                        await DoTimerTick();
                    }
                }
                catch (Exception ex)
                {
                    // An exception that escapes a tick ends the loop; IncTimeout catches its own
                    // exceptions, so these come from the keep-alive step.
                    Global.AddInfo("Timer exception: " + ex.Message);
                }
            }
        }
        public void StopTimer()
        {
            if (_localTimer != null)
            {
                Global.AddInfo("Stop watching timer.");
                _localTimer = null;
            }
        }
        /// <summary>
        /// Static flag that lets the restart run once per pass through the time window; any tick
        /// outside the window clears it. Example: with ticks at 5 seconds before and 2 seconds
        /// after the restart time, both fall within 6 seconds, but only the first restarts.
        /// </summary>
        private static bool _duringRestart = false;
        private int aliveCount = 0;
        private async Task DoTimerTick()
        {
            await IncTimeout();
            // Counts 1 to 59 and then wraps to 0, so a keep-alive goes out every 60 ticks, about
            // 300 seconds.
            aliveCount = (aliveCount + 1) % 60;
            if (aliveCount == 0)
            {
                await DoKeepAlive();
            }
        }
        public async Task IncTimeout()
        {
            if (_broker == null) return;
            try
            {
                // Only the time of day is compared, so the restart window recurs every day.
                double diff = (DateTime.Now.TimeOfDay - Global.restartTime).TotalSeconds;
                if (Math.Abs(diff) < 6)
                {
                    if (!_duringRestart)
                    {
                        _duringRestart = true; 
                        string msg = "RESTART and login again...";
                        Global.AddInfo(msg);
                        // Logout stops the timer, and this method runs inside it; DoLogin's
                        // fire-and-forget StartTimer starts a new loop, and this one ends at its
                        // next check since its marker was replaced.
                        await DoLogout();
                        await Task.Delay(2000);
                        Global.workGroup.Start();
                        await DoLogin(Global.account);
                        // A failed login starts no timer, so it is tried again every 100 seconds.
                        while (_broker == null) { await Task.Delay(100000); await DoLogin(Global.account); }
                        await Global.workGroup.PreData();
                    }
                }
                else
                {
                    _duringRestart = false;

                    // The broker's 執行報價 zeroes this counter on each quote, so it grows only while
                    // no quotes arrive.
                    _broker.timeoutCount++;
                    int qt = _broker.timeoutCount;
                    if (qt >= 20) //20*5=100 seconds
                    {
                        // The counter is reset before logging out, so a new session starts
                        // counting from zero.
                        _broker.timeoutCount = 0;
                        string msg = $"Over {qt * 5} seconds ...";
                        Global.AddInfo(msg);
                        await Global.monitor.SendMessage(msg);
                        await ClsUtil.TeleString(msg);
                        await DoLogout();
                        // A failed login starts no timer, so it is tried again every 100 seconds
                        // until it succeeds.
                        for (int wait = 2000; _broker == null; wait = 100000)
                        {
                            await Task.Delay(wait);
                            await DoLogin(Global.account);
                            msg = (_broker != null) ? "Reconnected." : "Failed to connect.";
                            Global.AddInfo(msg);
                            await Global.monitor.SendMessage(msg);
                            await ClsUtil.TeleString(msg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.AddInfo("IncTimeout exception: " + e.Message);
            }
        }
        /// <summary>
        /// Returns null when logged out, the same value the base broker returns.
        /// </summary>
        public async Task <List<QuoteEntry>?> apiKlineChuck(string symbol, DateTime dt1, DateTime dt2)
        {
            if (_broker != null)
            {
                return await _broker.apiKlineChuck(symbol, dt1, dt2);
            }
            return null;
        }
        public async Task<string> DoMarketOrder(ClsOrder order)
        {
            string orderId = "";
            // A zero quantity or a missing session sends nothing and returns an empty id, which
            // DoCancelOrder later skips.
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoMarketOrder(order);
            }
            return orderId;
        }
        public async Task<string> DoSmartLimitOrder(ClsOrder order)
        {
            string orderId = "";
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoSmartLimitOrder(order);
            }
            return orderId;
        }
        public async Task<string> DoLimitOrder(ClsOrder order)
        {
            string orderId = "";
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoLimitOrder(order);
            }
            return orderId;
        }
        public async Task DoCancelOrder(string symbol, string orderId)
        {
            // An empty order id is ignored, so the empty result of a skipped order needs no
            // special handling.
            if (!string.IsNullOrEmpty(orderId) && _broker != null)
            {
                await _broker.DoCancelOrder(symbol, orderId);
            }
        }
        public async Task DoSaveTradeRecord(string fileName)
        {
            if (_broker != null) await _broker.DoSaveTradeRecord(fileName);
        }
        public bool IsTradeCoin(string coin)
        {
            // Compares with Global.tradeCoin using string equality.
            return Global.tradeCoin == coin;
        }
        public bool IsWorkSymbol(string symbol)
        {
            // The last four characters must equal BaseCoin and the rest must be the trade coin.
            // Example: "ABCWXYZ" with BaseCoin "WXYZ" gives coin "ABC". A symbol shorter than four
            // characters makes Substring throw.
            int L = symbol.Length;
            if (symbol.Substring(L - 4) != Global.account.BaseCoin) return false;
            string c = symbol.Substring(0, L - 4);
            return IsTradeCoin(c);
        }
    }
}
