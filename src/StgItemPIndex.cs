/*
 * Item type for StgPIndex: it stamps its start time at creation, starts flat with zero lots, and
 * reaches its strategy through xStg.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

#pragma warning disable IDE1006
#pragma warning disable IDE0060

namespace fenteTo
{
    public class StgItemPIndex : StgItemBase
    {
        [Browsable(false)] [JsonIgnore] public StgPIndex stg { get => xStg as StgPIndex; }

        public StgItemPIndex()
        {
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }

}
