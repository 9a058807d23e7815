// Stand-in for Coinbase.Pro, which is not served here: parsing of the websocket feed's messages,
// of which src/ reads only the ticker.
using Newtonsoft.Json.Linq;

namespace Coinbase.Pro.Models
{
    public class TickerEvent
    {
        public decimal Price { get; set; }
        public DateTimeOffset Time { get; set; }
    }
}

namespace Coinbase.Pro.WebSockets
{
    public static class WebSocketHelper
    {
        /// <summary>A "ticker" message parses to a TickerEvent; any other message does not parse.</summary>
        public static bool TryParse(string json, out object info)
        {
            info = null;
            try
            {
                var m = JObject.Load(new Newtonsoft.Json.JsonTextReader(new StringReader(json)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
                if ((string) m["type"] != "ticker") return false;
                info = new Coinbase.Pro.Models.TickerEvent
                {
                    Price = decimal.Parse((string) m["price"], System.Globalization.CultureInfo.InvariantCulture),
                    Time = DateTimeOffset.Parse((string) m["time"], System.Globalization.CultureInfo.InvariantCulture),
                };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
