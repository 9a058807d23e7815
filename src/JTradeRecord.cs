/*
 * Maps one trade from the exchange's JSON by the JsonProperty names and adds a readable datetime
 * derived from the time field.
 */
using Binance.Net.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;

namespace fenteTo
{
    public class JTradeRecord
    {
        /// <summary>
        /// Computed on each read through ClsUtil.TimestampToDateTime; with no setter, JSON input
        /// never sets it, but serialization still writes it out.
        /// </summary>
        public string datetime { get => ClsUtil.TimestampToDateTime(timeStamp).ToString("yyyy/MM/dd HH:mm:ss"); }

        /// <summary>
        /// Browsable(false) hides the raw ids and time from property-descriptor based views such as
        /// data grids, which show the formatted datetime instead.
        /// </summary>
        [JsonProperty("time")] [Browsable(false)]
        public long timeStamp { get; set; }

        [JsonProperty("id")]
        [Browsable(false)]
        public long id { get; set; }

        [JsonProperty("orderId")]
        [Browsable(false)]
        public long orderId { get; set; }

        [JsonProperty("symbol")]
        public string symbol { get; set; }

        [JsonProperty("price")]
        public decimal price { get; set; }

        [JsonProperty("qty")]
        public decimal qty { get; set; }

        [JsonProperty("quoteQty")]
        public decimal quoteQty { get; set; }

        [JsonProperty("side")]
        public string side { get; set; }

        [JsonProperty("positionSide")]
        public string positionSide { get; set; }

        [JsonProperty("commission")]
        public decimal commission { get; set; }

        [JsonProperty("commissionAsset")]
        public string commissionAsset { get; set; }

        [JsonProperty("buyer")]
        public bool buyer { get; set; }
      
        [JsonProperty("maker")]
        public bool maker { get; set; }

        [JsonProperty("realizedPnl")]
        public decimal realizedPnl { get; set; }
    }
}
