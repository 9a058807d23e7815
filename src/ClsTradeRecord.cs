/*
 * Record of one trade action for storage, turned into a plain dictionary by a JSON round trip
 * before it is written.
 */
using log4net.Repository;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace fenteTo
{
    public class ClsTradeRecord
    {
        public int 編號 { get; set; }
        public string 模式 { get; set; }
        public int 子策略 { get; set; }
        public string 時間 { get; set; }
        public string OrderId { get; set; }
        public string 動作 { get; set; }
        public decimal 口數 { get; set; }
        
        public string 幣別 { get; set; }
        public string 基礎貨幣 { get; set; }
        public decimal 數量 { get; set; }
        public decimal 價格 { get; set; }
        public decimal 成交價 { get; set; }

        /// <summary>
        /// JsonIgnore keeps this out of getDbObject's output, so it is never stored and never read
        /// back through JSON.
        /// </summary>
        [JsonIgnore]
        public decimal 部分成交量 { get; set; }
        public string 成交方式 { get; set; }
        public string 狀態 { get; set; }

        internal object getDbObject()
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            var dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            return dict;
        }
    }
}
