/*
 * Item type for StgJustTrade: it stamps its start time at creation, starts flat with zero lots,
 * and reaches its strategy through xStg.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

#pragma warning disable IDE1006

namespace fenteTo
{
    public class StgItemJustTrade : StgItemBase
    {
        [Browsable(false)] [JsonIgnore] public StgJustTrade stg { get => xStg as StgJustTrade; }
        public StgItemJustTrade()
        {
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0m;
            部位 = 0;
        }
    }
}
