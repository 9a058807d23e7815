/*
 * Item type for Stg價格突破: it stamps its start time when created, starts flat with zero lots, and
 * reaches its strategy through xStg.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

#pragma warning disable IDE1006

namespace fenteTo
{
    public class StgItem價格突破 : StgItemBase
    {
        [Browsable(false)] [JsonIgnore] public Stg價格突破 stg { get => xStg as Stg價格突破; }

        public StgItem價格突破()
        {
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }
}
