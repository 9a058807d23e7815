/*
 * Per-item trading state shared by the strategy item types and stored through JSON. getDbObject
 * serializes the item and reads it back as a name-to-value dictionary. xStg links the item to its
 * owning strategy and is left out of the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel;

#pragma warning disable IDE1006

namespace fenteTo
{
    public class StgItemBase
    {
        [JsonIgnore] [ReadOnly(true)] public StgBase xStg { get; set; }
        public StgItemBase()
        {
            啟動 = true;
            編號 = 0;
            部位 = 0;
            下單數 = 1;
            狀態 = enum狀態.空手;
            出場 = "";
            幣別 = "";
        }
        public bool 啟動 { get; set; }
        public int 編號 { get; set; }
        public string 幣別 { get; set; }
        /// <summary>
        /// Looked up from settings by 幣別 on every read; getDbObject also writes it out.
        /// </summary>
        public decimal unit { get => Global.setting.GetUnit(幣別); }
        public int 部位 { get; set; }
        public decimal 下單數 { get; set; }
        [JsonConverter(typeof(StringEnumConverter))] public enum狀態 狀態 { get; set; }
        public string 出場 { get; set; }
        public decimal 進場價 { get; set; }
        public string 啟動時間 { get; set; }
        public string 停止時間 { get; set; }
        internal object getDbObject()
        {

            // The round trip omits xStg and writes 狀態 as its enum name.
            var json = JsonConvert.SerializeObject(this);
            var jsonToDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            return jsonToDict;
        }

        public long orderId { get; set; }
        public decimal filled { get; set; }
    }

}
